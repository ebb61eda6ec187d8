using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using GrapeCity.Documents.Imaging;

namespace C1.Excel
{/// <summary>
	/// Represents a worksheet in a Multi-sheet Excel file.
	/// </summary>
	/// <remarks>
	/// Each worksheet has a name that is unique in the <see cref="C1XLBook"/> to which it belongs. 
	/// The worksheet name should be no more than 31 characters.  
	/// The invalid characters are  \  /  [  ]	:  *    	?  
	/// </remarks>
	public class XLSheet : ICloneable
	{
		internal const int WidthUnitScale = 256;
		internal const ushort Excel2007DefaultRowHeight = 290;
		internal C1XLBook Workbook;
		internal XLRowCollection RowCollection;
		internal XLColumnCollection ColumnCollection;
		internal XLCellRangeCollection MergedCellRanges;
		internal XLPrintSettings PrintOptions;
		internal XLCellRangeCollection SelectedCellRanges;
		internal byte VisibilityCode;
		internal int ZoomPercent;
		internal int NormalZoomPercent;
		internal byte SheetTypeCode;
		internal string SheetName;
		internal string CodeNameOverride;
		internal ushort StoredDefaultRowHeight;
		internal ushort DefaultRowHeightValue;
		internal ushort DefaultColumnWidthValue;
		internal bool LockedFlag;
		internal ViewLayout ViewLayoutValue;
		internal bool HideZerosFlag;
		internal bool HideHeadersFlag;
		internal bool HideGridLinesFlag;
		internal short GridColorIndex;
		internal Color TabColorValue;
		internal RecordSequence SheetObjects;
		internal int RowOutlineSetting;
		internal int ColumnOutlineSetting;
		internal uint BiffOffset;
		internal XLCommentCollection CommentStore;
		internal SheetRangeCollection AutoFilterStore;
		internal SheetRangeLookup SortStore;
		internal ShapeCollection ShapeList;
		private GcBitmap background;
		private XLConditionalFormattingCollection conditionalFormattings;
		private XLDataValidationCollection dataValidations;
		private string rawCodeName;

		internal XLSheet(C1XLBook book)
		{
			Workbook = book ?? throw new ArgumentException(ExceptionMessages.InvalidSheetCtorParameter);
			SheetName = GenerateSheetName(book);
			Initialize();
		}

		/// <summary>
		/// Creates a new instance of the <see cref="XLSheet"/> class.
		/// </summary>
		/// <param name="book">The <see cref="C1XLBook"/> in which the new sheet resides.</param>
		/// <param name="reader">The reader positioned at the BOUNDSHEET record associated with this sheet.</param>
		internal XLSheet(C1XLBook book, BiffReader reader)
		{
			Workbook = book ?? throw new ArgumentException(ExceptionMessages.InvalidSheetCtorParameter);
			BiffOffset = reader.ReadUInt32();
			VisibilityCode = reader.ReadByte();
			SheetTypeCode = reader.ReadByte();
			SheetName = reader.ReadFlaggedString(true);
			Initialize();
		}

		private void Initialize()
		{
			DefaultColumnWidthValue = (ushort)Math.Round((double)(8 * WidthUnitScale * 120f / Workbook.TwipsPerChar));
			DefaultRowHeightValue = Book != null && Book.CompatibilityMode == CompatibilityMode.Excel2003 ? (ushort)255 : (ushort)XLSheet.Excel2007DefaultRowHeight;
			ZoomPercent = 100;
			SheetTypeCode = 0;
			GridColorIndex = 64;
			TabColorValue = Color.Empty;
			RowCollection = new XLRowCollection(this);
			ColumnCollection = new XLColumnCollection(this);
			MergedCellRanges = new XLCellRangeCollection(this, false);
			SelectedCellRanges = new XLCellRangeCollection(this, true);
			CommentStore = new XLCommentCollection(this);
			AutoFilterStore = new SheetRangeCollection(this);
			SortStore = new SheetRangeLookup(this);
			ConditionalFormattings = new XLConditionalFormattingCollection(this);
			DataValidations = new XLDataValidationCollection(this);
			ShapeList = new ShapeCollection(this);

			XLCellRange cr = new XLCellRange(this, 0, 0, 0, 0);
			SelectedCellRanges.Add(cr);
		}

		object ICloneable.Clone()
		{
			return Clone();
		}

		/// <summary>
		/// Creates a copy of this worksheet.
		/// </summary>
		/// <returns>A copy of this sheet instance.</returns>
		public XLSheet Clone()
		{
			XLSheet sheet = CloneWithBook(Workbook);
			sheet.Workbook = null;
			return sheet;
		}

		internal XLSheet CloneWithBook(C1XLBook book)
		{
			XLSheet sheet = (XLSheet)this.MemberwiseClone();
			sheet.Workbook = book;
			sheet.RowCollection = Rows.CloneForSheet(sheet);
			sheet.ColumnCollection = Columns.CloneForSheet(sheet);
			sheet.MergedCellRanges = MergedCells.CopyForSheet(sheet);
			sheet.SelectedCellRanges = SelectedCells.CopyForSheet(sheet);
			int indexOfMe = Workbook != null ? Workbook.Sheets.IndexOf(this) : -1;

			foreach (XLCellRange range in sheet.MergedCellRanges)
			{
				if (range.SheetFrom == indexOfMe)
					range.SheetFrom = 0;
				if (range.SheetTo == indexOfMe)
					range.SheetTo = 0;
			}

			sheet.CommentStore = Comments.CloneForSheet(sheet);
			if (PrintSettings != null)
				sheet.PrintOptions = PrintSettings.Clone();
			sheet.ConditionalFormattings = ConditionalFormattings.CloneForSheet(sheet);
			sheet.DataValidations = DataValidations.CloneFor(sheet);
			sheet.ShapeList = ShapeList.CloneFor(sheet);
			if (SheetObjects != null)
				sheet.SheetObjects = (RecordSequence)SheetObjects.Clone();
			return sheet;
		}

		/// <summary>
		/// Gets the <see cref="C1XLBook"/> object that contains this instance.
		/// </summary>
		/// <value>The object that contains this instance.</value>
		public C1XLBook Book
		{
			get { return Workbook; }
		}

