/*
 * Wraps a 32-bit relocation type code and reports which kind it is by comparing it with static
 * code fields that the static constructor fills in for the running process's pointer size. Callers
 * pass isArm to test against the ARM family, and the x86 family is used otherwise. Because
 * IntPtr.Size reflects the process and not the machine, a 32-bit process is checked against 32-bit
 * codes even on a 64-bit system.
 */
using System;

public partial struct RelocationType {
    /// <summary>
    /// Holds only the low 32 bits of the number it was built from.
    /// </summary>
    private uint value;
    public static readonly uint X86None;
    public static readonly uint X86Relative;
    public static readonly uint X86GlobDat;
    public static readonly uint X86JumpSlot;
    public static readonly uint X86Abs64;
    public static readonly uint X86Abs32;
    public static readonly uint X86Abs16;
    public static readonly uint X86TlsModuleId;
    public static readonly uint X86TlsOffset;
    public static readonly uint ArmNone;
    public static readonly uint ArmRelative;
    public static readonly uint ArmCopy;
    public static readonly uint ArmGlobDat;
    public static readonly uint ArmJumpSlot;
    public static readonly uint ArmAbs64;
    public static readonly uint ArmAbs32;
    public static readonly uint ArmAbs16;
    public static readonly uint ArmTlsModuleId;
    public static readonly uint ArmTlsOffset;

    /// <summary>
    /// In the default unchecked context the cast keeps only the low 32 bits, so 0x1_0000_0008
    /// becomes 8, and IsRelative then reports a match.
    /// </summary>
    public RelocationType(ulong value) => 
        this.value = (uint) value;

    public bool IsNone(bool isArm = false)
    {
        return isArm ? (this.value == ArmNone) : (this.value == X86None);
    }

    public bool IsRelative(bool isArm = false)
    {
        return isArm ? (this.value == ArmRelative) : (this.value == X86Relative);
    }

    public bool IsGlobDat(bool isArm = false)
    {
        return isArm ? (this.value == ArmGlobDat) : (this.value == X86GlobDat);
    }

    public bool IsJumpSlot(bool isArm = false)
    {
        return isArm ? (this.value == ArmJumpSlot) : (this.value == X86JumpSlot);
    }

    /// <summary>
    /// X86Abs64 and X86Abs32 are both 1, so this pointer-size guard is the only thing that tells
    /// them apart: in a 32-bit process a value of 1 is reported as Abs32 and never as Abs64.
    /// </summary>
    public bool IsAbs64(bool isArm = false)
    {
        if (IntPtr.Size != 8)
        {
            return false;
        }
        return isArm ? (this.value == ArmAbs64) : (this.value == X86Abs64);
    }

    public bool IsAbs32(bool isArm = false)
    {
        if (IntPtr.Size != 4)
        {
            return false;
        }
        return isArm ? (this.value == ArmAbs32) : (this.value == X86Abs32);
    }

    public bool IsAbs16(bool isArm = false)
    {
        return isArm ? (this.value == ArmAbs16) : (this.value == X86Abs16);
    }

    public bool IsTlsModuleId(bool isArm = false)
    {
        return isArm ? (this.value == ArmTlsModuleId) : (this.value == X86TlsModuleId);
    }

    public bool IsTlsOffset(bool isArm = false)
    {
        return isArm ? (this.value == ArmTlsOffset) : (this.value == X86TlsOffset);
    }

    public uint GetValue() => 
        this.value;

    /// <summary>
    /// Goes through the constructor, so the same 32-bit truncation applies.
    /// </summary>
    public static implicit operator RelocationType(ulong value) => 
        new RelocationType(value);

    public static implicit operator uint(RelocationType type) => 
        type.value;

    public static implicit operator ulong(RelocationType type) => 
        type.value;

    /// <summary>
    /// Runs once, before the struct is first used; each ternary picks the 64-bit code when
    /// IntPtr.Size is 8 and the 32-bit code otherwise, so ArmRelative becomes 1027 or 23.
    /// </summary>
    static RelocationType()
    {
        X86None = 0u;
        X86Relative = 8u;
        X86GlobDat = 6u;
        X86JumpSlot = 7u;
        X86Abs64 = 1u;
        X86Abs32 = 1u;
        X86Abs16 = (uint) ((IntPtr.Size == 8) ? 12 : 20);
        X86TlsModuleId = (uint) ((IntPtr.Size == 8) ? 16 : 35);
        X86TlsOffset = (uint) ((IntPtr.Size == 8) ? 17 : 36);
        ArmNone = 0u;
        ArmRelative = (uint) ((IntPtr.Size == 8) ? 1027 : 23);
        ArmCopy = (uint) ((IntPtr.Size == 8) ? 1024 : 20);
        ArmGlobDat = (uint) ((IntPtr.Size == 8) ? 1025 : 21);
        ArmJumpSlot = (uint) ((IntPtr.Size == 8) ? 1026 : 22);
        ArmAbs64 = 257u;
        ArmAbs32 = 2u;
        ArmAbs16 = (uint) ((IntPtr.Size == 8) ? 259 : 5);
        ArmTlsModuleId = (uint) ((IntPtr.Size == 8) ? 1028 : 17);
        ArmTlsOffset = (uint) ((IntPtr.Size == 8) ? 1029 : 18);
    }
}
