using System;
using System.Collections.Generic;
using System.Text;

namespace C1.Excel
{
    #region XLPrintSettings

    /// <summary>
    /// Defines print settings for <see cref="XLSheetView"/>.
    /// </summary>
    public class XLPrintSettings : ICloneable
    {
        // Option bits of the page setup record.

        [Flags]
        private enum PrintFlags : int
        {
            PagesInRows = 0x0001,
            Landscape2 = 0x0002,
            ResetDefaults = 0x0004,
            BlackAndWhite = 0x0008,
            DraftQuality = 0x0010,
            Reserved = 0x0010,
            Portrait = 0x0040,
            CustomStartPage = 0x0080,
        }
        // Extended print option bits.
        [Flags]
        private enum ExtendedFlags : int
        {
            Option1 = 0x1,
            Option2 = 0x10,
            Option3 = 0x20,
            Option4 = 0x40,
            Option5 = 0x80,
            Option6 = 0x100,
            Option7 = 0x200,
            Option8 = 0x400,
            Option9 = 0x800,
            Option10 = 0x4000,
            Option11 = 0x8000,
        }
        // Specifies printing options of the page headers and footers (Even/First).

        [Flags]
        private enum HeaderFooterFlags : ushort
        {
            /// <summary>
            /// Bits of _pageHeaderUse. EvenPages and FirstPage follow the even and first-page
            /// strings through UpdatePageHeaderSettings. ScaleWithDocument and AlignWithMargins are
            /// the bits behind the literals 0x004 and 0x008 used by their properties.
            /// </summary>
            EvenPages = 0x0001,
            FirstPage = 0x0002,
            ScaleWithDocument = 0x0004,
            AlignWithMargins = 0x0008,
        }

        #region Object research

        private string _header;
        private string _footer;
        private bool _centerHorizontal;
        private bool _centerVertical;
        private double _leftMargin;
        private double _rightMargin;
        private double _topMargin;
        private double _bottomMargin;
        private bool _printHeaders;
        private bool _printGridlines;

        private short _scalingFactorPercent, startPage;
        internal short paperKind;
        internal short fitPagesAcross;
        internal short fitPagesDown;
        internal bool autoScale;
        private PrintFlags _setupOptions;
        private short _resolutionX;
        private short _resolutionY;
        private double _headerMargin, _footerMargin;
        private short _copies;
        private short _wsBoolOptions;
        private ushort _pageHeaderUse;
        private string _evenHeader;
        private string _evenFooter;
        private string _firstHeader;
        private string _firstFooter;
        private XLPictureShape _leftHeaderPicture;
        private XLPictureShape _centerHeaderPicture;
        private XLPictureShape _rightHeaderPicture;
        private XLPictureShape _leftFooterPicture;
        private XLPictureShape _centerFooterPicture;
        private XLPictureShape _rightFooterPicture;

        /// <summary>
        /// Creates a shallow copy of this object.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Creates a shallow copy of this <see cref="XLPrintSettings"/> object.
        /// </summary>
        /// <returns>A copy of this object.</returns>
        public XLPrintSettings Clone()
        {
            // MemberwiseClone copies reference fields as references, so both copies share the same
            // XLPictureShape objects. Changing a shared shape affects both copies, while assigning
            // a slot on one copy leaves the other as it was.
            return (XLPrintSettings)MemberwiseClone();
        }

        #endregion

        /// <summary>
        /// Creates an instance of the <see cref="XLPrintSettings"/> class.
        /// </summary>
        public XLPrintSettings()
        {
            // -1 marks a margin as unset. WriteSettings writes no record for it and derives the
            // header and footer margins from the top and bottom margins.
            this.MarginLeft = -1;
            this.MarginRight = -1;
            this.MarginTop = -1;
            this.MarginBottom = -1;

            this.MarginHeader = this.MarginFooter = -1;
            // Assigned before SetDefaults, which only ORs in Landscape2, so every other option bit
            // starts clear and Landscape reads false.
            this._setupOptions = PrintFlags.Landscape2;
            SetDefaults();
            // Set after SetDefaults; -1 marks the fit counts as unset and the getters read them as
            // 0.
            fitPagesDown = fitPagesAcross = -1;
            // Initial WsBool bits. Going by the bit properties below, OutlinesBelow (0x0040) and
            // OutlinesRight (0x0080) start on and AutoScaleFlag (0x0100) starts off.
            _wsBoolOptions = 0x0CC1;
        }

        /// <summary>
        /// Shared by the constructor and by ReadSettings when a Setup record has ResetDefaults set.
        /// It sets only Landscape2 among the option bits and leaves margins, start page and fit
        /// counts alone.
        /// </summary>
        private void SetDefaults()
        {
            SetSetupOption(PrintFlags.Landscape2, true);

            _scalingFactorPercent = 100;

            // A negative paperKind means unset, and PaperKind then reports A4.
            paperKind = -1;

            _copies = 1;

            // 0x0C turns on ScaleWithDocument (0x04) and AlignWithMargins (0x08) and leaves
            // EvenPages and FirstPage off.
            _pageHeaderUse = 0x0C;

            _resolutionX = 600;
            _resolutionY = 600;
        }

        /// <summary>
        /// Specifies the header, which is printed at the top of every page.
        /// </summary>
        /// <value>
        /// The default value is null.
        /// </value>
        public string Header
        {
            // Null is reported as empty, so callers can test Length without a null check.
            get { return (_header == null) ? string.Empty : _header; }
            set { _header = value; }
        }

        /// <summary>
        /// Specifies the footer, which is printed at the bottom of every page.
        /// </summary>
        /// <value>
        /// The default value is null.
        /// </value>
        public string Footer
        {
            get { return (_footer == null) ? string.Empty : _footer; }
            set { _footer = value; }
        }

        /// <summary>
        /// Specifies whether to center horizontally on a page.
        /// </summary>
        /// <value>
        ///		<b>true</b> to center the data horizontally; <b>false</b> to print the left edge of the data at the left page boundary.
        ///		<para> The default value is <b>false</b>.</para>
        ///	</value>
        public bool CenterHorizontal
        {
            get { return _centerHorizontal; }
            set { _centerHorizontal = value; }
        }

        /// <summary>
        /// Specifies whether to center vertically on a page.
        /// </summary>
        /// <value>
        ///		<b>true</b> to center the data vertically; <b>false</b> to print the data at the top of the page.
        ///		<para> The default value is <b>false</b>.</para> 
        ///	</value>
        public bool CenterVertical
        {
            get { return _centerVertical; }
            set { _centerVertical = value; }
        }

        /// <summary>
        /// Specifies the margin size (in points) of the left edge of the content area for the current page.
        /// </summary>
        /// <value>
        /// The default value is -1.
        /// </value>
        public double MarginLeft
        {
            get { return _leftMargin; }
            set { _leftMargin = value; }
        }