		/// <summary>
		/// Gets or sets the name of the sheet.
		/// </summary>
		/// <value>The name of the sheet.</value>
		public string Name
		{
			get { return SheetName; }
			set
			{
				if (SheetName == value)
					return;

				if (value == null || value.Length == 0 || value.Length > 31 ||
					value.IndexOfAny(InvalidNameChars) > -1)
					throw new ArgumentException(ExceptionMessages.InvalidSheetName);

				if (Workbook != null && Workbook.Sheets.Contains(value) && !object.ReferenceEquals(Workbook.Sheets[value], this))
					throw new ArgumentException(ExceptionMessages.SheetNameInUse);

				SheetName = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of an XLSheet when used as a VBA index.
		///
		/// The CodeName will only be used if it differs from <see cref="Name" />.  Setting this property
		/// to the same value as <see cref="Name" /> is equivalent to setting this property to the empty
		/// string.
		/// </summary>
		public string CodeName
		{
			get
			{
				if (!string.IsNullOrEmpty(CodeNameOverride))
					return CodeNameOverride;
				return Name;
			}
			set
			{
				if (SheetName == value) CodeNameOverride = null;
				else CodeNameOverride = value;
			}
		}

		/// <summary>
		/// Gets or sets the background image of the sheet.
		/// </summary>
		[CLSCompliant(false)]
		public GcBitmap Background
		{
			get { return background; }
			set { background = value; }
		}

		/// <summary>
		/// Gets the <see cref="XLRowCollection"/> object that is the collection of the rows in the worksheet.
		/// </summary>
		public XLRowCollection Rows
		{
			get { return RowCollection; }
		}

		/// <summary>
		/// Gets the <see cref="XLColumnCollection"/> object that individually refers to all the columns in the worksheet.
		/// </summary>
		public XLColumnCollection Columns
		{
			get { return ColumnCollection; }
		}

		/// <summary>
		/// Gets the <see cref="XLCellRangeCollection"/> object that is the collection of the merged cells in the worksheet.
		/// </summary>
		public XLCellRangeCollection MergedCells
		{
			get { return MergedCellRanges; }
		}

		/// <summary>
		/// Gets the <see cref="XLCellRangeCollection"/> object that is the collection of the selected cells in the worksheet.
		/// </summary>
		public XLCellRangeCollection SelectedCells
		{
			get
			{
				return SelectedCellRanges;
			}
		}

		/// <summary>
		/// Gets the collection of comments of the sheet.
		/// </summary>
		/// <value>The <see cref="XLCommentCollection"/> value that is the collection of comments.</value>
		public XLCommentCollection Comments
		{
			get { return CommentStore; }
		}

		/// <summary>
		/// Gets or sets the height of the rows that do not have an explicitly
		/// set height.
		/// </summary>
		/// <value>The height, in Twips.</value>
		/// <remarks>
		/// The default row height is typically the sum of the default font height, 
		/// plus 1 pixel above and below the text.Think of the default height as enough to fit one line of text.
		/// </remarks>
		public int DefaultRowHeight
		{
			get { return DefaultRowHeightValue; }
			set
			{
				if (value < 0)
					value = 0;
				if (value > 65535)
					value = 65535;
				if (StoredDefaultRowHeight == 0)
					StoredDefaultRowHeight = 13;
				DefaultRowHeightValue = (ushort)value;
			}
		}

		/// <summary>
		/// Gets or sets the default width of columns that do not have an explicitly set width.
		/// </summary>
		public int DefaultColumnWidth
		{
			get { return (int)Math.Round((double)(DefaultColumnWidthValue * Book.TwipsPerChar / 256.0F), 0); }
			set
			{
				value = (int)Math.Round((double)(value * 256F / Book.TwipsPerChar), 0);
				if (value < 0)
					value = 0;
				if (value > 65535)
					value = 65535;
				DefaultColumnWidthValue = (ushort)value;
			}
		}

		/// <summary>
		/// Determines whether the Widths are Standard for this <see cref="XLSheet"/>
		/// </summary>
		internal bool HasStandardColumnWidth
		{
			get { return Math.Round((double)((float)DefaultColumnWidthValue * (float)Workbook.TwipsPerChar / 256F / 120F)) == 8d; }
		}

		/// <summary>
		/// Gets or sets the worksheet cell at the specified row and column indexes. This is the default property.
		/// </summary>
		public XLCell this[int rowIndex, int colIndex]
		{
			get
			{
				bool autoGrow = false;
				if (Workbook != null)
				{
					autoGrow = Workbook.loadingFlag;
					Workbook.loadingFlag = true;
				}

				while (RowCollection.Count <= rowIndex)
					RowCollection.Add();
				while (ColumnCollection.Count <= colIndex)
					ColumnCollection.Add();
				XLRow row = RowCollection[rowIndex];
				if (row.cells == null)
					row.cells = new List<XLCell>();
				List<XLCell> cells = row.cells;
				while (cells.Count <= colIndex)
					cells.Add(null);
				XLCell cell = cells[colIndex];
				if (cell == null)
					cells[colIndex] = cell = new XLCell();

				if (Workbook != null)
					Workbook.loadingFlag = autoGrow;

				return cell;
			}
		}

		/// <summary>
		/// Returns a <see cref="XLCell" /> in this worksheet.  If the cell and/or its parent objects do
		/// not exist, then it is not created.
		/// </summary>
		/// <param name="rowIndex">the index of the row in this worksheet where the desired cell is located.</param>
		/// <param name="colIndex">the index of the column in this worksheet where the desired cell is located.</param>
		/// <returns>The <see cref="XLCell" /> object located at the coordinates <paramref name="rowIndex"/>,
		/// <paramref name="colIndex"/> if such a cell exists, <c>null</c> otherwise.</returns>
		public XLCell GetCell(int rowIndex, int colIndex)
		{
			if (rowIndex >= RowCollection.Count || colIndex >= ColumnCollection.Count)
				return null;
			XLRow row = RowCollection[rowIndex];
			if (row == null || row.cells == null || colIndex >= row.cells.Count)
				return null;
			return row.cells[colIndex];
		}

		/// <summary>
		/// Returns the value of the cell in the sheet formatted using the proper formatting.
		/// </summary>
		/// <param name="rowIndex">the index of the row in this worksheet where the desired cell is located.</param>
		/// <param name="colIndex">the index of the column in this worksheet where the desired cell is located.</param>
		/// <returns>The value of the <see cref="XLCell" /> object located at the coordinates <paramref name="rowIndex"/>,
		/// <paramref name="colIndex"/> if such a cell exists, <see langword="string.Empty"/> otherwise.</returns>
		public string GetFormattedText(int rowIndex, int colIndex)
		{
			XLCell cell = GetCell(rowIndex, colIndex);
			if (cell == null)
				return string.Empty;

			XLStyle style = cell.Style;
			object value = cell.Value;
			string result = string.Empty;
			string format = style == null ? null : style.Format;

			if (!string.IsNullOrEmpty(format))
			{
				format = XLStyle.FormatXLToDotNet(format);
				if (style.HasAutoIndent)
				{
					if (value is float || value is double)
					{
						try
						{
							value = XLCell.ToDateTime((double)value, Workbook != null ? Workbook.date1904 : false);
						}
						catch { };
					}
				}
			}
			if (value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong || value is float || value is double || value is decimal)
			{
				if (value is float && Math.Abs((float)value) < (float)decimal.MaxValue)
					value = Convert.ToDecimal(value);
				result = Convert.ToDouble(value).ToString(format);
			}
			else if (value is DateTime && format != null && format.IndexOf('g') > -1)
				result = XLStyle.FormatJapaneseDateTime(format.Replace("yyyy", "e"), (DateTime)value);
			else if (value is DateTime)
				result = ((DateTime)value).ToString(format);
			else if (value is bool)
				result = (bool)value ? "TRUE" : "FALSE";
			else if (value is Exception)
				result = XLCell.ToErrorException(XLCell.ToErrorCode((Exception)value)).Message;
			else if (value is string)
				result = value.ToString();

			return result;
		}

		/// <summary>
		/// Gets or sets a value indicating whether the sheet is locked.
		/// </summary>
		/// <value><c>true</c> if the worksheet is protected; otherwise, <c>false</c>.</value>
		public bool Locked
		{
			get { return LockedFlag; }
			set { LockedFlag = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the sheet is displayed in grid view.
		/// </summary>
		/// <value><c>true</c> if the sheet is displayed in grid view; otherwise, <c>false</c>.</value>
		public bool Visible
		{
			get { return VisibilityCode == 0; }
			set { VisibilityCode = (byte)(value ? 0 : 1); }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the grid lines are displayed in the spreadsheet view.
		/// </summary>
		/// <value><c>true</c> if the grid lines are displayed in the spreadsheet view; otherwise, <c>false</c>.</value>
		public bool ShowGridLines
		{
			get { return !HideGridLinesFlag; }
			set { HideGridLinesFlag = !value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the headers are displayed in the spreadsheet view.
		/// </summary>
		/// <value><c>true</c> if the headers are displayed in the spreadsheet view; otherwise, <c>false</c>.</value>
		public bool ShowHeaders
		{
			get { return !HideHeadersFlag; }
			set { HideHeadersFlag = !value; }
		}

		/// <summary>
		/// Obsolete: use <see cref="ViewLayout"/> instead.
		/// </summary>
		[Obsolete]
		public bool PageBreakPreview
		{
			get { return ViewLayoutValue == ViewLayout.PageBreakPreview; }
			set { ViewLayoutValue = value ? ViewLayout.PageBreakPreview : ViewLayout.Normal; }
		}

		/// <summary>
		/// Gets or sets a value indicating the sheet view.
		/// </summary>
		/// <value>The layout in which the worksheet is displayed.</value>
		public ViewLayout ViewLayout
		{
			get { return ViewLayoutValue; }
			set { ViewLayoutValue = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether zeros are displayed.
		/// </summary>
		/// <value><c>true</c> if the zeros are displayed; otherwise, <c>false</c>.</value>
		public bool ShowZeros
		{
			get { return !HideZerosFlag; }
			set { HideZerosFlag = !value; }
		}

		/// <summary>
		/// Gets or sets the scaling factor.
		/// </summary>
		public int Scale
		{
			get { return ZoomPercent; }
			set { ZoomPercent = Math.Max(10, Math.Min(value, 400)); }
		}

		/// <summary>
		/// Gets or sets the worksheet's normal view zoom level.
		/// </summary>
		/// <value>The zoom level in percentage value for sheets in normal view mode.</value>
		/// <remarks>
		/// The value should be set in the range from 10 to 400. 
		/// Setting this property value to the value less than 10 will set the value to 10.
		/// Setting this property value to the value more than 400 will set the value to 400.
		/// Setting this property value to the value different from the default one (100) will switch
		/// a worksheet in the normal view mode to the page layout view mode. 
		/// </remarks>
		public int ScaleNormal
		{
			get { return NormalZoomPercent <= 0 ? ZoomPercent : NormalZoomPercent; }
			set
			{
				NormalZoomPercent = Math.Max(10, Math.Min(value, 400));
				if (NormalZoomPercent != 100 && ViewLayoutValue == ViewLayout.Normal)
				{
					ViewLayoutValue = ViewLayout.PageLayout;
					if (ZoomPercent == 100)
						ZoomPercent = NormalZoomPercent;
				}
			}
		}

		/// <summary>
		/// Gets or sets the color of the gridlines.
		/// </summary>
		public Color GridColor
		{
			get { return GridColorIndex != 0 ? (Book != null ? Book.IndexToColor(GridColorIndex) : XLStyle.ColorFromIndex(GridColorIndex)) : Color.Transparent; }
			set { GridColorIndex = (value.A != 255) ? (short)0 : Book != null ? Book.ColorToIndex(value) : XLStyle.IndexFromColor(value); }
		}

		/// <summary>
		/// Gets or sets the color of the tab.
		/// </summary>
		/// <value>The color of the tab.</value>
		public Color TabColor
		{
			get { return TabColorValue == Color.Empty ? Color.Transparent : TabColorValue; }
			set { TabColorValue = value; }
		}

		/// <summary>
		/// Gets the <see cref="XLPrintSettings"/> instance that defines the print settings for this worksheet.
		/// </summary>
		public XLPrintSettings PrintSettings
		{
			get
			{
				if (PrintOptions == null)
					PrintOptions = new XLPrintSettings();
				return PrintOptions;
			}
			set { PrintOptions = value; }
		}

		/// <summary>
		/// Gets the collection of shape objects (drawing objects) that are placed in the worksheet.
		/// </summary>
		public ShapeCollection Shapes
		{
			get { return ShapeList; }
		}

		/// <summary>
		/// Undocumented.
		/// </summary>
		[Obsolete]
		public bool TotalsBelowData
		{
			get { 
				return RowMaxLevel > 0 || ColumnMaxLevel > 0;
			}
		}

		/// <summary>
		/// Gets or sets a value that indicates whether rows' details should display above the totals row. 
		/// </summary>
		public bool OutlinesBelow 
		{
			get { return PrintSettings.ExtraOptionA; } 
			set { PrintSettings.ExtraOptionA = value; }
		}
		/// <summary>
		/// Gets or sets a value that indicates whether columns' detailsshould display to the right of the totals column. 
		/// </summary>
		public bool OutlinesRight 
		{
			get { return PrintSettings.ExtraOptionB; }
			set { PrintSettings.ExtraOptionB = value; }
		}
		/// <summary>
		/// Gets the number of maximal outline level between the row and column outlines. 
		/// </summary>
		public int MaxOutlineLevel
		{
			get { return Math.Max(RowMaxLevel, ColumnMaxLevel); }
		}

		/// <summary>
		/// Gets the maximal level amont rows outlines
		/// </summary>
		public int RowMaxLevel
		{
			get
			{
				int result = 0;
				for (int i = 0; i < RowCollection.Count; i++)
					result = Math.Max(result, RowCollection[i].OutlineLevel);
				return result;
			}
		}

		/// <summary>
		/// Gets the maximal level amont columns outlines
		/// </summary>
		public int ColumnMaxLevel
		{
			get
			{
				int result = 0;
				for (int i = 0; i < ColumnCollection.Count; i++)
					result = Math.Max(result, ColumnCollection[i].OutlineLevel);
				return result;
			}
		}

		/// <summary>
		/// Gets or sets a collection of conditional formattings that are applied to cells in this sheet.
		/// </summary>
		public XLConditionalFormattingCollection ConditionalFormattings
		{
			get { return conditionalFormattings; }
			private set { conditionalFormattings = value; }
		}

		/// <summary>
		/// Gets or sets a collection of data validations that are applied to cells in this sheet.
		/// </summary>
		public XLDataValidationCollection DataValidations
		{
			get { return dataValidations; }
			private set { dataValidations = value; }
		}

		/// <summary>
		/// Copies the <paramref name="rowFrom" />, <paramref name="colFrom" />
		/// cell to the <paramref name="rowTo"/>, <paramref name="colTo"/> cell.
		/// </summary>
		/// <param name="rowFrom">The row coordinate of the Cell to copy from.</param>
		/// <param name="colFrom">The column coordinate of the Cell to copy from.</param>
		/// <param name="rowTo">The row coordinate of the Cell to copy to.</param>
		/// <param name="colTo">The column coordinate of the Cell to copy to.</param>
		public void CopyFormula(int rowFrom, int colFrom, int rowTo, int colTo)
		{
			if (rowFrom == rowTo && colFrom == colTo)
				return;

			XLCell CopyFromCell = GetCell(rowFrom, colFrom);
			if (CopyFromCell == null || CopyFromCell.FormulaData == null)
				return;

			int deltaRows = rowTo - rowFrom;
			int deltaCols = colTo - colFrom;
		
			var copiedArr = CopyFromCell.FormulaData.CloneForBook(Book);
			
			if(!copiedArr.IsRecalculated)
				copiedArr.Formula = CopyFromCell.FormulaData.Formula;

			// Excel copies the formula only and adjusts it
			foreach (ParsedToken tk in copiedArr.Tokens)
			{
				if (tk is Ref3dToken)
				{
					if (tk is Area3dToken)
					{
						if (((Area3dToken)tk).LastColumnReferenceType == XLReferenceType.Relative)
							((Area3dToken)tk).LastColumn += deltaCols;
						if (((Area3dToken)tk).LastRowReferenceType == XLReferenceType.Relative)
							((Area3dToken)tk).LastRow += deltaRows;
					}
					if (((Ref3dToken)tk).ColumnReferenceType == XLReferenceType.Relative)
						((Ref3dToken)tk).Column += deltaCols;
					if (((Ref3dToken)tk).RowReferenceType == XLReferenceType.Relative)
						((Ref3dToken)tk).Row += deltaRows;
				}
				else if (tk is RefToken)
				{
					if (tk is AreaToken)
					{
						if (((AreaToken)tk).LastColumnType == XLReferenceType.Relative)
							((AreaToken)tk).LastColumn += deltaCols;
						if (((AreaToken)tk).LastRowType == XLReferenceType.Relative)
							((AreaToken)tk).LastRow += deltaRows;
					}
					if (((RefToken)tk).ColumnType == XLReferenceType.Relative)
						((RefToken)tk).Column += deltaCols;
					if (((RefToken)tk).RowType == XLReferenceType.Relative)
						((RefToken)tk).Row += deltaRows;
				}
			}
			this[rowTo, colTo].Formula = copiedArr.Formula;
		}

		/// <summary>
		/// Loads a specific XLSheet from a file. 
		/// </summary>
		/// <param name="fileName">A string that contains the path of the file to load. </param>
		/// <param name="last"><c>true</c> if this is the last sheet in sequence, which forces a finalization of some tables in the file.</param>
		/// <remarks>The XLSheet object is loaded from the specified file path.</remarks>
		public void Load(string fileName, bool last)
		{
			if (Book == null || !Book.loadingFlag)
				throw new System.FormatException(ExceptionMessages.WorkbookNotLoaded);

			if (BiffOffset != 0)
			{
				FileInfo fi = new FileInfo(fileName);
				using (CompoundFile sr = new CompoundFile(fileName))
				{
					using (System.IO.Stream s = sr.Entries["Workbook"].Content)
					{
						ReadBiffRecords(s, fi.Length);
					}
				}
			}
			else
			{
				using (BookLoader br = new BookLoader(Book))
				{
					br.LoadSheet(fileName, Book.Sheets.IndexOf(this));
				}
			}
			if (last)
				Book.EndLoad();
		}

		/// <summary>
		/// Loads a specific XLSheet from a file. 
		/// </summary>
		/// <param name="stream">A <see cref="System.IO.Stream"/> that contains a XLSheet. </param>
		/// <param name="last"><c>true</c> if this is the last sheet in sequence, which forces a finalization of some tables in the file.</param>
		/// <remarks>The XLSheet object is loaded from the specified stream.</remarks>
		public void Load(System.IO.Stream stream, bool last)
		{
			if (Book == null || !Book.loadingFlag)
				throw new System.FormatException(ExceptionMessages.WorkbookNotLoaded);

			if (BiffOffset != 0)
			{
				using (CompoundFile sr = new CompoundFile(stream))
				{
					using (System.IO.Stream s = sr.Entries["Workbook"].Content)
					{
						ReadBiffRecords(s, stream.Length);
					}
				}
			}
			else
			{
				using (BookLoader br = new BookLoader(Book))
				{
					br.LoadSheet(stream, Book.Sheets.IndexOf(this));
				}
			}
			if (last)
				Book.EndLoad();
		}

		/// <inheritdoc cref="LoadCsv(string)" />
		public async Task LoadCsvAsync(string fileName)
		{
			using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				await LoadCsvAsync(stream);
			}
		}

		/// <inheritdoc cref="LoadCsv(Stream)" />
		public async Task LoadCsvAsync(System.IO.Stream stream)
		{
			Encoding encoding = this.StreamEncoding(stream);
			using (StreamReader sr = new StreamReader(stream, encoding))
			{
				int row = 0;
				int curCol = 0;

				StringBuilder sb = new StringBuilder();
				bool getSep = GetListSeparator(out string fieldSep);
				bool IsInQuote = false;

				while (sr.Peek() >= 0)
				{
					string line = await sr.ReadLineAsync();
					if (getSep && row == 0 && line.Length > 0)
						DetermineListSeparator(line, ref fieldSep);

					if (Workbook.IsProgressSubscribed)
						Workbook.ReportLoadProgress(100f * stream.Position / stream.Length);

					for (int ndx = 0; ndx < line.Length; ndx++)
					{
						char c = line[ndx];
						if ((c == '\"') && !IsInQuote && sb.Length == 0)
						{
							IsInQuote = true;
							continue;
						}

						if ((c == '\"') && IsInQuote)
						{
							if ((ndx + 1) < line.Length)
							{
								c = line[ndx + 1];
								if (c == fieldSep[0])
									IsInQuote = false;

								ndx++;
							}
							else
							{
								IsInQuote = false;
								break;
							}
						}

						if ((c == fieldSep[0]) && !IsInQuote)
						{
							if (sb.Length > 0)
							{
								this.SetValue(row, curCol, sb.ToString());
								sb.Remove(0, sb.Length);
							}
							curCol++;
						}
						else
						{
							sb.Append(c);
						}
					}

					if (IsInQuote)
						sb.AppendLine();
					else
					{
						if (sb.Length > 0)
						{
							this.SetValue(row, curCol, sb.ToString());
							sb.Remove(0, sb.Length);
						}
						curCol = 0;
						row++;
					}
				}
			}
		}

		/// <summary>
		/// Loads the worksheet from a comma-separated values file.
		/// </summary>
		/// <param name="fileName">The path of the file to load.</param>
		public void LoadCsv(string fileName)
		{
			using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				LoadCsv((System.IO.Stream)stream);
			}
		}

		/// <summary>
		/// Loads the worksheet from a stream with comma-separated values.
		/// </summary>
		/// <param name="stream">The stream that contains the data.</param>
		public void LoadCsv(System.IO.Stream stream)
		{
			Encoding encoding = this.StreamEncoding(stream);
			using (StreamReader reader = new StreamReader(stream, encoding))
			{
				int rowIndex = 0;
				int columnIndex = 0;
				StringBuilder field = new StringBuilder();
				bool detectSeparator = GetListSeparator(out string separator);
				bool quoted = false;

				while (reader.Peek() >= 0)
				{
					string text = reader.ReadLine();
					if (detectSeparator && rowIndex == 0 && text.Length > 0)
						DetermineListSeparator(text, ref separator);

					if (Workbook.IsProgressSubscribed)
						Workbook.ReportLoadProgress(100f * stream.Position / stream.Length);

					for (int pos = 0; pos < text.Length; pos++)
					{
						char ch = text[pos];
						if (ch == '\"' && !quoted && field.Length == 0)
						{
							quoted = true;
							continue;
						}

						if (ch == '\"' && quoted)
						{
							if (pos + 1 >= text.Length)
							{
								quoted = false;
								break;
							}
							pos++;
							ch = text[pos];
							if (ch == separator[0])
								quoted = false;
						}

						if (ch == separator[0] && !quoted)
						{
							if (field.Length > 0)
							{
								this.SetValue(rowIndex, columnIndex, field.ToString());
								field.Clear();
							}
							columnIndex++;
						}
						else
						{
							field.Append(ch);
						}
					}

					if (quoted)
					{
						field.AppendLine();
						continue;
					}

					if (field.Length > 0)
					{
						this.SetValue(rowIndex, columnIndex, field.ToString());
						field.Clear();
					}
					columnIndex = 0;
					rowIndex++;
				}
			}
		}

		/// <summary>
		/// Determines the list separator value.
		/// </summary>
		/// <param name="seperator">The list separator of the book, or the system one if the book does not specify a character.</param>
		/// <returns>true if the system character is used; otherwise false.</returns>
		private bool GetListSeparator(out string seperator)
		{
			if (Workbook != null && !string.IsNullOrEmpty(Workbook.listSeparatorOverride))
			{
				seperator = Workbook.ListSeparator;
				return false;
			}
			else
			{
				seperator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
				return true;
			}
		}

		/// <summary>
		/// Attempts to determine the <see cref="XLSheet"/> character to use as a list separator.
		/// </summary>
		/// <param name="line">The first line of csv data.</param>
		/// <param name="fieldSeparator">The found <see cref="XLSheet"/> character, if any.</param>	
		private void DetermineListSeparator(string line, ref string fieldSeparator)
		{
			int count = 1;
			bool isInQuote = false;
			Dictionary<char, int> allowList = new Dictionary<char, int>();

			foreach (char c in line)
			{
				if (c == '\"')
					isInQuote = !isInQuote;

				if (isInQuote == false)
				{
					switch (c)
					{
						case '\t':
						case ',':
						case ':':
						case ';':
						case '|':
						case '~':
							{
								if (allowList.ContainsKey(c) == false)
									allowList.Add(c, 1);
								else
									allowList[c] += 1;
								break;
							}
						default:
							break;
					}
				}
			}
			foreach (char c in allowList.Keys)
			{
				if (allowList[c] > count)
				{
					fieldSeparator = new string(c, 1);
					count = allowList[c];
				}
			}
			Workbook.ListSeparator = fieldSeparator;
		}

		private void SetValue(int row, int column, string value)
		{
			if (string.IsNullOrEmpty(value))
				return; //avoid adding empty cell to the collection

			XLCell cell = this[row, column];

			if (value.Contains(Environment.NewLine))
			{
				var cs = cell.Style;
				if (cs == null)
					cs = new XLStyle(Book);
				cs.WordWrap = true;
				cell.Style = cs;
			}

			cell.Value = value;
		}

		/// <summary>
		/// Determines the <see cref="Encoding"/> for the current data.
		/// </summary>
		/// <returns></returns>
		private Encoding StreamEncoding(Stream stream)
		{
			if (stream.CanSeek)
			{
				byte[] data = new byte[4];

				stream.Read(data, 0, 4);
				stream.Position = 0;

				if ((data[0] == 0xEF) && (data[1] == 0xBB) && (data[2] == 0xBF)) // UTF-8 with BOM
					return Encoding.UTF8;
				else if ((data[0] == 0x2b) && (data[1] == 0x2f) && (data[2] == 0x76))
					return Encoding.UTF7;
				else if (((data[0] == 0xFF) && (data[1] == 0xFE)) || ((data[0] == 0xFE) && (data[1] == 0xFF)))
					return Encoding.Unicode;
			}

			return Encoding.Default;
		}

		/// <inheritdoc cref="SaveCsv(String)" />
		public async Task SaveCsvAsync(string fileName)
		{
			using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
			{
				await SaveCsvAsync(stream);
			}
		}

		/// <inheritdoc cref="SaveCsv(Stream)" />
		public async Task SaveCsvAsync(System.IO.Stream stream)
		{
			bool encodeAsUtf8 = UseUnicodeEncoding();
			string delimiter = Workbook != null ? Workbook.ListSeparator : CultureInfo.CurrentCulture.TextInfo.ListSeparator;

			using (StreamWriter sw = new StreamWriter(stream, encodeAsUtf8 ? Encoding.UTF8 : Encoding.Default))
			{
				for (int row = 0; row < Rows.Count; row++)
				{
					if (Workbook != null && Workbook.IsProgressSubscribed)
						Workbook.ReportLoadProgress(1f + 99f * row / Rows.Count);

					if (row > 0)
						await sw.WriteLineAsync();

					for (int col = 0; col < Columns.Count; col++)
					{
						if (col > 0)
							await sw.WriteAsync(delimiter);

						string value = GetFormattedText(row, col);

						if (value.Contains(delimiter) || value.Contains("\"") || value.Contains("\n"))
							await sw.WriteAsync("\"" + value.Replace("\"", "\"\"") + "\"");
						else
							await sw.WriteAsync(value);
					}
				}
			}
		}

		/// <summary>
		/// Saves the worksheet to a comma-separated values file.
		/// </summary>
		/// <param name="fileName">The path of the file to create.</param>
		public void SaveCsv(string fileName)
		{
			using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
			{
				SaveCsv((System.IO.Stream)stream);
			}
		}

		/// <summary>
		/// Saves the worksheet to a stream as comma-separated values.
		/// </summary>
		/// <param name="stream">The stream that receives the data.</param>
		public void SaveCsv(System.IO.Stream stream)
		{
			bool useUtf8 = UseUnicodeEncoding();
			string separator = Workbook != null ? Workbook.ListSeparator : CultureInfo.CurrentCulture.TextInfo.ListSeparator;

			using (StreamWriter writer = new StreamWriter(stream, useUtf8 ? Encoding.UTF8 : Encoding.Default))
			{
				for (int rowIndex = 0; rowIndex < Rows.Count; rowIndex++)
				{
					if (Workbook != null && Workbook.IsProgressSubscribed)
						Workbook.ReportLoadProgress(1f + 99f * rowIndex / Rows.Count);

					if (rowIndex > 0)
						writer.WriteLine();

					for (int columnIndex = 0; columnIndex < Columns.Count; columnIndex++)
					{
						if (columnIndex > 0)
							writer.Write(separator);

						string text = GetFormattedText(rowIndex, columnIndex);
						if (!text.Contains(separator) && !text.Contains("\"") && !text.Contains("\n"))
						{
							writer.Write(text);
							continue;
						}

						writer.Write('"');
						writer.Write(text.Replace("\"", "\"\""));
						writer.Write('"');
					}
				}
			}
		}

		/// <summary>
		/// Queries if Unicode encoding is required for the <see cref="XLSheet"/>
		/// </summary>
		/// <returns></returns>
		private bool UseUnicodeEncoding()
		{

			if (Workbook == null || Workbook.UseDefaultCsvEncoding == false)
			{
				for (int row = 0; row < Rows.Count; row++)
				for (int col = 0; col < Columns.Count; col++)
				{
					string value = GetFormattedText(row, col);

					for (int ndx = 0; ndx < value.Length; ndx++)
					{
						if (value[ndx] > 255)
							return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns a boolean value that indicates whether the worksheet has a range of rows and/or columns that are
		/// repeated when printing the sheet on multiple pages.
		/// </summary>
		/// <param name="rowFrom">The number of the first repeating row (zero-based) or -1 if not found.</param>
		/// <param name="rowTo">The number of the last repeating row (zero-based) or -1 if not found.</param>
		/// <param name="colFrom">The number of the first repeating column (zero-based) or -1 if not found.</param>
		/// <param name="colTo">The number of the last repeating column (zero-based) or -1 if not found.</param>
		/// <returns>true if some rows and/or columns are repeated when printing the worksheet; otherwise false.</returns>
		public bool GetRangeToRepeat(out int rowFrom, out int rowTo, out int colFrom, out int colTo)
		{
			// the named range (defined name) is used to specify a range to print repeatedly on multiple pages
			bool retval = false;
			C1XLBook book = this.Book;
			rowFrom = rowTo = colFrom = colTo = -1;

			if (book != null)
			{
				foreach (XLNamedRange range in book.NamedRanges)
				{
					// check if this defined name have _xlnm.Print_Titles type, 
					// which is a builtin name used for the print titles (rows or columns to repeat while printing)
					if (range.IsBuiltInName && range.builtInId == 7)
					{
						foreach (XLCellRange crange in range.CellRanges)
						{
							var sheets = crange.Sheets;
							if (sheets.Count == 1 && object.ReferenceEquals(sheets[0], this))
							{
								int columnTo = crange.ColumnTo < 0 ? book.MaxColumns - 1 : crange.ColumnTo;// -1 instead of real max column index
								if (crange.ColumnFrom == 0 && columnTo >= Math.Min(book.MaxColumns, 256) - 1) // a BIFF8 name ends at column 255
								{
									// rows from crange.RowFrom to crange.RowTo are repeated
									rowFrom = crange.RowFrom;
									rowTo = crange.RowTo;
									retval = true;
								}
								int rowTo2 = crange.RowTo < 0 ? book.MaxRows - 1 : crange.RowTo;  // -1 instead of real max row index
								if (crange.RowFrom == 0 && rowTo2 >= Math.Min(book.MaxRows, 65536) - 1) // a BIFF8 name ends at row 65535
								{
									// columns from crange.ColumnFrom to crange.ColumnTo are repeated
									colFrom = crange.ColumnFrom;
									colTo = crange.ColumnTo;
									retval = true;
								}
							}
						}
					}
				}
			}
			return retval;
		}

		/// <summary>
		/// Sets a range of rows and/or columns to be repeated on multiple pages while printing the worksheet.
		/// </summary>
		/// <param name="rowFrom">The number of the first row to repeat. Set it to a negative vaue to remove the row range.</param>
		/// <param name="rowTo">The number of the last row to repeat. Set it to a negative vaue to remove the row range.</param>
		/// <param name="colFrom">The number of the first column to repeat. Set it to a negative vaue to remove the column range.</param>
		/// <param name="colTo">The number of the last column to repeat. Set it to a negative vaue to remove the column range.</param>
		/// <remarks>
		/// Both rows and columns ranges are 0-based.
		/// Pass two pairs of negative numbers to remove both the row and the column ranges (if defined as repeated). 
		/// Pass first pair of negavite numbers to remove the rows range. Pass second pair of negavite numbers to remove the column range.
		/// </remarks>
		public void SetRangeToRepeat(int rowFrom, int rowTo, int colFrom = -1, int colTo = -1)
		{
			// the named range (defined name) is used to specify a range to print repeatedly on multiple pages
			C1XLBook book = this.Book;
			if (book == null)
				return;

			if (rowTo < rowFrom)
			{
				int _swap = rowTo; rowTo = rowFrom; rowFrom = _swap;
			}
			if (colTo < colFrom)
			{
				int _swap = colTo; colTo = colFrom; colFrom = _swap;
			}
			// find this codeline defined name
			if (GetRangeToRepeat(out int oldRowFrom, out int oldRowTo, out int oldColFrom, out int oldColTo))
			{
				if (oldRowFrom == rowFrom && oldRowTo == rowTo && oldColFrom == colFrom && oldColTo == colTo)
					return;  // nothing to do, current values are same
				DeleteRangeToRepeat();// delete existing name entry
			}
			List<XLCellRange> rangesToRepeat = new List<XLCellRange>();
			if (rowFrom >= 0 && rowTo >= 0)
			{
				rangesToRepeat.Add(new XLCellRange(this, rowFrom, rowTo, 0, book.MaxColumns - 1));
			}
			if (colFrom >= 0 && colTo >= 0)
			{
				rangesToRepeat.Add(new XLCellRange(this, 0, book.MaxRows - 1, colFrom, colTo));
			}
			if (rangesToRepeat.Count > 0)
			{
				var nr = new XLNamedRange(book, "Print_Titles", rangesToRepeat.ToArray());
				nr.SheetIndex = 1 + book.Sheets.IndexOf(this);  // it should have a unique number, not the index of it in the Names collection
				book.NamedRanges.Add(nr);
			}
		}
		/// <summary>
		/// Deletes an existing named range specifying a range to print repeatedly on multiple pages.
		/// </summary>
		private void DeleteRangeToRepeat()
		{
			C1XLBook book = this.Book;
			foreach (XLNamedRange range in book.NamedRanges)
			{
				if (range.IsBuiltInName && range.builtInId == 7)
				{
					foreach (XLCellRange crange in range.CellRanges)
					{
						var sheets = crange.Sheets;
						if (sheets.Count == 1 && object.ReferenceEquals(sheets[0], this))
						{
							book.NamedRanges.Remove(range);
							return;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns a boolean value that indicates whether the print settings hold any pictures.
		/// </summary>
		internal bool HasPrintSettingsFlags { get { return PrintSettingsFlagCount > 0; } }
		/// <summary>
		/// Returns the number of pictures held by the print settings.
		/// </summary>
		internal int PrintSettingsFlagCount
		{
			get
			{
				int retval = PrintSettings.PictureCount;
				return retval;
			}
		}
		/// <summary>
		/// Reports the load progress to the book.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Progress(object sender, PositionEventArgs e)
		{
			Workbook.ReportLoadProgress(1f + 100L * e.Position / (1f + e.Limit));
		}

		internal static string GenerateSheetName(C1XLBook book)
		{
			int i = book.Sheets.Count;
			while (true)
			{
				string name = string.Format("Sheet{0}", i + 1);
				if (!book.Sheets.Contains(name))
					return name;
				i++;
			}
		}
		internal bool IsVisibleState { get { return SheetTypeCode == 0; } }
		internal string RawCodeName { get { return rawCodeName; } set { rawCodeName = value; } }

		internal ColumnFlags ReadBiffSheetInfo(Stream fs)
		{
			fs.Position = BiffOffset;
			BiffReader rec = new BiffReader(fs, -1L);
			rec.LoadNextRecord();
			if (rec.RecordType == WorksheetFunction.Bof)
			{
				FileHeader header = new FileHeader(rec);
				if (header.IsBiff8)
					return header.Kind;
			}
			return default(ColumnFlags);
		}

		internal void ReadBiffRecords(System.IO.Stream fs, long nStreamSize)
		{
			bool hasFrozenPanes = false;
			SheetObjects = null;

			fs.Position = BiffOffset;
			BiffReader rec = new BiffReader(fs, nStreamSize);
			rec.LoadNextRecord();
			if (rec.RecordType != WorksheetFunction.Bof)
				C1XLBook.ThrowFormatError(ExceptionMessages.InvalidFileFormat);

			FileHeader header = new FileHeader(rec);
			if (!header.IsBiff8 || header.Kind != ColumnFlags.Worksheet)
				C1XLBook.ThrowFormatError(ExceptionMessages.InvalidFileFormat);

			if (Workbook.IsProgressSubscribed)
				rec.DeserializeProgress += new TokenChangedHandler(Progress);

			while (true)
			{
				rec.LoadNextRecord();
				if (rec.RecordType == WorksheetFunction.Eof || (ushort)rec.RecordType == 0)
					break;
				switch (rec.RecordType)
				{
					case WorksheetFunction.DefaultRowHeight:
						StoredDefaultRowHeight = rec.ReadUInt16();
						DefaultRowHeightValue = rec.ReadUInt16();
						if (Book != null)
						{
							if (StoredDefaultRowHeight > 0)
								if (DefaultRowHeightValue == XLSheet.Excel2007DefaultRowHeight)
									Book.compatibilityModeValue = CompatibilityMode.Excel2007;
						}
						break;
					case WorksheetFunction.DefColWidth:
						DefaultColumnWidthValue = (ushort)Math.Round((double)(rec.ReadUInt16() * 256 * 120f / Workbook.TwipsPerChar));
						break;
					case WorksheetFunction.StandardWidth:
						DefaultColumnWidthValue = rec.ReadUInt16();
						break;
					case WorksheetFunction.ColInfo:
						Columns.ReadColumns(rec);
						break;
					case WorksheetFunction.Row:
						Rows.ReadRows(rec);
						break;
					case WorksheetFunction.CalcMode:
						Book.CalculationMode = (CalculationMode)rec.ReadInt16();
						break;
					case WorksheetFunction.RefMode:
						if (rec.ReadInt16() == 0)
							Book.ReferenceMode = XLReferenceMode.R1C1;
						else
							Book.ReferenceMode = XLReferenceMode.A1;
						break;
					case WorksheetFunction.Formula:
					case WorksheetFunction.MulRK:
					case WorksheetFunction.MulBlank:
					case WorksheetFunction.LabelSst:
					case WorksheetFunction.Blank:
					case WorksheetFunction.Number:
					case WorksheetFunction.Label:
					case WorksheetFunction.BoolErr:
					case WorksheetFunction.RK:
						XLCell.ReadRecord(this, rec);
						break;
					case WorksheetFunction.Header:
					case WorksheetFunction.Footer:
					case WorksheetFunction.LeftMargin:
					case WorksheetFunction.RightMargin:
					case WorksheetFunction.TopMargin:
					case WorksheetFunction.BottomMargin:
					case WorksheetFunction.PrintHeaders:
					case WorksheetFunction.PrintGridlines:
					case WorksheetFunction.WsBool:
					case WorksheetFunction.HCenter:
					case WorksheetFunction.VCenter:
					case WorksheetFunction.Setup:
					case WorksheetFunction.HeaderFooter:
						PrintSettings.ReadSettings(rec);
						break;
					case WorksheetFunction.MergeCells:
						{
							int nCount = rec.ReadUInt16();
							for (int i = 0; i < nCount; i++)
							{
								XLCellRange range = new XLCellRange(rec.ReadUInt16(), rec.ReadUInt16(), rec.ReadUInt16(), rec.ReadUInt16());
								MergedCellRanges.Add(range);
							}
						}
						break;
					case WorksheetFunction.Selection:
						{
							rec.ReadByte();
							rec.ReadUInt16();
							rec.ReadUInt16();
							int ActiveList = rec.ReadUInt16();
							int cRefs = rec.ReadUInt16();
							SelectedCellRanges.Clear();
							for (int i = 0; i < cRefs; i++)
							{
								XLCellRange range = new XLCellRange(this, rec.ReadUInt16(), rec.ReadUInt16(), rec.ReadByte(), rec.ReadByte());
								SelectedCellRanges.Add(range);
							}
							SelectedCellRanges.ActiveIndex = ActiveList;
						}
						break;
					case WorksheetFunction.Hyperlink:
						{
							HyperlinkRecord hyperlinks = new HyperlinkRecord(rec);
							for (int row = hyperlinks.RowFirst; row <= hyperlinks.RowLast; row++)
								for (int col = hyperlinks.ColumnFirst; col <= hyperlinks.ColumnLast; col++)
									this[row, col].Hyperlink = hyperlinks.Address;
						}
						break;
					case WorksheetFunction.Bof:
						// skip the embedded substream
						while (rec.RecordType != WorksheetFunction.Eof)
							rec.LoadNextRecord();
						break;
					case WorksheetFunction.Protect:
						Locked = rec.ReadInt16() != 0;
						break;
					case WorksheetFunction.Window2:
						{
							short nFlag = rec.ReadInt16();
							if ((nFlag & 512) != 0)
								Book.Sheets.AddToSelected(this);
							HideGridLinesFlag = (nFlag & 0x2) == 0;
							HideHeadersFlag = (nFlag & 0x4) == 0;
							HideZerosFlag = (nFlag & 0x10) == 0;

							if ((nFlag & (1 << 11)) != 0)
								ViewLayout = ViewLayout.PageBreakPreview;
							hasFrozenPanes = (nFlag & (1 << 3)) != 0;

							rec.ReadInt16();//top vis row
							rec.ReadInt16();//left vis col
							GridColorIndex = rec.ReadInt16();
						}
						break;
					case WorksheetFunction.Scl:
						Scale = 100 * rec.ReadInt16() / rec.ReadInt16();
						break;
					case WorksheetFunction.Pane:
						if (!hasFrozenPanes)
							break;
						Columns.Frozen = rec.ReadInt16();
						Rows.Frozen = rec.ReadInt16();
						break;
					case WorksheetFunction.SheetExt:
						{
							rec.ReadInt16();
							rec.ReadInt16();
							rec.ReadBytes(8);
							rec.ReadInt32();
							short nColor = (short)(0x7F & rec.ReadInt32());
							TabColorValue = (nColor != 0x7F) ? XLStyle.ColorFromIndex(nColor) : Color.Transparent;
						}
						break;
					case WorksheetFunction.Guts:
						RowOutlineSetting = rec.ReadUInt16();
						ColumnOutlineSetting = rec.ReadUInt16();
						rec.ReadUInt16();
						rec.ReadUInt16();
						break;
					case WorksheetFunction.TxO:
						if (SheetObjects == null)
							SheetObjects = new RecordSequence();
						SheetObjects.ReadRecords(rec, 2);
						if (rec.PeekRecordType() != WorksheetFunction.Continue)
							break;
						for (int i = 0; i < 3; i++)
						{
							rec.LoadNextRecord();
							WorksheetFunction type = rec.RecordType;
							byte[] data = rec.CopyRecordBytes();
							if (type == WorksheetFunction.Continue)
								type = WorksheetFunction.MsoDrawing;
							SheetObjects.Add(new RecordEntry(type, data));
						}
						break;
					case WorksheetFunction.CondFmt:
					case WorksheetFunction.CF:
						ConditionalFormattings.ReadRecord(rec);
						break;
					case WorksheetFunction.DVal:
					case WorksheetFunction.DV:
						DataValidations.ReadRecords(rec);
						break;
					case WorksheetFunction.BackgroundImage:
						{
							rec.ReadInt16();
							rec.ReadInt16();
							int size = rec.ReadInt32() - 12;
							rec.ReadInt16();
							rec.ReadInt16();
							int cx = rec.ReadUInt16();
							int cy = rec.ReadUInt16();
							int planes = rec.ReadInt16();
							int bitCount = rec.ReadInt16();
							if (size <= 0 || cx <= 0 || cy <= 0 || planes != 1 || bitCount != 24)
								break;
							int nb = size / cy;
							byte[] bmpBytes = rec.ReadBytes(size);
							int n = size - nb;
							GcBitmap bmp = new GcBitmap(cx, cy, true, 96f, 96f, false);
							for (int y = 0; y < cy; y++)
							{
								for (int x = 0; x < cx; x++)
								{
									int i2 = n + x * 3;
									Color clr = Color.FromArgb(255, bmpBytes[i2 + 2], bmpBytes[i2 + 1], bmpBytes[i2]);
									bmp[x, y] = (uint)clr.ToArgb();
								}
								n -= nb;
							}
							Background = bmp;
						}
						break;
					case WorksheetFunction.Password:
					case WorksheetFunction.Note:
					case WorksheetFunction.Obj:
					case WorksheetFunction.ObjectProtect:
					case WorksheetFunction.ImageData:
					case WorksheetFunction.FilterMode:
					case WorksheetFunction.AutoFilterInfo:
					case WorksheetFunction.AutoFilter:
					case WorksheetFunction.SxString:
					case WorksheetFunction.ParamQry:
					case WorksheetFunction.ScenarioProtect:
					case WorksheetFunction.MsoDrawingGroup:
					case WorksheetFunction.MsoDrawing:
					case WorksheetFunction.HFPicture:
					case WorksheetFunction.MsoDrawingSelection:
					case WorksheetFunction.Qsi:
					case WorksheetFunction.HyperlinkTooltip:
					case WorksheetFunction.QsiSxTag:
					case WorksheetFunction.DbQueryExt:
					case WorksheetFunction.ExtString:
					case WorksheetFunction.TxtQuery:
					case WorksheetFunction.Qsir:
					case WorksheetFunction.Qsif:
					case WorksheetFunction.OleDbConn:
					case WorksheetFunction.BookExt:
					case WorksheetFunction.FeatHdr11:
					case WorksheetFunction.Feature11:
					case WorksheetFunction.DropDownObjIds:
					case WorksheetFunction.ContinueFrt11:
					case WorksheetFunction.List12:
					case WorksheetFunction.Feature12:
						if (SheetObjects == null)
							SheetObjects = new RecordSequence();
						SheetObjects.ReadRecord(rec);
						break;
					case WorksheetFunction.HorizontalPageBreaks:
						{
							int cbrk = rec.ReadInt16();
							for (int i = 0; i < cbrk; i++)
							{
								int nrw = rec.ReadInt16() - 1;
								rec.ReadInt16();
								rec.ReadInt16();
								if (nrw > 0)
								{
									while (Rows.Count <= nrw)
										Rows.Add();
									Rows[nrw].PageBreak = true;
								}
							}
						}
						break;
					case WorksheetFunction.VerticalPageBreaks:
						{
							int cbrk2 = rec.ReadInt16();
							for (int i = 0; i < cbrk2; i++)
							{
								int ncl = rec.ReadInt16() - 1;
								rec.ReadInt16();
								rec.ReadInt16();
								if (ncl > 0)
								{
									while (Columns.Count <= ncl)
										Columns.Add();
									Columns[ncl].PageBreak = true;
								}
							}
						}
						break;
				}
			}
			ResolveSheetObjects();
			if (Workbook.IsProgressSubscribed)
				rec.DeserializeProgress -= new TokenChangedHandler(Progress);
		}

		internal void ResolveSheetObjects()
		{
			if (Workbook == null || Workbook.OpaqueCopy || SheetObjects == null || SheetObjects.Count <= 0)
				return;

			DrawingLoader shapesReader = new DrawingLoader(SheetObjects, this);
			shapesReader.LoadShapes();
		}

		internal void PrepareSheetObjects()
		{
			if (SheetObjects == null)
				SheetObjects = new RecordSequence();

			if (Workbook != null && !Workbook.OpaqueCopy)
			{
				DrawingWriter dw = new DrawingWriter(SheetObjects, this);
				dw.SaveDrawings();
				if (SheetObjects.Count == 0)
					SheetObjects = null;
			}
		}

		internal void WriteBiffSheetHeader(BiffWriter list)
		{
			list.BeginRecord(WorksheetFunction.BoundSheet);
			list.WriteUInt32(BiffOffset);
			list.WriteByte(VisibilityCode);
			list.WriteByte(SheetTypeCode);
			list.WriteShortString(SheetName);
			list.EndRecord();
		}
		/// <summary>
		/// Writes data into the stream of the BIFF8 file
		/// </summary>
		/// <param name="fs">Stream of the BIFF8 file</param>
		internal void WriteBiffSheet(System.IO.Stream fs)
		{
			BiffOffset = (uint)fs.Position;//will update the BOUNDSHEET record when finished

			BiffWriter list = new BiffWriter(fs, -1L);
			FileHeader save_bof = new FileHeader(ColumnFlags.Worksheet);
			save_bof.WriteTo(list);

			list.BeginRecord(WorksheetFunction.CalcMode);
			list.WriteInt16((short)Book.CalculationMode);
			list.EndRecord();
			list.BeginRecord(WorksheetFunction.RefMode);
			list.WriteInt16((short)(Book.ReferenceMode == XLReferenceMode.R1C1 ? 0 : 1));
			list.EndRecord();

			if (PrintOptions != null)
			{
				if (PrintSettings.PrintHeaders)
				{
					list.BeginRecord(WorksheetFunction.PrintHeaders);
					list.WriteInt16(1);
					list.EndRecord();
				}
				if (PrintSettings.PrintGridlines)
				{
					list.BeginRecord(WorksheetFunction.PrintGridlines);
					list.WriteInt16(1);
					list.EndRecord();
				}
			}

			//default row/column dimensions
			ushort val = StoredDefaultRowHeight;
			if (val == 0 && DefaultRowHeightValue != 255)
				val = 13;

			list.BeginRecord(WorksheetFunction.DefaultRowHeight);
			list.WriteUInt16((ushort)(val & 0x0FFF));
			list.WriteUInt16(DefaultRowHeightValue);
			list.EndRecord();

			//print settings
			if (PrintOptions != null)
				PrintSettings.WriteSettings(list);

			//Page breaks
			int cbrk = 0;
			int i, j;
			for (i = 0; i < Rows.Count; i++)
				if (Rows[i].PageBreak)
					cbrk++;

			if (cbrk > 0)
			{
				list.BeginRecord(WorksheetFunction.HorizontalPageBreaks);
				list.WriteInt16((short)cbrk);
				for (i = 0; i < Rows.Count; i++)
				{
					if (Rows[i].PageBreak)
					{
						list.WriteInt16((short)(i + 1));
						list.WriteInt16(0);
						list.WriteInt16(255);
					}
				}
				list.EndRecord();
			}

			cbrk = 0;
			for (i = 0; i < Columns.Count; i++)
				if (Columns[i].PageBreak)
					cbrk++;

			if (cbrk > 0)
			{
				list.BeginRecord(WorksheetFunction.VerticalPageBreaks);
				list.WriteInt16((short)cbrk);
				for (i = 0; i < Columns.Count; i++)
				{
					if (Columns[i].PageBreak)
					{
						list.WriteInt16((short)(i + 1));
						list.WriteInt16(0);
						list.WriteInt16(-1);
					}
				}
				list.EndRecord();
			}

			if (Locked)
			{
				list.BeginRecord(WorksheetFunction.Protect);
				list.WriteInt16(1);
				list.EndRecord();
				list.BeginRecord(WorksheetFunction.ObjectProtect);
				list.WriteInt16(1);
				list.EndRecord();
				list.BeginRecord(WorksheetFunction.ScenarioProtect);
				list.WriteInt16(1);
				list.EndRecord();
			}

			//Sheet background image
			if (Background != null)
			{
				GcBitmap bmp = Background;
				int cx = bmp.PixelWidth;
				int cy = bmp.PixelHeight;
				int nb = cx * 3;
				while (nb % 4 != 0)
					nb++;
				//nb is byte-width of rows padded to 4-byte alignment
				byte[] bmpBytes = new byte[nb * cy];
				int n = bmpBytes.Length - nb;
				for (int y = 0; y < cy; y++)
				{
					for (int x = 0; x < cx; x++)
					{
						Color clr = Color.FromArgb((int)bmp[x, y]);
						int i2 = n + x * 3;
						bmpBytes[i2] = clr.B;
						bmpBytes[i2 + 1] = clr.G;
						bmpBytes[i2 + 2] = clr.R;
					}
					n -= nb;
				}
				list.BeginRecord(WorksheetFunction.BackgroundImage);
				list.WriteInt16(9);
				list.WriteInt16(1);
				list.WriteInt32(bmpBytes.Length + 12);
				list.WriteInt16(12);
				list.WriteInt16(0);
				list.WriteUInt16((ushort)cx);
				list.WriteUInt16((ushort)cy);
				list.WriteInt16(1);
				list.WriteInt16(24);
				list.WriteChunked(bmpBytes, 12);
				list.EndRecord();
			}

			//width of columns
			ushort nColWidth = (ushort)Math.Round((double)((float)DefaultColumnWidthValue * (float)Workbook.TwipsPerChar / 256f / 120f));
			list.BeginRecord(WorksheetFunction.DefColWidth);
			list.WriteUInt16(nColWidth);
			list.EndRecord();
			if (nColWidth != 8)
			{
				list.BeginRecord(WorksheetFunction.StandardWidth);
				list.WriteUInt16(DefaultColumnWidthValue);
				list.EndRecord();
			}
			//column dimensions
			Columns.WriteColumns(list);

			//max underlying array dims
			int nr = Rows.Count;
			int nc = Columns.Count;
			foreach (XLCellRange range in MergedCellRanges)
			{
				nr = Math.Max(nr, range.RowTo + 1);
				nc = Math.Max(nc, range.ColumnTo + 1);
			}

			list.BeginRecord(WorksheetFunction.Dimensions);
			list.WriteInt32(0);
			list.WriteInt32(nr);
			list.WriteInt16(0);
			list.WriteInt16((short)nc);
			list.WriteInt16(0);
			list.EndRecord();
			//rows
			Rows.WriteRows(list);
			//cells (a hyperlink block clears the links of the cells it covers; the sheet gets them back after)
			var links = new List<KeyValuePair<XLCell, string>>();
			for (i = 0; i < Rows.Count; i++)
				for (j = 0; j < Columns.Count; j++)
					if (GetCell(i, j) != null && GetCell(i, j).Hyperlink != null)
						links.Add(new KeyValuePair<XLCell, string>(GetCell(i, j), GetCell(i, j).Hyperlink));
			for (i = 0; i < Rows.Count; i++)
				for (j = 0; j < Columns.Count; )
					j += XLCell.WriteCellRecords(this, list, i, j);
			foreach (var link in links)
				link.Key.Hyperlink = link.Value;

			SheetOptions OFlags = DefaultSheetOptions;
			//pane attributes
			if (Book.Sheets.IsSelected(this))
			{
				OFlags |= SheetOptions.SelectedSheet;
				OFlags |= SheetOptions.ActiveSheet;
			}

			if (HideGridLinesFlag)
				OFlags &= ~SheetOptions.ShowGridLines2;
			if (HideHeadersFlag)
				OFlags &= ~SheetOptions.ShowHeaders2;
			if (HideZerosFlag)
				OFlags &= ~SheetOptions.ShowZeros2;
			if (ViewLayoutValue == ViewLayout.PageBreakPreview)
				OFlags |= SheetOptions.PageBreakPreviewFlag;

			if (Rows.Frozen > 0 || Columns.Frozen > 0)
			{
				OFlags |= SheetOptions.FrozenPanes;
				OFlags |= SheetOptions.FrozenPanesSettings;
			}

			if (GridColorIndex != 0)
				OFlags &= ~SheetOptions.CustomGridColor;

			int topRow = Rows.Frozen;
			int topCol = Columns.Frozen;
			int viewTop = VisibleFrozenRowCount;
			int viewLeft = VisibleFrozenColumnCount;

			list.BeginRecord(WorksheetFunction.Window2);
			list.WriteInt16((short)OFlags);
			if (topRow < viewTop || topCol < viewLeft)
			{
				list.WriteInt16((short)topRow);
				list.WriteInt16((short)topCol);
			}
			else
			{
				list.WriteInt16(0);
				list.WriteInt16(0);
			}

			list.WriteInt16(GridColorIndex);
			list.WriteInt16(0);
			list.WriteInt16(0);
			list.WriteInt16(0);
			list.WriteInt32(0);
			list.EndRecord();

			//scale
			if (ZoomPercent != 100)
			{
				list.BeginRecord(WorksheetFunction.Scl);
				int gcd = GreatestCommonDivisor(ZoomPercent, 100);
				list.WriteInt16((short)(ZoomPercent / gcd));
				list.WriteInt16((short)(100 / gcd));
				list.EndRecord();
			}

			if (Rows.Frozen > 0 || Columns.Frozen > 0)
			{
				byte ActivePane = (byte)FrozenPaneState;
				list.BeginRecord(WorksheetFunction.Pane);
				list.WriteInt16((short)topCol);
				list.WriteInt16((short)topRow);
				list.WriteInt16((short)viewTop);
				list.WriteInt16((short)viewLeft);
				list.WriteByte(ActivePane);
				list.WriteByte(0);
				list.EndRecord();
			}

			//color of tab
			if (!XLStyle.IsTransparentBlack(TabColorValue))
			{
				list.BeginRecord(WorksheetFunction.SheetExt);
				list.WriteInt16(0x0862);
				list.WriteInt16(0);
				list.WriteInt32(0);
				list.WriteInt32(0);
				list.WriteInt32(20);
				list.WriteInt32(XLStyle.IsTransparent(TabColorValue) ? 127 : XLStyle.IndexFromColor(TabColorValue));
				list.EndRecord();
			}

			//selection
			list.BeginRecord(WorksheetFunction.Selection);
			list.WriteByte(3);//panel
			int ActiveCell = SelectedCellRanges.ActiveIndex;
			XLCellRange range2 = SelectedCellRanges.Count > 0 ? SelectedCellRanges[ActiveCell] : new XLCellRange(this, Book.ReferenceMode == XLReferenceMode.R1C1 ? "R1C1" : "A1");
			int count = SelectedCellRanges.Count > 0 ? SelectedCellRanges.Count : 1;
			list.WriteUInt16((ushort)range2.RowFrom);
			list.WriteUInt16((ushort)range2.ColumnFrom);
			list.WriteInt16((short)ActiveCell);//this should be an index into the array below
			list.WriteInt16((short)count);
			for (int i2 = 0; i2 < count; i2++)
			{
				XLCellRange range3 = SelectedCellRanges.Count > 0 ? SelectedCellRanges[i2] : range2;
				list.WriteUInt16((ushort)range3.RowFrom);
				list.WriteUInt16((ushort)range3.RowTo);
				list.WriteByte((byte)range3.ColumnFrom);
				list.WriteByte((byte)range3.ColumnTo);
			}
			list.EndRecord();

			//merged cells
			if (MergedCellRanges != null && MergedCellRanges.Count > 0)
			{
				int processed = 0;
				int countToSave = MergedCellRanges.Count;
				while (countToSave > 0)
				{
					int size = Math.Min(countToSave, 1024);
					list.BeginRecord(WorksheetFunction.MergeCells);
					list.WriteInt16((short)size);
					for (int i2 = processed; i2 < processed + size; i2++)
					{
						XLCellRange range3 = MergedCellRanges[i2];
						list.WriteInt16((short)range3.RowFrom);
						list.WriteInt16((short)range3.RowTo);
						list.WriteInt16((short)range3.ColumnFrom);
						list.WriteInt16((short)range3.ColumnTo);
					}
					list.EndRecord();
					countToSave -= size;
					processed += size;
				}
			}
			//outline
			list.BeginRecord(WorksheetFunction.Guts);
			int rowm = RowMaxLevel;
			int colm = ColumnMaxLevel;
			list.WriteUInt16((ushort)(rowm > 0 ? (RowOutlineSetting == 0 ? 0x29 : RowOutlineSetting) : 0));
			list.WriteUInt16((ushort)(colm > 0 ? (ColumnOutlineSetting == 0 ? 0x29 : ColumnOutlineSetting) : 0));
			list.WriteUInt16((ushort)(rowm > 0 ? rowm + 1 : 0));
			list.WriteUInt16((ushort)(colm > 0 ? colm + 1 : 0));
			list.EndRecord();

			//Conditional formattings
			ConditionalFormattings.WriteRecords(list);

			//Data validations
			DataValidations.WriteRecords(list);

			PrepareSheetObjects();

			if (SheetObjects != null)
				SheetObjects.WriteTo(list);

			list.BeginRecord(WorksheetFunction.Eof);
			list.EndRecord();
		}

		/// <summary>
		/// Gets the total height of the rows above the specified row.
		/// </summary>
		public int GetRowHeight(int row)
		{
			int height = 0;

			for (int i = 0; i < row; i++)
			{
				int rheight = (i < RowCollection.Count ? RowCollection[i].Height : -1);
				if (rheight == -1)
					rheight = this.DefaultRowHeight;
				height += rheight;
			}

			return height;
		}

		/// <summary>
		/// Gets the total width of the columns to the left of the specified column.
		/// </summary>
		public int GetColumnWidth(int col)
		{
			int width = 0;

			for (int i = 0; i < col; i++)
			{
				int w = (i < ColumnCollection.Count ? ColumnCollection[i].Width : -1);
				if (w == -1)
					w = this.DefaultColumnWidth;
				width += w;
			}

			return width;
		}

		internal int RowIndexAtOffset(int rowVisible)
		{
			return RowIndexAtOffsetFrom(0, rowVisible);
		}

		internal int RowIndexAtOffsetFrom(int startRow, int rowVisible)
		{
			int dummy; // don't care about top offset
			return FindRowAtOffset(startRow, rowVisible, out dummy);
		}

		internal int FindRowAtOffset(int startRow, int offsetS, out int offsetV)
		{
			int curOff = 0;
			int lastRow = Workbook != null ? Workbook.MaxRows - 1 : 32767;

			for (int i = startRow; ; i++)
			{
				int rheight = i < RowCollection.Count ? RowCollection[i].Height : -1;
				if (rheight == -1)
					rheight = this.DefaultRowHeight;

				curOff += rheight;
				if (i == lastRow)
				{
					// special case for last row
					offsetV = 0;
					return i;
				}

				if (curOff >= offsetS)
				{
					if (curOff == offsetS)
					{
						offsetV = 0;
						return i + 1;
					}

					offsetV = offsetS - curOff + rheight;
					return i;
				}
			}
		}

		internal int ColumnIndexAtOffset(int colVisible)
		{
			return ColumnIndexAtOffsetFrom(0, colVisible);
		}

		internal int ColumnIndexAtOffsetFrom(int startCol, int colVisible)
		{
			int dummy; // don't care about left offset
			return FindColumnAtOffset(startCol, colVisible, out dummy);
		}

		internal int FindColumnAtOffset(int startCol, int offsetS, out int offsetH)
		{
			int curOff = 0;
			int lastCol = Workbook != null ? Workbook.MaxColumns - 1 : 32767;

			for (int i = startCol; ; i++)
			{
				int cwidth = i < ColumnCollection.Count ? ColumnCollection[i].Width : -1;
				if (cwidth == -1)
					cwidth = this.DefaultColumnWidth;

				curOff += cwidth;
				if (i == lastCol)
				{
					// special case for last column
					offsetH = 0;
					return i;
				}

				if (curOff >= offsetS)
				{
					if (curOff == offsetS)
					{
						offsetH = 0;
						return i + 1;
					}
					offsetH = offsetS - curOff + cwidth;
					return i;
				}
			}
		}

		internal ushort ScaleColumnWidth(int col, int value)
		{
			int width = -1;

			if (col < Columns.Count)
				width = Columns[col].Width;
			if (width == -1)
				width = this.DefaultColumnWidth;

			float result = (value * width / 1024F);

			return (ushort)(result > 0 ? Math.Round((double)result) : 0d);
		}

		internal ushort ScaleRowHeight(int row, int value)
		{
			int height = -1;

			if (row < Rows.Count)
				height = Rows[row].Height;

			if (height == -1)
				height = this.DefaultRowHeight;

			float result = (value * height / 256F);

			return (ushort)(result > 0 ? Math.Round((double)result) : 0d);
		}

		internal ushort UnscaleColumnWidth(int col, int value)
		{
			int width = -1;

			if (col < Columns.Count)
				width = Columns[col].Width;

			if (width == -1)
				width = this.DefaultColumnWidth;

			return (ushort)Math.Round((double)(value * 1024F / width));
		}

		internal ushort UnscaleRowHeight(int row, int value)
		{
			int height = -1;

			if (row < Rows.Count)
				height = Rows[row].Height;

			if (height == -1)
				height = this.DefaultRowHeight;

			return (ushort)Math.Round((double)(value * 256F / height));
		}

		internal static int GreatestCommonDivisor(int u, int v)
		{
			int retval = 0;
			int gcd = 0;
			int a1 = 0;
			int nSh = 0;
			u = Math.Abs(u);
			v = Math.Abs(v);

			if ((u == 0) | (v == 0))
			{
				retval = u + v;
				return retval;
			}

			gcd = 1;
			a1 = 1;

			nSh = 0;

			while (2 * (u / 2) == u)
			{
				u = u / 2;
				gcd = gcd * 2;
			}

			while (2 * (v / 2) == v)
			{
				v = v / 2;
				a1 = a1 * 2;
			}

			nSh = a1;
			if (nSh > gcd)
				nSh = gcd;

			while (u != v)
			{
				if (u > v)
				{
					u = u - v;
				}
				else
				{
					v = v - u;
					retval = v;
					v = u;
					u = retval;
				}

				do
				{
					u = u / 2;
				}
				while (2 * (u / 2) == u);
			}

			retval = u * nSh;

			return retval;
		}
		internal FrozenPaneKind FrozenPaneState
		{
			get
			{
				int nr = Rows.Frozen;
				int nc = Columns.Frozen;
				if (nr > 0 && nc == 0)
					return FrozenPaneKind.RowsOnly;
				if (nr == 0 && nc > 0)
					return FrozenPaneKind.ColumnsOnly;
				if (nr > 0 && nc > 0)
					return FrozenPaneKind.Both;
				return FrozenPaneKind.None;
			}
		}
		internal PaneRegion GetPaneRegion(int nRow, int nCol)
		{
			int nr = this.VisibleFrozenRowCount;
			int nc = this.VisibleFrozenColumnCount;
			if (nr > 0 && nc == 0)
			{
				if (nRow >= nr)
					return PaneRegion.BottomLeft;
				return PaneRegion.TopLeft;
			}
			if (nr == 0 && nc > 0)
			{
				if (nCol >= nc)
					return PaneRegion.TopRight;
				return PaneRegion.TopLeft;
			}
			if (nr > 0 && nc > 0)
			{
				if (nRow < nr && nCol < nc)
					return PaneRegion.TopLeft;
				if (nRow < nr)
					return PaneRegion.TopRight;
				if (nCol < nc)
					return PaneRegion.BottomLeft;
				return PaneRegion.BottomRight;
			}
			return PaneRegion.TopLeft;
		}
		internal PaneRegion GetRangePaneRegion(XLCellRange range)
		{
			return GetPaneRegion(range.RowTo, range.ColumnTo);
		}
		internal int VisibleFrozenRowCount
		{
			get
			{
				int count = 0;
				int nr = Rows.Frozen;
				for (int i = 0; i < Rows.Frozen; i++)
				{
					if (RowCollection[i] != null && !RowCollection[i].Visible)
						count++;
				}
				if (nr > 0 && count == nr)
					nr++;
				return nr;
			}
		}
		internal int VisibleFrozenColumnCount
		{
			get
			{
				int count = 0;
				int nc = Columns.Frozen;
				for (int i = 0; i < Columns.Frozen; i++)
				{
					if (ColumnCollection[i] != null && !ColumnCollection[i].Visible)
						count++;
				}
				if (nc > 0 && count == nc)
					nc++;
				return nc;
			}
		}

		static char[] InvalidNameChars = new char[] { ':', '*', '?', '\\', '/', '[', ']' };

		internal static SheetOptions DefaultSheetOptions = SheetOptions.ShowGridLines2 | SheetOptions.ShowHeaders2 | SheetOptions.ShowZeros2 | SheetOptions.CustomGridColor | SheetOptions.ShowOutlineSymbols;

		internal enum PaneRegion : byte
		{
			TopLeft = 0,
			TopRight = 1,
			BottomLeft = 2,
			BottomRight = 3,
		}
		internal enum FrozenPaneKind : byte
		{
			Both = 0,
			ColumnsOnly = 1,
			RowsOnly = 2,
			None = 3,
		}
		[Flags]
		internal enum SheetOptions : short
		{
			Hidden = 0x0001,
			ShowGridLines2 = 0x0002,
			ShowHeaders2 = 0x0004,
			FrozenPanes = 0x0008,
			ShowZeros2 = 0x0010,
			CustomGridColor = 0x0020,
			Unused64 = 0x0040,
			ShowOutlineSymbols = 0x0080,
			FrozenPanesSettings = 0x0100,
			SelectedSheet = 0x0200,
			ActiveSheet = 0x0400,
			PageBreakPreviewFlag = 0x0800,
		}
	}
}
