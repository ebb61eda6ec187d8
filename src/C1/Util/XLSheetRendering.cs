/*
 * Lays out one XLSheet as printed pages and draws those pages through an IRendering. Layout must
 * run first. It reads the print-area and print-title named ranges, the merged cells, and the
 * column and row sizes (twips divided by 20 gives points). It then cuts the columns into
 * horizontal page units and the rows into bands, which gives an ordered list of ShapeLayout pages.
 * It also builds a map from each page's cumulative height to its index. Render(rc, offset) chooses
 * a page from that map and stores its index. RenderUnit then draws the header and footer text, the
 * row and column headings, gridlines, cells, borders and shapes from the sizes that Layout stored.
 * The static helpers turn line styles and color codes into pens and colors.
 */
#pragma warning disable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Globalization;
using GrapeCity.Documents.Drawing;
using C1.Excel;
using Pen = GrapeCity.Documents.Drawing.Pen;

namespace C1.Util
{
    /// <summary>
    /// Object that renders XLSX worksheet.
    /// </summary>
	public class XLSheetRendering : IUsingRendering
	{
        /// <summary>
        /// Constructs a <see cref="C1.Util.XLSheetRendering"/>.
        /// </summary>
        /// <param name="sheet">Sheet to render.</param>
        /// <param name="rendering">Rendering to use.</param>
        public XLSheetRendering(XLSheet sheet, IRendering rendering)
		{
            // Every collection is created once here and cleared again by Layout, so Layout can be
            // called repeatedly on the same instance; headings and shapes are on until a caller
            // turns them off.
            Rendering = rendering;
            _sheet = sheet;

            _rowHeights = new List<float>();
            _colWidths = new List<float>();

            // Keys pack the row into the high 32 bits and the column into the low bits, the same
            // scheme used for _mergedCells.
            _hiddenCells = new Dictionary<long, byte>();
            _mergedCells = new Dictionary<long, XLCellRange>();

            _offsets = new Dictionary<float, int>();
            _pageForData = new List<ShapeLayout>();

            ShowHeaders = true;
            ShowShapes = true;
        }

        /// <summary>
        /// Rendering to use.
        /// </summary>
        public IRendering Rendering { get; private set; }

        XLSheet _sheet;
        internal XLSheet Sheet
        {
            get { return _sheet; }
            private set { _sheet = value; }
        }

        /// <summary>
        /// The book is reached through the sheet, so it follows whatever sheet was given to the
        /// constructor.
        /// </summary>
        internal C1XLBook Book
        {
            get { return Sheet.Book; }
        }

        /// <summary>
        /// Width of the form when rending.
        /// </summary>
        public float AreaWidth { get; private set; }

        /// <summary>
        /// Height of the form when rending.
        /// </summary>
        public float AreaHeight { get; private set; }

        /// <summary>
        /// Scaling factor.
        /// </summary>
        public float Scaling { get; set; }

        /// <summary>
        /// Background color of the form while rending.
        /// </summary>
        public Color Background { get; set; }

        /// <summary>
        /// Display forms as black and white.
        /// </summary>
        public bool BlackAndWhite { get; set; }

        /// <summary>
        /// Instructs rendering to show sheet headers and footers.
        /// </summary>
        /// <remarks>
        /// Defaults to <c>true</c>.
        /// </remarks>
        public bool ShowHeaders { get; set; }

        /// <summary>
        /// Controls whether shapes are to be rendered (when appropriate setting is turned on in <see cref="XLSheet.PrintSettings"/>).
        /// </summary>
        public bool ShowShapes { get; set; }

        /// <summary>
        /// Size of the page to print (given current settings for paper size, orientation, scaling and margins).
        /// </summary>
        public SizeF PageSize { get; private set; }

        /// <summary>
        /// A column count at this limit is read as "columns not really used"; Layout then takes the
        /// widest row's CellCount instead.
        /// </summary>
        const int _MaxColumns = 16384;
        /// <summary>
        /// Padding in points added to the measured size of the heading text, giving the row and
        /// column heading strips some margin.
        /// </summary>
        const float OFFSET = 4f;

        /// <summary>
        /// Number printed for the first page; the &amp;P code adds it to the zero-based page index.
        /// </summary>
        int _startPage = 1;
        /// <summary>
        /// Index into _pageForData of the page being drawn; -1 until Render(rc, offset) finds a
        /// page, and Render(rc) draws nothing while it is out of range.
        /// </summary>
        int _index = -1;
        /// <summary>
        /// Size of the row-number strip (width) and column-letter strip (height); Layout sets them
        /// only when print headings are on, otherwise they keep their earlier value, which starts
        /// at zero.
        /// </summary>
        float _headerWidth;
        float _headerHeight;
        /// <summary>
        /// Sheet defaults in points, used for any row or column beyond the measured lists or
        /// without its own size.
        /// </summary>
        float _defaultColumnWidth;
        float _defaultRowHeight;
        /// <summary>
        /// Unscaled sizes in points, indexed by row or column from zero; hidden entries hold 0, and
        /// title rows or columns are stored too, so indices stay aligned with the sheet.
        /// </summary>
        List<float> _rowHeights;
        List<float> _colWidths;
        /// <summary>
        /// Reset to zero before each page and increased by the page's size only after it is drawn,
        /// so ToRenderPoint sees zero while the page's content is being drawn.
        /// </summary>
        float _offsetXThisPage;
        float _offsetYThisPage;

        /// <summary>
        /// Final page order used by Render and the &amp;N and &amp;P codes; Layout may put null
        /// placeholders in it for a while, but it filters them out before it returns.
        /// </summary>
        List<ShapeLayout> _pageForData;
        /// <summary>
        /// Maps each page's starting offset (sum of the heights of the pages before it) to that
        /// page's index; Render also adds entries as it discovers them.
        /// </summary>
        Dictionary<float, int> _offsets;
        /// <summary>
        /// Merged ranges keyed by their top-left cell; RenderUnit uses them to size a merged cell
        /// and hide the cells it covers.
        /// </summary>
        Dictionary<long, XLCellRange> _mergedCells;
        Dictionary<long, byte> _hiddenCells;

        /// <summary>
        /// Rows or columns repeated on every page; Layout adds their widths or heights into this
        /// object while it walks the sheet.
        /// </summary>
        ShapeLayout _printTitles;
        /// <summary>
        /// Print area that AssertUnit clips every page unit to; null means the whole used sheet
        /// prints.
        /// </summary>
        ShapeLayout _area;