        /// <summary>
        /// Specifies the margin size (in points) of the right edge of the content area for the current page.
        /// </summary>
        /// <value>
        /// The default value is -1.
        /// </value>
        public double MarginRight
        {
            get { return _rightMargin; }
            set { _rightMargin = value; }
        }

        /// <summary>
        /// Specifies the margin size (in points) of the top edge of the content area for the current page.
        /// </summary>
        /// <value>
        /// The default value is -1.
        /// </value>
        public double MarginTop
        {
            get { return _topMargin; }
            set { _topMargin = value; }
        }

        /// <summary>
        /// Specifies the margin size (in points) of the bottom edge of the content area for the current page.
        /// </summary>
        /// <value>
        /// The default value is -1.
        /// </value>
        public double MarginBottom
        {
            get { return _bottomMargin; }
            set { _bottomMargin = value; }
        }

        /// <summary>
        /// Specifies the margin size (in points) of the header area (top margin) for the current page.
        /// </summary>
        /// <value>
        /// The default value is -1.
        /// </value>
        public double MarginHeader
        {
            get { return _headerMargin; }
            set { _headerMargin = value; }
        }

        /// <summary>
        /// Specifies the margin size (in points) of the footer (bottom margin) area for the current page.
        /// </summary>
        /// <value>
        /// The default value is -1.
        /// </value>
        public double MarginFooter
        {
            get { return _footerMargin; }
            set { _footerMargin = value; }
        }

        /// <summary>
        /// Specifies whether to include the row and column headers when printing.
        /// </summary>
        /// <value>
        ///		<b>true</b> if the row and column headers are printed; otherwise <b>false</b>.
        ///		<para> The default value is <b>false</b>.</para>
        ///	</value>
        public bool PrintHeaders
        {
            get { return _printHeaders; }
            set { _printHeaders = value; }
        }

        /// <summary>
        /// Specifies whether to include the body gridlines when printing.
        /// </summary>
        /// <value>
        /// <b>true</b> if the body gridlines are printed; otherwise <b>false</b>.
        /// <para> The default value is <b>false</b>.</para>
        /// </value>
        public bool PrintGridlines
        {
            get { return _printGridlines; }
            set { _printGridlines = value; }
        }

        /// <summary>
        /// Specifies the size of the paper used for printing.
        /// </summary>
        /// <value>
        /// A member of the <see cref="PaperKind"/> enumeration. The default value is <see cref="System.Drawing.Printing.PaperKind.A4"/>.
        /// </value>
        public short PaperKind
        {
            get
            {
                // Negatives, such as the -1 from SetDefaults, report A4. Any non-negative value is
                // returned as stored even when GetPaperSize has no case for it, in which case
                // PaperSize falls back to Letter.
                return (paperKind >= 0) ? paperKind : (short)GrapeCity.Documents.Common.PaperKind.A4;
            }
            set { paperKind = value; }
        }

        /// <summary>
        /// Gets the <see cref="System.Drawing.SizeF"/> that represents the size of the paper.
        /// </summary>
        public System.Drawing.SizeF PaperSize
        {
            get { return GetPaperSize((GrapeCity.Documents.Common.PaperKind)PaperKind); }
        }

        /// <summary>
        /// Gets or sets a value which specifies the scale of the printed worksheet in percents.
        /// </summary>
        /// <value>
        ///	A 16-bit integer that specifies the resizing factor of the printed output. 
        ///	The valid range is 10 to 400. The default is 100.
        ///	</value>
        public int ScalingFactor
        {
            // Values below 10, including 0 or negatives read from a file, report 10.
            get { return (_scalingFactorPercent >= 10) ? _scalingFactorPercent : (short)10; }
            set
            {
                // The int is cast to short before comparing, so values above 32767 wrap; e.g.
                // 65536 becomes 0 and then reads back as 10. Only an actual change turns AutoScale
                // off, so assigning the current scale again keeps fit-to-page mode.
                if (_scalingFactorPercent != (short)value)
                {
                    _scalingFactorPercent = (short)value;
                    AutoScale = false;
                }
            }
        }

        /// <summary>
        /// Specifies that <see cref="FitPagesAcross"/> and <see cref="FitPagesDown"/> are used instead of <see cref="ScalingFactor"/>.
        /// </summary>
        /// <value>
        /// The initial value is <b>false</b>.
        /// </value>
        public bool AutoScale
        {
            // True when either the field or the WsBool bit is on. Records read from a file set
            // only the bit, so the bit must be included; the setter writes both.
            get { return autoScale || AutoScaleFlag; }
            set
            {
                if (value)
                {
                    _wsBoolOptions |= 0x0100;
                }
                else
                {
                    _wsBoolOptions &= ~0x0100;
                }
                autoScale = value;
            }
        }

        /// <summary>
        /// Touches only the WsBool bit and leaves the autoScale field alone, so clearing the flag
        /// while the field is true still leaves AutoScale true.
        /// </summary>
        internal bool AutoScaleFlag
        {
            get { return (_wsBoolOptions & 0x0100) != 0; }
            set
            {
                if (value)
                {
                    _wsBoolOptions |= 0x0100;
                }
                else
                {
                    _wsBoolOptions &= ~0x0100;
                }
            }
        }

        /// <summary>
        /// Pictures count here only through the &amp;G codes already merged into the strings.
        /// </summary>
        internal bool HasHeaderOrFooter
        {
            get
            {
                return this.Header.Length > 0 || this.Footer.Length > 0 || this.HeaderEven.Length > 0 || this.FooterEven.Length > 0 || this.HeaderFirst.Length > 0 || this.FooterFirst.Length > 0;
            }
        }

        /// <summary>
        /// Keeps one page-header bit in step with a header/footer pair. The bit is cleared only
        /// when both strings are null or empty and set otherwise. Callers pass the new value
        /// together with the other string as currently stored, because the field is assigned only
        /// after this call.
        /// </summary>
        private void UpdatePageHeaderSettings(string header, string footer, HeaderFooterFlags setting)
        {
            if (string.IsNullOrEmpty(header) && string.IsNullOrEmpty(footer))
            {
                // The double cast builds the ushort mask, e.g. EvenPages 0x0001 gives 0xFFFE.
                _pageHeaderUse &= (ushort)~(ushort)setting;
            }
            else
            {
                _pageHeaderUse |= (ushort)setting;
            }
        }

        /// <summary>
        /// The header to be used on even pages.
        /// </summary>
        public string HeaderEven
        {
            get { return _evenHeader == null ? string.Empty : _evenHeader; }
            set
            {
                UpdatePageHeaderSettings(value, _evenFooter, HeaderFooterFlags.EvenPages);
                _evenHeader = value;
            }
        }

        /// <summary>
        /// The footer to be used on even pages.
        /// </summary>
        public string FooterEven
        {
            get { return _evenFooter == null ? string.Empty : _evenFooter; }
            set
            {
                UpdatePageHeaderSettings(_evenHeader, value, HeaderFooterFlags.EvenPages);
                _evenFooter = value;
            }
        }

