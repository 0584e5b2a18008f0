public partial struct RelocationType
{
    /// <summary>
    /// Codes for 32-bit x86; they match the values the static constructor assigns to the X86 fields
    /// when IntPtr.Size is 4, such as 20 for X86Abs16 and 35 for X86TlsModuleId.
    /// </summary>
    private enum X86Kind : uint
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
        TlsDtpMod32 = 35u,
        TlsDtpOff32 = 36u,
        Size32 = 38u
    }

    /// <summary>
    /// 32-bit ARM codes, matching what the Arm fields receive with 4-byte pointers, such as 23 for
    /// ArmRelative and 2 for ArmAbs32.
    /// </summary>
    private enum ArmKind : uint
    {
        None = 0u,
        Abs32 = 2u,
        Abs16 = 5u,
        Abs12 = 6u,
        TlsDtpMod32 = 17u,
        TlsDtpOff32 = 18u,
        Copy = 20u,
        GlobDat = 21u,
        JumpSlot = 22u,
        Relative = 23u,
        RRel32 = 252u
    }

    /// <summary>
    /// 64-bit ARM codes; the Arm fields take these when IntPtr.Size is 8, such as 1027 for
    /// ArmRelative and 257 for ArmAbs64.
    /// </summary>
    private enum Arm64Kind : uint
    {
        None = 0u,
        Abs64 = 257u,
        Abs16 = 259u,
        Copy = 1024u,
        GlobDat = 1025u,
        JumpSlot = 1026u,
        Relative = 1027u,
        TlsDtpMod64 = 1028u,
        TlsDtpRel64 = 1029u
    }

    /// <summary>
    /// x86-64 codes, used by the X86 fields when pointers are 8 bytes; Abs64 here shares the value
    /// 1 with Abs32 in the 32-bit x86 table.
    /// </summary>
    private enum X64Kind : uint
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
        Abs32S = 11u,
        Abs16 = 12u,
        Pc16 = 13u,
        Abs8 = 14u,
        Pc8 = 15u,
        DtpMod64 = 16u,
        DtpOff64 = 17u,
        Pc64 = 24u,
        GotOff64 = 25u,
        GotPc32 = 26u,
        Size32 = 32u,
        Size64 = 33u
    }
}