        /// <summary>
        /// Creates layout of multiple pages to render workbook. Each call to this method clears previously created layout.
        /// </summary>
        /// <param name="width">Width of the sheet part to render.</param>
        /// <param name="height">Height of the sheet part to render.</param>
        public void Layout(float width, float height)
        {
            // Layout works in four passes. It collects the named ranges and merged cells, sizes
            // every column into page units, sizes every row into bands that copy those units, and
            // finally orders the pages.
            XLSheet sheet = _sheet;
            float currentWidth = 0;
            float currentHeight = 0;

            AreaWidth = width;
            AreaHeight = height;

            int cols = sheet.Columns.Count;
            int rows = sheet.Rows.Count;

            _rowHeights.Clear();
            _colWidths.Clear();

            _hiddenCells.Clear();
            _mergedCells.Clear();

            _offsets.Clear();
            _pageForData.Clear();

            // The sheet's position in the book, compared with each named range's
            // SheetFrom..SheetTo so that only ranges covering this sheet apply.
            int idx = this.Book.Sheets.IndexOf(sheet);

            // Print_Titles and Print_Area
            foreach (XLNamedRange namedRange in this.Book.NamedRanges)
            {
                XLCellRange cr = namedRange.CellRange;
                // StartsWith matches suffixed names as well, and a later matching range replaces
                // an earlier one.
                if (namedRange.Name.StartsWith("Print_Area"))
                {
                    if (cr.SheetFrom <= idx && idx <= cr.SheetTo)
                    {
                        _area = new ShapeLayout()
                        {
                            RowFrom = cr.RowFrom,
                            ColumnFrom = cr.ColumnFrom,
                            RowTo = cr.RowTo,
                            ColumnTo = cr.ColumnTo,
                        };
                    }
                }
                else if (namedRange.Name.StartsWith("Print_Titles"))
                {
                    if (cr.SheetFrom <= idx && idx <= cr.SheetTo)
                    {
                        _printTitles = new ShapeLayout()
                        {
                            RowFrom = cr.RowFrom,
                            ColumnFrom = cr.ColumnFrom,
                            RowTo = cr.RowTo,
                            ColumnTo = cr.ColumnTo,
                        };
                    }
                }
            }

            // MergedCells
            foreach (XLCellRange cr in sheet.MergedCells)
            {
                // Example: a merge starting at row 2, column 3 gets the key 2 * 2^32 + 3; when two
                // ranges share a top-left cell, only the first is kept.
                long position = ((long)cr.RowFrom << 32) + cr.ColumnFrom;
                if (!this._mergedCells.ContainsKey(position))
                {
                    this._mergedCells.Add(position, cr);
                }
            }

            // a column count at the limit means the columns are not really used
            if (cols >= _MaxColumns)
            {
                // Example: if Columns.Count reports 16384 and the rows hold 3, 7 and 5 cells, cols
                // becomes 7.
                cols = 0;
                for (int r = 0; r < rows; r++)
                {
                    cols = Math.Max(cols, sheet.Rows[r].CellCount);
                }
            }
            int colCount = cols;
            int rowCount = rows;

            // Sheet sizes are in twips; dividing by 20 gives points, so a 300-twip default width
            // becomes 15 points.
            _defaultColumnWidth = sheet.DefaultColumnWidth / 20f;
            _defaultRowHeight = sheet.DefaultRowHeight / 20f;

            // get page break
            XLPrintSettings ps = sheet.PrintSettings;
            _startPage = ps.StartPage;
            // ScalingFactor is a percentage: 75 gives 0.75, which multiplies every on-page length
            // below.
            Scaling = (float)(ps.ScalingFactor / 100.0);

            // layout page
            float marginLeft = (float)(ps.MarginLeft * 72.0);
            float marginTop = (float)(ps.MarginTop * 72.0);
            float marginRight = (float)(ps.MarginRight * 72.0);
            float marginBottom = (float)(ps.MarginBottom * 72.0);

            // Space left for headings and cells once the margins are removed; the page-break tests
            // below compare against it.
            float areaWidth = AreaWidth - marginLeft - marginRight;// rendering area
            float areaHeight = AreaHeight - marginTop - marginBottom;// rendering area

            bool printGridlines = ps.PrintGridlines;
            bool printHeaders = ps.PrintHeaders;
            bool vertical = ps.PrintPagesInRows;

            _startPage = ps.StartPage;

            // The book's default font must be active before the heading text is measured.
            Rendering.SetFont(Book.DefaultFont);

            if (printHeaders)
            {
                int rowNumber = sheet.Rows.Count;
                // The row-heading width fits as many characters as the row count has digits: 1500
                // rows gives "XXXX".
                int rowHeaderSize = rowNumber.ToString().Length;
                (double w, double h) = Rendering.MeasureString(new string('X', rowHeaderSize));
                _headerWidth = (float)w + OFFSET;
                _headerHeight = (float)h + OFFSET;
            }

            // Each page starts out holding only the heading strips, so those strips count toward
            // whether the page fits.
            float pageWidth = _headerWidth;
            float pageHeight = _headerHeight;

            int startCol = 0;
            int startRow = 0;
            bool forcePageBreak = false;

            // unit gathers the columns of the current horizontal page; colUnits receives one
            // finished unit for each horizontal page.
            ShapeLayout unit = new ShapeLayout();
            List<ShapeLayout> colUnits = new List<ShapeLayout>();

            // measure 2 nd horizontal page to estimate Area needed
            float widthOfPageTwo1 = pageWidth;
            float heightOfPageTwo1 = pageHeight;
            float areaWidthOfNoRepeat1 = pageWidth;
            float areaHeightOfNoRepeat1 = pageHeight;
            Dictionary<int, float> _xPoints = new Dictionary<int, float>();
            Dictionary<int, float> _yPoints = new Dictionary<int, float>();
            // For each shape, the first one anchored at a given row or column records its scaled
            // bottom or right edge, which the page-break test for that row or column uses.
            if (ShowShapes)
            {
                int count = sheet.Shapes.Count;
                for (int i = 0; i < count; i++)
                {
                    XLShape shape = sheet.Shapes[i];
                    RectangleF rect = shape.Rectangle;
                    // Example: Right 2000 twips, heading width 20, scaling 1 gives right = 100 +
                    // 20 = 120.
                    float right = Scaling * (rect.Right/20f + pageWidth);
                    float bottom = Scaling * (rect.Bottom/20f + pageHeight);
                    if (shape.Row > 0)
                    {
                        if (!_yPoints.ContainsKey(shape.Row))
                        {
                            _yPoints.Add(shape.Row, bottom);
                        }
                    }
                    if (shape.Column > 0)
                    {
                        if (!_xPoints.ContainsKey(shape.Column))
                        {
                            _xPoints.Add(shape.Column, right);
                        }
                    }
                    areaWidthOfNoRepeat1 = Math.Max(areaWidthOfNoRepeat1, right);
                    areaHeightOfNoRepeat1 = Math.Max(areaHeightOfNoRepeat1, bottom);
                }
            }

            // Columns past cols have no column data and take the default width; that only happens
            // while the shape extent is not yet covered.
            for (int c = 0; c < colCount || widthOfPageTwo1 < areaWidthOfNoRepeat1; c++)
            {
                // -1 marks "no column data", so the default width is used below; hidden columns
                // get 0 and take no room.
                float colWidth = -1;
                if (c < cols)
                {
                    if (sheet.Columns[c].Visible)
                    {
                        colWidth = sheet.Columns[c].Width / 20f;
                    }
                    else
                    {
                        colWidth = 0;
                    }
                }


                C1XLBook.TwipsToPixels(colWidth);

                if (colWidth < 0)
                {
                    colWidth = _defaultColumnWidth;
                }

                // check PrintTitles
                if ((_printTitles != null)
                    && _printTitles.RowTo >= Math.Min(Book.MaxRows, 65536) - 1
                    && _printTitles.ColumnFrom <= c
                    && c <= _printTitles.ColumnTo)
                {
                    _printTitles.Width += colWidth;
                    _colWidths.Add(colWidth);

                    startCol = c + 1;
                    currentWidth = 0;
                    pageWidth = _headerWidth + Scaling * _printTitles.Width; // the titles are on every page
                }
                else
                {
                    _colWidths.Add(colWidth);
                    currentWidth += colWidth;

                    float w = Scaling * colWidth;

                    bool pageBreaked = false;

                    // A shape anchored at this column can force a break, but only once the page is
                    // more than three-quarters full. Example: areaWidth 500, pageWidth 400 > 375,
                    // point 120 gives 520 > 500, so the page breaks.
                    if (_xPoints.ContainsKey(c))
                    {
                        float point = _xPoints[c];
                        areaWidthOfNoRepeat1 = Math.Max(areaWidthOfNoRepeat1, widthOfPageTwo1 + point);
                        
                        if (pageWidth > 3 * areaWidth / 4)
                        {
                            pageBreaked = pageWidth + point > areaWidth;
                        }
                    }

                    widthOfPageTwo1 += w;
                    pageWidth += w;
                    // A break also happens when the page overflows or when the previous column
                    // carried a manual page break. The current column then opens the new unit, and
                    // the width restarts with the heading width, this column's width and the
                    // scaled title width.
                    if (pageWidth > areaWidth || forcePageBreak || pageBreaked)
                    {
                        // Clamping to startCol keeps a page range from starting inside the title
                        // columns.
                        unit.ColumnFrom = Math.Max(unit.ColumnFrom, startCol);
                        colUnits.Add(unit);
                        unit = new ShapeLayout
                        {
                            ColumnFrom = c,
                        };

                        pageWidth = _headerWidth + colWidth + (_printTitles != null ? Scaling * _printTitles.Width : 0);
                    }

                    unit.ColumnTo = c;
                    unit.Width = pageWidth;

                    // The manual break flag of column c is used in the next iteration, so the
                    // break falls after column c rather than before it.
                    forcePageBreak = c < _sheet.Columns.Count ? _sheet.Columns[c].PageBreak : false;
                }
            }

            // assign last unit
            unit.ColumnFrom = Math.Max(unit.ColumnFrom, startCol);
            bool exist = false;
            foreach (ShapeLayout u in colUnits)
            {
                if (u.ColumnFrom == unit.ColumnFrom)
                {
                    exist = true;
                    break;
                }
            }
            if (!exist)
            {
                colUnits.Add(unit);
            }

            // The column units get row data written into them below, so these copies serve as
            // fresh templates for each new band of rows.
            List<ShapeLayout> clone = new List<ShapeLayout>();
            foreach (ShapeLayout u in colUnits)
            {
                clone.Add(u.Duplicate());
            }

            // Largest cell count among the rows of the current band; AssertUnit drops a page whose
            // first column lies past it.
            int cellCount = 0;

            // measure horizontal cell width and hidden cells.
            // but may not be accurate if there many hidden cells
            for (int r = 0; r < rowCount || heightOfPageTwo1 < areaHeightOfNoRepeat1; r++)
            {
                float rowHeight = -1;

                if (r < rows)
                {
                    XLRow row = sheet.Rows[r];
                    // Hidden rows get height 0; rows past the sheet's rows keep -1 and fall back
                    // to the default height.
                    rowHeight = row.Visible ? row.Height / 20f : 0;

                    cellCount = row.CellCount;
                }

                if (rowHeight < 0)
                {
                    rowHeight = _defaultRowHeight;
                }

                // check PrintTitles
                if ((_printTitles != null)
                    && _printTitles.ColumnTo >= Math.Min(Book.MaxColumns, 256) - 1
                    && _printTitles.RowFrom <= r
                    && r <= _printTitles.RowTo)
                {
                    _printTitles.Height += rowHeight;

                    _rowHeights.Add(rowHeight);
                    startRow = r + 1;

                    currentHeight = 0;
                    pageHeight = _headerHeight + Scaling * _printTitles.Height; // the titles are on every page
                }
                else
                {
                    _rowHeights.Add(rowHeight);
                    currentHeight += rowHeight;

                    float h = Scaling * rowHeight;

                    bool pageBreaked = false;

                    if (_yPoints.ContainsKey(r))
                    {
                        float point = _yPoints[r];
                        areaHeightOfNoRepeat1 = Math.Max(areaHeightOfNoRepeat1, heightOfPageTwo1 + point);

                        if (pageHeight > 3 * areaHeight / 4)
                        {
                            pageBreaked = pageHeight + point > areaHeight;
                        }
                    }

                    heightOfPageTwo1 += h;
                    pageHeight += h;

                    // At a break, each column unit of the finished band passes through AssertUnit.
                    // Accepted units become pages. Rejected ones leave a null placeholder only
                    // when pages will be reordered down-then-across, so that every band keeps the
                    // same number of slots for the matrix step.
                    if (pageHeight > areaHeight || forcePageBreak || pageBreaked)
                    {
                        foreach (ShapeLayout u in colUnits)
                        {
                            ShapeLayout u1 = AssertUnit(u);
                            if (u1 != null)
                            {
                                u1.RowFrom = Math.Max(u1.RowFrom, startRow);

                                _pageForData.Add(u1);
                            }
                            else if (!vertical)
                            {
                                _pageForData.Add(null); // keeps the place of the page in the matrix below
                            }
                        }

                        // The next band starts from fresh copies of the column templates,
                        // beginning at row r.
                        colUnits = new List<ShapeLayout>();
                        foreach (ShapeLayout u in clone)
                        {
                            ShapeLayout u1 = u.Duplicate();
                            u1.RowFrom = r;
                            colUnits.Add(u1);
                        }

                        pageHeight = _headerHeight + rowHeight + (_printTitles != null ? Scaling * _printTitles.Height : 0);
                        // The new band's cell count restarts from the row that opens it.
                        cellCount = r < rows ? sheet.Rows[r].CellCount : 0; // this row starts the new pages
                    }
                    // Every column unit of the band records the band's widest used row, its last
                    // row so far and its height, so each unit is complete whenever the band
                    // closes.
                    foreach (ShapeLayout u in colUnits)
                    {
                        u.CellCount = Math.Max(cellCount, u.CellCount);
                        u.RowTo = r;
                        u.Height = pageHeight;
                    }

                    forcePageBreak = r < _sheet.Rows.Count ? _sheet.Rows[r].PageBreak : false;
                }
            }

            // Flushes the last band. With pages in rows, this order (band by band, left to right
            // within a band) is final, and the offsets map is built from the running height.
            float nextOffset = 0;
            foreach (ShapeLayout u in colUnits)
            {
                ShapeLayout u1 = AssertUnit(u);
                if (u1 != null)
                {
                    u1.RowFrom = Math.Max(u1.RowFrom, startRow);
                    _offsets.Add(nextOffset, _pageForData.Count);
                    _pageForData.Add(u1);

                    // measure only height
                    nextOffset += u1.Height;
                }
                else if (!vertical)
                {
                    _pageForData.Add(null);
                }
            }

            if (!vertical)
            {
                // populate it into a matrix
                int col = colUnits.Count;
                // Each band contributed col entries, so row is the number of bands. Entry i (band
                // i / col, column i % col) moves to index column * row + band. Example with 2
                // columns and 3 bands: the order becomes b0c0, b1c0, b2c0, b0c1, b1c1, b2c1.
                int row = _pageForData.Count / col;
                ShapeLayout[] pages = new ShapeLayout[_pageForData.Count];
                int pageCol = 0;

                for (int i = 0; i < _pageForData.Count; i++)
                {
                    int index = i % col;
                    if ((i > 0) && (index == 0))
                    {
                        pageCol++;
                    }

                    pages[pageCol + index * row] = _pageForData[i];
                }

                // The offsets are rebuilt in the new order, and the null placeholders are dropped
                // here.
                nextOffset = 0;
                _offsets.Clear();
                _pageForData.Clear();
                for (int i = 0; i < pages.Length; i++)
                {
                    if (pages[i] != null)
                    {
                        _offsets.Add(nextOffset, _pageForData.Count);
                        _pageForData.Add(pages[i]);

                        // measure only height
                        nextOffset += pages[i].Height;
                    }
                }
            }
        }

