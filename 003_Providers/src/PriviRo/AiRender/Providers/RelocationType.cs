/*
 * Wraps a numeric relocation type code and tells which known kind it is. The comparison values are
 * static readonly fields, and many of them pick one of two numbers by the running process's
 * pointer size. As a result, the same check compares against one table's number in a 64-bit
 * process and another's in a 32-bit process. Each Is method takes an arm flag that switches
 * between the ARM-family values and the others. Implicit conversions build the struct from a ulong
 * and read it back as uint or ulong.
 */
using System;

namespace PriviRo.AiRender.Providers
{
    public struct RelocationType
    {
        /// <summary>
        /// Only the low 32 bits of the constructor argument are kept here, and all Is checks
        /// compare against this value.
        /// </summary>
        private uint _value;

        public static readonly uint None = 0u;
        public static readonly uint Relative = 8u;
        public static readonly uint GlobDat = 6u;
        public static readonly uint JumpSlot = 7u;
        public static readonly uint Abs64 = 1u;
        public static readonly uint Abs32 = 1u;
        /// <summary>
        /// The value is fixed once, from the process's pointer size and not from the code being
        /// checked: 12 when IntPtr.Size is 8 and 20 when it is 4. These match Abs16 in the
        /// X64Relocation and X86Relocation enums below.
        /// </summary>
        public static readonly uint Abs16 = IntPtr.Size == 8 ? 12u : 20u;
        public static readonly uint TlsDtpMod = IntPtr.Size == 8 ? 16u : 35u;
        public static readonly uint TlsDtpOff = IntPtr.Size == 8 ? 17u : 36u;
        public static readonly uint ArmNone = 0u;
        /// <summary>
        /// The ARM pairs follow the same rule: 1027 in a 64-bit process, as in
        /// Arm64Relocation.Relative, and 23 in a 32-bit one, as in ArmRelocation.Relative.
        /// </summary>
        public static readonly uint ArmRelative = IntPtr.Size == 8 ? 1027u : 23u;
        public static readonly uint ArmCopy = IntPtr.Size == 8 ? 1024u : 20u;
        public static readonly uint ArmGlobDat = IntPtr.Size == 8 ? 1025u : 21u;
        public static readonly uint ArmJumpSlot = IntPtr.Size == 8 ? 1026u : 22u;
        public static readonly uint ArmAbs64 = 257u;
        public static readonly uint ArmAbs32 = 2u;
        public static readonly uint ArmAbs16 = IntPtr.Size == 8 ? 259u : 5u;
        public static readonly uint ArmTlsDtpMod = IntPtr.Size == 8 ? 1028u : 17u;
        public static readonly uint ArmTlsDtpOff = IntPtr.Size == 8 ? 1029u : 18u;

        public RelocationType(ulong value)
        {
            // In an unchecked context the cast drops the upper 32 bits, so 0x1_0000_0008 is stored
            // as 8 and IsRelative() returns true.
            _value = (uint)value;
        }

        /// <summary>
        /// When arm is false, as by default, the check uses the non-ARM constants; each Is method
        /// below follows the same pattern.
        /// </summary>
        public bool IsNone(bool arm = false)
        {
            if (arm)
            {
                return _value == ArmNone;
            }

            return _value == None;
        }

        public bool IsRelative(bool arm = false)
        {
            if (arm)
            {
                return _value == ArmRelative;
            }

            return _value == Relative;
        }

        public bool IsGlobDat(bool arm = false)
        {
            if (arm)
            {
                return _value == ArmGlobDat;
            }

            return _value == GlobDat;
        }

        public bool IsJumpSlot(bool arm = false)
        {
            if (arm)
            {
                return _value == ArmJumpSlot;
            }

            return _value == JumpSlot;
        }

        public bool IsAbs64(bool arm = false)
        {
            // In a 32-bit process this returns false whatever the value or flag, so a stored 1
            // counts as Abs64 only in a 64-bit process.
            if (IntPtr.Size != 8)
            {
                return false;
            }

            if (arm)
            {
                return _value == ArmAbs64;
            }

            return _value == Abs64;
        }

