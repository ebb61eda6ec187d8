/*
 * Declares the public and internal enumerations of the C1.Excel workbook model, plus the progress
 * event delegate. They cover alignment, borders, fills, fonts, validation, conditional formatting,
 * shapes, views and calculation. Most are backed by byte, short or ushort rather than int, and
 * several reserve 255 as an Undefined or Unknown value outside their normal range.
 */
namespace C1.Excel
{
    /// <summary>
    /// Value 1 is not named, so casting 1 yields an unnamed AnchorType.
    /// </summary>
    internal enum AnchorType : ushort
    {
        Default = 0,
        Picture = 2,
        Comment = 3,
    }

    public enum CalculationMode
    {
        Manual = 0,
        Auto = 1,
        AutoNoTable = 2,
    }

    public enum CompatibilityMode
    {
        Excel2003 = 0,
        Excel2007 = 1,
        NoLimits = 2,
    }

    public enum ConsolidationFunction
    {
        Sum = 0,
        Count = 1,
        Average = 2,
        Max = 3,
        Min = 4,
        Product = 5,
        CountNums = 6,
        StdDev = 7,
        StdDevp = 8,
        Var = 9,
        Varp = 10,
    }

    public enum IMEModeType
    {
        NoControl = 0,
        On = 1,
        Off = 2,
        Disabled = 3,
        Hiragana = 4,
        FullKatakana = 5,
        HalfKatakana = 6,
        FullAlpha = 7,
        HalfAlpha = 8,
        FullHangul = 9,
        HalfHangul = 10,
    }

    public enum ImageScaling
    {
        None = 0,
        Clip = 1,
        Scale = 2,
        Stretch = 3,
    }

    /// <summary>
    /// The members are sparse: 75, 201 and 202 sit far from 0 to 2, so a range check cannot stand
    /// in for Enum.IsDefined.
    /// </summary>
    internal enum ShapeType : ushort
    {
        None = 0,
        Rectangle = 1,
        RoundRectangle = 2,
        PictureFrame = 75,
        HostControl = 201,
        TextBox = 202,
    }

    public enum ViewLayout
    {
        Normal = 0,
        PageBreakPreview = 1,
        PageLayout = 2,
    }

    /// <summary>
    /// Undefined is 255, the highest byte value, and is kept apart from the contiguous 0 to 6 range
    /// of real alignments.
    /// </summary>
    public enum XLAlignHorz : byte
    {
        Undefined = 255,
        General = 0,
        Left = 1,
        Center = 2,
        Right = 3,
        Fill = 4,
        Justify = 5,
        Selection = 6,
    }

    /// <summary>
    /// As in XLAlignHorz, Undefined is 255 and the real values run from 0 to 3.
    /// </summary>
    public enum XLAlignVert : byte
    {
        Undefined = 255,
        Top = 0,
        Center = 1,
        Bottom = 2,
        Justify = 3,
    }

    public enum XLComparisonOperator : byte
    {
        /// <summary>
        /// NoComparision and Between both equal 0, so they compare equal and converting 0 to a
        /// string may give either name; the other operators run from 1 to 7.
        /// </summary>
        NoComparision = 0,
        Between = 0,
        NotBetween = 1,
        Equal = 2,
        NotEqual = 3,
        GreaterThan = 4,
        LessThan = 5,
        GreaterThanOrEqual = 6,
        LessThanOrEqual = 7,
    }

    /// <summary>
    /// Unlike XLComparisonOperator, None takes 0 here and every operator is shifted up by one, so
    /// Between is 1; a direct cast between the two enums maps 1 to NotBetween, so convert by name
    /// or by an explicit mapping.
    /// </summary>
    public enum XLConditionalFormattingOperator : byte
    {
        None = 0,
        Between = 1,
        NotBetween = 2,
        Equal = 3,
        NotEqual = 4,
        GreaterThan = 5,
        LessThan = 6,
        GreaterThanOrEqual = 7,
        LessThanOrEqual = 8,
    }

    /// <summary>
    /// No member has the value 0, so default(XLConditionalFormattingType) is unnamed; Unknown at
    /// 255 sits outside the 1 to 15 range.
    /// </summary>
    public enum XLConditionalFormattingType : byte
    {
        CellIs = 1,
        Expression = 2,
        EndsWith = 3,
        ContainsText = 4,
        TimePeriod = 5,
        DuplicateValues = 6,
        Top10 = 7,
        Top10Percent = 8,
        Bottom10 = 9,
        Bottom10Percent = 10,
        AboveAverage = 11,
        BelowAverage = 12,
        ColorScale = 13,
        DataBar = 14,
        IconSet = 15,
        Unknown = 255,
    }