        /// <summary>
        /// Renders a workbook into a rendering object.
        /// The method renders also headers, footers and shapes.
        /// </summary>
        /// <remarks>
        /// Prior to this call you need to call Layout() to calculate the number of pages.
        /// </remarks>
        /// <param name="rc">Rectangular area describing rendering position and size.</param>
        /// <param name="offset">A cumulative offset in the sheet where to start rendering.</param>
        public float Render(RectangleF rc, float offset)
        {
            // Fast path: the offset is a known page start. It returns the next page's offset, or
            // Single.MaxValue after the last page. Example: with heights 700 and 650, offset 0
            // draws page 0 and returns 700, and offset 700 draws page 1 and returns MaxValue.
            if (_offsets.ContainsKey(offset))
            {
                _index = _offsets[offset];
                ShapeLayout unit = _pageForData[_index];

                Render(new RectangleF(rc.X, rc.Y, rc.Width, rc.Height));
                if (_index + 1 >= _pageForData.Count)
                {
                    return Single.MaxValue;
                }
                else
                {
                    return offset + unit.Height;
                }
            }
            else
            {
                // Otherwise it scans the cumulative heights for the page that contains the offset.
                // Example: offset 100 falls in page 0 (0 to 700), so page 0 is drawn and 700 is
                // returned and cached.
                float next = 0;
                for (int i = 0; i < _pageForData.Count; i++)
                {
                    ShapeLayout unit = _pageForData[i];
                    if (offset >= next && offset < next + unit.Height)
                    {
                        _index = i; // save for notification
                        Render(new RectangleF(rc.X, rc.Y, rc.Width, rc.Height));
                        if (i + 1 >= _pageForData.Count)
                        {
                            break;
                        }
                        else
                        {
                            offset = next + unit.Height;
                            if (!_offsets.ContainsKey(offset))
                            {
                                _offsets.Add(offset, i + 1);
                            }
                            return offset;
                        }
                    }
                    next += unit.Height;
                }

                // An offset beyond every page draws nothing and ends paging.
                return Single.MaxValue;
            }
        }