        public bool IsAbs32(bool arm = false)
        {
            // This mirrors IsAbs64: a stored 1 with arm false is Abs32 only when IntPtr.Size is 4.
            // In a 64-bit process the same value reports IsAbs32 false and IsAbs64 true.
            if (IntPtr.Size != 4)
            {
                return false;
            }

            if (arm)
            {
                return _value == ArmAbs32;
            }

            return _value == Abs32;
        }

        public bool IsAbs16(bool arm = false)
        {
            if (arm)
            {
                return _value == ArmAbs16;
            }

            return _value == Abs16;
        }

        public bool IsTlsDtpMod(bool arm = false)
        {
            if (arm)
            {
                return _value == ArmTlsDtpMod;
            }

            return _value == TlsDtpMod;
        }

        public bool IsTlsDtpOff(bool arm = false)
        {
            if (arm)
            {
                return _value == ArmTlsDtpOff;
            }

            return _value == TlsDtpOff;
        }

        public uint GetValue()
        {
            return _value;
        }

        /// <summary>
        /// The conversion goes through the constructor, so the same 32-bit truncation applies to
        /// implicit conversions.
        /// </summary>
        public static implicit operator RelocationType(ulong value)
        {
            return new RelocationType(value);
        }

        public static implicit operator uint(RelocationType type)
        {
            return type._value;
        }

        /// <summary>
        /// The stored uint is widened, so upper bits dropped at construction come back as zero.
        /// </summary>
        public static implicit operator ulong(RelocationType type)
        {
            return type._value;
        }

        /// <summary>
        /// Code table for 64-bit non-ARM targets; the 64-bit numbers of the readonly fields above
        /// are written as literals rather than read from these enums.
        /// </summary>
        private enum X64Relocation : uint
        {
            None = 0u,
            Abs64 = 1u,
            Pc32 = 2u,
            Got32 = 3u,
            Plt32 = 4u,
            Copy = 5u,
            GlobDat = 6u,
            JumpSlot = 7u,
            Relative = 8u,
            GotPcRel = 9u,
            Abs32 = 10u,
            Abs32Signed = 11u,
            Abs16 = 12u,
            Pc16 = 13u,
            Abs8 = 14u,
            Pc8 = 15u,
            TlsDtpMod = 16u,
            TlsDtpOff = 17u,
            Pc64 = 24u,
            GotOff64 = 25u,
            GotPc32 = 26u,
            Size32 = 32u,
            Size64 = 33u,
        }

        private enum ArmRelocation : uint
        {
            None = 0u,
            Abs32 = 2u,
            Abs16 = 5u,
            Abs12 = 6u,
            TlsDtpMod = 17u,
            TlsDtpOff = 18u,
            Copy = 20u,
            GlobDat = 21u,
            JumpSlot = 22u,
            Relative = 23u,
            RRel32 = 252u,
        }

        private enum Arm64Relocation : uint
        {
            None = 0u,
            Abs64 = 257u,
            Abs16 = 259u,
            Copy = 1024u,
            GlobDat = 1025u,
            JumpSlot = 1026u,
            Relative = 1027u,
            TlsDtpMod = 1028u,
            TlsDtpOff = 1029u,
        }

        private enum X86Relocation : uint
        {
            None = 0u,
            Abs32 = 1u,
            Pc32 = 2u,
            Got32 = 3u,
            Plt32 = 4u,
            Copy = 5u,
            GlobDat = 6u,
            JumpSlot = 7u,
            Relative = 8u,
            GotOff = 9u,
            GotPc = 10u,
            Abs32Plt = 11u,
            Abs16 = 20u,
            Pc16 = 21u,
            Abs8 = 22u,
            Pc8 = 23u,
            TlsDtpMod = 35u,
            TlsDtpOff = 36u,
            Size32 = 38u,
        }
    }
}