        /// <summary>
        /// The header to be used on the first page.
        /// </summary>
        public string HeaderFirst
        {
            get { return _firstHeader == null ? string.Empty : _firstHeader; }
            set
            {
                UpdatePageHeaderSettings(value, _firstFooter, HeaderFooterFlags.FirstPage);
                _firstHeader = value;
            }
        }

        /// <summary>
        /// The footer to be used on the first page.
        /// </summary>
        public string FooterFirst
        {
            get { return _firstFooter == null ? string.Empty : _firstFooter; }
            set
            {
                UpdatePageHeaderSettings(_firstHeader, value, HeaderFooterFlags.FirstPage);
                _firstFooter = value;
            }
        }

        /// <summary>
        /// A boolean that specifies whether the header and footer would be scaled when the sheet is scaled.
        /// </summary>
        public bool ScaleWithDocument
        {
            get { return (_pageHeaderUse & 0x004) != 0; }
            set
            {
                if (value)
                {
                    _pageHeaderUse |= 0x004;
                }
                else
                {
                    // ~0x004 is a negative int constant, so the unchecked cast is needed to turn
                    // it into the ushort mask 0xFFFB.
                    _pageHeaderUse &= unchecked((ushort)~0x004);
                }
            }
        }
        /// <summary>
        /// A boolean that specifies whether the page header and footer would be aligned using the horizontal margins specified on the Margins tab.
        /// </summary>
        public bool AlignWithMargins
        {
            get { return (_pageHeaderUse & 0x008) != 0; }
            set
            {
                if (value)
                {
                    _pageHeaderUse |= 0x008;
                }
                else
                {
                    _pageHeaderUse &= unchecked((ushort)~0x008);
                }
            }
        }

        internal bool OutlinesBelow
        {
            get { return (_wsBoolOptions & 0x0040) != 0; }
            set
            {
                if (value)
                {
                    _wsBoolOptions |= 0x0040;
                }
                else
                {
                    _wsBoolOptions &= ~0x0040;
                }
            }
        }
        internal bool OutlinesRight
        {
            get { return (_wsBoolOptions & 0x0080) != 0; }
            set
            {
                if (value) _wsBoolOptions |= 0x0080;
                else _wsBoolOptions &= ~0x0080;
            }
        }

        /// <summary>
        /// Specifies the starting page number for the worksheet.
        /// </summary>
        /// <value>
        /// A positive 16-bit integer that represents the starting page number of the current worksheet.
        /// The valid range is 1 to 65280. The default value is 1.
        /// </value>
        public int StartPage
        {
            get { return (startPage > 0) ? startPage : 1; }
            set
            {
                // Values below 1 clear CustomStartPage and return without storing a number.
                if (value < 1)
                {
                    value = 1;
                    SetSetupOption(PrintFlags.CustomStartPage, false);
                    return;
                }

                // The short cast wraps values above 32767; a wrapped negative number reads back as
                // 1.
                startPage = (short)value;
                SetSetupOption(PrintFlags.CustomStartPage, true);
            }
        }

        /// <summary>
        /// Specifies the number of pages wide the printed output of the worksheet should appear.
        /// </summary>
        /// <value>
        /// A 16-bit integer that represents the number of pages wide the worksheet is resized during output. The default value is 0, 
        /// that means the worksheet has no fit to width. The valid range for <see cref="FitPagesAcross"/> is 0 to <see cref="FitPagesDown"/>.
        /// </value>
        public int FitPagesAcross
        {
            get { return fitPagesAcross >= 0 ? fitPagesAcross : (short)0; }
            set
            {
                if (value < 0)
                {
                    value = 0;
                }
                // The comparison is against the stored short, so after the constructor's -1 an
                // assignment of 0 counts as a change and stores 0. Only a positive count switches
                // AutoScale on; 0 leaves it as it is.
                if (fitPagesAcross != (short)value)
                {
                    fitPagesAcross = (short)value;
                    if (value > 0)
                    {
                        AutoScale = true;
                    }
                }
            }
        }

        /// <summary>
        /// Specifies the number of pages high the printed output of the worksheet should appear.
        /// </summary>
        /// <value>
        /// A 16-bit integer that represents the number of pages high the worksheet is resized during output 
        /// The default value is 0, that means the worksheet has no fit to height. The Valid range for <see cref="FitPagesDown"/> is 0 to <see cref="FitPagesAcross"/>.
        /// </value>
        public int FitPagesDown
        {
            get { return fitPagesDown >= 0 ? fitPagesDown : (short)0; }
            set
            {
                if (value < 0)
                {
                    value = 0;
                }
                // Same rules as FitPagesAcross: negatives store 0, and only a positive count turns
                // AutoScale on.
                if (fitPagesDown != (short)value)
                {
                    fitPagesDown = (short)value;
                    if (value > 0)
                    {
                        AutoScale = true;
                    }
                }
            }
        }

        /// <summary>
        /// The number of copies to print of this sheet.
        /// </summary>
        public int Copies
        {
            get { return _copies > 0 ? _copies : (short)1; }
            set
            {
                // Negative input is stored as 0, and both 0 and negatives read back and are
                // written as 1.
                if (value < 0)
                {
                    value = 0;
                }
                _copies = (short)value;
            }
        }

        /// <summary>
        /// Specifies how the printed output of the worksheet should be organized horizontally when the printed output spans across pages.
        /// </summary>
        /// <value>
        /// A boolean where true specifies that a horizontal set of pages printed should be performed before handling the vertical set of pages when performing print on a worksheet. 
        /// The initial value is <b>false</b>.
        /// </value>
        public bool PrintPagesInRows
        {
            get { return GetSetupOption(PrintFlags.PagesInRows); }
            set { SetSetupOption(PrintFlags.PagesInRows, value); }
        }

        /// <summary>
        /// Specifies whether the page is printed in landscape orientation.
        /// </summary>
        public bool Landscape
        {
            // True only when both Portrait and Landscape2 are clear. The constructor sets
            // Landscape2, so a new object is not landscape, and a Setup record with Portrait set
            // also reads as not landscape.
            get { return !GetSetupOption(PrintFlags.Portrait) && !GetSetupOption(PrintFlags.Landscape2); }
            set
            {
                // True clears both bits; false sets Landscape2. Portrait is cleared either way, so
                // after any assignment Landscape2 alone carries the orientation.
                SetSetupOption(PrintFlags.Landscape2, !value);
                SetSetupOption(PrintFlags.Portrait, false);
            }
        }

        /// <summary>
        /// Specifies whether to print in black and white without shades of gray.
        /// </summary>
        public bool BlackAndWhite
        {
            get { return GetSetupOption(PrintFlags.BlackAndWhite); }
            set { SetSetupOption(PrintFlags.BlackAndWhite, value); }
        }