        /// <summary>
        /// Renders the current page with its header, footer, cells and shapes.
        /// </summary>
        /// <param name="rc">Rectangle that is renderd in</param>
        public void Render(RectangleF rc)
        {
            // The hidden-cell set and page offsets are reset for each page, so merged cells from
            // the previous page do not hide cells on this one.
            if ((_index >= 0) && _index < _pageForData.Count)
            {
                ShapeLayout unit = _pageForData[_index];
                _hiddenCells.Clear();
                _offsetXThisPage = 0;
                _offsetYThisPage = 0;

                RenderUnit(unit);
            }
        }

        private void RenderUnit(ShapeLayout unit)
        {
            // Null pages may reach here when a caller indexes a placeholder; they draw nothing.
            if (unit == null)
                return;

            float areaWidth = AreaWidth;
            float areaHeight = AreaHeight;

            XLSheet sheet = _sheet;
            XLFont defaultFont = Book.DefaultFont;
            XLPrintSettings ps = sheet.PrintSettings;

            // Scaling is read again from the print settings, so any value set on the property is
            // replaced for this page.
            Scaling = (float)(ps.ScalingFactor / 100.0);

            float marginLeft = (float)(ps.MarginLeft * 72.0);
            float marginTop = (float)(ps.MarginTop * 72.0);
            float marginRight = (float)(ps.MarginRight * 72.0);
            float marginBottom = (float)(ps.MarginBottom * 72.0);

            float marginHeader = (float)(ps.MarginHeader * 72.0);
            float marginFooter = (float)(ps.MarginFooter * 72.0);
            bool landScape = ps.Landscape;

            bool printGridlines = ps.PrintGridlines;
            bool printHeaders = ps.PrintHeaders;

            BlackAndWhite = ps.BlackAndWhite;

            // A negative margin means "not set". The defaults are 50.4 points (0.7 inch) left and
            // right, 54 points (0.75 inch) top and bottom, and 21.6 points (0.3 inch) for header
            // and footer.
            if (marginLeft < 0)
            {
                marginLeft = 50.4f;// default margin
            }

            if (marginTop < 0)
            {
                marginTop = 0.75f * 72f;// 54f;// default margin
            }

            if (marginRight < 0)
            {
                marginRight = 50.4f;// default margin
            }

            if (marginBottom < 0)
            {
                marginBottom = 0.75f * 72f;// 54f;// default margin
            }

            if (marginHeader < 0) { marginHeader = 0.3f * 72f; }// 21.6f;// default margin
            if (marginFooter < 0) { marginFooter = 0.3f * 72f; }// 21.6f;// default margin

            // In landscape the area's width and height swap; this affects where the header and
            // footer sit and the range used to clip shapes.
            if (landScape)
            {
                areaWidth = AreaHeight;
                areaHeight = AreaWidth;
            }

            if (ShowHeaders)
            {
                // header/footer
                RectangleF headerRc = new RectangleF(
                    marginLeft,
                    marginTop - marginHeader,
                    areaWidth - marginLeft - marginRight,
                    marginHeader);

                RectangleF footerRc = new RectangleF(
                    marginLeft,
                    areaHeight - marginBottom,
                    areaWidth - marginLeft - marginRight,
                    marginFooter);

                // Header and footer text starts at 10 points in the book's default font name;
                // format codes inside the text can change both.
                RenderString(headerRc, ps.Header, defaultFont.FontName, 10);
                RenderString(footerRc, ps.Footer, defaultFont.FontName, 10);
            }

            if (printHeaders) // print cell header
            {
                // The unit's width and height already include the heading strips, so the headings
                // rectangle covers the whole printed block.
                RectangleF headerRect = new RectangleF(marginLeft, marginTop, unit.Width, unit.Height);
                RenderHeader(headerRect, unit.RowFrom, unit.ColumnFrom, unit.RowTo, unit.ColumnTo, printGridlines);
            }

            if (printGridlines) // with hidden cells
            {
                // Gridlines cover only the cell area, which is shifted past and shrunk by the
                // heading strips.
                RectangleF contentRc = new RectangleF(
                    marginLeft + _headerWidth, 
                    marginTop + _headerHeight,
                    unit.Width - _headerWidth, 
                    unit.Height - _headerHeight);

                RenderGridLine(contentRc, unit.RowFrom, unit.ColumnFrom, unit.RowTo, unit.ColumnTo);
            }

            float offsetX = marginLeft + _headerWidth;
            float offsetY = marginTop + _headerHeight;

            // it's not enough when merged cells are also hidden
            if (_printTitles != null)
            {
                if (_printTitles.Width > 0)
                {
                    RenderUnit(offsetX, offsetY, unit.RowFrom, _printTitles.ColumnFrom, unit.RowTo, _printTitles.ColumnTo, printGridlines);
                    offsetX += _printTitles.Width;
                }
                else if (_printTitles.Height > 0)
                {
                    RenderUnit(offsetX, offsetY, _printTitles.RowFrom, unit.ColumnFrom, _printTitles.RowTo, unit.ColumnTo, printGridlines);
                    offsetY += _printTitles.Height;
                }
            }

            RenderUnit(offsetX, offsetY, unit.RowFrom, unit.ColumnFrom, unit.RowTo, unit.ColumnTo, printGridlines);

            // A shape's position is its own twip offset plus the sheet offset of its anchor cell,
            // minus the sheet offset of the page's first cell. Example: a shape at column 5 with a
            // 200-twip left edge, a page starting at column 3, and 60-point columns give 10 + 300
            // - 180 = 130 points from the content origin.
            if (ShowShapes)
            {
                float oX = OffsetCol(unit.ColumnFrom);
                float oY = OffsetRow(unit.RowFrom);

                RectangleF rectRange = new RectangleF(offsetX, offsetY, areaWidth, areaHeight);

                for (int i = 0; i < sheet.Shapes.Count; i++)
                {
                    XLShape shape = sheet.Shapes[i];
                    // Only shapes anchored at or before the page's last row and column are
                    // considered; they are drawn only if they intersect the range that starts at
                    // the content origin.
                    if (shape.Row <= unit.RowTo && shape.Column <= unit.ColumnTo)
                    {
                        RectangleF rect = shape.Rectangle;
                        float x = rect.Left/20f + OffsetCol(shape.Column) - oX + offsetX;
                        float y = rect.Top/20f + OffsetRow(shape.Row) - oY + offsetY;
                        float width = rect.Width/20f;
                        float height = rect.Height/20f;
                        RectangleF rcShape = new RectangleF(x, y, width, height);
                        if (rectRange.IntersectsWith(rcShape))
                        {
                            PictureShapeRenderer sr = new PictureShapeRenderer(shape, this);
                            sr.Render(rcShape);
                        }
                    }
                }
            }

            // Adds the page size after drawing, for any later point conversion on this instance.
            _offsetXThisPage += unit.Width;
            _offsetYThisPage += unit.Height;
        }

