/*
 * Models an Excel workbook: its sheets, fonts, styles, number formats, palette and theme colors,
 * named ranges and external references. It reads and writes the workbook as BIFF8 compound files,
 * OpenXML packages or CSV. A BIFF load runs BeginLoad, which empties the lookup tables so
 * positions match file indexes, then fills them from the globals records, reads each sheet
 * substream, and releases the tables in EndLoad. Every save runs PrepareSave, which rebuilds the
 * font, style, format and shared-string tables from the current cells, then a BIFF or OpenXML
 * writer, then EndSave, which clears the tables and removes shapes added for the save. Loading and
 * saving both report through one Progress event, throttled to whole percents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace C1.Excel
{
	/// <summary>
	/// Component corresponding to an Excel workbook. Provides 
	/// properties for reading and setting several global Excel options, 
	/// and a Sheets collection with all the workbook spreadsheets.
	/// </summary>
	[DesignTimeVisible(false)]
	[DesignerCategory("Data")]
	[ToolboxItem(false)]
	[ClassMarker]
    public class C1XLBook : Component, ICloneable
	{
		#region ** fields
		// the main data in the workbook: sheet collection
		internal XLSheetCollection sheets;

		// number formats by index
		internal Dictionary<short, string> builtinFormatNames;

		// cached strings table (SST)
		internal SharedStringTable sharedStrings;

		// styles
		internal StyleCollection styleTable;
		/// <summary>
		/// IndexEntry records in load order: filled from Style records while reading BIFF, replaced
		/// by a fixed built-in list in PrepareSave, and written after the XF records. EndLoad and
		/// EndSave both empty this list.
		/// </summary>
		internal List<IndexEntry> formatRecords;

		// external sheet references and external names
		internal List<TripleIndex> externSheets;
		/// <summary>
		/// Defined names of external links read from BIFF; on save, an add-in name is written
		/// preceded by its own SupBook record.
		/// </summary>
		internal List<DefinedName> externNames;

		// fonts
		internal XLFontCollection fontTable;
		/// <summary>
		/// The current default font; ResetState also puts it at position 0 of the font table, and
		/// PrepareSave puts it at positions 0 to 4. Changes made through DefaultFont go through
		/// SetDefaultFont, so the character width and the column widths follow it.
		/// </summary>
		internal XLFont baseFont;

		// character width (twips) for the default font
		internal ushort charWidthTwips;

		// name of the user who last modified the workbook
		internal string authorName;

		// formula calculation options
		internal CalculationMode calcMode;
		/// <summary>
		/// True when the workbook's Date1904 record holds 1; ResetState sets it back to false.
		/// </summary>
		internal bool date1904;
		internal bool colorFlag;

		// preserve formulas
		internal bool keepFormulasFlag;

		// cached external references of the whole workbook
		private RecordSequence externCacheRecords;

		// opaque data of the whole workbook
		private RecordSequence opaqueRecords;

		// opaque data of the non-worksheet substreams
		private List<RecordSequence> sheetOpaqueRecords;
		/// <summary>
		/// Text of the compound file's XML stream. A BIFF save writes it back as a UTF-8 XML stream
		/// only when it is not null or whitespace, and reading a BookExt record sets it to empty.
		/// </summary>
		private string customXml;

		/// <summary>
		/// True between BeginLoad and EndLoad and exposed through IsLoading. A BIFF load with
		/// fillSheets false never reaches EndLoad, so the flag stays set.
		/// </summary>
		internal bool loadingFlag;
		/// <summary>
		/// Separator set by the caller; when it is null or empty, ListSeparator falls back to the
		/// current culture's list separator.
		/// </summary>
		internal string listSeparatorOverride;
		internal List<GrapeCity.Documents.Drawing.Image> images;
		internal List<GrapeCity.Documents.Drawing.Image> previewImages;

		// script fonts
		private Dictionary<string, string> fontSchemeMap;
		/// <summary>
		/// Script code to font name, built from the first font column of the script table; see
		/// EnsureScriptFonts.
		/// </summary>
		private Dictionary<string, string> fontSchemeMapAsian;

		// named range collection
		internal XLNamedRangeCollection namedRangeStore;
		/// <summary>
		/// Workbook-wide formula range cache. ResetState and Clone give it a new instance bound to
		/// that book, and EndLoad and EndSave both call CollectCellsExcept(null) on it.
		/// </summary>
		internal BookRangeCollection formulaCache;

		/// <summary>
		/// Number-format keys at or above this value are written as Format records by
		/// WriteBiffWorkbook; lower keys count as built-in and are not written.
		/// </summary>
		internal const int FirstUserFormatIndex = 176;
		internal const int MaxRecordLength = 8224;
		internal const bool IsLegacyCompatible = true;

		/// <summary>
		/// When true, loading keeps drawing records only as opaque data, because WriteOpaqueSheets
		/// skips building shapes. Saving then writes those records back without generating
		/// drawings, because PrepareOpaqueSheets skips DrawingWriter. The OpaqueBiff8 format turns
		/// it on for the length of one call.
		/// </summary>
		private bool opaqueCopy;
		private bool useDefaultCsvEncoding;
		private XLReferenceMode referenceMode;
		private FileFormat currentFormat;
		/// <summary>
		/// Byte length of the file or stream being loaded; it is handed to BiffReader when the
		/// workbook stream is parsed.
		/// </summary>
		private long fileLength;
		/// <summary>
		/// Static resolution for pixel and twip conversions, shared by every workbook in the
		/// process. An X of 0 means unset, and GetDpi then uses 96 by 96.
		/// </summary>
		private static PointF dpi;
		private string documentTitle;
		private Guid documentGuid;
		private byte[] customData;

		// compatibility mode
		internal CompatibilityMode compatibilityModeValue = CompatibilityMode.Excel2007;

		// color palette
		private List<Color> paletteColors = new List<Color>();
		/// <summary>
		/// ThemeName reports the first key of this map, so one theme entry is the working one;
		/// ResetState empties the map.
		/// </summary>
		private readonly Dictionary<string, Color[]> themeColors = new Dictionary<string, Color[]>(); // theme name -> theme colors

		// progress status
		internal int lastReportedPercent = -1;

		internal Dictionary<string, byte[]> embeddedObjects = new Dictionary<string, byte[]>();
        #endregion

        #region ** static ctor
	    static C1XLBook()
	    {
	        // Exceptions from StaticInitialize are swallowed, so the type initializer cannot fail
	        // and leave the class unusable.
	        try
	        {
	            StaticInitialize();
	        }
	        catch
	        {
	        }
	    }
		static void StaticInitialize()
		{
		}
		#endregion

        #region ** ctor
        /// <summary>
        /// Default class constructor.
        /// </summary>
        public C1XLBook() : this(CompatibilityMode.Excel2007)
        {
        }

        /// <summary>
        /// Initializes a new workbook with the given compatibility mode.
        /// </summary>
        public C1XLBook(CompatibilityMode mode)
        {
            LicenseValidator.Validate();
            compatibilityModeValue = mode;
            // Clear runs ResetState and adds one sheet, so a new book always has a sheet to save.
            // The flags set after it are not touched by ResetState.
            Clear();
            keepFormulasFlag = true;
            UseDefaultCsvEncoding = true;
            UseTempStorage = true;
            CurrentFormat = FileFormat.OpenXml;
        }
        #endregion

        #region ** object model
        /// <summary>
        /// Gets a collection of <see cref="XLSheet"/> objects containing the worksheets 
        /// in an Excel file.
        /// </summary>
        /// <example>
        /// This code displays the number of non-null cells in the first worksheet:
        /// <code>
        /// C1XLBook c1book = new C1XLBook();
        /// c1book.Load("source.xls");
        /// Console.WriteLine("{0} cells in this sheet", c1book.Sheets[0].Cells.Count);
        /// </code>
        /// </example>
        [Browsable(false)]
        public XLSheetCollection Sheets
        {
            // Returns the collection that is current now. ResetState (through Clear or a BIFF
            // load) and Clone create new collections, so a reference taken before those calls no
            // longer reflects this book.
            get { return sheets; }
        }

        /// <summary>
        /// Gets or sets widely used default font for the component.
        /// </summary>
        public XLFont DefaultFont
        {
            get
            {
                return baseFont;
            }
            set
            {
                // Null becomes Arial 10, the same font ResetState installs. Setting the font
                // recomputes TwipsPerChar and may rescale the column widths.
                SetDefaultFont(value == null ? new XLFont("Arial", 10f) : value);
            }
        }

	    /// <summary>
	    /// Installs a new base font and recomputes charWidthTwips from a measured sample string. If
	    /// the book already had a nonzero width and the width changes, every column width is scaled
	    /// by old width over new width. Cell styles that held the previous base font instance are
	    /// then pointed at the new font.
	    /// </summary>
	    private void SetDefaultFont(XLFont newFont)
	    {
	        var prevFont = baseFont;
	        baseFont = newFont;
	        var dpiValue = GetDpi();
	        var twipsPerChar = charWidthTwips;
	        try
	        {
	            var text = "1234567890ABcdefgXYZ";
                var bounds = newFont.GetMeasure(text).Width;
                // The width is snapped to a step that depends on horizontal resolution: 15 twips
                // at 96 dpi or lower, 5 twips at 144 dpi or higher, and 10 twips in between.
                var roundedTwipsStep = dpiValue.X <= 96f ? 15 : dpiValue.X >= 144f ? 5 : 10;
                // The 20-character sample makes this the measured width times 20 divided by 20.
                // Example: a measured width of 140 gives 20 * 140 / 20 = 140.
                var measuredTwipsPerChar = 20f * bounds / text.Length;
	            // Rounds to the nearest multiple of the step. At 96 dpi, 140 / 15 = 9.33 rounds to
	            // 9, giving 135 twips. Math.Round sends exact halves to the even multiple.
	            charWidthTwips = (ushort)(roundedTwipsStep * Math.Round((double)(measuredTwipsPerChar / roundedTwipsStep)));
                // If rounding removed more than (FontSize * step)^3 / 42875 twips, one step is
                // added back. For a 10-point font at 96 dpi the limit is 150^3 / 42875 ≈ 78.7, so
                // the 5 twips lost in the example above leave 135 unchanged.
                if (measuredTwipsPerChar - charWidthTwips > Math.Pow((double)(newFont.FontSize * roundedTwipsStep), 3d) / 42875d)
                    charWidthTwips += (ushort)roundedTwipsStep; 
            }
            catch
            {
                // Fallback when measuring throws: FontSize * (960 + dpi X) / 100. For example, 10
                // * 1056 / 100 = 105.6, which the ushort cast truncates to 105.
                charWidthTwips = (ushort)(newFont.FontSize * (960f + dpiValue.X) / 100f);
            }

	        // fix cells in loaded workbook
            if (twipsPerChar > 0 && twipsPerChar != charWidthTwips)
            {
                // Runs only when there was a previous nonzero width and it changed, so the first
                // font assignment rescales nothing. Each positive column width is scaled in
                // integer arithmetic: a width of 2700 with 135 old and 150 new twips per character
                // becomes 2700 * 135 / 150 = 2430.
                foreach (XLSheet sheet in Sheets)
	            { 
                    for (int i = 0; i < sheet.Columns.Count; i++)
                    {
                        var width = sheet.Columns[i].width;
                        if (width > 0)
                            sheet.Columns[i].width = (ushort)(width * twipsPerChar / charWidthTwips);
                    }
	                // Visits every row index against every column index, so the cost is rows times
	                // columns even on sparse sheets. Missing cells and cells without a style are
	                // skipped.
	                for (int iy = 0; iy < sheet.Rows.Count; iy++)
	                {
	                    for (int ix = 0; ix < sheet.Columns.Count; ix++)
	                    {
	                        var cell = sheet[iy, ix];
                            if (cell == null)
	                            continue;
	                        var style = cell.Style;
	                        if (style == null)
	                            continue;
                            // Only a style whose Font is the very object that was the previous
                            // base font is retargeted; a different font object with equal settings
                            // keeps its font.
                            if (ReferenceEquals(style.Font, prevFont))
                                style.Font = baseFont;
	                    }
	                }
	            }
            }
	    }
        /// <summary>
        /// When false, WriteBiffWorkbook leaves out the cached external reference records read from
        /// the file.
        /// </summary>
        [DefaultValue(true)]
        [Description("Specifies whether the component should preserve formulas when loading and saving XLS/XLSX files.")]
        public bool KeepFormulas
        {
            get { return keepFormulasFlag; }
            set { keepFormulasFlag = value; }
        }
        [DefaultValue(false)]
        [Description("Specifies whether the component should copy non-main BIFF records as opaque when loading and saving XLS files.")]
        public bool OpaqueCopy
        {
            get { return opaqueCopy; }
            set { opaqueCopy = value; }
        }
        /// <summary>
        /// Clears all book data.
        /// </summary>
        public void Clear()
        {
            // ResetState replaces every table and the sheet collection, then one empty sheet is
            // added, because PrepareSave and WriteBiffWorkbook throw on a book without sheets.
            ResetState();

            // add the first workbook sheet
            this.Sheets.Add();
        }

        /// <summary>
        /// Clears all opaque data.
        /// </summary>
        public void ClearOpaqueData()
        {
            // Drops the book-level opaque records and each sheet's SheetObjects; chart substreams
            // kept in sheetOpaqueRecords are left as they are.
            opaqueRecords = null;
            foreach (object sheet in sheets)
                ((XLSheet)sheet).SheetObjects = null;
        }

        /// <summary>
        /// Gets or sets the name that Excel uses to identify the user who last modified the workbook.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Author
        {
            get { return authorName; }
            set { authorName = value; }
        }

        /// <summary>
        /// Gets or sets the list separator; the current culture's separator is used when none is set.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	    public string ListSeparator
	    {
            get
            {
                // An empty string counts as unset, so assigning "" also brings back the culture
                // separator.
                if (!string.IsNullOrEmpty(listSeparatorOverride))
                    return listSeparatorOverride;
                return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            }
            set
            {
                listSeparatorOverride = value;
            }
	    }

        /// <summary>
        /// Gets or sets a value indicating whether to use Default Windows encoding for CSV files.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool UseDefaultCsvEncoding
        {
            get { return useDefaultCsvEncoding; }
            set { useDefaultCsvEncoding = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether <see cref="C1XLBook"/> should temporarily save large RTF cell text to disk.
        /// Set to <c>false</c> to keep RTF string data in memory.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool UseTempStorage { get; set; }

        /// <summary>
        /// Gets character width in twips for the default font.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int TwipsPerChar
        {
            get
            {
                // Recomputed by SetDefaultFont whenever the default font changes; it is 0 only
                // before the first font has been set.
                return charWidthTwips;
            }
        }

        /// <summary>
        /// Gets or sets the calculation mode for recalculated formulas in the <c>C1XLBook</c> instance.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public CalculationMode CalculationMode
        {
            get
            {
                return calcMode;
            }
            set
            {
                calcMode = value;
            }
        }

        /// <summary>
        /// Gets collection that represents the named ranges in the <c>C1XLBook</c> instance
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public XLNamedRangeCollection NamedRanges
        {
            get { return namedRangeStore; }
        }

        /// <summary>
        /// Gets a collection that contains up to 56 colors for this workbook in the form of an array of <see cref="Color"/> objects
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IReadOnlyList<Color> Palette
        {
            get
            {
                return paletteColors;
            }
            set
            {
                // Assigning goes through SetCustomPalette with saveOriginal true. A list that
                // already starts with the eight fixed entries is stored as given; otherwise those
                // eight are put in front. Style colors from the standard palette are remapped in
                // both cases.
                SetCustomPalette(value, true);
            }
        }

        /// <summary>
        /// Gets or sets XLReferenceMode value
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public XLReferenceMode ReferenceMode
        {
            get { return referenceMode; }
            set { referenceMode = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the workbook is loading.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsLoading
        {
            get { return loadingFlag; }
        }

        /// <summary>
        /// Determines the limits on sheet size and the number of styles allowed per workbook.
        /// </summary>
        [DefaultValue(CompatibilityMode.Excel2003)]
        [Description("Determines the limits on sheet size and the number of styles allowed per workbook.")]
        public CompatibilityMode CompatibilityMode
        {
            // Loading overwrites this value: BIFF loads set Excel2003 and OpenXML loads set
            // Excel2007.
            get
            {
                return compatibilityModeValue;
            }
            set
            {
                compatibilityModeValue = value;
            }
        }

        // working format for loading / saving
        internal FileFormat CurrentFormat
        {
            get { return currentFormat; }
            set
            {
                currentFormat = value;
            }
        }
        /// <summary>
        /// The row, column and style limits follow the current CompatibilityMode through the
        /// MaxRowsFor, MaxColumnsFor and MaxStylesFor tables.
        /// </summary>
        internal int MaxRows
        {
            get
            {
                return MaxRowsFor(CompatibilityMode);
            }
        }

        internal int MaxColumns
        {
            get
            {
                return MaxColumnsFor(CompatibilityMode);
            }
        }

        internal int MaxStyles
        {
            get
            {
                return MaxStylesFor(CompatibilityMode);
            }
        }

        /// <summary>
        /// Rows per sheet: 2^30 with NoLimits, 65536 for Excel2003, and 1048576 for Excel2007 or
        /// any other value.
        /// </summary>
        internal static int MaxRowsFor(CompatibilityMode mode)
        {
            switch (mode)
            {
                case CompatibilityMode.NoLimits:
                    return 1 << 30;
                case CompatibilityMode.Excel2003:
                    return 1 << 16;
                case CompatibilityMode.Excel2007:
                default:
                    return 1048576;
            }
        }

        /// <summary>
        /// Columns per sheet: 65533 with NoLimits, 256 for Excel2003, and 18278 for Excel2007 or
        /// any other value.
        /// </summary>
        internal static int MaxColumnsFor(CompatibilityMode mode)
        {
            switch (mode)
            {
                case CompatibilityMode.NoLimits:
                    return 65533;
                case CompatibilityMode.Excel2003:
                    return 256;
                case CompatibilityMode.Excel2007:
                default:
                    return 18278;
            }
        }

        /// <summary>
        /// Styles per book: 2^30 with NoLimits, 4050 for Excel2003, and 65536 for Excel2007 or any
        /// other value.
        /// </summary>
        private static int MaxStylesFor(CompatibilityMode mode)
        {
            switch (mode)
            {
                case CompatibilityMode.NoLimits:
                    return 1 << 30;
                case CompatibilityMode.Excel2003:
                    return 4050;
                case CompatibilityMode.Excel2007:
                default:
                    return 1 << 16;
            }
        }

        private bool CheckCompatibilityMode(CompatibilityMode comp)
        {
            return CheckCompatibility(MaxRowsFor(comp), MaxColumnsFor(comp), MaxStylesFor(comp));
        }

        /// <summary>
        /// Throws ArgumentException when the style table, or any sheet's row or column count, is
        /// over the given limits; otherwise returns true. The style count is that of the current
        /// table, which EndLoad and EndSave leave empty.
        /// </summary>
        private bool CheckCompatibility(int maxRows, int maxCols, int maxStyles)
        {
            // # of styles, # of rows, # of columns
            if (styleTable.Count > maxStyles)
                throw new ArgumentException(ExceptionMessages.TooManyStyles);
            foreach (XLSheet sh in Sheets)
            {
                if (sh.Rows.Count > maxRows)
                    throw new ArgumentException(ExceptionMessages.TooManyRowsForFormat);
                if (sh.Columns.Count > maxCols)
                    throw new ArgumentException(ExceptionMessages.TooManyColumnsForFormat);
            }
            return true;
        }

        /// <summary>
        /// Unless the book is set to NoLimits, the limits come from the target format. Formats
        /// whose enum value is below 2 are checked against Excel2003 and the rest against
        /// Excel2007. A NoLimits book is checked against the NoLimits table for every format.
        /// </summary>
        private bool CheckCompatibility(FileFormat format)
        {
            var mode = CompatibilityMode;
            if (mode != CompatibilityMode.NoLimits)
                mode = (int)format < 2 ? CompatibilityMode.Excel2003 : CompatibilityMode.Excel2007;

            return CheckCompatibilityMode(mode);
        }

		/// <summary>
		/// Both map getters build their maps on first use, so readers never get null. A setter may
		/// assign null or an empty map; the next get rebuilds it.
		/// </summary>
		internal Dictionary<string, string> FontSchemeMap
		{
			get
			{
				EnsureScriptFonts();
				return this.fontSchemeMap;
			}
			set { this.fontSchemeMap = value; }
		}

        internal Dictionary<string, string> FontSchemeMapAsian
        {
            get
            {
                EnsureScriptFonts();
                return this.fontSchemeMapAsian;
            }
            set { this.fontSchemeMapAsian = value; }
        }

        /// <summary>
        /// Rebuilds whichever of the two script-font maps is null or empty, using one table of
        /// script code, first font and optional second font. A map that already has entries is kept
        /// as it is.
        /// </summary>
        internal void EnsureScriptFonts()
        {
            var hasSchemeMap = this.fontSchemeMap != null && this.fontSchemeMap.Count > 0;
            var hasAsianSchemeMap = this.fontSchemeMapAsian != null && this.fontSchemeMapAsian.Count > 0;
            if (hasSchemeMap && hasAsianSchemeMap)
                return;

            // Columns are the script code, the font used by FontSchemeMapAsian, and a font that
            // FontSchemeMap prefers when it is not empty. Rows whose second font is empty give
            // both maps the first font, and rows with both empty map to an empty name.
            string[,] schemes = new string[,]
                {
                    {"Grek", "", ""},
                    {"Cyrl", "", ""},
                    {"Jpan", "ＭＳ Ｐゴシック", ""},
                    {"Hang", "맑은 고딕", ""},
                    {"Hans", "宋体", ""},
                    {"Hant", "微軟正黑體", "新細明體"},
                    {"Arab", "Times New Roman", "Arial"},
                    {"Hebr", "Times New Roman", "Arial"},
                    {"Thai", "Angsana New", "Cordia New"},
                    {"Ethi", "Nyala", ""},
                    {"Beng", "Vrinda", ""},
                    {"Gujr", "Shruti", ""},
                    {"Khmr", "MoolBoran", "DaunPenh"},
                    {"Knda", "Tunga", ""},
                    {"Guru", "Raavi", ""},
                    {"Cans", "Euphemia", ""},
                    {"Cher", "Plantagenet Cherokee", ""},
                    {"Yiii", "Microsoft Yi Baiti", ""},
                    {"Tibt", "Microsoft Himalaya", ""},
                    {"Thaa", "MV Boli", ""},
                    {"Deva", "Mangal", ""},
                    {"Telu", "Gautami", ""},
                    {"Taml", "Latha", ""},
                    {"Syrc", "Estrangelo Edessa", ""},
                    {"Orya", "Kalinga", ""},
                    {"Mlym", "Kartika", ""},
                    {"Laoo", "DokChampa", ""},
                    {"Sinh", "Iskoola Pota", ""},
                    {"Mong", "Mongolian Baiti", ""},
                    {"Viet", "Times New Roman", "Arial"},
                };
	        if (this.fontSchemeMapAsian == null || this.fontSchemeMapAsian.Count == 0)
	        {
	            this.fontSchemeMapAsian = new Dictionary<string, string>();
	            for (int i = 0; i < schemes.GetLength(0); i++)
	                this.fontSchemeMapAsian.Add(schemes[i, 0], schemes[i, 1]);
	        }
            if (this.fontSchemeMap == null || this.fontSchemeMap.Count == 0)
            {
                this.fontSchemeMap = new Dictionary<string, string>();
                // Example: Arab maps to Times New Roman in the Asian map and to Arial here; Deva
                // has no second font, so both maps give Mangal.
                for (int i = 0; i < schemes.GetLength(0); i++)
                    this.fontSchemeMap.Add(schemes[i, 0], string.IsNullOrEmpty(schemes[i, 2]) ? schemes[i, 1] : schemes[i, 2]);
            }
        }

        /// <summary>
        /// Returns the first key the theme map enumerates, or Office when no theme colors are
        /// stored.
        /// </summary>
        internal string ThemeName
        {
            get
            {
                foreach (var item in themeColors.Keys)
                    return item;
                return "Office";
            }
        }
        /// <summary>
        /// Falls back to XLStyle.defaultPalette when the key is null or empty, not present, or
        /// mapped to null. A caller that changes the returned array must clone it first, as
        /// SetPaletteColor does, or it would change the shared default.
        /// </summary>
        internal Color[] GetPalette(string key)
        {
            if (!string.IsNullOrEmpty(key) && themeColors.ContainsKey(key) && themeColors[key] != null)
                return themeColors[key];
            return XLStyle.defaultPalette;
        }
        /// <summary>
        /// Stores a copy with exactly the default palette's length. Positions past the end of the
        /// input take the default color at the same index, and input entries beyond that length are
        /// dropped. Null stores the default array itself.
        /// </summary>
        internal void SetPalette(string key, Color[] value)
        {
            var defaultThemeColors = XLStyle.defaultPalette;
            if (value == null)
                value = defaultThemeColors;
            else
            {
                var newValue = new List<Color>();
                for (int i = 0; i < defaultThemeColors.Length; i++)
                {
                    if (i < value.Length)
                        newValue.Add(value[i]);
                    else
                        newValue.Add(defaultThemeColors[i]);
                }
                value = newValue.ToArray();
            }
            if (themeColors.ContainsKey(key))
                themeColors[key] = value;
            else
                themeColors.Add(key, value);
        }
        /// <summary>
        /// Maps the tag to a theme slot, with unknown tags giving slot 0, and reads that slot from
        /// the named theme, or from the default palette when the theme is not stored.
        /// </summary>
        internal Color GetPaletteColor(string tag, string themeName)
        {
            var themeIndex = GetThemeColorIndex(tag);
            return GetPalette(themeName)[themeIndex];
        }
        /// <summary>
        /// Changes one slot on a cloned array and stores the result only when the color differs.
        /// Setting the color a slot already has therefore creates no theme entry.
        /// </summary>
        internal void SetPaletteColor(string tag, string themeName, Color color)
        {
            var themeIndex = GetThemeColorIndex(tag);
            var colors = (Color[])GetPalette(themeName).Clone();
            if (colors[themeIndex] != color)
            {
                colors[themeIndex] = color;
                SetPalette(themeName, colors);
            }
        }
        /// <summary>
        /// Resolves a palette index against the current theme's colors (see ThemeName) through
        /// XLStyle.GetPaletteColor.
        /// </summary>
        internal Color GetColorByIndex(int index)
        {
            return XLStyle.GetPaletteColor(index, GetPalette(ThemeName));
        }

        // finds the theme color and tint that produce the given color
        internal bool TryFindNearestColor(Color color, out int index, out double tint)
        {
            // Tries each theme color in order. A color matches exactly, through an alpha-based
            // tint, or through one lightening tint shared by all three channels. The first entry
            // that passes one of these tests ends the search.
            tint = 0d;
            index = 0;
            var colors = GetPalette(ThemeName);
            for (int i = 0; i < colors.Length; i++)
            {
                if (color.Equals(colors[i]))
                {
                    tint = 0d;
                    index = i;
                    return true;
                }
                // A translucent color is treated as a tint of A / 255 - 1; for example A = 128
                // gives about -0.498. It is accepted only if XLStyle.ApplyTint reproduces the
                // color exactly.
                if (color.A < 255)
                {
                    double alphaTint = color.A / 255d - 1d;
                    if (XLStyle.ApplyTint(colors[i], alphaTint).Equals(color))
                    {
                        tint = alphaTint;
                        index = i;
                        return !double.IsNaN(tint);
                    }
                }
                else
                {
                    // For an opaque color, each channel gives the tint that would lighten the
                    // palette channel to the target: 1 - (256 - target) / (256 - palette).
                    // Example: palette 0 and target 128 give 1 - 128 / 256 = 0.5. The divisor is
                    // at least 1, since a channel is at most 255.
                    double tintR = 1d - (256d - color.R) / (256 - colors[i].R);
                    double tintG = 1d - (256d - color.G) / (256 - colors[i].G);
                    double tintB = 1d - (256d - color.B) / (256 - colors[i].B);
                    // A negative tint on any channel means the target is darker than the palette
                    // color there, so this entry is not a lightening tint of it.
                    if (!(tintR < 0d) && !(tintG < 0d) && !(tintB < 0d))
                    {
                        // Each channel's tolerance shrinks as its change grows: 0.5 / |1 + target
                        // - palette|. That is 0.5 / 129 ≈ 0.0039 for a change from 0 to 128, and
                        // 0.5 for an unchanged channel. The three tints must agree pairwise within
                        // a third of their summed tolerances.
                        double errR = 0.5 / Math.Abs(1 + color.R - colors[i].R);
                        double errG = 0.5 / Math.Abs(1 + color.G - colors[i].G);
                        double errB = 0.5 / Math.Abs(1 + color.B - colors[i].B);
                        if (Math.Abs(tintR - tintG) < (errR + errG) / 3d && Math.Abs(tintG - tintB) < (errG + errB) / 3d && Math.Abs(tintR - tintB) < (errR + errB) / 3d)
                        {
                            // Only channels that moved by at least five levels (tolerance below
                            // 0.1) are averaged; black to (128,128,128) averages three tints of
                            // 0.5 to 0.5. When no channel qualifies the average is 0 / 0 = NaN,
                            // and false is returned while index still points at this entry.
                            int count = 0;
                            double sum = 0d;
                            if (errR < 0.1)
                            {
                                sum += tintR;
                                count++;
                            }
                            if (errG < 0.1)
                            {
                                sum += tintG;
                                count++;
                            }
                            if (errB < 0.1)
                            {
                                sum += tintB;
                                count++;
                            }
                            tint = sum / count;
                            index = i;
                            return !double.IsNaN(tint);
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Trims and lowercases the tag, maps each alias of a theme slot to 0 through 11, and
        /// returns 0 for any unknown tag. Example: " Accent3 " gives 6.
        /// </summary>
        private static int GetThemeColorIndex(string tag)
        {
            switch (tag.Trim().ToLower())
            {
                case "window":
                case "lt1":
                case "bg1":
                    return 0;
                case "dk1":
                case "tx1":
                case "windowtext":
                    return 1;
                case "lt2":
                case "bg2":
                    return 2;
                case "dk2":
                case "tx2":
                    return 3;
                case "accent1":
                    return 4;
                case "accent2":
                    return 5;
                case "accent3":
                    return 6;
                case "accent4":
                    return 7;
                case "accent5":
                    return 8;
                case "accent6":
                    return 9;
                case "hlink":
                case "hyperlink":
                    return 10;
                case "folhlink":
                case "folhyperlink":
                case "followedhlink":
                case "folowedhyperlink":
                    return 11;
            }
            return 0;
        }
        #endregion

        #region ** load / save
        /// <summary>
        /// Loads a workbook from a file; the format is determined by the file extension.
        /// </summary>
        public void Load(string fileName)
        {
            // GetFileFormat derives the format from the extension, so an unknown extension is read
            // as BIFF8.
            Load(fileName, GetFileFormat(fileName), true);
        }

        /// <summary>
        /// Loads a workbook from a file; the format is determined by the file extension.
        /// </summary>
        public void Load(string fileName, bool fillSheets)
        {
            Load(fileName, GetFileFormat(fileName), fillSheets);
        }

        /// <summary>
        /// Loads a workbook from a file in the given format.
        /// </summary>
        public void Load(string fileName, FileFormat format)
        {
            Load(fileName, format, true);
        }

        /// <summary>
        /// Loads a workbook from a file in the given format.
        /// </summary>
        public void Load(string fileName, FileFormat format, bool fillSheets)
        {
            // CurrentFormat and FileLength are set before dispatch. FileInfo.Length throws
            // FileNotFoundException for a missing file before any book state has been reset.
            CurrentFormat = format;
            FileInfo fi = new FileInfo(fileName);
            FileLength = fi.Length; 
            switch (format)
            {
                // CSV is read into the first sheet only, and the other sheets are not touched
                // here; with no sheets, nothing is read.
                case FileFormat.Csv:
                    if (Sheets.Count > 0)
                        Sheets[0].LoadCsv(fileName);
                    break;
                case FileFormat.OpenXml:
                case FileFormat.OpenXmlTemplate:
                case FileFormat.OpenXmlMacro:
                    LoadOpenXml(fileName, fillSheets);
                    break;
                // OpaqueBiff8 is BIFF8 with OpaqueCopy forced on; the finally block restores the
                // caller's setting even when loading throws.
                case FileFormat.OpaqueBiff8:
                    bool savedOpaqueCopy = OpaqueCopy;
                    try
                    {
                        OpaqueCopy = true;
                        LoadBiff(fileName, fillSheets);
                    }
                    finally
                    {
                        OpaqueCopy = savedOpaqueCopy;
                    }
                    break;
                case FileFormat.Biff8:
                    LoadBiff(fileName, fillSheets);
                    break;
            }
        }

        /// <summary>
        /// Saves the workbook to a file; the format is determined by the file extension.
        /// </summary>
        public void Save(string fileName) 
        { 
            Save(fileName, GetFileFormat(fileName)); 
        }

        /// <summary>
        /// Saves the workbook to a file in the given format.
        /// </summary>
        public void Save(string fileName, FileFormat format)
        {
            // Throws when a sheet or the style table exceeds the target format's limits; see
            // CheckCompatibility.
            if (!CheckCompatibility(format))
                return;

            CurrentFormat = format;
            switch (format)
            {
                case FileFormat.Csv:
                    if (Sheets.Count > 0)
                        Sheets[0].SaveCsv(fileName);
                    break;
                case FileFormat.OpenXml:
                case FileFormat.OpenXmlTemplate:
                case FileFormat.OpenXmlMacro:
                    SaveOpenXml(fileName);
                    break;
                case FileFormat.OpaqueBiff8:
                    bool savedOpaqueCopy = OpaqueCopy;
                    try
                    {
                        OpaqueCopy = true;
                        SaveBiff(fileName);
                    }
                    finally
                    {
                        OpaqueCopy = savedOpaqueCopy;
                    }
                    break;
                case FileFormat.Biff8:
                    SaveBiff(fileName);
                    break;
            }
        }

        /// <summary>
        /// Loads a workbook in BIFF8 format from a stream.
        /// </summary>
        public void Load(Stream stream)
        {
            // A stream has no extension to inspect, so the overloads without a format assume
            // BIFF8.
            Load(stream, FileFormat.Biff8, true);
        }

        /// <summary>
        /// Loads a workbook in BIFF8 format from a stream.
        /// </summary>
        public void Load(Stream stream, bool fillSheets)
        {
            Load(stream, FileFormat.Biff8, fillSheets);
        }

        /// <summary>
        /// Loads a workbook from a stream in the given format.
        /// </summary>
        public void Load(Stream stream, FileFormat format)
        {
            Load(stream, format, true);
        }

        /// <summary>
        /// Loads a workbook from a stream in the given format.
        /// </summary>
        public void Load(Stream stream, FileFormat format, bool fillSheets)
        {
            // Any format other than CSV and the two BIFF8 kinds is read as OpenXML. This overload
            // does not set CurrentFormat, but LoadBiff sets FileLength from the stream.
            switch (format)
            {
                case FileFormat.Csv:
                    if (Sheets.Count > 0)
                        Sheets[0].LoadCsv(stream);
                    break;
                case FileFormat.OpaqueBiff8:
                    bool savedOpaqueCopy = OpaqueCopy;
                    try
                    {
                        OpaqueCopy = true;
                        LoadBiff(stream, fillSheets);
                    }
                    finally
                    {
                        OpaqueCopy = savedOpaqueCopy;
                    }
                    break;
                case FileFormat.Biff8:
                    LoadBiff(stream, fillSheets);
                    break;
                default:
                    LoadOpenXml(stream, fillSheets);
                    break;
            }
        }

        /// <summary>
        /// Saves the workbook to a stream in BIFF8 format.
        /// </summary>
        public void Save(System.IO.Stream stream)
        {
            // Writes BIFF8, matching the default of the stream Load overloads.
            Save(stream, FileFormat.Biff8);
        }

        /// <summary>
        /// Saves the workbook to a stream in the given format.
        /// </summary>
        public void Save(System.IO.Stream stream, FileFormat format)
        {
            if (!CheckCompatibility(format))
                return;
            CurrentFormat = format;
            switch (format)
            {
                case FileFormat.Csv:
                    if (Sheets.Count > 0)
                        Sheets[0].SaveCsv(stream);
                    break;
                case FileFormat.OpaqueBiff8:
                    bool savedOpaqueCopy = OpaqueCopy;
                    try
                    {
                        OpaqueCopy = true;
                        SaveBiff(stream);
                    }
                    finally
                    {
                        OpaqueCopy = savedOpaqueCopy;
                    }
                    break;
                case FileFormat.Biff8:
                    SaveBiff(stream);
                    break;
                // Every format other than CSV and the two BIFF8 kinds is written as an OpenXML
                // package.
                default:
                    SaveOpenXml(stream);
                    break;
            }
        }

        /// <summary>
        /// Asynchronously loads a workbook from a file; the format is determined by the file extension.
        /// </summary>
        public async Task LoadAsync(string fileName, bool fillSheets = true)
        {
            await LoadAsync(fileName, GetFileFormat(fileName), fillSheets);
        }

        /// <summary>
        /// Asynchronously loads a workbook from a file in the given format.
        /// </summary>
        public async Task LoadAsync(string fileName, FileFormat format, bool fillSheets = true)
        {
            // Unlike the synchronous file Load, this path sets neither CurrentFormat nor
            // FileLength itself; LoadBiffAsync sets FileLength. Formats outside the listed cases
            // load nothing.
            switch (format)
            {
                case FileFormat.Csv:
                    if (Sheets.Count > 0)
                        await Sheets[0].LoadCsvAsync(fileName);
                    break;
                case FileFormat.OpaqueBiff8:
                    bool savedOpaqueCopy = OpaqueCopy;
                    try
                    {
                        OpaqueCopy = true;
                        await LoadBiffAsync(fileName, fillSheets);
                    }
                    finally
                    {
                        OpaqueCopy = savedOpaqueCopy;
                    }
                    break;
                case FileFormat.Biff8:
                    await LoadBiffAsync(fileName, fillSheets);
                    break;
                case FileFormat.OpenXml:
                case FileFormat.OpenXmlTemplate:
                case FileFormat.OpenXmlMacro:
                    await LoadOpenXmlAsync(fileName, fillSheets);
                    break;
            }
        }

        /// <summary>
        /// Asynchronously loads a workbook in BIFF8 format from a stream.
        /// </summary>
        public async Task LoadAsync(Stream stream, bool fillSheets = true)
        {
            await LoadAsync(stream, FileFormat.Biff8, fillSheets);
        }

        /// <summary>
        /// Asynchronously loads a workbook from a stream in the given format.
        /// </summary>
        public async Task LoadAsync(Stream stream, FileFormat format, bool fillSheets)
        {
            switch (format)
            {
                case FileFormat.Csv:
                    if (Sheets.Count > 0)
                        await Sheets[0].LoadCsvAsync(stream);
                    break;
                case FileFormat.OpaqueBiff8:
                    bool savedOpaqueCopy = OpaqueCopy;
                    try
                    {
                        OpaqueCopy = true;
                        await LoadBiffAsync(stream, fillSheets);
                    }
                    finally
                    {
                        OpaqueCopy = savedOpaqueCopy;
                    }
                    break;
                case FileFormat.Biff8:
                    await LoadBiffAsync(stream, fillSheets);
                    break;
                default:
                    await LoadOpenXmlAsync(stream, fillSheets);
                    break;
            }
        }

        /// <summary>
        /// Asynchronously saves the workbook to a file in the given format.
        /// </summary>
        public async Task SaveAsync(string fileName, FileFormat format = FileFormat.OpenXml)
        {
            // Same dispatch as the synchronous file Save; formats outside the listed cases write
            // nothing.
            if (!CheckCompatibility(format))
                return;
            CurrentFormat = format;
            switch (format)
            {
                case FileFormat.Csv:
                    if (Sheets.Count > 0)
                        await Sheets[0].SaveCsvAsync(fileName);
                    break;
                case FileFormat.OpenXml:
                case FileFormat.OpenXmlTemplate:
                case FileFormat.OpenXmlMacro:
                    await SaveOpenXmlAsync(fileName);
                    break;
                case FileFormat.OpaqueBiff8:
                    bool savedOpaqueCopy = OpaqueCopy;
                    try
                    {
                        OpaqueCopy = true;
                        await SaveBiffAsync(fileName);
                    }
                    finally
                    {
                        OpaqueCopy = savedOpaqueCopy;
                    }
                    break;
                case FileFormat.Biff8:
                    await SaveBiffAsync(fileName);
                    break;
            }
        }

        /// <summary>
        /// Asynchronously saves the workbook to a stream in the given format.
        /// </summary>
        public async Task SaveAsync(Stream stream, FileFormat format = FileFormat.OpenXml)
        {
            if (!CheckCompatibility(format))
                return;
            CurrentFormat = format;
            switch (format)
            {
                case FileFormat.Csv:
                    if (Sheets.Count > 0)
                        await Sheets[0].SaveCsvAsync(stream);
                    break;
                case FileFormat.OpaqueBiff8:
                    bool savedOpaqueCopy = OpaqueCopy;
                    try
                    {
                        OpaqueCopy = true;
                        await SaveBiffAsync(stream);
                    }
                    finally
                    {
                        OpaqueCopy = savedOpaqueCopy;
                    }
                    break;
                case FileFormat.Biff8:
                    await SaveBiffAsync(stream);
                    break;
                default:
                    await SaveOpenXmlAsync(stream);
                    break;
            }
        }
        #endregion

        #region ** progress
        /// <summary>
        /// Occurs while the workbook is loaded or saved.
        /// </summary>
        public event XLProgressEventHandler Progress;

        internal bool IsProgressSubscribed
        {
            // Lets load and save code skip progress work, and attach reader and writer progress
            // handlers, only when someone is listening.
            get { return Progress != null; }
        }

        internal virtual void ReportLoadProgress(float percent)
        {
            // Raises Progress only when the rounded percent passes the last one reported, so
            // several updates within one whole percent raise a single event. After 12 was
            // reported, 12.4 rounds to 12 and is dropped, while 12.6 fires as 13. Math.Round sends
            // halves to even, so 12.5 counts as 12.
            if (IsProgressSubscribed && Math.Round((double)percent) > lastReportedPercent)
            {
                Progress(this, new XLProgressEventArgs(percent));
                lastReportedPercent = (int)Math.Round((double)percent);
                // After 100 is reported the counter returns to -1, so the next load or save
                // reports from its first percent again.
                if (lastReportedPercent == 100)
                    lastReportedPercent = -1;
            }
        }

        internal long FileLength
        {
            get
            {
                return fileLength;
            }
            set
            {
                fileLength = value;
            }
        }
        #endregion

        #region ** rtf
        /// <summary>
        /// Builds an RTF string from text runs and their fonts.
        /// </summary>
        public string GetRtf(params KeyValuePair<string, XLFont>[] pairs)
        {
            // Joins the non-empty texts into one plain string. For each text it records the index
            // of its font in the font table, keyed by the text's start offset in that string.
            // RtfConverter then builds the RTF from the plain text and this map.
            StringBuilder sb = new StringBuilder();
            var helper = new RtfConverter(this);
            foreach (var item in pairs)
            {
                int fontIndex = -1;
                string text = item.Key;
                if (!string.IsNullOrEmpty(text))
                {
                    // A null font means the default font. The table is searched for a font with
                    // equal name, size, style flags, script, color and character set. On a miss
                    // the font is appended, so the table grows across calls until a load or save
                    // clears it.
                    XLFont font = item.Value ?? DefaultFont;
                    for (short i = 0; i < fontTable.Count; i++)
                    {
                        XLFont fnt = fontTable[i];
                        if (fnt.FontName.Equals(font.FontName) && fnt.FontSize == font.FontSize &&
                            fnt.Bold == font.Bold && fnt.Italic == font.Italic && fnt.Script == font.Script &&
                            fnt.Strikeout == font.Strikeout && fnt.Underline == font.Underline &&
                            fnt.Color == font.Color && fnt.CharSet == font.CharSet)
                        {
                            fontIndex = i;
                            break;
                        }
                    }
                    if (fontIndex < 0)
                    {
                        fontIndex = fontTable.Count;
                        fontTable.Add(font);
                    }
                    // Example: ("Hello", bold) followed by ("World", null) records offsets 0 and 5
                    // over the text HelloWorld. Null or empty texts are skipped and record no
                    // offset.
                    helper.FontIndexes.Add(sb.Length, fontIndex);
                    sb.Append(text);
                }
            }
            helper.PlainText = sb.ToString();
            return helper.Rtf;
        }
        #endregion

        #region ICloneable Members

        /// <summary>
        /// Converts pixels to twips using the current resolution.
        /// </summary>
        public static int PixelsToTwips(double pix)
        {
            // There are 1440 twips per inch, so at 96 dpi, 96 pixels give 96 * 1440 / 96 = 1440
            // twips. The cast truncates toward zero.
            var dpiValue = GetDpi();
            return (int)(pix * 1440 / dpiValue.X);
        }

        /// <summary>
        /// Converts twips to pixels using the current resolution.
        /// </summary>
        public static int TwipsToPixels(double twip)
        {
            // At 96 dpi, 1440 twips give 96 pixels, and 14 twips give 0.93, which truncates to 0.
            var dpiValue = GetDpi();
            return (int)(twip / 1440 * dpiValue.X);
        }
        internal static PointF GetDpi()
        {
            // An unset or zero X falls back to 96 by 96; this also applies after SetDpi is called
            // with x = 0.
            if (dpi.X == 0)
                dpi = new PointF(96, 96);
            return dpi;
        }

        /// <summary>
        /// Sets the resolution used for conversions between pixels and twips.
        /// </summary>
        public static void SetDpi(float x, float y)
        {
            // Applies to every workbook in the process, because dpi is static, including later
            // TwipsPerChar calculations in SetDefaultFont.
            dpi = new PointF(x, y);
        }
        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>
        /// A new object that is a copy of this instance.
        /// </returns>
        object ICloneable.Clone()
        {
            return this.Clone();
        }

        /// <summary>
        /// Clones this workbook.
        /// </summary>
        public C1XLBook Clone()
        {
            // MemberwiseClone copies every field by reference. The named ranges, formula cache,
            // palette list and sheets are replaced below with objects bound to the clone. Fields
            // not replaced, such as sharedStrings, themeColors, fontTable and the extern lists,
            // still refer to the same objects as the source.
            C1XLBook clone = (C1XLBook)this.MemberwiseClone();
            
            // clone the styles
            clone.styleTable.Clear();
            foreach (XLStyle style in styleTable)
            {
                clone.styleTable.Add(style.CloneForBook(clone));
            }
            fontTable.Clear();

            // clone the named ranges 
            clone.namedRangeStore = this.NamedRanges.CloneFor(clone);

            clone.formulaCache = new BookRangeCollection(clone);
            // A new list, so changing either book's palette does not change the other's.
            clone.paletteColors = new List<Color>(paletteColors);

            // clone the sheets collection
            clone.sheets = Sheets.CloneForBook(clone);
            return clone;
        }

        internal string DocumentTitle { get { return documentTitle; } set { documentTitle = value; } }
        internal Guid DocumentGuid { get { return documentGuid; } set { documentGuid = value; } }
        internal byte[] CustomData { get { return customData; } set { customData = value; } }
        internal string CustomXml { get { return customXml; } set { customXml = value; } }

        #endregion

        #region ** initialization
        /// <summary>
        /// Replaces every table and the sheet collection with new empty ones and restores the base
        /// settings. The sheet collection is created before DefaultFont is assigned, so the column
        /// rescale in SetDefaultFont walks an empty collection. The font table is created after
        /// that assignment and starts with the base font at position 0.
        /// </summary>
        internal void ResetState()
        {
            // the main data structures
            sharedStrings = new SharedStringTable(this);
            styleTable = new StyleCollection();
            formatRecords = new List<IndexEntry>();
            externSheets = new List<TripleIndex>();
            externNames = new List<DefinedName>();
            images = new List<GrapeCity.Documents.Drawing.Image>();
            previewImages = new List<GrapeCity.Documents.Drawing.Image>();
            externCacheRecords = null;
            opaqueRecords = null;
            sheetOpaqueRecords = new List<RecordSequence>();
            sheets = new XLSheetCollection(this);
            namedRangeStore = new XLNamedRangeCollection(this);
            formulaCache = new BookRangeCollection(this);

            // some base settings
            calcMode = C1.Excel.CalculationMode.Auto;
            date1904 = false;
            DefaultFont = new XLFont("Arial", 10f);
            builtinFormatNames = new Dictionary<short, string>();
            // Starts from the built-in number formats keyed by format index; a BIFF load then
            // overwrites or adds entries from its Format records.
            IDictionary standardFormats = BuiltinNumberFormats.GetBuiltinFormats();

            foreach (short idx in standardFormats.Keys)
            {
                builtinFormatNames[idx] = standardFormats[idx].ToString();
            }

            fontTable = new XLFontCollection();
            fontTable.Add(baseFont);
            // An empty theme map makes ThemeName report Office and GetPalette return the default
            // palette.
            themeColors.Clear();
            this.DocumentTitle = string.Empty;
            this.DocumentGuid = Guid.Empty;
            this.CustomData = null;
        }
        #endregion

        #region ** errors and colors
        internal static void ThrowFormatError(string message)
        {
            ThrowError(message, false);
        }

        /// <summary>
        /// With argument true the message is raised as ArgumentException; otherwise it is raised as
        /// FormatException, which is what ThrowFormatError uses for bad file data.
        /// </summary>
        internal static void ThrowError(string message, bool argument)
        {
            if (argument)
            {
                throw new ArgumentException(message);
            }
            else
            {
                throw new FormatException(message);
            }
        }

        internal static int GetAnsiCodePage(CultureInfo culture)
        {
            // The ANSI code page of the culture's text info, for example 1252 for en-US.
            return culture.TextInfo.ANSICodePage;
        }

        // return the color from a color index (ex. 8)
        internal Color IndexToColor(int idx)
        {
            // Four fixed indexes map to fixed colors through XLStyle.ToIndexedColor before the
            // palette is consulted, so a custom palette cannot change them.
            if (idx == XLStyle.WhiteIndex)
            {
                return XLStyle.ToIndexedColor(System.Drawing.Color.FromArgb(255, 255, 255, 255));
            }
            if (idx == XLStyle.DarkBlueIndex)
            {
                return XLStyle.ToIndexedColor(System.Drawing.Color.FromArgb(255, 0, 65, 127));
            }
            if (idx == XLStyle.BlackIndex)
            {
                return XLStyle.ToIndexedColor(System.Drawing.Color.FromArgb(255, 0, 0, 0));
            }
            if (idx == XLStyle.InfoBackgroundIndex)
            {
                return XLStyle.ToIndexedColor(System.Drawing.Color.FromArgb(255, 255, 255, 224));
            }
            if (idx == 0) // transparent color for autofill
            {
                return System.Drawing.Color.FromArgb(0, 255, 255, 255);
            }
            // Palette entries are stored with alpha 0, so alpha is forced to 255 here. An index
            // past the end of the palette, or any index when the palette is empty, falls back to
            // XLStyle.ColorFromIndex.
            if (Palette != null && idx < Palette.Count)
            {
                return System.Drawing.Color.FromArgb(255, Palette[idx].R, Palette[idx].G, Palette[idx].B);
            }
            return XLStyle.ColorFromIndex(idx);
        }

        /// <summary>
        /// Checks the four fixed colors first, then maps any transparent color to the white index,
        /// then searches the custom palette, and finally falls back to XLStyle.IndexFromColor.
        /// </summary>
        internal short ColorToIndex(Color c)
        {
            if (XLStyle.MatchesIndexedColor(c, System.Drawing.Color.FromArgb(255, 255, 255, 255)))
            {
                return XLStyle.WhiteIndex;
            }
            if (XLStyle.MatchesIndexedColor(c, System.Drawing.Color.FromArgb(255, 0, 65, 127)))
            {
                return XLStyle.DarkBlueIndex;
            }
            if (XLStyle.MatchesIndexedColor(c, System.Drawing.Color.FromArgb(255, 0, 0, 0)))
            {
                return XLStyle.BlackIndex;
            }
            if (XLStyle.MatchesIndexedColor(c, System.Drawing.Color.FromArgb(255, 255, 255, 224)))
            {
                return XLStyle.InfoBackgroundIndex;
            }

            if (XLStyle.IsTransparent(c)) // transparent color for autofill
            {
                return XLStyle.WhiteIndex;
            }
            // The palette is searched only when it holds more than the eight fixed entries. Only
            // R, G and B are compared, because stored entries carry alpha 0. With a 64-entry
            // palette whose entry 40 is (10,20,30), any color with those channels gives 40, unless
            // a later entry has the same channels.
            if (Palette != null && Palette.Count > 8)
            {
                for (int i = Palette.Count - 1; i >= 0; i--) // search from the end to prefer custom colors
                {
                    if (c.R == Palette[i].R)
                    {
                        if (c.G == Palette[i].G)
                        {
                            if (c.B == Palette[i].B)
                            {
                                return (short)i;
                            }
                        }
                    }
                }
            }
            return XLStyle.IndexFromColor(c);
        }

        // sets the custom palette, prefixed by the 8 default colors if needed
        internal void SetCustomPalette(IReadOnlyList<Color> clrPalette, bool saveOriginal)
        {
            // Clearing first means a null or empty list leaves the book without a palette, so
            // IndexToColor and ColorToIndex use the standard XLStyle mapping.
            paletteColors.Clear();
            if (clrPalette == null || clrPalette.Count == 0)
            {
                return;
            }
            List<Color> clrDef = new List<Color>();
            // All eight fixed entries have alpha 0, like the colors read from a BIFF Palette
            // record, so the comparison below matches only lists built the same way.
            clrDef.Add(System.Drawing.Color.FromArgb(0, 0, 0, 0));
            clrDef.Add(System.Drawing.Color.FromArgb(0, 255, 255, 255));
            clrDef.Add(System.Drawing.Color.FromArgb(0, 255, 0, 0));
            clrDef.Add(System.Drawing.Color.FromArgb(0, 0, 255, 0));
            clrDef.Add(System.Drawing.Color.FromArgb(0, 0, 0, 255));
            clrDef.Add(System.Drawing.Color.FromArgb(0, 255, 255, 0));
            clrDef.Add(System.Drawing.Color.FromArgb(0, 255, 0, 255));
            clrDef.Add(System.Drawing.Color.FromArgb(0, 0, 255, 255));

            // With saveOriginal, a list that already begins with these eight exact colors is
            // stored as it is. Any difference, or a list shorter than eight, puts the eight in
            // front. The BIFF loader passes false, so a 56-color record becomes 64 entries with
            // the first record color at index 8.
            if (saveOriginal)
            {
                for (int i = 0; i < clrDef.Count; i++)
                {
                    if (i >= clrPalette.Count || clrDef[i] != clrPalette[i])
                    {
                        saveOriginal = false;
                        break;
                    }
                }
            }

            if (!saveOriginal)
            {
                paletteColors.AddRange(clrDef);
            }

            paletteColors.AddRange(clrPalette);

            // convert the style colors taken from the standard palette
            foreach (XLStyle style in styleTable)
            {
                // A style color that equals the standard color of its own index is taken as coming
                // from the standard palette, and is replaced by this palette's color at that
                // index. Transparent colors and colors that are not standard are kept. The same
                // test runs for fore, fill, solid fill, the four borders and the diagonal.
                if (!XLStyle.IsTransparent(style.ForeColor))
                {
                    short colorIndex = XLStyle.IndexFromColor(style.ForeColor);
                    if (style.ForeColor == XLStyle.ColorFromIndex(colorIndex))
                    {
                        style.ForeColor = IndexToColor(colorIndex);
                    }
                }
                if (!XLStyle.IsTransparent(style.fillColor))
                {
                    short colorIndex = XLStyle.IndexFromColor(style.fillColor);
                    if (style.fillColor == XLStyle.ColorFromIndex(colorIndex))
                    {
                        style.fillColor = IndexToColor(colorIndex);
                    }
                }
                if (!XLStyle.IsTransparent(style.solidFillColor))
                {
                    short colorIndex = XLStyle.IndexFromColor(style.solidFillColor);
                    if (style.solidFillColor == XLStyle.ColorFromIndex(colorIndex))
                    {
                        style.solidFillColor = IndexToColor(colorIndex);
                    }
                }
                if (!XLStyle.IsTransparent(style.BorderColorLeft))
                {
                    short colorIndex = XLStyle.IndexFromColor(style.BorderColorLeft);
                    if (style.BorderColorLeft == XLStyle.ColorFromIndex(colorIndex))
                    {
                        style.BorderColorLeft = IndexToColor(colorIndex);
                    }
                }
                if (!XLStyle.IsTransparent(style.BorderColorRight))
                {
                    short colorIndex = XLStyle.IndexFromColor(style.BorderColorRight);
                    if (style.BorderColorRight == XLStyle.ColorFromIndex(colorIndex))
                    {
                        style.BorderColorRight = IndexToColor(colorIndex);
                    }
                }
                if (!XLStyle.IsTransparent(style.BorderColorTop))
                {
                    short colorIndex = XLStyle.IndexFromColor(style.BorderColorTop);
                    if (style.BorderColorTop == XLStyle.ColorFromIndex(colorIndex))
                    {
                        style.BorderColorTop = IndexToColor(colorIndex);
                    }
                }
                if (!XLStyle.IsTransparent(style.BorderColorBottom))
                {
                    short colorIndex = XLStyle.IndexFromColor(style.BorderColorBottom);
                    if (style.BorderColorBottom == XLStyle.ColorFromIndex(colorIndex))
                    {
                        style.BorderColorBottom = IndexToColor(colorIndex);
                    }
                }
                if (!XLStyle.IsTransparent(style.DiagonalColor))
                {
                    short colorIndex = XLStyle.IndexFromColor(style.DiagonalColor);
                    if (style.DiagonalColor == XLStyle.ColorFromIndex(colorIndex))
                    {
                        style.DiagonalColor = IndexToColor(colorIndex);
                    }
                }
            }
        }
        #endregion

        #region ** file handling
        // determine file format by extension
        private static FileFormat GetFileFormat(string fileName)
        {
            // The extension is lowercased, so .XLSX and .xlsx agree; .zip is read as OpenXML, and
            // any other extension, including none, gives BIFF8.
            switch (Path.GetExtension(fileName).ToLower())
            {
                case ".csv":
                    return FileFormat.Csv;
                case ".xlsx":
                case ".zip":
                    return FileFormat.OpenXml;
                case ".xlsm":
                    return FileFormat.OpenXmlMacro;
                case ".xltx":
                    return FileFormat.OpenXmlTemplate;
            }
            return FileFormat.Biff8;
        }

        private void LoadBiff(string path, bool fillSheets)
        {
            // BIFF loads run under Excel2003 limits. The compound file is disposed once the
            // workbook and property streams have been read.
            compatibilityModeValue = CompatibilityMode.Excel2003;

            using (var root = new CompoundFile(path))
            {
                LoadCompoundFile(root, fillSheets);
            }
        }

        private void LoadBiff(Stream stream, bool fillSheets)
        {
            compatibilityModeValue = CompatibilityMode.Excel2003;
            FileLength = stream.Length;

            using (var root = new CompoundFile(stream))
            {
                LoadCompoundFile(root, fillSheets);
            }
        }

        /// <summary>
        /// Asynchronously loads a workbook in BIFF8 format from a file.
        /// </summary>
        public async Task LoadBiffAsync(string fileName, bool fillSheets = true)
        {
            compatibilityModeValue = CompatibilityMode.Excel2003;
            // The file length is taken before opening. The compound file is read asynchronously,
            // but parsing its records afterwards is synchronous.
            FileLength = new FileInfo(fileName).Length;

            using (var root = new CompoundFile())
            {
                await root.LoadAsync(fileName);
                LoadCompoundFile(root, fillSheets);
            }
        }

        /// <summary>
        /// Asynchronously loads a workbook in BIFF8 format from a stream.
        /// </summary>
        public async Task LoadBiffAsync(Stream stream, bool fillSheets = true)
        {
            compatibilityModeValue = CompatibilityMode.Excel2003;
            FileLength = stream.Length;

            using (var root = new CompoundFile())
            {
                await root.LoadAsync(stream);
                LoadCompoundFile(root, fillSheets);
            }
        }

        private void LoadOpenXml(string path, bool fillSheets)
        {
            // OpenXML loads switch to Excel2007 limits; BookLoader does the reading and is
            // disposed afterwards.
            compatibilityModeValue = CompatibilityMode.Excel2007;
            using (var xlsxReader = new BookLoader(this))
            {
                xlsxReader.Load(path, fillSheets);
            }
        }
        private void LoadOpenXml(Stream stream, bool fillSheets)
        {
            compatibilityModeValue = CompatibilityMode.Excel2007;

            using (var xlsxReader = new BookLoader(this))
            {
                xlsxReader.Load(stream, fillSheets);
            }
        }
        private async Task LoadOpenXmlAsync(string path, bool fillSheets)
        {
            compatibilityModeValue = CompatibilityMode.Excel2007;
            using (var xlsxReader = new BookLoader(this))
            {
                await xlsxReader.LoadAsync(path, fillSheets);
            }
        }
        private async Task LoadOpenXmlAsync(Stream stream, bool fillSheets)
        {
            compatibilityModeValue = CompatibilityMode.Excel2007;

            using (var xlsxReader = new BookLoader(this))
            {
                await xlsxReader.LoadAsync(stream, fillSheets);
            }
        }

        /// <summary>
        /// Turns a reader or writer position into a percent that starts at 1: 1 + 100 * position /
        /// (1 + limit). Position 500 with limit 999 gives 1 + 50000 / 1000 = 51. Adding 1 to the
        /// limit keeps a zero limit from dividing by zero.
        /// </summary>
        private void OnReaderProgress(object sender, PositionEventArgs e)
        {
            ReportLoadProgress(1f + 100L * e.Position / (1f + e.Limit));
        }

        private void LoadCompoundFile(CompoundFile root, bool fillSheets)
        {
            compatibilityModeValue = CompatibilityMode.Excel2003;
            // BeginLoad resets the book, so nothing from earlier content survives into the parsed
            // workbook.
            BeginLoad();

            // get OLE streams
            const string wbStreamName = "Workbook";
            const string olderWbStreamName = "Book";
            Stream wbStream;
            // The workbook stream is looked up as Workbook, then as Book; a file with neither
            // throws EntryPointNotFoundException.
            if (root.Entries.ContainsName(wbStreamName))
            {
                wbStream = root.Entries[wbStreamName].Content;
            }
            else if (root.Entries.ContainsName(olderWbStreamName))
            {
                wbStream = root.Entries[olderWbStreamName].Content;
            }
            else
            {
                throw new EntryPointNotFoundException();
            }
            int wbLength = (int)wbStream.Length;
            if (wbStream != null)
            {
                // A stream that is not a MemoryStream is copied from position 0 into a byte array
                // with one Read call, so the BIFF parser always works on a MemoryStream.
                MemoryStream ms = wbStream as MemoryStream;
                if (ms == null)
                {
                    wbStream.Position = 0;
                    byte[] bytes = new byte[wbLength];
                    wbStream.Read(bytes, 0, wbLength);
                    ms = new MemoryStream(bytes);
                } 
                LoadBiffWorkbook(ms, fillSheets);
            }
            // The optional XML stream is read as UTF-8 into customXml, which a BIFF save writes
            // back.
            if (root.Entries.ContainsName("XML"))
            {
                wbStream = root.Entries["XML"].Content;
                if (wbStream != null)
                {
                    using (StreamReader sr = new StreamReader(wbStream, Encoding.UTF8))
                    {
                        customXml = sr.ReadToEnd();
                    }
                }
            }
            // Summary information is parsed by PropertySetStream and document summary information
            // by WorkbookWriter, each from an in-memory copy made the same way as for the workbook
            // stream.
            if (root.Entries.ContainsName("\u0005SummaryInformation"))
            {
                wbStream = root.Entries["\u0005SummaryInformation"].Content;
                if (wbStream != null)
                {
                    var ms = wbStream as MemoryStream;
                    if (ms == null)
                    {
                        var length = (int)wbStream.Length;
                        wbStream.Position = 0;
                        var bytes = new byte[length];
                        wbStream.Read(bytes, 0, length);
                        ms = new MemoryStream(bytes);
                    }
                    using (BinaryReader reader = new BinaryReader(ms))
                    {
                        new PropertySetStream(this).Read(reader);
                    }
                }
            }
            if (root.Entries.ContainsName("\u0005DocumentSummaryInformation"))
            {
                wbStream = root.Entries["\u0005DocumentSummaryInformation"].Content;
                if (wbStream != null)
                {
                    var ms = wbStream as MemoryStream;
                    if (ms == null)
                    {
                        var length = (int)wbStream.Length;
                        wbStream.Position = 0;
                        var bytes = new byte[length];
                        wbStream.Read(bytes, 0, length);
                        ms = new MemoryStream(bytes);
                    }
                    using (BinaryReader reader = new BinaryReader(ms))
                    {
                        new WorkbookWriter(this).Read(reader);
                    }
                }
            }

            // done
            if (fillSheets)
            {
                // Without fillSheets, EndLoad is skipped: the font, style and string tables from
                // the file stay filled and IsLoading stays true.
                EndLoad();
            }
        }

        /// <summary>
        /// Parses the workbook globals substream record by record up to its EOF, filling the book's
        /// tables. It then reads each sheet substream at its recorded offset, keeps worksheets,
        /// stores chart substreams as opaque data and drops the other kinds.
        /// </summary>
        internal void LoadBiffWorkbook(Stream stream, bool fillSheets)
        {
            // open workbook stream and check header
            BiffReader reader = new BiffReader(stream, this.FileLength);
            // The stream must start with a BOF record whose header says workbook globals in BIFF8;
            // anything else is a format error.
            reader.LoadNextRecord();
            if (reader.RecordType != WorksheetFunction.Bof)
            {
                ThrowFormatError(ExceptionMessages.InvalidFileFormat);
            }
            FileHeader header = new FileHeader(reader);
            if (header.Kind != ColumnFlags.WorkbookGlobals || !header.IsBiff8)
            {
                ThrowFormatError(ExceptionMessages.InvalidFileFormat);
            }
            if (this.IsProgressSubscribed)
            {
                // The handler is attached only when Progress has listeners, and is detached at the
                // end. Delegate equality lets the new delegate in -= remove the one added here.
                reader.DeserializeProgress += new TokenChangedHandler(OnReaderProgress);
            }

            // Tab indexes from the Window1 record. An active index of -1 means no such record was
            // read, so no sheet is selected from the file.
            int firstSheetIndex = 0; // first displayed sheet
            int activeSheetIndex = -1;
            short supBookFlags = 0;

            // read stream
            while (true)
            {
                reader.LoadNextRecord();
                if (reader.RecordType == WorksheetFunction.Eof)
                {
                    break;
                }
                switch (reader.RecordType)
                {
                    // Format records add or overwrite entries keyed by format index, replacing the
                    // built-in string with the same index.
                    case WorksheetFunction.Format:
                        short idx = reader.ReadInt16();
                        builtinFormatNames[idx] = reader.ReadString();
                        break;
                    case WorksheetFunction.Style:
                        formatRecords.Add(new IndexEntry(reader));
                        break;
                    // The inner loop reads up to the embedded substream's EOF, so the outer loop
                    // never sees that EOF and continues with the next globals record.
                    case WorksheetFunction.Bof:
                        // embedded substream: keep charts as opaque data, skip the rest
                        header = new FileHeader(reader);
                        RecordSequence substream = null;
                        if (header.Kind == ColumnFlags.Chart)
                        {
                            substream = new RecordSequence();
                            sheetOpaqueRecords.Add(substream);
                        }
                        while (reader.RecordType != WorksheetFunction.Eof)
                        {
                            if (substream != null)
                                substream.ReadRecord(reader);
                            reader.LoadNextRecord();
                        }
                        break;
                    // Skips a 2-byte field and 10 more bytes, then reads the name and comment
                    // lengths. The comment is attached to the named range with that name; names
                    // not loaded yet and zero-length comments are ignored.
                    case WorksheetFunction.NameComment:
                        reader.ReadUInt16();
                        reader.StreamPosition += 10L;
                        int nameLength = reader.ReadUInt16();
                        int commentLength = reader.ReadUInt16();
                        int rangeIndex = namedRangeStore.IndexOf(reader.ReadStringOfLength(nameLength));
                        if (rangeIndex != -1 && commentLength > 0)
                        {
                            namedRangeStore[rangeIndex].Comment = reader.ReadStringOfLength(commentLength);
                        }
                        break;
                    // Encrypted workbooks are rejected with FileLoadException.
                    case WorksheetFunction.FilePass:
                        throw new FileLoadException(ExceptionMessages.PasswordProtected);
                    // Only a 112-byte record whose length field is below the record size and whose
                    // flag byte is 0 is used. The position is then reset to the record start, the
                    // whole string is read again, and trailing padding spaces are trimmed.
                    case WorksheetFunction.WriteAccess:
                        if (reader.RecordSize != 112)
                            break;
                        short authorLength = reader.ReadInt16();
                        byte authorFlags = reader.ReadByte();
                        if (authorLength >= reader.RecordSize || authorFlags != 0)
                            break;
                        reader.StreamPosition = 0L;
                        authorName = reader.ReadString().TrimEnd();
                        break;
                    // Five leading fields are skipped. The sixth is the active tab and the seventh
                    // the first shown tab, the same positions WriteBiffWorkbook writes them at.
                    case WorksheetFunction.Window1:
                        reader.ReadInt16();
                        reader.ReadInt16();
                        reader.ReadInt16();
                        reader.ReadInt16();
                        reader.ReadInt16();
                        activeSheetIndex = reader.ReadInt16();
                        firstSheetIndex = reader.ReadInt16();
                        break;
                    // BeginLoad emptied the table, so fonts land in file order. The fifth font
                    // read, numbered 5 in the file, sits at positions 4 and 5, and every later
                    // font's position equals its file index.
                    case WorksheetFunction.Font:
                        XLFont font = new XLFont(reader);
                        fontTable.Add(font);
                        // font index 4 does not exist: repeat the fifth font
                        if (fontTable.Count == 5)
                            fontTable.Add(font);
                        break;
                    // The first XF record is the normal style, and its font becomes the default
                    // font at once.
                    case WorksheetFunction.XF:
                        styleTable.Add(new XLStyle(this, reader));
                        if (styleTable.Count == 1)
                            DefaultFont = styleTable[0].Font;
                        break;
                    case WorksheetFunction.Sst:
                        sharedStrings.Load(reader);
                        break;
                    // Only sheets whose IsVisibleState is true join the collection; their content
                    // is read later from their BIFF offsets.
                    case WorksheetFunction.BoundSheet:
                        var sheet = new XLSheet(this, reader);
                        if (sheet.IsVisibleState)
                        {
                            sheets.Add(sheet);
                        }
                        break;
                    case WorksheetFunction.Date1904:
                        date1904 = reader.ReadInt16() == 1;
                        break;
                    // The flags are read only from records of at most 4 bytes. DefinedName records
                    // that follow compare them with 14849, the value WriteBiffWorkbook writes
                    // before an add-in name.
                    case WorksheetFunction.SupBook:
                        reader.ReadInt16();
                        if (reader.RecordSize <= 4)
                        {
                            supBookFlags = reader.ReadInt16();
                        }
                        break;
                    // Each entry is three 16-bit values, supporting book index, first sheet and
                    // last sheet, in the order WriteBiffWorkbook writes them.
                    case WorksheetFunction.ExternSheet:
                        int count = reader.ReadUInt16();
                        for (int i = 0; i < count; i++)
                        {
                            externSheets.Add(new TripleIndex(reader.ReadInt16(), reader.ReadInt16(), reader.ReadInt16()));
                        }
                        break;
                    // A name that DefinedName cannot parse is skipped without failing the load.
                    case WorksheetFunction.DefinedNameRecord:
                        try
                        {
                            externNames.Add(new DefinedName(this, reader, supBookFlags == 14849));
                        }
                        catch
                        {
                        } // non supported external link
                        break;
                    // External cache records are kept as raw records. They are written back only
                    // when KeepFormulas is set, and PruneExternCache trims them once the sheet
                    // count is known.
                    case WorksheetFunction.Xct:
                    case WorksheetFunction.Crn:
                        if (externCacheRecords == null)
                        {
                            externCacheRecords = new RecordSequence();
                        }
                        externCacheRecords.ReadRecord(reader);
                        break;
                    // A named range that IsDuplicate reports as already present is not added
                    // again.
                    case WorksheetFunction.Lbl:
                        XLNamedRange namedRange = new XLNamedRange(this, reader);
                        if (!namedRangeStore.IsDuplicate(namedRange))
                            namedRangeStore.Add(namedRange);
                        break;
                    // Two layouts are accepted. When the record holds 4 bytes per color after the
                    // 2-byte count, each color is R, G, B and one ignored byte, stored with alpha
                    // 0. Otherwise the remaining bytes are read as bits, six per color.
                    case WorksheetFunction.Palette:
                        List<Color> colors = new List<Color>();
                        ushort colorCount = reader.ReadUInt16();

                        if (reader.RecordSize >= colorCount * 4 + 2)
                        {
                            for (int i = 0; i < colorCount; i++)
                            {
                                colors.Add(Color.FromArgb(0, reader.ReadByte(), reader.ReadByte(), reader.ReadByte()));
                                reader.ReadByte();
                            }
                        }
                        else
                        {
                            BitArray flags = new BitArray(reader.ReadBytes(reader.RecordSize - 2));

                            for (int i = 0; i < colorCount; i++)
                            {
                                // 6 flags for every item
                                int n = i * 6;
                                // Bit n is the most significant of the six: bits n to n+5 of
                                // 1,0,0,0,0,1 give 32 + 1 = 33, which IndexToColor turns into a
                                // color. BitArray numbers bits from the lowest bit of the first
                                // byte.
                                int val = 0;

                                if (flags.Get(n + 5))
                                {
                                    val += 1;
                                }
                                if (flags.Get(n + 4))
                                {
                                    val += 2;
                                }
                                if (flags.Get(n + 3))
                                {
                                    val += 4;
                                }
                                if (flags.Get(n + 2))
                                {
                                    val += 8;
                                }
                                if (flags.Get(n + 1))
                                {
                                    val += 16;
                                }
                                if (flags.Get(n))
                                {
                                    val += 32;
                                }

                                colors.Add(IndexToColor(val));
                            }
                        }
                        // With saveOriginal false the eight fixed entries are put in front, so
                        // record color i ends up at palette index i + 8. This matches the count
                        // minus 8 that WriteBiffWorkbook writes.
                        SetCustomPalette(colors, false);
                        break;
                    // These workbook records are kept verbatim in opaqueRecords and written back
                    // on BIFF save; a BookExt record also sets customXml to empty.
                    case WorksheetFunction.MsoDrawingGroup:
                    case WorksheetFunction.HFPicture:
                    case WorksheetFunction.MsoDrawingSelection:
                    case WorksheetFunction.Excel9File:
                    case WorksheetFunction.RecalcId:
                    case WorksheetFunction.Theme:
                    case WorksheetFunction.ForceFullCalculation:
                    case WorksheetFunction.BookExt:
                        // opaque workbook records
                        if (reader.RecordType == WorksheetFunction.BookExt)
                        {
                            customXml = string.Empty;
                        }
                        if (opaqueRecords == null)
                        {
                            opaqueRecords = new RecordSequence();
                        }
                        opaqueRecords.ReadRecord(reader);
                        break;
                    default:
                        break;
                }
            }
            
            // Unless OpaqueCopy is set, the drawing records collected above become shapes now,
            // before the sheets are read.
            WriteOpaqueSheets();

            // load sheets, drop the non-worksheet substreams
            var removed = new List<XLSheet>();
            // ReadBiffSheetInfo reads the sheet's substream header and reports its kind. Removal
            // waits until the loop ends, because the collection must not change during the
            // foreach.
            foreach (XLSheet sheet in sheets)
            {
                ColumnFlags kind = sheet.ReadBiffSheetInfo(stream);
                if (kind == ColumnFlags.Worksheet)
                {
                    if (fillSheets)
                        sheet.ReadBiffRecords(stream, this.FileLength);
                }
                else if (kind == ColumnFlags.Chart)
                {
                    // Chart sheets leave the sheet collection; when filling, their records are
                    // kept in sheetOpaqueRecords first.
                    if (fillSheets)
                        LoadOpaqueSheet(sheet, stream);
                    removed.Add(sheet);
                }
                else
                {
                    removed.Add(sheet);
                }
            }
            foreach (var sheet in removed)
            {
                sheets.Remove(sheet);
            }

            // These steps need the final sheet list: invalid named ranges are dropped and cached
            // references to missing sheets are pruned before the active and first tabs are
            // applied.
            namedRangeStore.RemoveInvalid();
            PruneExternCache();
            if (activeSheetIndex >= 0)
            {
                Sheets.SelectIndex(activeSheetIndex);
            }
            Sheets.FirstIndex = firstSheetIndex;

            // done
            if (this.IsProgressSubscribed)
            {
                reader.DeserializeProgress -= new TokenChangedHandler(OnReaderProgress);
            }
        }

        /// <summary>
        /// Reads one substream from its BIFF offset into a new opaque record list, keeping the
        /// records from BOF up to but not including EOF. A substream that does not start with BOF
        /// is a format error.
        /// </summary>
        private void LoadOpaqueSheet(XLSheet sheet, Stream stream)
        {
            var records = new RecordSequence();
            sheetOpaqueRecords.Add(records);

            // goto substream start
            stream.Position = (long)sheet.BiffOffset;

            // create reader and read first record (should be BOF)
            BiffReader substream = new BiffReader(stream, -1L);
            substream.LoadNextRecord();
            if (substream.RecordType != WorksheetFunction.Bof)
            {
                ThrowFormatError(ExceptionMessages.InvalidFileFormat);
            }
            while (substream.RecordType != WorksheetFunction.Eof)
            {
                records.ReadRecord(substream);
                substream.LoadNextRecord();
            }
        }

        // remove cached external references to sheets that don't exist
        private void PruneExternCache()
        {
            // Each Xct record is followed by its Crn records. The first two data bytes are a
            // little-endian count and the next two a sheet index.
            if (externCacheRecords == null)
                return;
            for (int i = 0; i < externCacheRecords.Count; i++)
            {
                if (externCacheRecords[i].RecordType == WorksheetFunction.Xct)
                {
                    byte[] data = externCacheRecords[i].Data;
                    int count = (data[1] << 8) + data[0];
                    // Counts above 32767 are negative 16-bit values and are turned into their
                    // magnitude: 65534 gives 65535 - 65534 + 1 = 2.
                    if (count > 32767)
                        count = 65535 - count + 1;
                    int sheetIndex = (data[3] << 8) + data[2];
                    // An Xct whose sheet index is not below the sheet count, or whose count is 0,
                    // is removed together with up to count following Crn records. Count 3 and
                    // sheet 5 in a 3-sheet book remove four records. i is stepped back so the
                    // record that moved into place i is examined next.
                    if (sheetIndex < 0 || sheetIndex >= Sheets.Count || count == 0)
                    {
                        externCacheRecords.RemoveAt(i);
                        for (; count > 0 && externCacheRecords[i].RecordType == WorksheetFunction.Crn; count--)
                            externCacheRecords.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        internal void BeginLoad()
        {
            // ResetState seeds the font, style and string tables with defaults. They are emptied
            // again so that positions in them equal the indexes the file's records use.
            loadingFlag = true;
            ResetState();
            fontTable.Clear();
            sharedStrings.Reset();
            styleTable.Clear();
            formatRecords.Clear();
            if (IsProgressSubscribed)
            {
                ReportLoadProgress(1f);
            }
        }

        internal void EndLoad()
        {
            // Style 0, the first XF, is the normal style. Assigning its font as DefaultFont
            // rescales the columns and retargets cell styles that held the previous base font. A
            // book with no XF records uses a new XLStyle instead.
            XLStyle normalStyle = styleTable.Count > 0 ? styleTable[0] : new XLStyle(this);
            DefaultFont = normalStyle.Font;
            // baseFont then takes the style's font field directly, without going through
            // SetDefaultFont again.
            baseFont = normalStyle.font;

            // release load tables
            fontTable.Clear();
            builtinFormatNames.Clear();
            sharedStrings.Reset();
            styleTable.Clear();
            formatRecords.Clear();
            formulaCache.CollectCellsExcept(null);
            loadingFlag = false;

            // done
            if (IsProgressSubscribed)
            {
                ReportLoadProgress(100f);
            }
        }

        /// <summary>
        /// Guarantees an opaque record list, then, unless OpaqueCopy is set, has DrawingWriter
        /// write the book's drawings into it. A list that is still empty becomes null, so
        /// WriteBiffWorkbook writes nothing for it.
        /// </summary>
        internal void PrepareOpaqueSheets()
        {
            if (opaqueRecords == null)
            {
                opaqueRecords = new RecordSequence();
            }
            if (!OpaqueCopy)
            {
                var drawings = new DrawingWriter(opaqueRecords, this);
                drawings.SaveDrawings();
                if (opaqueRecords.Count == 0)
                {
                    opaqueRecords = null;
                }
            }
        }

        /// <summary>
        /// Builds shapes from the loaded drawing records with DrawingLoader; does nothing under
        /// OpaqueCopy or when no opaque records were read.
        /// </summary>
        internal void WriteOpaqueSheets()
        {
            if (!OpaqueCopy && opaqueRecords != null && opaqueRecords.Count > 0)
            {
                var drawings = new DrawingLoader(opaqueRecords, this);
                drawings.LoadShapes();
            }
        }
        #endregion

        #region Serializing
        /// <summary>
        /// Asynchronously saves the workbook to a file in BIFF8 format.
        /// </summary>
        public async Task SaveBiffAsync(string fileName)
        {
            // FileMode.Create truncates an existing file; the file stream is disposed after the
            // compound file has been written.
            using (var fileStream = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                await SaveBiffAsync(fileStream);
            }
        }

        /// <summary>
        /// Asynchronously saves the workbook to a stream in BIFF8 format.
        /// </summary>
        public async Task SaveBiffAsync(Stream stream)
        {
            // Passing no sheet info list puts PrepareSave in BIFF mode. Formulas are then parsed
            // and their 3D references resolved, and no OpenXML sheet extents are collected.
            this.PrepareSave(null);

            using (var root = new CompoundFile())
            {
                // Entries are added in a fixed order. The child and sibling numbers below refer to
                // entries by that order, with Root Entry first.
                var entryRoot = root.AddEntry("Root Entry", SelectionKind.RootStorage);
                var streamBook = root.AddEntry("Workbook", SelectionKind.Stream);
                var siBook = root.AddEntry("\u0005SummaryInformation", SelectionKind.Stream);

                root.AddEntry("\u0005DocumentSummaryInformation", SelectionKind.Stream);
                siBook.RightSibling = 3;
                if (!string.IsNullOrWhiteSpace(customXml))
                {
                    root.AddEntry("XML", SelectionKind.Stream);
                    entryRoot.Child = 1;
                    streamBook.RightSibling = 2;
                    streamBook.LeftSibling = 4;
                }

                root.Entries.RefreshOrdering(false);
                using (MemoryStream xlsStream = new MemoryStream())
                {
                    using (MemoryStream xmlStream = new MemoryStream())
                    {
                        // save book
                        CompatibilityMode backup = this.CompatibilityMode;
                        // The workbook stream is written under Excel2003 limits, and the caller's
                        // mode is put back afterwards.
                        this.CompatibilityMode = CompatibilityMode.Excel2003;
                        this.WriteBiffWorkbook(xlsStream);
                        this.CompatibilityMode = backup;
                        // The stream is padded to a multiple of 512 bytes: 1300 bytes become
                        // ceil(1300 / 512) * 512 = 1536.
                        xlsStream.SetLength((long)(CompoundFile.CeilingDivide(xlsStream.Length, 512) * 512));
                        xlsStream.Position = 0;
                        streamBook.Content = xlsStream;
                        // Both property-set streams are regenerated from the book's properties on
                        // every save.
                        siBook.Content = WritePropertySet(new PropertySetStream(this));
                        root.Entries["\u0005DocumentSummaryInformation"].Content = WritePropertySet(new WorkbookWriter(this));

                        // write other children
                        if (!string.IsNullOrWhiteSpace(customXml))
                        {
                            byte[] xmlBytes = Encoding.UTF8.GetBytes(customXml);
                            xmlStream.Write(xmlBytes, 0, xmlBytes.Length);
                            xmlStream.Position = 0;
                            root.Entries["XML"].Content = xmlStream;
                        }

                        await root.SaveAsync(stream);
                    }
                }
            }

            // EndSave runs after the compound file is written, emptying the save tables and
            // removing the shapes PrepareSave added.
            EndSave();
        }

        private void SaveBiff(string fileName)
        {
            using (FileStream fileStream = new System.IO.FileStream(fileName, FileMode.Create, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                SaveBiff(fileStream);
            }
        }
        /// <summary>
        /// Synchronous counterpart of SaveBiffAsync(Stream), with the same entry layout, padding
        /// and property sets, written with root.Save.
        /// </summary>
        private void SaveBiff(System.IO.Stream stream)
        {
            this.PrepareSave(null);

            using (var root = new CompoundFile())
            {
                var entryRoot = root.AddEntry("Root Entry", SelectionKind.RootStorage);
                var streamBook = root.AddEntry("Workbook", SelectionKind.Stream);
                var siBook = root.AddEntry("\u0005SummaryInformation", SelectionKind.Stream);

                root.AddEntry("\u0005DocumentSummaryInformation", SelectionKind.Stream);
                siBook.RightSibling = 3;
                if (!string.IsNullOrWhiteSpace(customXml))
                {
                    root.AddEntry("XML", SelectionKind.Stream);
                    entryRoot.Child = 1;
                    streamBook.RightSibling = 2;
                    streamBook.LeftSibling = 4;
                }

                root.Entries.RefreshOrdering(false);

                // save book
                using (MemoryStream xlsStream = new MemoryStream())
                {
                    using (MemoryStream xmlStream = new MemoryStream())
                    {
                        var backup = this.CompatibilityMode;
                        this.CompatibilityMode = CompatibilityMode.Excel2003;
                        WriteBiffWorkbook(xlsStream);
                        this.CompatibilityMode = backup;

                        xlsStream.SetLength((long)(CompoundFile.CeilingDivide(xlsStream.Length, 512) * 512));
                        xlsStream.Position = 0;
                        streamBook.Content = xlsStream;
                        siBook.Content = WritePropertySet(new PropertySetStream(this));
                        root.Entries["\u0005DocumentSummaryInformation"].Content = WritePropertySet(new WorkbookWriter(this));

                        // write other children
                        if (!string.IsNullOrWhiteSpace(customXml))
                        {
                            byte[] xmlBytes = Encoding.UTF8.GetBytes(customXml);
                            xmlStream.Write(xmlBytes, 0, xmlBytes.Length);
                            xmlStream.Position = 0;
                            root.Entries["XML"].Content = xmlStream;
                        }

                        root.Save(stream);
                    }
                }
            }

            EndSave();
        }

        // writes a document property set into a stream of the compound file
        private static MemoryStream WritePropertySet(PropertySetStream propertySet)
        {
            // The BinaryWriter is not disposed, so the memory stream stays open for the compound
            // file. It is rewound so the stream is read from its start.
            MemoryStream stream = new MemoryStream();
            propertySet.Write(new BinaryWriter(stream));
            stream.Position = 0;
            return stream;
        }

        private void SaveOpenXml(string fileName)
        {
            // PrepareSave fills the package's sheet info list before Save, so the writer gets each
            // sheet's extent, row spans and page breaks.
            using (var package = new ImageEncoder(this))
            {
                PrepareSave(package.SheetInfos);
                package.Save(fileName);
            }

            EndSave();
        }

        private void SaveOpenXml(Stream xlsxStream)
        {
            // A stream that cannot both be read and sought is not written directly; the package is
            // built in a MemoryStream and then copied into it.
            Stream target = xlsxStream.CanRead && xlsxStream.CanSeek ? xlsxStream : new MemoryStream();
            using (var package = new ImageEncoder(this))
            {
                PrepareSave(package.SheetInfos);
                package.Save(target);
            }
            if (xlsxStream != target)
            {
                target.CopyTo(xlsxStream);
                target.Dispose();
            }

            EndSave();
        }

        private async Task SaveOpenXmlAsync(string fileName)
        {
            using (var package = new ImageEncoder(this))
            {
                PrepareSave(package.SheetInfos);
                await package.SaveAsync(fileName);
            }

            EndSave();
        }

        private async Task SaveOpenXmlAsync(Stream xlsxStream)
        {
            Stream target = xlsxStream.CanRead && xlsxStream.CanSeek ? xlsxStream : new MemoryStream();
            using (var package = new ImageEncoder(this))
            {
                PrepareSave(package.SheetInfos);
                await package.SaveAsync(target);
            }
            if (xlsxStream != target)
            {
                target.CopyTo(xlsxStream);
                target.Dispose();
            }

            EndSave();
        }

        /// <summary>
        /// Writes the globals substream in record order, then each sheet substream. It then seeks
        /// back to rewrite the sheet headers now that the offsets are known, and finally removes
        /// picture shapes that PrepareSave made from cell values. PrepareSave must run first to
        /// fill the font, style, format and extern tables.
        /// </summary>
        internal void WriteBiffWorkbook(Stream stream)
        {
            if (Sheets.Count == 0)
            {
                ThrowError(ExceptionMessages.EmptyBook, true);
            }
            BiffWriter writer = new BiffWriter(stream, -1L);
            if (this.IsProgressSubscribed)
            {
                writer.SerializeProgress += new TokenChangedHandler(OnReaderProgress);
            }
            FileHeader header = new FileHeader(ColumnFlags.WorkbookGlobals);
            header.WriteTo(writer);

            // author, padded to the fixed record size
            if (authorName != null && authorName.Length > 0)
            {
                // The name is followed by spaces up to 109 characters in all, giving the record a
                // fixed size. LoadBiffWorkbook reads only 112-byte WriteAccess records and trims
                // those spaces.
                writer.BeginRecord(WorksheetFunction.WriteAccess);
                writer.WriteString(authorName);
                for (int i = authorName.Length; i < 109; i++)
                {
                    writer.WriteByte(32);
                }
                writer.EndRecord();
            }

            // window settings
            short firstSheet = (short)Math.Max(0, Sheets.FirstIndex);
            // Moves past hidden sheets from FirstIndex but stops before the last two. With three
            // sheets and sheet 0 hidden it moves to 1 and stops, because 1 is not below 3 - 2.
            for (; firstSheet < Sheets.Count - 2 && !Sheets[firstSheet].Visible; firstSheet++)
            {
            }
            // The active tab is never placed before the first shown tab.
            int activeSheet = Math.Max((int)firstSheet, Sheets.FirstSelectedIndex());
            writer.BeginRecord(WorksheetFunction.Window1);
            // Only the sixth and seventh fields carry book state, the active and first tab; the
            // other fields are fixed values.
            writer.WriteInt16(100);
            writer.WriteInt16(100);
            writer.WriteInt16(9000);
            writer.WriteInt16(8000);
            writer.WriteInt16(56);
            writer.WriteInt16((short)activeSheet);
            writer.WriteInt16(firstSheet);
            writer.WriteInt16(1);
            writer.WriteInt16(600);
            writer.EndRecord();

            // fonts (index 4 is not written)
            for (int i = 0; i < fontTable.Count; i++)
            {
                // Position 4 is skipped because the loader duplicates its fifth font to fill
                // position 4. PrepareSave fills positions 0 to 4 with the base font, so the
                // positions after 4 line up on both sides.
                if (i != 4)
                {
                    fontTable[i].WriteRecord(writer, this);
                }
            }

            // user number formats
            foreach (short key in builtinFormatNames.Keys)
            {
                // Only user formats, index 176 and up, are written; lower indexes are built in.
                if (key >= FirstUserFormatIndex)
                {
                    writer.BeginRecord(WorksheetFunction.Format);
                    writer.WriteInt16(key);
                    writer.WriteString(builtinFormatNames[key]);
                    writer.EndRecord();
                }
            }

            foreach (XLStyle style in styleTable)
            {
                style.WriteBinary(writer);
            }
            foreach (IndexEntry entry in formatRecords)
            {
                entry.WriteTo(writer);
            }

            // sheet headers are rewritten once the sheet offsets are known
            long sheetInfoPosition = stream.Position;
            // Sheet headers are written here before their offsets are known; the second pass after
            // the sheet substreams rewrites them at the saved position.
            foreach (object sheet in sheets)
            {
                ((XLSheet)sheet).WriteBiffSheetHeader(writer);
            }
            if (KeepFormulas && externCacheRecords != null)
            {
                externCacheRecords.WriteTo(writer);
            }

            // custom palette
            int paletteCount = Palette != null ? paletteColors.Count : 0;
            // Only the entries after the eight fixed ones are written, 4 bytes each with a zero
            // pad byte, which is the layout the loader's size check recognizes. A palette of eight
            // or fewer entries writes no record.
            if (paletteCount > 8)
            {
                writer.BeginRecord(WorksheetFunction.Palette);
                writer.WriteUInt16((ushort)(paletteCount - 8));
                for (int i = 8; i < paletteCount; i++)
                {
                    Color color = Palette[i];
                    writer.WriteByte(color.R);
                    writer.WriteByte(color.G);
                    writer.WriteByte(color.B);
                    writer.WriteByte(0);
                }
                writer.EndRecord();
            }

            // Drawings are generated into the opaque records here, after the palette and before
            // the names.
            PrepareOpaqueSheets();
            if (opaqueRecords != null)
            {
                opaqueRecords.WriteTo(writer);
            }

            // external names
            if (externNames.Count > 0)
            {
                foreach (DefinedName name in externNames)
                {
                    // Each add-in name is preceded by a SupBook record carrying 14849, the flags
                    // value the loader tests for.
                    if (name.IsAddIn)
                    {
                        writer.BeginRecord(WorksheetFunction.SupBook);
                        writer.WriteInt16(1);
                        writer.WriteUInt16(14849);
                        writer.EndRecord();
                    }
                    name.Write(writer);
                }
            }
            // A SupBook for this book's own sheets, carrying the sheet count, follows the external
            // names on every save.
            writer.BeginRecord(WorksheetFunction.SupBook);
            writer.WriteInt16((short)sheets.Count);
            writer.WriteUInt16(1025);
            writer.EndRecord();

            if (externSheets.Count > 0)
            {
                writer.BeginRecord(WorksheetFunction.ExternSheet);
                writer.WriteUInt16((ushort)externSheets.Count);
                foreach (TripleIndex externSheet in externSheets)
                {
                    writer.WriteInt16(externSheet.SupBookIndex);
                    writer.WriteInt16(externSheet.FirstSheetIndex);
                    writer.WriteInt16(externSheet.LastSheetIndex);
                }
                writer.EndRecord();
            }
            foreach (object range in namedRangeStore)
            {
                ((XLNamedRange)range).WriteTo(writer);
            }
            if (sharedStrings.UniqueCount > 0)
            {
                sharedStrings.Save(writer);
            }
            // The globals substream ends here; the sheet substreams follow directly.
            writer.BeginRecord(WorksheetFunction.Eof);
            writer.EndRecord();

            // sheets
            foreach (object sheet in sheets)
            {
                ((XLSheet)sheet).WriteBiffSheet(stream);
            }
            // Rewrites the sheet headers at the saved position, now that each sheet's stream
            // offset is known.
            stream.Position = sheetInfoPosition;
            foreach (object sheet in sheets)
            {
                ((XLSheet)sheet).WriteBiffSheetHeader(writer);
            }

            // remove the picture shapes created from cell values
            foreach (XLSheet sheet in sheets)
            {
                // A picture shape is removed when its anchor cell's value is that shape or that
                // picture's image. i stays put after a removal so the shape that moved into its
                // place is checked.
                int i = 0;
                while (i < sheet.Shapes.Count)
                {
                    XLShape shape = sheet.Shapes[i];
                    if (shape is XLPictureShape)
                    {
                        XLCell cell = sheet.GetCell(shape.Row, shape.Column);
                        if (cell != null)
                        {
                            if ((object)(cell.Value as XLShape) == shape || cell.Value == (object)((XLPictureShape)shape).Image)
                            {
                                sheet.Shapes.Remove(shape);
                                continue;
                            }
                        }
                    }
                    i++;
                }
            }
            if (this.IsProgressSubscribed)
            {
                writer.SerializeProgress -= new TokenChangedHandler(OnReaderProgress);
            }
        }

        // builds the tables needed for saving and collects the sheet extents
        private void PrepareSave(List<ImageEncoder.SheetInfo> sheetInfos)
        {
            // Rejects a book with no sheets, or with no visible sheet, with ArgumentException. It
            // then rebuilds the save tables and walks every sheet, row and cell. With a sheet info
            // list it collects OpenXML extents and page breaks; with null it parses formulas and
            // resolves 3D references for BIFF.
            if (Sheets.Count == 0)
            {
                ThrowError(ExceptionMessages.EmptyBook, true);
            }
            bool hasVisibleSheet = false;
            foreach (object sheet in Sheets)
            {
                if (((XLSheet)sheet).Visible)
                {
                    hasVisibleSheet = true;
                    break;
                }
            }
            if (!hasVisibleSheet)
            {
                ThrowError(ExceptionMessages.NoVisibleSheets, true);
            }
            if (IsProgressSubscribed)
            {
                ReportLoadProgress(0.5f);
            }

            // number formats
            builtinFormatNames.Clear();
            IDictionary standardFormats = BuiltinNumberFormats.GetBuiltinFormats();
            foreach (short key in standardFormats.Keys)
            {
                builtinFormatNames[key] = standardFormats[key].ToString();
            }

            // fonts
            fontTable.Clear();
            // The base font fills positions 0 to 4, so position 4, which the BIFF writer skips,
            // holds a copy, and any font added later starts at 5.
            fontTable.Add(baseFont);
            fontTable.Add(baseFont);
            fontTable.Add(baseFont);
            fontTable.Add(baseFont);
            fontTable.Add(baseFont);

            // built-in styles
            formatRecords.Clear();
            // These fixed entries replace any style entries loaded from the file.
            formatRecords.Add(new IndexEntry(4294934544u, 3, 255));
            formatRecords.Add(new IndexEntry(4294934545u, 6, 255));
            formatRecords.Add(new IndexEntry(4294934546u, 4, 255));
            formatRecords.Add(new IndexEntry(4294934547u, 7, 255));
            formatRecords.Add(new IndexEntry(4294934528u, 0, 255));
            formatRecords.Add(new IndexEntry(4294934548u, 5, 255));

            // style records
            styleTable.Clear();
            // Twenty-one fixed style records fill positions 0 to 20 (five here, ten in the loop,
            // then six more). AddStyle therefore gives the first user style position 21, unless it
            // matches one of these.
            styleTable.Add(new XLStyle(this, 0, 0, 65525, 252));
            styleTable.Add(new XLStyle(this, 1, 0, 65525, 8));
            styleTable.Add(new XLStyle(this, 1, 0, 65525, 8));
            styleTable.Add(new XLStyle(this, 2, 0, 65525, 8));
            styleTable.Add(new XLStyle(this, 2, 0, 65525, 8));
            for (int i = 5; i <= 14; i++)
            {
                styleTable.Add(new XLStyle(this, 0, 0, 65525, 8));
            }
            styleTable.Add(new XLStyle(this, 0, 0, 1, 0));
            styleTable.Add(new XLStyle(this, 1, 43, 65525, 4));
            styleTable.Add(new XLStyle(this, 1, 41, 65525, 4));
            styleTable.Add(new XLStyle(this, 1, 44, 65525, 4));
            styleTable.Add(new XLStyle(this, 1, 42, 65525, 4));
            styleTable.Add(new XLStyle(this, 1, 9, 65525, 4));
            sharedStrings.Reset();

            // external sheet references for the visible sheets
            var refTokens = new List<ParsedToken>();
            // External sheet entries are created for visible sheets by their position among
            // visible sheets, not by collection index: A visible, B hidden, C visible registers 0
            // and 1.
            short visibleIndex = 0;
            externSheets.Clear();
            for (int i = 0; i < Sheets.Count; i++)
            {
                if (Sheets[i].Visible)
                {
                    TripleIndex.GetOrAddIndex(this, visibleIndex);
                    visibleIndex++;
                }
            }

            // move the selection away from hidden sheets
            List<int> selected = Sheets.selectedIndexes;
            // A selected hidden sheet is deselected, and the first visible sheet after it is
            // selected instead, or the last visible one before it when none follows. With sheets 0
            // and 2 visible and hidden sheet 1 selected, sheet 2 is selected.
            for (int i = 0; i < selected.Count; i++)
            {
                int index = selected[i];
                if (index > -1 && index < Sheets.Count && !Sheets[index].Visible)
                {
                    Sheets.selectedIndexes.Remove(index);
                    int nearest = -1;
                    for (int j = 0; j < Sheets.Count; j++)
                    {
                        if (Sheets[j].Visible)
                        {
                            nearest = j;
                            if (j > index)
                                break;
                        }
                    }
                    if (nearest >= 0)
                    {
                        Sheets.SelectIndex(nearest);
                    }
                }
            }
            int firstIndex = Sheets.FirstIndex;
            // The first shown tab moves to a visible sheet by the same rule.
            if (firstIndex > -1 && firstIndex < Sheets.Count && !Sheets[firstIndex].Visible)
            {
                int nearest = -1;
                for (int j = 0; j < Sheets.Count; j++)
                {
                    if (Sheets[j].Visible)
                    {
                        nearest = j;
                        if (j > firstIndex)
                            break;
                    }
                }
                Sheets.FirstIndex = nearest;
            }

            foreach (XLSheet sheet in sheets)
            {
                // Each sheet's info is appended before its rows are walked, so sheetInfos[Count -
                // 1] below is always this sheet's.
                sheetInfos?.Add(new ImageEncoder.SheetInfo(sheet));

                // header and footer pictures
                XLPrintSettings printSettings = sheet.PrintSettings;
                if (printSettings != null)
                {
                    // Header and footer pictures get a name starting with their position code (LH,
                    // CH, RH, LF, CF or RF) and this sheet as owner.
                    XLPictureShape leftHeader = printSettings.HeaderPictureLeft as XLPictureShape;
                    if (leftHeader != null)
                        AttachHeaderPicture(leftHeader, sheet, "LH");
                    XLPictureShape centerHeader = printSettings.HeaderPictureCenter as XLPictureShape;
                    if (centerHeader != null)
                        AttachHeaderPicture(centerHeader, sheet, "CH");
                    XLPictureShape rightHeader = printSettings.HeaderPictureRight as XLPictureShape;
                    if (rightHeader != null)
                        AttachHeaderPicture(rightHeader, sheet, "RH");
                    XLPictureShape leftFooter = printSettings.FooterPictureLeft as XLPictureShape;
                    if (leftFooter != null)
                        AttachHeaderPicture(leftFooter, sheet, "LF");
                    XLPictureShape centerFooter = printSettings.FooterPictureCenter as XLPictureShape;
                    if (centerFooter != null)
                        AttachHeaderPicture(centerFooter, sheet, "CF");
                    XLPictureShape rightFooter = printSettings.FooterPictureRight as XLPictureShape;
                    if (rightFooter != null)
                        AttachHeaderPicture(rightFooter, sheet, "RF");
                }

                // drop the first list validation that refers to a sheet outside the book
                if (sheet.DataValidations.Count > 0)
                {
                    // Only the first list validation is checked. It is removed when its first
                    // formula names a sheet outside this book or fails to parse, and the loop
                    // stops after it either way.
                    for (int i = 0; i < sheet.DataValidations.Count; i++)
                    {
                        XLDataValidation validation = sheet.DataValidations[i];
                        if (validation.ValidationType == XLValidationType.List)
                        {
                            bool invalid = false;
                            try
                            {
                                FormulaCodec codec = new FormulaCodec(this);
                                codec.Formula = validation.FirstFormula;
                                if (codec.Sheet != null)
                                    invalid = sheets.IndexOf(codec.Sheet) < 0;
                            }
                            catch
                            {
                                invalid = true;
                            }
                            if (invalid)
                                sheet.DataValidations.RemoveAt(i);
                            break;
                        }
                    }
                }

                // comments
                foreach (XLComment comment in sheet.Comments)
                {
                    if (comment.TextBox.Text.StartsWith("{\\rtf1"))
                    {
                        RtfConverter converter = new RtfConverter(this);
                        converter.Rtf = comment.TextBox.Text;
                    }
                    // A comment without a box gets a 2000 by 500 box, offset by 100 from its
                    // cell's column width and row height: a width of 1500 and a height of 300 give
                    // a box at (1600, 200).
                    if (comment.TextBox.Rectangle.IsEmpty)
                    {
                        int columnWidth = sheet.GetColumnWidth(comment.ColumnIndex);
                        int rowHeight = sheet.GetRowHeight(comment.RowIndex);
                        comment.TextBox.Rectangle = new RectangleF(columnWidth + 100, rowHeight - 100, 2000f, 500f);
                    }
                }

                // remove overlapping selections
                var overlapped = new List<XLCellRange>();
                // A selected range that overlaps any later range is removed and the later range is
                // kept: A1:B2 followed by B2:C3 leaves only B2:C3.
                for (int i = 0; i < sheet.SelectedCells.Count; i++)
                {
                    XLCellRange range = sheet.SelectedCells[i];
                    for (int j = i + 1; j < sheet.SelectedCells.Count; j++)
                    {
                        XLCellRange other = sheet.SelectedCells[j];
                        if (other.RowFrom <= range.RowTo && other.RowTo >= range.RowFrom && other.ColumnFrom <= range.ColumnTo && other.ColumnTo >= range.ColumnFrom)
                        {
                            overlapped.Insert(0, range);
                            break;
                        }
                    }
                }
                foreach (XLCellRange range in overlapped)
                {
                    sheet.SelectedCells.Remove(range);
                }

                // columns: collapsed outlines and styles
                int collapsedLevel = -1;
                // collapsedLevel holds the outline level of an open collapsed group, or -1 when
                // none is open. Columns after a collapsed column are hidden while their level is
                // deeper, and the first column at the same or a shallower level closes the group.
                for (int col = 0; col < sheet.Columns.Count; col++)
                {
                    XLColumn column = sheet.Columns[col];
                    if (column != null)
                    {
                        if (column.OutlineLevel <= collapsedLevel)
                            collapsedLevel = -1;
                        else if (collapsedLevel >= 0)
                            column.Visible = false;
                        if (collapsedLevel == -1 && column.Collapsed)
                        {
                            collapsedLevel = column.OutlineLevel;
                            // With OutlinesRight, the preceding deeper columns are hidden instead
                            // and the group closes at once. Example: levels 1 and 1, then a
                            // collapsed column at level 0, hide columns 0 and 1.
                            if (sheet.OutlinesRight)
                            {
                                int prev = col;
                                while (true)
                                {
                                    prev--;
                                    if (prev < 0)
                                        break;
                                    XLColumn before = sheet.Columns[prev];
                                    if (before == null || before.OutlineLevel <= collapsedLevel)
                                        break;
                                    before.Visible = false;
                                }
                                collapsedLevel = -1;
                            }
                        }
                        // Registers the column style so it has an index in the style table when
                        // the sheet is written.
                        AddStyle(column.Style);
                        if (sheetInfos != null && column.PageBreak)
                            sheetInfos[sheetInfos.Count - 1].ColumnBreaks.Add(col);
                    }
                }

                // rows: collapsed outlines, styles, strings and shapes
                for (int r = 0; r < sheet.Rows.Count; r++)
                {
                    // Rows follow the same collapse rules, with OutlinesBelow in the role of
                    // OutlinesRight; collapsedLevel carries over from the column pass.
                    XLRow row = sheet.Rows[r];
                    if (row != null)
                    {
                        if (row.OutlineLevel <= collapsedLevel)
                            collapsedLevel = -1;
                        else if (collapsedLevel >= 0)
                            row.Visible = false;
                        if (collapsedLevel == -1 && row.Collapsed)
                        {
                            collapsedLevel = row.OutlineLevel;
                            if (sheet.OutlinesBelow)
                            {
                                int prev = r;
                                while (true)
                                {
                                    prev--;
                                    if (prev < 0)
                                        break;
                                    XLRow before = sheet.Rows[prev];
                                    if (before == null || before.OutlineLevel <= collapsedLevel)
                                        break;
                                    before.Visible = false;
                                }
                                collapsedLevel = -1;
                            }
                        }
                        if (sheetInfos != null && row.PageBreak)
                            sheetInfos[sheetInfos.Count - 1].RowBreaks.Add(r);

                        int cellCount = row.cells != null ? row.cells.Count : 0;
                        // A visible row with no cells, no style and no explicit height adds no
                        // styles and no row span.
                        if (cellCount != 0 || row.style != null || row.Height != -1 || !row.Visible)
                        {
                            if (row.style != null)
                                AddStyle(row.Style);
                            // minCol starts at the cell count and maxCol at 0, so the first cell
                            // that counts sets both.
                            int minCol = cellCount;
                            int maxCol = 0;
                            for (int c = 0; c < cellCount; c++)
                            {
                                XLCell cell = sheet.GetCell(r, c);
                                if (cell == null)
                                    continue;

                                object value = cell.Value;
                                if (value != null)
                                {
                                    // Non-empty strings, StringBuilders and enum values are added
                                    // to the shared string table by their text.
                                    if (value is string || value is StringBuilder || value is Enum)
                                    {
                                        if (value.ToString().Length > 0)
                                        {
                                            string text = value.ToString();
                                            // RTF text is parsed. Its horizontal alignment raises
                                            // the cell's AlignHorz when larger as a byte, creating
                                            // a style if needed. Parsed content is stored as rich
                                            // text, and otherwise the raw RTF string is stored.
                                            if (text.StartsWith("{\\rtf1"))
                                            {
                                                RtfConverter converter = new RtfConverter(this) { Rtf = text };
                                                if ((byte)converter.HorizontalAlign > 0)
                                                {
                                                    if (cell.Style == null)
                                                        cell.Style = new XLStyle(this);
                                                    if ((byte)converter.HorizontalAlign > (byte)cell.Style.AlignHorz)
                                                        cell.Style.AlignHorz = converter.HorizontalAlign;
                                                }
                                                if (converter.HasContent)
                                                    sharedStrings.Add(converter);
                                                else
                                                    sharedStrings.Add(text);
                                            }
                                            else
                                            {
                                                sharedStrings.Add(text);
                                            }
                                        }
                                    }
                                }
                                // Called for every existing cell, including cells with a null
                                // value; a null style maps to index 0.
                                AddStyle(cell.Style);

                                // shapes and images stored as cell values become sheet shapes
                                XLShape shape = value as XLShape;
                                // A shape held as a cell value is cloned onto the sheet, and the
                                // sheet's SheetObjects are cleared. The clone's Tag is the font
                                // table object, which EndSave uses to find and remove it. A clone
                                // anchored at 0,0 is moved to this cell.
                                if (shape != null)
                                {
                                    XLShape copy = shape.Clone();
                                    copy.Tag = fontTable;
                                    if (copy.rowIndex == 0 && copy.columnIndex == 0)
                                    {
                                        copy.rowIndex = r;
                                        copy.columnIndex = c;
                                    }
                                    sheet.SheetObjects?.Clear();
                                    sheet.Shapes.Add(copy);
                                }
                                else if (value is GrapeCity.Documents.Drawing.Image || value is GrapeCity.Documents.Imaging.GcBitmap)
                                {
                                    // Images become picture shapes, tagged the same way and
                                    // anchored at this cell.
                                    XLPictureShape picture;
                                    GrapeCity.Documents.Drawing.Image image = value as GrapeCity.Documents.Drawing.Image;
                                    if ((object)image != null)
                                        picture = new XLPictureShape(image);
                                    else
                                        picture = new XLPictureShape(value as GrapeCity.Documents.Imaging.GcBitmap);
                                    picture.Tag = fontTable;
                                    picture.rowIndex = r;
                                    picture.columnIndex = c;
                                    sheet.SheetObjects?.Clear();
                                    sheet.Shapes.Add(picture);
                                }

                                // formulas: collect 3D references
                                if (sheetInfos == null && cell.FormulaData != null)
                                {
                                    // On BIFF saves only, a formula without a sheet is bound to
                                    // this one, and an unparsed formula is assigned to itself to
                                    // parse it. If parsing throws, the formula is dropped and the
                                    // rest of this cell's handling is skipped.
                                    if (cell.FormulaData.Sheet == null)
                                        cell.FormulaData.Sheet = sheet;
                                    if (!cell.FormulaData.IsParsed)
                                    {
                                        try
                                        {
                                            cell.FormulaData.Formula = cell.FormulaData.Formula;
                                        }
                                        catch (Exception)
                                        {
                                            cell.FormulaData = null;
                                            continue;
                                        }
                                    }
                                    if (cell.FormulaData.IsParsed)
                                    {
                                        // Tokens that are Ref3dToken are collected so their
                                        // external indexes can be assigned after all sheets have
                                        // been walked.
                                        foreach (ParsedToken token in cell.FormulaData.Tokens)
                                        {
                                            if (token is Ref3dToken)
                                                refTokens.Add(token);
                                        }
                                    }
                                }

                                // sheet extent
                                if (sheetInfos != null)
                                {
                                    ImageEncoder.SheetInfo info = sheetInfos[sheetInfos.Count - 1];
                                    // A cell counts toward the extent when it has a value other
                                    // than a picture or image, or has a hyperlink, a formula, or a
                                    // style that is not inverted; && binds before ||.
                                    if (value != null && !(value is XLPictureShape) && !(value is GrapeCity.Documents.Drawing.Image) && !(value is GrapeCity.Documents.Imaging.GcBitmap) || (cell.Hyperlink != null || cell.FormulaData != null || cell.Style != null && !cell.Style.IsInverted))
                                    {
                                        if (r < info.FirstRow)
                                            info.FirstRow = r;
                                        if (c < info.FirstColumn)
                                            info.FirstColumn = c;
                                        if (r > info.LastRow)
                                            info.LastRow = r;
                                        if (c > info.LastColumn)
                                            info.LastColumn = c;
                                        if (c < minCol)
                                            minCol = c;
                                        if (c > maxCol)
                                            maxCol = c;
                                    }
                                }
                            }
                            // When no cell counted, minCol is still the cell count and is clamped
                            // to maxCol, giving a span from 0 to 0.
                            if (minCol > maxCol)
                                minCol = maxCol;
                            if (sheetInfos != null)
                                sheetInfos[sheetInfos.Count - 1].RowSpans.Add(new ImageEncoder.RowSpan(r, minCol, maxCol));
                        }
                    }
                }
                if (sheetInfos != null)
                    sheetInfos[sheetInfos.Count - 1].Complete();
            }

            // resolve external sheet indexes of 3D references
            foreach (ParsedToken token in refTokens)
            {
                // Areas get an extern index for their sheet pair from GetOrAddIndexPair; single
                // references get one for their sheet from GetOrAddIndex.
                Area3dToken area = token as Area3dToken;
                if (area != null)
                {
                    area.ExternIndex = TripleIndex.GetOrAddIndexPair(this, area.SheetIndex, area.EndSheetIndex);
                }
                else
                {
                    Ref3dToken reference = token as Ref3dToken;
                    if (reference != null)
                        reference.ExternIndex = TripleIndex.GetOrAddIndex(this, reference.SheetIndex);
                }
            }
            // Each cell range of every named range also gets an extern index for its sheet span,
            // on OpenXML and BIFF saves alike.
            foreach (XLNamedRange namedRange in NamedRanges)
            {
                foreach (XLCellRange cellRange in namedRange.CellRanges)
                {
                    cellRange.ExtraIndex = TripleIndex.GetOrAddIndexPair(this, cellRange.SheetFrom, cellRange.SheetTo);
                }
            }
            if (IsProgressSubscribed)
            {
                ReportLoadProgress(1f);
            }
        }

        /// <summary>
        /// Clears the tables rather than replacing them, so fontTable is still the object that
        /// tagged the shapes PrepareSave added. Those shapes are found by that reference and
        /// removed, with i stepped back after each removal.
        /// </summary>
        private void EndSave()
        {
            fontTable.Clear();
            builtinFormatNames.Clear();
            sharedStrings.Reset();
            styleTable.Clear();
            formatRecords.Clear();

            // remove the shapes added while saving
            foreach (XLSheet sheet in sheets)
            {
                for (int i = 0; i < sheet.Shapes.Count; i++)
                {
                    if (sheet.Shapes[i].Tag == (object)fontTable)
                    {
                        sheet.Shapes.RemoveShapeAt(i);
                        i--;
                    }
                }
            }
            formulaCache.CollectCellsExcept(null);
            if (IsProgressSubscribed)
            {
                ReportLoadProgress(100f);
            }
        }

        /// <summary>
        /// Returns the style's position in the style table, appending the style when no entry has
        /// the same cache key; null maps to 0. A found entry other than 0 has IsInverted cleared.
        /// </summary>
        internal int AddStyle(XLStyle style)
        {
            int index = FindStyle(style);
            if (index >= 0 && index < styleTable.Count)
            {
                if (index > 0)
                    styleTable[index].IsInverted = false;
                return index;
            }
            styleTable.Add(style);
            return styleTable.Count - 1;
        }

        private int FindStyle(XLStyle style)
        {
            if (style == null)
                return 0;
            // Rebind ties the style to this book before its cache key is read.
            style.Rebind(this);
            return styleTable.IndexOfKey(style.CacheKey);
        }

        private static void AttachHeaderPicture(XLPictureShape picture, XLSheet sheet, string code)
        {
            // A name that does not start with the code is replaced by the code alone: a
            // left-header picture named Logo becomes LH, while LH-Logo is kept.
            if (!picture.Name.StartsWith(code))
                picture.Name = code;
            picture.ownerSheet = sheet;
        }
        #endregion
    }
}