        /// <summary>
        /// Specifies whether to print in draft quality.
        /// </summary>
        public bool DraftQuality
        {
            get { return GetSetupOption(PrintFlags.DraftQuality); }
            set { SetSetupOption(PrintFlags.DraftQuality, value); }
        }

        /// <summary>
        /// Specifies the picture printed in the left section of the header.
        /// </summary>
        public object HeaderPictureLeft
        {
            get { return _leftHeaderPicture; }
            set { SetImageProp(value, ref _leftHeaderPicture); }
        }

        /// <summary>
        /// Specifies the picture printed in the center section of the header.
        /// </summary>
        public object HeaderPictureCenter
        {
            get { return _centerHeaderPicture; }
            set { SetImageProp(value, ref _centerHeaderPicture); }
        }

        /// <summary>
        /// Specifies the picture printed in the right section of the header.
        /// </summary>
        public object HeaderPictureRight
        {
            get { return _rightHeaderPicture; }
            set { SetImageProp(value, ref _rightHeaderPicture); }
        }

        /// <summary>
        /// Specifies the picture printed in the left section of the footer.
        /// </summary>
        public object FooterPictureLeft
        {
            get { return _leftFooterPicture; }
            set { SetImageProp(value, ref _leftFooterPicture); }
        }

        /// <summary>
        /// Specifies the picture printed in the center section of the footer.
        /// </summary>
        public object FooterPictureCenter
        {
            get { return _centerFooterPicture; }
            set { SetImageProp(value, ref _centerFooterPicture); }
        }

        /// <summary>
        /// Specifies the picture printed in the right section of the footer.
        /// </summary>
        public object FooterPictureRight
        {
            get { return _rightFooterPicture; }
            set { SetImageProp(value, ref _rightFooterPicture); }
        }

        /// <summary>
        /// Accepts null, an XLPictureShape (stored by reference) or an Image (wrapped in a new
        /// XLPictureShape). Anything else throws ArgumentException and leaves the slot unchanged.
        /// Each accepted assignment rewrites the header and footer strings to match the slots.
        /// </summary>
        private void SetImageProp(object val, ref XLPictureShape field)
        {
            if (val == null)
            {
                field = null;
                RefreshPictureCodes();
            }
            else
            {
                XLPictureShape pic = val as XLPictureShape;
                if (pic != null)
                {
                    field = pic;
                    RefreshPictureCodes();
                }
                else
                {
                    GrapeCity.Documents.Drawing.Image img = val as GrapeCity.Documents.Drawing.Image;
                    if (img != null)
                    {
                        field = new XLPictureShape(img);
                        RefreshPictureCodes();
                    }
                    else
                        throw new ArgumentException("Header/FooterPicture value must be Image or XLPictureShape.");
                }
            }
        }