        private void RenderUnit(
            float offsetX,
            float offsetY,
            int rowStart, 
            int colStart, 
            int rowEnd, 
            int colEnd, 
            bool printGridlines)
        {
            // Walks the cells row by row, moving a cursor across and down. Each cell's content is
            // drawn unless a merge covers it, and each non-null cell's border is drawn with that
            // cell's own size.
            XLSheet sheet = _sheet;
            float unitHeight = offsetY;

            for (int r = rowStart; r <= rowEnd; r++)
            {
                float unitWidth = offsetX;

                float rowHeight = ScaleLength(RowHeightWithOffset(r));

                for (int c = colStart; c <= colEnd; c++)
                {
                    XLCell cell = sheet.GetCell(r, c);

                    float w = ScaleLength(ColWidthWithOffset(c));

                    // background and text
                    long position = ((long)r << 32) + c;
                    if (cell != null)
                    {
                        if (!_hiddenCells.ContainsKey(position))
                        {
                            float width = w;
                            float height = rowHeight;
                            Color background = Color.Transparent;

                            // For the top-left cell of a merge, the drawn area grows to span the
                            // whole range. The covered cells are marked hidden so their content is
                            // skipped when the loops reach them. Example: a 2×3 merge at (4,1)
                            // hides (5,1), (5,2), (5,3), (4,2) and (4,3).
                            if (_mergedCells.ContainsKey(position))
                            {
                                // figure out width and height
                                XLCellRange cr = _mergedCells[position];

                                int rowCount = cr.RowCount; // rows spanned
                                int colCount = cr.ColumnCount; // columns spanned

                                for (int rr = 1; rr < rowCount; rr++)
                                {
                                    height += ScaleLength(RowHeightWithOffset(r + rr));

                                    for (int cc = 0; cc < colCount; cc++)
                                    {
                                        position = ((long)(r + rr) << 32) + (c + cc);
                                        if (!_hiddenCells.ContainsKey(position))
                                            _hiddenCells.Add(position, (byte)0);
                                    }
                                }

                                for (int cc = 1; cc < colCount; cc ++)
                                {
                                    width += ScaleLength(ColWidthWithOffset(c + cc));

                                    position = ((long)r << 32) + (c + cc);
                                    if (!_hiddenCells.ContainsKey(position))
                                        _hiddenCells.Add(position, (byte)0);
                                }

                                // An opaque background for merged cells covers the gridlines that
                                // cross the merged area.
                                background = Color.White;
                            }

                            XLCellRendering cellRendering = new XLCellRendering(cell, this, background);
                            cellRendering.Render(new RectangleF(unitWidth, unitHeight, width, height));
                        }

                        // surroundings
                        XLStyle style = cell.Style;
                        // Borders use the single-cell size even for merged or hidden cells, so
                        // every cell's own edges are drawn.
                        if (style != null)
                        {
                            XLBorderRendering r2 = new XLBorderRendering(cell.Style, this);
                            r2.Render(new RectangleF(unitWidth, unitHeight, w, rowHeight));
                        }
                    }

                    // The cursor advances even for null cells, keeping the next columns in place.
                    unitWidth += w;
                }

                unitHeight += rowHeight;
            }
        }

        private void RenderHeader(
            RectangleF rc,
            int rowStart,
            int colStart,
            int rowEnd,
            int colEnd,
            bool printGridlines)
        {
            // Draws the row numbers (one-based) down the left strip and the column letters across
            // the top strip, with separating lines, using the unit's scaled sizes so they line up
            // with the cells.
            Rendering.SetStroke(Color.DarkGray);
            Rendering.SetStrokeThickness(0.4);
            Rendering.SetFont(Book.DefaultFont);

            // fill headers
            TextAlignType align = TextAlignType.Center;

            float width = _headerWidth;
            float height = _headerHeight;
            float offsetY = rc.Top + height;

            // row headers
            Rendering.DrawLine(rc.Left, rc.Top, rc.Right, rc.Top);
            Rendering.DrawLine(rc.Left, offsetY, rc.Right, offsetY);

            for (int r = rowStart; r <= rowEnd; r++)
            {
                float w = ScaleLength(RowHeightWithOffset(r));

                string s = (r + 1).ToString();

                Rendering.DrawString(s, rc.Left, offsetY, width, w, (byte)align, (byte)align);

                offsetY += w;
                
                Rendering.DrawLine(rc.Left, offsetY, rc.Left + width, offsetY);
            }

            // col header
            float max = rc.Left + width;

            // Vertical lines at the left and right edges of the row-number strip run the full
            // height of the block.
            Rendering.DrawLine(rc.Left, rc.Top, rc.Left, rc.Bottom); // leftmost col
            Rendering.DrawLine(max, rc.Top, max, rc.Bottom); // right most col
            
            for (int c = colStart; c <= colEnd; c++)
            {
                float w = ScaleLength(ColWidthWithOffset(c));

                string s = CellReference.ToColumnLetters(c);

                Rendering.DrawString(s, max, rc.Top, w, height, (byte)align, (byte)align);

                max += w;

                Rendering.DrawLine(max, rc.Top, max, rc.Top + height);
            }
        }

        private void RenderGridLine(
            RectangleF rc, 
            int rowStart, 
            int colStart, 
            int rowEnd, 
            int colEnd
            )
        {
            // Draws one line at each row's bottom edge and one at each column's right edge,
            // spanning the content rectangle.
            Rendering.SetStroke(Color.Gray);
            Rendering.SetStrokeThickness(0.4);

            float height = rc.Top;
            float width;
            for (int r = rowStart; r <= rowEnd; r++)
            {
                height += ScaleLength(RowHeightWithOffset(r));
                Rendering.DrawLine(rc.Left, height, rc.Right, height);
            }

            width = rc.Left;
            for (int c = colStart; c <= colEnd; c++)
            {

                width += ScaleLength(ColWidthWithOffset(c));
                Rendering.DrawLine(width, rc.Top, width, rc.Bottom);
            }
        }

        private void ChangeFont(XLFont font, string fontName = null)
        {
            // The font is renamed only when a different name is given; the result then becomes the
            // active font of the rendering.
            if (fontName != null && !font.FontName.Equals(fontName))
            {
                font = font.WithName(fontName);
            }

            Rendering.SetFont(font);
        }

        private void RenderString(RectangleF rc, string value, string fontName, float defaultFontSize)
        {
            // Empty header or footer text draws nothing.
            if (value == null || value.Length == 0)
            {
                return;
            }

            // The same state is passed by reference to all three sections, so a font change made
            // in the left section stays in effect for the center and right sections.
            HeaderFooterState p;
            p.FontName = fontName;
            p.Owner = this;
            p.FontSize = defaultFontSize;
            p.Bounds = rc;

            p.Font = Book.DefaultFont.CopyFont();
            p.Font.FontSize = p.FontSize;

            ChangeFont(p.Font, p.FontName);

            List<string> left;
            List<string> center;
            List<string> right;

            SplitHeaderFooter(value, out left, out center, out right);

            // left align
            RenderTextControls(left, TextAlignType.Near, ref p);

            // center aligning
            RenderTextControls(center, TextAlignType.Center, ref p);

            // right aligning
            RenderTextControls(right, TextAlignType.Far, ref p);
        }