    /// <summary>
    /// Because this is a flags enum, Forward | Backward gives 3 and marks both diagonals.
    /// </summary>
    [System.Flags]
    public enum XLDiagonalFlags : byte
    {
        None = 0,
        Forward = 1,
        Backward = 2,
    }

    public enum XLErrorStyle : byte
    {
        Stop = 0,
        Warning = 1,
        Information = 2,
    }

    public enum XLFontScript : byte
    {
        None = 0,
        Superscript = 1,
        Subscript = 2,
    }

    /// <summary>
    /// Starts at 1 with no zero member, so default(XLHorizTextAlign) is an unnamed 0.
    /// </summary>
    public enum XLHorizTextAlign : short
    {
        Left = 1,
        Center = 2,
        Right = 3,
        Justify = 4,
    }

    public enum XLLineStyle : byte
    {
        None = 0,
        Thin = 1,
        Medium = 2,
        Dashed = 3,
        Dotted = 4,
        Thick = 5,
        Double = 6,
        Hair = 7,
        MediumDashed = 8,
        ThinDashDotted = 9,
        MediumDashDotted = 10,
        ThinDashDotDotted = 11,
        MediumDashDotDotted = 12,
        SlantedMediumDashDotted = 13,
    }

    public enum XLPattern : byte
    {
        None = 0,
        Solid = 1,
        Gray50 = 2,
        Gray75 = 3,
        Gray25 = 4,
        HorizontalStripe = 5,
        VerticalStripe = 6,
        ReverseDiagonalStripe = 7,
        DiagonalStripe = 8,
        DiagonalCrosshatch = 9,
        ThickDiagonalCrosshatch = 10,
        ThinHorizontalStripe = 11,
        ThinVerticalStripe = 12,
        ThinReverseDiagonalStripe = 13,
        ThinDiagonalStripe = 14,
        ThinHorizontalCrosshatch = 15,
        ThinDiagonalCrosshatch = 16,
        Gray12 = 17,
        Gray06 = 18,
    }

    public enum XLPictureViewType
    {
        Auto = 0,
        GrayScale = 1,
        BlackAndWhite = 2,
    }

    public delegate void XLProgressEventHandler(object sender, XLProgressEventArgs e);

    public enum XLRangeType : byte
    {
        Default = 0,
        Indirect = 1,
        Offset = 2,
        Name = 3,
        Text = 4,
        Formula = 5,
    }

    public enum XLReadingDirection : byte
    {
        Context = 0,
        LeftToRight = 1,
        RightToLeft = 2,
    }

    public enum XLReferenceMode : short
    {
        A1 = 0,
        R1C1 = 1,
    }

    public enum XLReferenceType : byte
    {
        Absolute = 0,
        Relative = 1,
    }

    public enum XLShapeDashedLineStyle
    {
        Solid = 0,
        Dash = 1,
        Dot = 2,
        DashDot = 3,
        DashDotDot = 4,
        SquareDot = 5,
        ShortDash = 6,
        LongDash = 7,
        ShortDashDot = 8,
        LongDashDot = 9,
        LongDashDotDot = 10,
    }

    public enum XLShapeLineStyle
    {
        Simple = 0,
        Double = 1,
        ThickThin = 2,
        ThinThick = 3,
        Triple = 4,
    }

    public enum XLTextOrientation : short
    {
        Default = 0,
        TopToBottom = 1,
        RightRotation = 2,
        LeftRotation = 3,
    }

    /// <summary>
    /// The two accounting styles use 33 and 34 rather than continuing from 2, so the values are not
    /// contiguous.
    /// </summary>
    public enum XLUnderlineStyle : byte
    {
        None = 0,
        Single = 1,
        Double = 2,
        SingleAccounting = 33,
        DoubleAccounting = 34,
    }

    public enum XLValidationType : byte
    {
        None = 0,
        Whole = 1,
        Decimal = 2,
        List = 3,
        Date = 4,
        Time = 5,
        TextLength = 6,
        Custom = 7,
    }

    /// <summary>
    /// Starts at 1 and is backed by short, so default(XLVertTextAlign) is an unnamed 0.
    /// </summary>
    public enum XLVertTextAlign : short
    {
        Top = 1,
        Center = 2,
        Bottom = 3,
        Justify = 4,
    }
}