        /// <summary>
        /// Returns width then height in points (1/72 inch). A4 is 595.3 x 841.9, and A4Rotated
        /// swaps the two to 841.9 x 595.3.
        /// </summary>
        internal static System.Drawing.SizeF GetPaperSize(GrapeCity.Documents.Common.PaperKind kind)
        {
            switch (kind)
            {
                case GrapeCity.Documents.Common.PaperKind.A2: return new System.Drawing.SizeF(1190.6f, 1683.8f);
                case GrapeCity.Documents.Common.PaperKind.A3: return new System.Drawing.SizeF(841.9f, 1190.6f);
                case GrapeCity.Documents.Common.PaperKind.A3Extra: return new System.Drawing.SizeF(912.8f, 1261.4f);
                case GrapeCity.Documents.Common.PaperKind.A3ExtraTransverse: return new System.Drawing.SizeF(912.8f, 1261.4f);
                case GrapeCity.Documents.Common.PaperKind.A3Rotated: return new System.Drawing.SizeF(1190.6f, 841.9f);
                case GrapeCity.Documents.Common.PaperKind.A3Transverse: return new System.Drawing.SizeF(841.9f, 1190.6f);
                case GrapeCity.Documents.Common.PaperKind.A4: return new System.Drawing.SizeF(595.3f, 841.9f);
                case GrapeCity.Documents.Common.PaperKind.A4Extra: return new System.Drawing.SizeF(669f, 912.8f);
                case GrapeCity.Documents.Common.PaperKind.A4Plus: return new System.Drawing.SizeF(595.3f, 935.4f);
                case GrapeCity.Documents.Common.PaperKind.A4Rotated: return new System.Drawing.SizeF(841.9f, 595.3f);
                case GrapeCity.Documents.Common.PaperKind.A4Small: return new System.Drawing.SizeF(595.3f, 841.9f);
                case GrapeCity.Documents.Common.PaperKind.A4Transverse: return new System.Drawing.SizeF(595.3f, 841.9f);
                case GrapeCity.Documents.Common.PaperKind.A5: return new System.Drawing.SizeF(419.5f, 595.3f);
                case GrapeCity.Documents.Common.PaperKind.A5Extra: return new System.Drawing.SizeF(493.2f, 666.1f);
                case GrapeCity.Documents.Common.PaperKind.A5Rotated: return new System.Drawing.SizeF(595.3f, 419.5f);
                case GrapeCity.Documents.Common.PaperKind.A5Transverse: return new System.Drawing.SizeF(419.5f, 595.3f);
                case GrapeCity.Documents.Common.PaperKind.A6: return new System.Drawing.SizeF(297.6f, 419.5f);
                case GrapeCity.Documents.Common.PaperKind.A6Rotated: return new System.Drawing.SizeF(419.5f, 297.6f);
                case GrapeCity.Documents.Common.PaperKind.APlus: return new System.Drawing.SizeF(643.5f, 1009.1f);
                case GrapeCity.Documents.Common.PaperKind.B4: return new System.Drawing.SizeF(708.7f, 1000.6f);
                case GrapeCity.Documents.Common.PaperKind.B4Envelope: return new System.Drawing.SizeF(708.7f, 1000.6f);
                case GrapeCity.Documents.Common.PaperKind.B4JisRotated: return new System.Drawing.SizeF(1031.8f, 728.5f);
                case GrapeCity.Documents.Common.PaperKind.B5: return new System.Drawing.SizeF(498.9f, 708.7f);
                case GrapeCity.Documents.Common.PaperKind.B5Envelope: return new System.Drawing.SizeF(498.9f, 708.7f);
                case GrapeCity.Documents.Common.PaperKind.B5Extra: return new System.Drawing.SizeF(569.8f, 782.4f);
                case GrapeCity.Documents.Common.PaperKind.B5JisRotated: return new System.Drawing.SizeF(728.5f, 515.9f);
                case GrapeCity.Documents.Common.PaperKind.B5Transverse: return new System.Drawing.SizeF(515.9f, 728.5f);
                case GrapeCity.Documents.Common.PaperKind.B6Envelope: return new System.Drawing.SizeF(498.9f, 354.3f);
                case GrapeCity.Documents.Common.PaperKind.B6Jis: return new System.Drawing.SizeF(362.8f, 515.9f);
                case GrapeCity.Documents.Common.PaperKind.B6JisRotated: return new System.Drawing.SizeF(515.9f, 362.8f);
                case GrapeCity.Documents.Common.PaperKind.BPlus: return new System.Drawing.SizeF(864.6f, 1380.5f);
                case GrapeCity.Documents.Common.PaperKind.C3Envelope: return new System.Drawing.SizeF(918.4f, 1298.3f);
                case GrapeCity.Documents.Common.PaperKind.C4Envelope: return new System.Drawing.SizeF(649.1f, 918.4f);
                case GrapeCity.Documents.Common.PaperKind.C5Envelope: return new System.Drawing.SizeF(459.2f, 649.1f);
                case GrapeCity.Documents.Common.PaperKind.C65Envelope: return new System.Drawing.SizeF(323.1f, 649.1f);
                case GrapeCity.Documents.Common.PaperKind.C6Envelope: return new System.Drawing.SizeF(323.1f, 459.2f);
                case GrapeCity.Documents.Common.PaperKind.CSheet: return new System.Drawing.SizeF(1224f, 1584f);
                case GrapeCity.Documents.Common.PaperKind.DLEnvelope: return new System.Drawing.SizeF(311.8f, 623.6f);
                case GrapeCity.Documents.Common.PaperKind.DSheet: return new System.Drawing.SizeF(1584f, 2448f);
                case GrapeCity.Documents.Common.PaperKind.ESheet: return new System.Drawing.SizeF(2448f, 3168f);
                case GrapeCity.Documents.Common.PaperKind.Executive: return new System.Drawing.SizeF(522f, 756f);
                case GrapeCity.Documents.Common.PaperKind.Folio: return new System.Drawing.SizeF(612f, 936f);
                case GrapeCity.Documents.Common.PaperKind.GermanLegalFanfold: return new System.Drawing.SizeF(612f, 936f);
                case GrapeCity.Documents.Common.PaperKind.GermanStandardFanfold: return new System.Drawing.SizeF(612f, 864f);
                case GrapeCity.Documents.Common.PaperKind.InviteEnvelope: return new System.Drawing.SizeF(623.6f, 623.6f);
                case GrapeCity.Documents.Common.PaperKind.IsoB4: return new System.Drawing.SizeF(708.7f, 1000.6f);
                case GrapeCity.Documents.Common.PaperKind.ItalyEnvelope: return new System.Drawing.SizeF(311.8f, 652f);
                case GrapeCity.Documents.Common.PaperKind.JapaneseDoublePostcard: return new System.Drawing.SizeF(566.9f, 419.5f);
                case GrapeCity.Documents.Common.PaperKind.JapaneseDoublePostcardRotated: return new System.Drawing.SizeF(419.5f, 566.9f);
                case GrapeCity.Documents.Common.PaperKind.JapanesePostcard: return new System.Drawing.SizeF(283.5f, 419.5f);
                case GrapeCity.Documents.Common.PaperKind.JapanesePostcardRotated: return new System.Drawing.SizeF(419.5f, 283.5f);
                case GrapeCity.Documents.Common.PaperKind.Ledger: return new System.Drawing.SizeF(1224f, 792f);
                case GrapeCity.Documents.Common.PaperKind.Legal: return new System.Drawing.SizeF(612f, 1008f);
                case GrapeCity.Documents.Common.PaperKind.LegalExtra: return new System.Drawing.SizeF(667.8f, 1080f);
                case GrapeCity.Documents.Common.PaperKind.Letter: return new System.Drawing.SizeF(612f, 792f);
                case GrapeCity.Documents.Common.PaperKind.LetterExtra: return new System.Drawing.SizeF(667.8f, 864f);
                case GrapeCity.Documents.Common.PaperKind.LetterExtraTransverse: return new System.Drawing.SizeF(667.8f, 864f);
                case GrapeCity.Documents.Common.PaperKind.LetterPlus: return new System.Drawing.SizeF(612f, 933.1f);
                case GrapeCity.Documents.Common.PaperKind.LetterRotated: return new System.Drawing.SizeF(792f, 612f);
                case GrapeCity.Documents.Common.PaperKind.LetterSmall: return new System.Drawing.SizeF(612f, 792f);
                case GrapeCity.Documents.Common.PaperKind.LetterTransverse: return new System.Drawing.SizeF(595.8f, 792f);
                case GrapeCity.Documents.Common.PaperKind.MonarchEnvelope: return new System.Drawing.SizeF(279f, 540f);
                case GrapeCity.Documents.Common.PaperKind.Note: return new System.Drawing.SizeF(612f, 792f);
                case GrapeCity.Documents.Common.PaperKind.Number10Envelope: return new System.Drawing.SizeF(297f, 684f);
                case GrapeCity.Documents.Common.PaperKind.Number11Envelope: return new System.Drawing.SizeF(324f, 747f);
                case GrapeCity.Documents.Common.PaperKind.Number12Envelope: return new System.Drawing.SizeF(342f, 792f);
                case GrapeCity.Documents.Common.PaperKind.Number14Envelope: return new System.Drawing.SizeF(360f, 828f);
                case GrapeCity.Documents.Common.PaperKind.Number9Envelope: return new System.Drawing.SizeF(243.7f, 639f);
                case GrapeCity.Documents.Common.PaperKind.PersonalEnvelope: return new System.Drawing.SizeF(261f, 468f);
                case GrapeCity.Documents.Common.PaperKind.Prc16K: return new System.Drawing.SizeF(413.9f, 609.4f);
                case GrapeCity.Documents.Common.PaperKind.Prc16KRotated: return new System.Drawing.SizeF(413.9f, 609.4f);
                case GrapeCity.Documents.Common.PaperKind.Prc32K: return new System.Drawing.SizeF(275f, 428f);
                case GrapeCity.Documents.Common.PaperKind.Prc32KBig: return new System.Drawing.SizeF(275f, 428f);
                case GrapeCity.Documents.Common.PaperKind.Prc32KBigRotated: return new System.Drawing.SizeF(275f, 428f);
                case GrapeCity.Documents.Common.PaperKind.Prc32KRotated: return new System.Drawing.SizeF(275f, 428f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber1: return new System.Drawing.SizeF(289.1f, 467.7f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber10: return new System.Drawing.SizeF(918.4f, 1298.3f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber10Rotated: return new System.Drawing.SizeF(1298.3f, 918.4f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber1Rotated: return new System.Drawing.SizeF(467.7f, 289.1f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber2: return new System.Drawing.SizeF(289.1f, 498.9f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber2Rotated: return new System.Drawing.SizeF(498.9f, 289.1f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber3: return new System.Drawing.SizeF(354.3f, 498.9f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber3Rotated: return new System.Drawing.SizeF(498.9f, 354.3f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber4: return new System.Drawing.SizeF(311.8f, 589.6f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber4Rotated: return new System.Drawing.SizeF(589.6f, 311.8f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber5: return new System.Drawing.SizeF(311.8f, 623.6f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber5Rotated: return new System.Drawing.SizeF(623.6f, 311.8f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber6: return new System.Drawing.SizeF(340.2f, 652f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber6Rotated: return new System.Drawing.SizeF(652f, 340.2f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber7: return new System.Drawing.SizeF(453.5f, 652f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber7Rotated: return new System.Drawing.SizeF(652f, 453.5f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber8: return new System.Drawing.SizeF(340.2f, 875.9f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber8Rotated: return new System.Drawing.SizeF(875.9f, 340.2f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber9: return new System.Drawing.SizeF(649.1f, 918.4f);
                case GrapeCity.Documents.Common.PaperKind.PrcEnvelopeNumber9Rotated: return new System.Drawing.SizeF(918.4f, 649.1f);
                case GrapeCity.Documents.Common.PaperKind.Quarto: return new System.Drawing.SizeF(609.4f, 779.5f);
                case GrapeCity.Documents.Common.PaperKind.Standard10x11: return new System.Drawing.SizeF(720f, 792f);
                case GrapeCity.Documents.Common.PaperKind.Standard10x14: return new System.Drawing.SizeF(720f, 1008f);
                case GrapeCity.Documents.Common.PaperKind.Standard11x17: return new System.Drawing.SizeF(792f, 1224f);
                case GrapeCity.Documents.Common.PaperKind.Standard12x11: return new System.Drawing.SizeF(864f, 792f);
                case GrapeCity.Documents.Common.PaperKind.Standard15x11: return new System.Drawing.SizeF(1080f, 792f);
                case GrapeCity.Documents.Common.PaperKind.Standard9x11: return new System.Drawing.SizeF(648f, 792f);
                case GrapeCity.Documents.Common.PaperKind.Statement: return new System.Drawing.SizeF(396f, 612f);
                case GrapeCity.Documents.Common.PaperKind.Tabloid: return new System.Drawing.SizeF(792f, 1224f);
                case GrapeCity.Documents.Common.PaperKind.TabloidExtra: return new System.Drawing.SizeF(841.7f, 1296f);
                case GrapeCity.Documents.Common.PaperKind.USStandardFanfold: return new System.Drawing.SizeF(1071f, 792f);
                // Kinds without a case fall back to Letter, 612 x 792. The recursion ends at once
                // because Letter has its own case.
                default: return GetPaperSize(GrapeCity.Documents.Common.PaperKind.Letter);
            }
        }

        /// <summary>
        /// Reads settings from stream.
        /// </summary>
        internal void ReadSettings(BiffReader br)
        {
            // Handles one record per call, chosen by br.RecordType; other record types are
            // ignored. Values go straight into the fields and bypass the setters, so AutoScale and
            // CustomStartPage are not updated and no clamping happens here; the getters clamp on
            // read.
            switch (br.RecordType)
            {
                case WorksheetFunction.Header:
                    _header = br.ReadString();
                    break;
                case WorksheetFunction.Footer:
                    _footer = br.ReadString();
                    break;
                case WorksheetFunction.HCenter:
                    _centerHorizontal = br.ReadInt16() != 0;
                    break;
                case WorksheetFunction.VCenter:
                    _centerVertical = br.ReadInt16() != 0;
                    break;
                case WorksheetFunction.LeftMargin:
                    _leftMargin = br.ReadDouble();
                    break;
                case WorksheetFunction.RightMargin:
                    _rightMargin = br.ReadDouble();
                    break;
                case WorksheetFunction.TopMargin:
                    _topMargin = br.ReadDouble();
                    break;
                case WorksheetFunction.BottomMargin:
                    _bottomMargin = br.ReadDouble();
                    break;
                case WorksheetFunction.PrintHeaders:
                    _printHeaders = br.ReadInt16() != 0;
                    break;
                case WorksheetFunction.PrintGridlines:
                    _printGridlines = br.ReadInt16() != 0;
                    break;
                case WorksheetFunction.WsBool:
                    // Replaces every WsBool bit, including the auto-scale and outline bits.
                    _wsBoolOptions = br.ReadInt16();
                    break;
                case WorksheetFunction.Setup:
                    {
                        paperKind = br.ReadInt16();
                        _scalingFactorPercent = br.ReadInt16();
                        startPage = br.ReadInt16();
                        fitPagesAcross = br.ReadInt16();
                        fitPagesDown = br.ReadInt16();
                        _setupOptions = (PrintFlags)br.ReadUInt16();
                        _resolutionX = br.ReadInt16();
                        _resolutionY = br.ReadInt16();
                        _headerMargin = br.ReadDouble();
                        _footerMargin = br.ReadDouble();
                        _copies = br.ReadInt16();
                        // ResetDefaults means the record carries no real settings. SetDefaults
                        // then overwrites paper kind, scaling, copies, resolution and the
                        // page-header bits, and sets Landscape2. Start page, fit counts, header
                        // and footer margins and the other option bits keep the values just read.
                        // The ResetDefaults bit stays set until WriteSettings clears it.
                        if (GetSetupOption(PrintFlags.ResetDefaults))
                        {
                            // no print settings, reset to defaults
                            SetDefaults();
                        }

                    }
                    break;
                case WorksheetFunction.HeaderFooter:
                    {
                        // Two Int16, two Int32 and a 16-byte GUID are read only to advance the
                        // reader; their values are discarded.
                        br.ReadInt16();
                        br.ReadInt16();
                        br.ReadInt32();
                        br.ReadInt32();
                        new Guid(br.ReadBytes(16));
                        // Read before the strings, because assigning the strings through their
                        // setters below turns on the EvenPages or FirstPage bit for any non-empty
                        // string, whatever the stored value said. The lengths are only tested for
                        // being positive.
                        _pageHeaderUse = br.ReadUInt16();
                        short evenHeaderLength = br.ReadInt16();
                        short evenFooterLength = br.ReadInt16();
                        short firstHeaderLength = br.ReadInt16();
                        short firstFooterLength = br.ReadInt16();
                        if (evenHeaderLength > 0) HeaderEven = br.ReadString();
                        if (evenFooterLength > 0) FooterEven = br.ReadString();
                        if (firstHeaderLength > 0) HeaderFirst = br.ReadString();
                        if (firstFooterLength > 0) FooterFirst = br.ReadString();
                    }
                    break;
                default:
                    break;

            }
        }

        /// <summary>
        ///Write settings to stream
        /// </summary>
        internal void WriteSettings(BiffWriter bw)
        {
            // Runs before any string is written so that the header and footer text carries &G
            // codes for the current pictures. This rewrites the strings in place and can set
            // page-header bits.
            RefreshPictureCodes();

            // Written on every call, carrying the auto-scale and outline bits as they stand.
            bw.BeginRecord(WorksheetFunction.WsBool);
            bw.WriteInt16(_wsBoolOptions);
            bw.EndRecord();

            if (Header != null && Header.Length > 0)
            {
                bw.BeginRecord(WorksheetFunction.Header);
                bw.WriteString(Header);
                bw.EndRecord();
            }
            if (Footer != null && Footer.Length > 0)
            {
                bw.BeginRecord(WorksheetFunction.Footer);
                bw.WriteString(Footer);
                bw.EndRecord();
            }
            // Center records are written only when true. ReadSettings treats any nonzero value as
            // true, and a missing record leaves the field false.
            if (CenterHorizontal)
            {
                bw.BeginRecord(WorksheetFunction.HCenter);
                bw.WriteInt16((short)1);
                bw.EndRecord();
            }
            if (CenterVertical)
            {
                bw.BeginRecord(WorksheetFunction.VCenter);
                bw.WriteInt16((short)1);
                bw.EndRecord();
            }
            // Margin records are written only for non-negative values, so an unset -1 margin is
            // omitted, and reading the file back leaves the -1 in place.
            if (MarginLeft >= 0)
            {
                bw.BeginRecord(WorksheetFunction.LeftMargin);
                bw.WriteDouble(MarginLeft);
                bw.EndRecord();
            }
            if (MarginRight >= 0)
            {
                bw.BeginRecord(WorksheetFunction.RightMargin);
                bw.WriteDouble(MarginRight);
                bw.EndRecord();
            }
            if (MarginTop >= 0)
            {
                bw.BeginRecord(WorksheetFunction.TopMargin);
                bw.WriteDouble(MarginTop);
                bw.EndRecord();
            }
            if (MarginBottom >= 0)
            {
                bw.BeginRecord(WorksheetFunction.BottomMargin);
                bw.WriteDouble(MarginBottom);
                bw.EndRecord();
            }

            // write PLS
            double headerMargin = this.MarginHeader;
            // MarginHeader and MarginTop both default to -1, so half of the top margin can itself
            // be negative (-0.5). The second test then applies a fixed 0.5. With MarginTop 0.75
            // and no header margin, 0.375 is written.
            if (headerMargin < 0)
            {
                // if not specified, use half of marginTop
                headerMargin = this.MarginTop / 2;
            }
            if (headerMargin < 0)
            {
                headerMargin = 0.5;
            }

            double footerMargin = this.MarginFooter;
            // Same fallback chain for the footer margin, taken from MarginBottom.
            if (footerMargin < 0)
            {
                // if not specified, use half of marginBottom
                footerMargin = this.MarginBottom / 2;
            }
            if (footerMargin < 0)
            {
                footerMargin = 0.5;
            }
            // the settings written are valid, so the reset bit is cleared
            SetSetupOption(PrintFlags.ResetDefaults, false);
            // Fields go in the order ReadSettings reads them. Values pass through the getters, so
            // stored sentinels are written normalized: paper kind -1 as A4, fit counts -1 as 0,
            // scaling below 10 as 10, start page and copies below 1 as 1. The header and footer
            // margins written are the computed ones, never the stored -1.
            bw.BeginRecord(WorksheetFunction.Setup);
            bw.WriteInt16(PaperKind);
            bw.WriteInt16((short)ScalingFactor);
            bw.WriteInt16((short)StartPage);
            bw.WriteInt16((short)FitPagesAcross);
            bw.WriteInt16((short)FitPagesDown);
            bw.WriteInt16((short)_setupOptions);
            bw.WriteInt16(_resolutionX);
            bw.WriteInt16(_resolutionY);
            bw.WriteDouble(headerMargin);
            bw.WriteDouble(footerMargin);
            bw.WriteInt16((short)Copies);
            bw.EndRecord();

            // The HeaderFooter record is skipped only when _pageHeaderUse is exactly 0x04, that
            // is, ScaleWithDocument alone. The default 0x0C also has AlignWithMargins on, so a new
            // object always writes this record.
            if (_pageHeaderUse != 0x04)
            {
                Guid gFeaturePageHeaderFooter = Guid.Empty;
                bw.BeginRecord(WorksheetFunction.HeaderFooter);
                // These leading fields and the Guid.Empty bytes fill the two Int16, two Int32 and
                // 16 bytes that ReadSettings reads and discards.
                bw.WriteInt16((short)0x089C);
                bw.WriteInt16((short)0);
                bw.WriteInt32(0);
                bw.WriteInt32(0);
                bw.WriteBytes(gFeaturePageHeaderFooter.ToByteArray());
                bw.WriteInt16((short)_pageHeaderUse);
                // Lengths are written for all four strings, but a string follows only when its
                // length is positive. ReadSettings uses the same tests in the same order (even
                // header, even footer, first header, first footer), so both sides must change
                // together.
                bw.WriteInt16((short)HeaderEven.Length);
                bw.WriteInt16((short)FooterEven.Length);
                bw.WriteInt16((short)HeaderFirst.Length);
                bw.WriteInt16((short)FooterFirst.Length);
                if (HeaderEven.Length > 0) bw.WriteString(HeaderEven);
                if (FooterEven.Length > 0) bw.WriteString(FooterEven);
                if (HeaderFirst.Length > 0) bw.WriteString(HeaderFirst);
                if (FooterFirst.Length > 0) bw.WriteString(FooterFirst);
                bw.EndRecord();
            }



        }
        private bool GetSetupOption(PrintFlags op)
        {
            return (_setupOptions & op) != 0;
        }
        private void SetSetupOption(PrintFlags op, bool val)
        {
            if (val)
            {
                _setupOptions |= op;
            }
            else
            {
                _setupOptions &= ~op;
            }
        }

        #region picture stuff


        /// <summary>
        /// Counts slots holding a shape with an image; a shape whose Image is null is not counted.
        /// </summary>
        internal int PictureCount
        {
            get
            {
                int cnt = 0;
                if (this.HeaderPictureLeft is XLPictureShape && ((XLPictureShape)this.HeaderPictureLeft).Image != null)
                {
                    cnt++;
                }
                if (this.HeaderPictureCenter is XLPictureShape && ((XLPictureShape)this.HeaderPictureCenter).Image != null)
                {
                    cnt++;
                }
                if (this.HeaderPictureRight is XLPictureShape && ((XLPictureShape)this.HeaderPictureRight).Image != null)
                {
                    cnt++;
                }
                if (this.FooterPictureLeft is XLPictureShape && ((XLPictureShape)this.FooterPictureLeft).Image != null)
                {
                    cnt++;
                }
                if (this.FooterPictureCenter is XLPictureShape && ((XLPictureShape)this.FooterPictureCenter).Image != null)
                {
                    cnt++;
                }
                if (this.FooterPictureRight is XLPictureShape && ((XLPictureShape)this.FooterPictureRight).Image != null)
                {
                    cnt++;
                }
                return cnt;
            }
        }
        /// <summary>
        /// Routes a shape to a slot by the first two characters of its name: LH, CH and RH for the
        /// header sections, LF, CF and RF for the footer sections. The match is case-sensitive. A
        /// shorter or unmatched name returns false and assigns nothing, and a later shape with the
        /// same prefix replaces the earlier one.
        /// </summary>
        internal bool AssignPicture(XLPictureShape picShape)
        {
            if (picShape == null) return false;

            bool retVal = false;
            string loc = (picShape.Name.Length < 2) ? string.Empty : picShape.Name.Substring(0, 2);
            switch (loc)
            {
                case "LH":
                    this.HeaderPictureLeft = picShape;
                    retVal = true;
                    break;
                case "CH":
                    this.HeaderPictureCenter = picShape;
                    retVal = true;
                    break;
                case "RH":
                    this.HeaderPictureRight = picShape;
                    retVal = true;
                    break;
                case "LF":
                    this.FooterPictureLeft = picShape;
                    retVal = true;
                    break;
                case "CF":
                    this.FooterPictureCenter = picShape;
                    retVal = true;
                    break;
                case "RF":
                    this.FooterPictureRight = picShape;
                    retVal = true;
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Brings the &amp;G codes of all six header and footer strings in line with the picture
        /// slots. Header and Footer are always rewritten, so a picture turns an empty header into
        /// e.g. "&amp;L&amp;G" and a plain "Title" into "&amp;CTitle". The even and first-page
        /// strings are rewritten only when non-empty. Otherwise a picture would create an even or
        /// first-page string, and its setter would turn on the EvenPages or FirstPage bit.
        /// </summary>
        internal void RefreshPictureCodes()
        {
            Header = UpdateHeaderPictureStrings(Header);
            Footer = UpdateFooterPictureStrings(Footer);
            if (HeaderEven.Length > 0)
            {
                HeaderEven = UpdateHeaderPictureStrings(HeaderEven);
            }
            if (FooterEven.Length > 0)
            {
                FooterEven = UpdateFooterPictureStrings(FooterEven);
            }
            if (HeaderFirst.Length > 0)
            {
                HeaderFirst = UpdateHeaderPictureStrings(HeaderFirst);
            }
            if (FooterFirst.Length > 0)
            {
                FooterFirst = UpdateFooterPictureStrings(FooterFirst);
            }
        }

        private string UpdateHeaderPictureStrings(string orig)
        {
            List<string> l, c, r;
            ParseHeaderString(orig, out l, out c, out r);
            AddPictureString(this._leftHeaderPicture, l);
            AddPictureString(this._centerHeaderPicture, c);
            AddPictureString(this._rightHeaderPicture, r);
            return MergeHeader(l, c, r);
        }

        private string UpdateFooterPictureStrings(string orig)
        {
            List<string> l, c, r;
            ParseHeaderString(orig, out l, out c, out r);
            AddPictureString(this._leftFooterPicture, l);
            AddPictureString(this._centerFooterPicture, c);
            AddPictureString(this._rightFooterPicture, r);
            return MergeHeader(l, c, r);
        }

        /// <summary>
        /// Adds one "&amp;G" picture code to a section whose slot holds a shape with an image; the
        /// Contains test keeps repeated refreshes from stacking codes. This method only adds codes;
        /// a "&amp;G" already in the text is kept when the slot is later cleared.
        /// </summary>
        private static void AddPictureString(XLPictureShape picture, List<string> newVals)
        {
            if (picture != null && picture.Image != null && !newVals.Contains("&G"))
                newVals.Add("&G");

        }

        /// <summary>
        /// Splits a header or footer string into left, center and right lists at the &amp;L, &amp;C
        /// and &amp;R section codes, which are stripped; every other '&amp;' code stays with its
        /// text. For "&amp;LPage &amp;P&amp;RTotal" the split gives "", "LPage ", "P" and "RTotal".
        /// So l holds "Page " and "&amp;P", c stays empty and r holds "Total". A null or empty
        /// input leaves all three lists empty.
        /// </summary>
        private static void ParseHeaderString(string orig, out List<string> l, out List<string> c, out List<string> r)
        {
            l = new List<string>();
            c = new List<string>();
            r = new List<string>();
            if (orig == null || orig.Length == 0)
                return;

            List<string> currVals = null;
            string[] entries = orig.Split(new char[] { '&' });
            // A string without '&' has no section codes, so all of it becomes the center section,
            // e.g. "Title" gives c = {"Title"}.
            if (entries.Length == 1)
            {
                c.Add(entries[0]);
                return;
            }

            for (int i = 0; i < entries.Length; i++)
            {
                // Split removed every '&', so each piece after the first gets its '&' back, which
                // lets codes such as "&P" survive the round trip through MergeHeader.
                string newItem = (i > 0) ? "&" + entries[i] : entries[i];
                // An empty piece comes from "&&" or a trailing '&'. It changes no section and is
                // added as a lone "&" to the current list, restoring the text it came from.
                if (entries[i].Length > 0)
                {
                    if (newItem.StartsWith("&L"))
                    {
                        newItem = newItem.Substring(2);
                        currVals = l;
                    }
                    else if (newItem.StartsWith("&C"))
                    {
                        newItem = newItem.Substring(2);
                        currVals = c;
                    }
                    else if (newItem.StartsWith("&R"))
                    {
                        newItem = newItem.Substring(2);
                        currVals = r;
                    }
                    else
                    {
                        // Text before any section code belongs to the center section. Once a
                        // section is chosen it stays current until the next &L, &C or &R.
                        if (currVals == null)
                            currVals = c;
                    }
                }
                // currVals is still null only for the empty first piece of a string that starts
                // with '&', and that piece is dropped.
                if (currVals != null)
                    currVals.Add(newItem);
            }
        }

        /// <summary>
        /// Rebuilds the string in fixed L, C, R order and omits empty sections. A plain "Title"
        /// comes back as "&amp;CTitle", "&amp;Rx&amp;Ly" comes back as "&amp;Ly&amp;Rx", and three
        /// empty lists give an empty string.
        /// </summary>
        private static string MergeHeader(List<string> l, List<string> c, List<string> r)
        {
            System.Text.StringBuilder str = new System.Text.StringBuilder();
            if (l != null && l.Count > 0)
            {
                str.Append("&L");
                foreach (string s in l)
                {
                    str.Append(s);
                }
            }
            if (c != null && c.Count > 0)
            {
                str.Append("&C");
                foreach (string s in c)
                {
                    str.Append(s);
                }
            }
            if (r != null && r.Count > 0)
            {
                str.Append("&R");
                foreach (string s in r)
                {
                    str.Append(s);
                }
            }
            return str.ToString();
        }

        #endregion
    }
    #endregion  // XLPrintSettings
}