        internal static void SplitHeaderFooter(string strValue, out List<string> left, out List<string> center, out List<string> right)
        {
            left = new List<string>();
            center = new List<string>();
            right = new List<string>();

            // Splits on '&' and puts '&' back in front of every piece but the first, so that
            // format codes stay recognizable. &L, &C and &R choose the target list and are
            // removed; text before any of them goes to center. Example: "&LPage &P&RDraft" gives
            // left ["Page ", "&P"] and right ["Draft"].
            if (strValue == null || strValue.Length == 0)
            {
                return;
            }

            // default to center
            List<string> strings = null;
            string[] arr = strValue.Split(new[] { '&' });
            // Text without any '&' is centered as it is.
            if (arr.Length == 1)
            {
                center.Add(arr[0]);
                return;
            }

            for (int i = 0; i < arr.Length; i++)
            {
                string item = i > 0 ? "&" + arr[i] : arr[i];
                // Empty pieces (from "&&" or a trailing '&') skip the section checks and add a
                // bare "&" to the current list, which is later written as text.
                if (arr[i].Length > 0)
                {
                    if (item.StartsWith("&L"))
                    {
                        item = item.Substring(2);
                        strings = left;
                    }
                    else if (item.StartsWith("&C"))
                    {
                        item = item.Substring(2);
                        strings = center;
                    }
                    else if (item.StartsWith("&R"))
                    {
                        item = item.Substring(2);
                        strings = right;
                    }
                    else if (strings == null) // default, layout in center
                    {
                        strings = center;
                    }
                }

                if (strings != null)
                {
                    strings.Add(item);
                }
            }
        }

