/// <summary>
/// Declares internal flag sets and value lists, several of whose members are masks built from other
/// members of the same enum.
/// </summary>
[System.Flags]
internal enum AccessFlags : uint
{
    Flag1 = 1u,
    Flag2 = 2u,
    Flag3 = 4u,
    Flag4 = 8u,
    Flag5 = 16u,
    Flag6 = 32u,
    Flag7 = 64u,
    Flag8 = 128u,
    Flag9 = 256u,
    Flag10 = 512u,
    Flag11 = 1024u,
    Flag12 = 2048u,
    Flag13 = 4096u,
    Flag14 = 8192u,
    Flag15 = 16384u,
    Flag16 = 32768u,
    DontUsePatternStyle = 65536u,
    DontUsePatternColor = 131072u,
    DontUsePatternBackground = 262144u,
    /// <summary>
    /// Equals DontUsePatternColor | DontUsePatternBackground (131072 + 262144).
    /// </summary>
    MidMask = 393216u,
    /// <summary>
    /// Covers bits 22 to 25 (0x3C00000), just above the bits set in Defaults.
    /// </summary>
    HighMaskA = 62914560u,
    /// <summary>
    /// Covers bits 26 to 30 (0x7C000000), so it includes HasFont, Flag21, HasBorder, HasPattern and
    /// Flag24.
    /// </summary>
    HighMaskB = 2080374784u,
    HasFont = 67108864u,
    Flag21 = 134217728u,
    HasBorder = 268435456u,
    HasPattern = 536870912u,
    Flag24 = 1073741824u,
    Flag25 = 2147483648u,
    /// <summary>
    /// Sets bits 0 to 21, every flag up to DontUsePatternBackground.
    /// </summary>
    Defaults = 0x003FFFFFu,
    /// <summary>
    /// Equals Flag11 through Flag14 (1024 + 2048 + 4096 + 8192).
    /// </summary>
    DontUseBorderSides = 0x3C00u,
    DontUseBorderLine = 0xC000u,
}

internal enum PropertyValueType
{
    I2 = 2,
    I4 = 3,
    Bool = 11,
    Variant = 12,
    Unknown = 13,
    LPStr = 30,
    FileTime = 64,
    Blob = 65,
}

[System.Flags]
internal enum OptionFlags : short
{
    None = 0,
    Hidden = 1,
    Function = 2,
    VbProcedure = 4,
    Xlm = 8,
    Option5 = 16,
    BuiltIn = 32,
    Option13 = 4096,
}

internal enum SelectionKind : byte
{
    Storage = 1,
    Stream = 2,
    RootStorage = 5,
}

internal enum PriorityLevel : byte
{
    Hidden = 1,
    Collapsed = 2,
    PageBreak = 4,
    CustomSize = 8,
    SizeSet = 16,
}

[System.Flags]
internal enum StyleApplyFlags : byte
{
    Flag1 = 1,
    Format = 4,
    Font = 8,
    Alignment = 16,
    Border = 32,
    Fill = 64,
    Flag7 = 128,
    None = 0,
    /// <summary>
    /// 252 is 0xFC, every named flag from Format to Flag7; it leaves out Flag1 and the bit value 2.
    /// </summary>
    FlagsMask = 252,
}

internal enum StepKind : byte
{
    None = 0,
    Reference = 1,
    Value = 2,
    Array = 3,
}

internal enum Position : byte
{
    Before = 0,
    Current = 1,
    After = 2,
}

[System.Flags]
internal enum Options : byte
{
    None = 0,
    Number = 1,
    String = 2,
    Boolean = 4,
    Error = 16,
}

internal enum Stage : byte
{
    Initial = 0,
    Loading = 1,
    Ready = 2,
    Running = 3,
    Paused = 4,
    Closed = 5,
    Failed = 6,
}