        /// <summary>
        /// Builds one string from a section's pieces and draws it once, at the end, with that
        /// section's horizontal alignment. Codes that change the font update the rendering's font
        /// as they are met, so the whole string is drawn with the font in effect after the last
        /// code.
        /// </summary>
        private void RenderTextControls(List<string> items, TextAlignType align, ref HeaderFooterState state)
        {
            if (items.Count == 0)
            {
                return;
            }

            StringBuilder text = new StringBuilder();
            foreach (string item in items)
            {
                // Plain text, and a bare "&", are copied as they are.
                if (!item.StartsWith("&") || item.Length < 2)
                {
                    text.Append(item);
                    continue;
                }

                switch (item[1])
                {
                    // &F adds nothing, and any text after it in the same piece is dropped.
                    case 'F':
                        break;

                    case '"':
                        {
                            // font name and style
                            int quote = item.IndexOf('"', 2);
                            if (quote <= 0)
                            {
                                break;
                            }

                            string[] parts = item.Substring(2, quote - 2).Split(new[] { ',' });
                            for (int i = 1; i < parts.Length; i++)
                            {
                                string part = parts[i].Trim().ToLower();
                                if (part.Contains("bold"))
                                {
                                    state.Font.Bold = true;
                                }
                                if (part.Contains("italic"))
                                {
                                    state.Font.Italic = true;
                                }
                            }

                            if (parts[0].Trim('+', '-').Length > 0)
                            {
                                state.FontName = parts[0];
                                state.Font = state.Font.WithName(state.FontName);
                            }

                            ChangeFont(state.Font, state.FontName);
                            text.Append(item.Substring(quote + 1));
                        }
                        break;

                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        {
                            // font size
                            int end = 1;
                            while (end < item.Length - 1 && char.IsDigit(item, end + 1))
                            {
                                end++;
                            }

                            state.FontSize = float.Parse(item.Substring(1, end));
                            if (state.Font.FontSize != state.FontSize)
                            {
                                state.Font.FontSize = state.FontSize;
                                ChangeFont(state.Font);
                            }

                            text.Append(item.Substring(end + 1));
                        }
                        break;

                    case 'A':
                        // &A inserts the sheet name; &D and &T insert the current date and time in
                        // the current culture's short formats.
                        text.Append(Sheet.Name).Append(item.Substring(2));
                        break;

                    case 'B':
                        if (!state.Font.Bold)
                        {
                            state.Font.Bold = true;
                            ChangeFont(state.Font);
                        }
                        text.Append(item.Substring(2));
                        break;

                    case 'D':
                        text.Append(DateTime.Now.ToShortDateString()).Append(item.Substring(2));
                        break;

                    case 'E':
                        if (state.Font.Underline != XLUnderlineStyle.Double)
                        {
                            state.Font.Underline = XLUnderlineStyle.Double;
                            ChangeFont(state.Font);
                        }
                        text.Append(item.Substring(2));
                        break;

                    case 'G':
                        {
                            // picture
                            float x = state.Bounds.X;
                            float y = state.Bounds.Y;
                            // The vertical position of the bounds decides between header and
                            // footer pictures: a top above 200 points counts as the header.
                            bool isHeader = state.Bounds.Top < 200f;
                            XLPrintSettings ps = Sheet.PrintSettings;
                            XLPictureShape picture;

                            // The section's alignment picks the left, center or right picture from
                            // the print settings; a missing picture or one of another type adds
                            // only the trailing text.
                            switch (align)
                            {
                                case TextAlignType.Center:
                                    picture = (isHeader ? ps.HeaderPictureCenter : ps.FooterPictureCenter) as XLPictureShape;
                                    break;
                                case TextAlignType.Far:
                                    picture = (isHeader ? ps.HeaderPictureRight : ps.FooterPictureRight) as XLPictureShape;
                                    break;
                                default:
                                    picture = (isHeader ? ps.HeaderPictureLeft : ps.FooterPictureLeft) as XLPictureShape;
                                    break;
                            }

                            if (picture != null)
                            {
                                double textWidth = 0;
                                RectangleF bounds = picture.Rectangle;
                                float pictureWidth = ScaleLength(bounds.Width / 20f);
                                float pictureHeight = ScaleLength(bounds.Height / 20f);

                                if (text.Length > 0)
                                {
                                    textWidth = Rendering.MeasureString(text.ToString(), 0d).Item1;
                                }

                                // The picture is placed after the text already built, plus its own
                                // offset. Footer pictures are raised by their height so they sit
                                // above the bounds' top, and center or right sections move them
                                // across the bounds.
                                x += (float)textWidth + ScaleLength(bounds.Left / 20f);
                                y += ScaleLength(bounds.Top / 20f);
                                if (!isHeader)
                                {
                                    y -= pictureHeight;
                                }

                                if (align == TextAlignType.Center)
                                {
                                    x += (state.Bounds.Width - pictureWidth) / 2f;
                                }
                                else if (align == TextAlignType.Far)
                                {
                                    x += state.Bounds.Width - pictureWidth;
                                }

                                // reserve room for the picture in the text
                                if (pictureWidth > 0)
                                {
                                    // Spaces are appended so that later text leaves room for the
                                    // picture. Example: a 60-point picture and a 3-point space
                                    // give 20 spaces.
                                    double spaceWidth = Rendering.MeasureString(" ", 0d).Item1;
                                    if (spaceWidth > 0)
                                    {
                                        text.Append(' ', (int)Math.Round(pictureWidth / spaceWidth));
                                    }
                                }

                                PictureShapeRenderer renderer = new PictureShapeRenderer(picture, this);
                                renderer.Render(new RectangleF(x, y, pictureWidth, pictureHeight));
                            }

                            text.Append(item.Substring(2));
                        }
                        break;

                    case 'I':
                        if (!state.Font.Italic)
                        {
                            state.Font.Italic = true;
                            ChangeFont(state.Font);
                        }
                        text.Append(item.Substring(2));
                        break;

                    case 'K':
                        {
                            // font color
                            if (item.Length < 8)
                            {
                                break;
                            }

                            Color color = state.Font.Color;
                            string code = item.Substring(2, 6);
                            if (code.Contains("+"))
                            {
                                string[] parts = code.Split(new[] { '+' });
                                int index;
                                if (int.TryParse(parts[0], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out index))
                                {
                                    color = GetPaletteColor(index);
                                    int tint;
                                    if (int.TryParse(parts[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out tint))
                                    {
                                        color = ShadeColor(color, tint);
                                    }
                                }
                            }
                            else
                            {
                                color = ParseHexColor(code);
                            }

                            if (state.Font.Color != color)
                            {
                                state.Font.Color = color;
                                ChangeFont(state.Font);
                            }

                            text.Append(item.Substring(8));
                        }
                        break;

                    case 'N':
                        // &N is the total page count; &P is the zero-based page index plus the
                        // start page, so the first page with start page 1 prints 1.
                        text.Append(_pageForData.Count).Append(item.Substring(2));
                        break;

                    case 'P':
                        text.Append(_index + _startPage).Append(item.Substring(2));
                        break;

                    case 'S':
                        if (!state.Font.Strikeout)
                        {
                            state.Font.Strikeout = true;
                            ChangeFont(state.Font);
                        }
                        text.Append(item.Substring(2));
                        break;

                    case 'T':
                        text.Append(DateTime.Now.ToShortTimeString()).Append(item.Substring(2));
                        break;

                    case 'U':
                        if (state.Font.Underline != XLUnderlineStyle.Single)
                        {
                            state.Font.Underline = XLUnderlineStyle.Single;
                            ChangeFont(state.Font);
                        }
                        text.Append(item.Substring(2));
                        break;

                    case 'Z':
                        // &Z inserts a fixed piece of text.
                        text.Append("PDF sheet").Append(item.Substring(2));
                        break;

                    default:
                        // An unknown code drops its letter and keeps the text after it.
                        text.Append(item.Substring(2));
                        break;
                }
            }

            // Vertical alignment 0 is passed, while the horizontal alignment comes from the
            // section.
            Rendering.DrawString(text.ToString(), state.Bounds.Left, state.Bounds.Top, state.Bounds.Width, state.Bounds.Height, (byte)align, (byte)0);
        }

        /// <summary>
        /// Multiplies unscaled points by the current Scaling; for example, 40 at scaling 0.75 gives
        /// 30.
        /// </summary>
        internal float ScaleLength(float value)
        {
            return value * Scaling;
        }

        internal SizeF ScaleSize(SizeF value)
        {
            return new SizeF(ScaleLength(value.Width), ScaleLength(value.Height));
        }

        /// <summary>
        /// Converts an unscaled sheet position to a page position: it subtracts the page offsets,
        /// adds the heading strip when headings show, and then scales. Example: x 100, heading 20,
        /// offset 0 and scale 0.5 give 60.
        /// </summary>
        internal PointF ToRenderPoint(PointF value)
        {
            float x = ScaleLength(value.X - _offsetXThisPage + (ShowHeaders ? _headerWidth : 0));
            float y = ScaleLength(value.Y - _offsetYThisPage + (ShowHeaders ? _headerHeight : 0));
            return new PointF(x, y);
        }

        internal XLFont ScaleFont(XLFont font)
        {
            // At scaling 1 the given font instance is returned unchanged; otherwise the font size
            // is scaled on a copy made by CopyFont.
            if (Scaling != 1.0)
            {
                font = font.CopyFont();
                font.FontSize = ScaleLength(font.FontSize);
            }

            return font;
        }

        private float RowHeightWithOffset(int row)
        {
            // Rows past the measured list, for example rows reached only by a merge, use the
            // sheet's default height.
            if (row < _rowHeights.Count)
            {
                return _rowHeights[row];
            }
            else
            {
                return _defaultRowHeight;
            }
        }

        private float ColWidthWithOffset(int col)
        {
            if (col < _colWidths.Count)
            {
                return _colWidths[col];
            }
            else
            {
                return _defaultColumnWidth;
            }
        }

        private float OffsetRow(int row)
        {
            // Adds up the heights of every row above the given row, plus the heading height when
            // headings show; it costs one step per row. Example: rows of 15 points, heading 12,
            // row 3 gives 57.
            float offset = ShowHeaders ? _headerHeight : 0;
            for (int i = 0; i < row; i++)
                offset += RowHeightWithOffset(i);
            return offset;
        }

        private float OffsetCol(int col)
        {
            float offset = ShowHeaders ? _headerWidth : 0;
            for (int i = 0; i < col; i++)
                offset += ColWidthWithOffset(i);
            return offset;
        }

        /// <summary>
        /// Clips a page unit to the print area in place, or returns null when they do not overlap.
        /// Example: a unit with rows 0–40 and columns 0–8 against an area with rows 10–20 and
        /// columns 2–5 becomes rows 10–20 and columns 2–5.
        /// </summary>
        private ShapeLayout AssertUnit(ShapeLayout unit)
        {
            if (_area != null)
            {
                if (_area.RowFrom > unit.RowTo)
                {
                    return null;
                }

                if (_area.ColumnFrom > unit.ColumnTo)
                {
                    return null;
                }

                if (_area.RowTo < unit.RowFrom)
                {
                    return null;
                }

                if (_area.ColumnTo < unit.ColumnFrom)
                {
                    return null;
                }

                unit.RowFrom = Math.Max(_area.RowFrom, unit.RowFrom);
                unit.ColumnFrom = Math.Max(_area.ColumnFrom, unit.ColumnFrom);
                unit.RowTo = Math.Min(_area.RowTo, unit.RowTo);
                unit.ColumnTo = Math.Min(_area.ColumnTo, unit.ColumnTo);
            }

            // page starts beyond the used cells
            if (unit.ColumnFrom > unit.CellCount)
            {
                return null;
            }

            return unit;
        }

        internal float GetLineWidth(XLLineStyle style)
        {
            return GetScaledLineWidth(style, 1, false);
        }

        /// <summary>
        /// Base widths are 2.5 for thick and double, 1.25 for medium styles, 0.25 for hair, and 0.5
        /// otherwise; outer borders get 0.1 more. The result is scaled and then divided by times.
        /// Example: medium, outer, scaling 1 and times 2 give 0.675.
        /// </summary>
        internal float GetScaledLineWidth(XLLineStyle style, int times, bool outer)
        {
            double l = 0.5;

            switch (style)
            {
                case XLLineStyle.Thick:
                case XLLineStyle.Double:
                    l = 2.5;
                    break;
                case XLLineStyle.Medium:
                case XLLineStyle.MediumDashed:
                case XLLineStyle.MediumDashDotted:
                case XLLineStyle.MediumDashDotDotted:
                case XLLineStyle.SlantedMediumDashDotted:
                    l = 1.25;
                    break;
                case XLLineStyle.Hair:
                    l = 0.25;
                    break;
                case XLLineStyle.None:
                    return 0.0f;
            }

            return (float)((l + (outer ? 0.1 : 0.0)) * Scaling / times);
        }

        internal Pen CreatePen(XLLineStyle style, System.Drawing.Color color)
        {
            // The slanted style uses a custom pattern of a 3-unit dash, a gap, a 1-unit dot and a
            // gap; the other dashed styles map to the library's stock dash styles, and solid
            // styles get a plain pen.
            int c = 1;
            int d = 1;
            int b = c * 3;
            float w = GetLineWidth(style);

            switch (style)
            {
                case XLLineStyle.Dotted:
                case XLLineStyle.Hair:
                    return new Pen(color, w)
                    {
                        DashStyle = GrapeCity.Documents.Drawing.DashStyle.Dot 
                    };
                case XLLineStyle.ThinDashDotted:
                case XLLineStyle.MediumDashDotted:
                    return new Pen(color, w)
                    {
                        DashStyle = GrapeCity.Documents.Drawing.DashStyle.DashDot
                    };
                case XLLineStyle.ThinDashDotDotted:
                case XLLineStyle.MediumDashDotDotted:
                    return new Pen(color, w)
                    {
                        DashStyle = GrapeCity.Documents.Drawing.DashStyle.DashDotDot
                    };
                case XLLineStyle.Dashed:
                case XLLineStyle.MediumDashed:
                    return new Pen(color, w)
                    {
                        DashStyle = GrapeCity.Documents.Drawing.DashStyle.Dash
                    };
                case XLLineStyle.SlantedMediumDashDotted:
                    Pen p = new Pen(color, w);
                    p.DashStyle = DashStyle.Custom;
                    p.DashPattern = new float[] { b, d, c, d };
                    return p;

                case XLLineStyle.Double:
                    return new Pen(color, w);
                case XLLineStyle.Thin:
                case XLLineStyle.Medium:
                case XLLineStyle.Thick:
                    return new Pen(color, w);
                case XLLineStyle.None:
                default:
                    return new Pen(color, w);
            }
        }

        internal static Pen CreateDashedPen(float width, XLShapeDashedLineStyle style, Color color)
        {
            // Pattern lengths use c for marks and d for gaps: long dashes are 4, dashes 3 and
            // short dashes 2, each followed by the dot-gap pairs their name calls for; solid and
            // unknown styles get a plain pen.
            int c = 1;
            int d = 1;
            Pen p = new Pen(color, width);

            switch (style)
            {
                case XLShapeDashedLineStyle.Dash:
                    p.DashStyle = DashStyle.Custom;
                    p.DashPattern = new float[] { 3 * c, d };
                    return p;
                case XLShapeDashedLineStyle.DashDot:
                    p.DashStyle = DashStyle.Custom;
                    p.DashPattern = new float[] { 3 * c, d, c, d };
                    return p;
                case XLShapeDashedLineStyle.DashDotDot:
                    p.DashStyle = DashStyle.Custom;
                    p.DashPattern = new float[] { 3 * c, d, c, d, c, d };
                    return p;
                case XLShapeDashedLineStyle.Dot:
                    p.DashStyle = DashStyle.Dot;
                    p.DashPattern = new float[] { c, d, c, d, c, d };
                    return p;
                case XLShapeDashedLineStyle.LongDash:
                    p.DashStyle = DashStyle.Custom;
                    p.DashPattern = new float[] { 4 * c, d };
                    return p;
                case XLShapeDashedLineStyle.LongDashDot:
                    p.DashStyle = DashStyle.Custom;
                    p.DashPattern = new float[] { 4 * c, d, c, d };
                    return p;
                case XLShapeDashedLineStyle.LongDashDotDot:
                    p.DashStyle = DashStyle.Custom;
                    p.DashPattern = new float[] { 4 * c, d, c, d, c, d };
                    return p;
                case XLShapeDashedLineStyle.ShortDash:
                    p.DashStyle = DashStyle.Custom;
                    p.DashPattern = new float[] { 2 * c, d };
                    return p;
                case XLShapeDashedLineStyle.ShortDashDot:
                    p.DashStyle = DashStyle.Custom;
                    p.DashPattern = new float[] { 2 * c, d, c, d };
                    return p;
                case XLShapeDashedLineStyle.SquareDot:
                    p.DashStyle = DashStyle.Custom;
                    p.DashPattern = new float[] { 2 * c, 2 * d, 2 * c, 2 * d };
                    return p;
                case XLShapeDashedLineStyle.Solid:
                default:
                    return p;
            }
        }

        internal static Color GetPaletteColor(int i)
        {
            // Palette lookup used by the &K index+tint code.
            return PickColor(i, palette);
        }

        internal static Color PickColor(int i, Color[] colors)
        {
            // Any index outside the array gives opaque white instead of throwing.
            if (i >= 0 && i < colors.Length)
            {
                return colors[i];
            }
            else
            {
                return Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
            }
        }

        internal static Color ParseHexColor(string hex)
        {

            // Expects at least six hex digits, RRGGBB, and returns an opaque color; for example,
            // "FF8000" gives 255, 128, 0.
            byte r = Convert.ToByte(hex.Substring(0, 2), 16);
            byte g = Convert.ToByte(hex.Substring(2, 2), 16);
            byte b = Convert.ToByte(hex.Substring(4, 2), 16);

            return Color.FromArgb(0xFF, r, g, b);
        }

        internal static Color InvertColor(Color color)
        {
            // Inverts each channel and keeps alpha.
            return Color.FromArgb(color.A, 0xFF - color.R, 0xFF - color.G, 0xFF - color.B);
        }

        internal static Color ShadeColor(Color color, double delta)
        {
            // A positive delta moves each channel toward 255; a negative one scales the channels
            // and alpha toward 0. Example: red 100 with 0.5 gives round(177.5) = 178, and with
            // -0.5 gives 50, while alpha 255 becomes 128.
            if (delta == 0)
                return color;

            //https://msdn.microsoft.com/en-us/library/ff529197(v=office.12).aspx
            //When tint is positive: Color = Color x (1.0 - tint) + (255 x tint)
            //When tint is negative: Color = Color x (tint + 1.0)
            int alpha = color.A;
            int red = color.R;
            int green = color.G;
            int blue = color.B;

            if (delta > 0)
            {
                red = (int)Math.Round(255 - (1 - delta) * (255 - red));
                green = (int)Math.Round(255 - (1 - delta) * (255 - green));
                blue = (int)Math.Round(255 - (1 - delta) * (255 - blue));
            }
            else
            {
                alpha = (int)Math.Round((1 + delta) * alpha);
                red = (int)Math.Round((1 + delta) * red);
                green = (int)Math.Round((1 + delta) * green);
                blue = (int)Math.Round((1 + delta) * blue);
            }

            return Color.FromArgb(alpha, red, green, blue);
        }

        internal static Color BlendWithGray(Color color, int percentage)
        {
            // Converts a percentage to a 0–255 blend weight; 40 percent gives 102.
            int delta = (int)Math.Round(255 * percentage / 100.0);
            return BlendColors(color, Color.Gray, delta);
        }

        // delta between 0 - 255
        internal static Color BlendColors(Color first, Color second, int delta)
        {
            // Linear blend with integer division and first's alpha kept. Example: R 0 toward 128
            // at delta 102 gives 13056 / 255 = 51.
            int red = first.R + (second.R - first.R) * delta / 255;
            int green = first.G + (second.G - first.G) * delta / 255;
            int blue = first.B + (second.B - first.B) * delta / 255;
            return Color.FromArgb(first.A, red, green, blue);
        }

        /// <summary>
        /// Indexed by GetPaletteColor; an index outside these entries gives white.
        /// </summary>
        internal static Color[] palette = new Color[]
        {
            Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF),
            Color.FromArgb(0xFF, 0x00, 0x00, 0x00),
            Color.FromArgb(0xFF, 0xEF, 0xEF, 0xE7),
            Color.FromArgb(0xFF, 0x18, 0x49, 0x7B),
            Color.FromArgb(0xFF, 0x4A, 0x82, 0xBD),
            Color.FromArgb(0xFF, 0xC6, 0x51, 0x4A),
            Color.FromArgb(0xFF, 0x9C, 0xBA, 0x5A),
            Color.FromArgb(0xFF, 0x84, 0x65, 0xA5),
            Color.FromArgb(0xFF, 0x4A, 0xAE, 0xC6),
            Color.FromArgb(0xFF, 0xF7, 0x96, 0x42),
            Color.FromArgb(0xFF, 0x18, 0x0C, 0xBD),
            Color.FromArgb(0xFF, 0x63, 0x00, 0x9C),
        };

        /// <summary>
        /// Font and bounds shared across the left, center and right header or footer sections;
        /// Bounds also drives the header-or-footer decision for pictures.
        /// </summary>
        private struct HeaderFooterState
        {
            public XLFont Font;
            public string FontName;
            public XLSheetRendering Owner;
            public float FontSize;
            public RectangleF Bounds;
        }
    }
}
