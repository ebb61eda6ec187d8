using System.Collections.Generic;
using System.Linq;

namespace C1.Excel {
	/// <summary>
	/// Represents a range of rows or/and columns in a workbook
	/// similar to XLRefU type in file format
	/// </summary>
	public class XLRange {

		#region ** ctors

		/// <summary>
		/// Initializes new instance of XLRange from a cell or area reference.
		/// </summary>
		/// <param name="areaRef"></param>
		/// <param name="mode"></param>
		public XLRange(string areaRef, XLReferenceMode mode = XLReferenceMode.A1) {
			// Only the first cell sets both corners; each later cell overwrites just the last
			// corner, so the last cell listed ends the range. These bounds are not reordered,
			// unlike the four-argument constructor. An empty list leaves all four bounds at 0.
			var first = true;
			var areaGroup = new CellRangeList(areaRef, mode);
			foreach (var area in areaGroup.Ranges) {
				if (first) {
					RowFirst = RowLast = area.Row;
					ColumnFirst = ColumnLast = area.Column;
				} else {
					RowLast = area.Row;
					ColumnLast = area.Column;
				}
				first = false;
			}
		}

		/// <summary>
		/// Initializes new instance of XLRange from a single cell.
		/// </summary>
		/// <param name="row">From 1.</param>
		/// <param name="col">From 1.</param>
		public XLRange(int row, int col) {
			RowFirst = RowLast = row;
			ColumnFirst = ColumnLast = col;
		}

		/// <summary>
		/// Initializes new instance of XLRange
		/// </summary>
		/// <param name="rowFirst">From 1.</param>
		/// <param name="colFirst">From 1.</param>
		/// <param name="rowLast">From 1.</param>
		/// <param name="colLast">From 1.</param>
		public XLRange(int rowFirst, int colFirst, int rowLast, int colLast) {
			// Bounds are reordered so First never exceeds Last: (5, 3, 2, 1) gives rows 2 to 5 and
			// columns 1 to 3.
			RowFirst = System.Math.Min(rowFirst, rowLast);
			RowLast = System.Math.Max(rowFirst, rowLast);
			ColumnFirst = System.Math.Min(colFirst, colLast);
			ColumnLast = System.Math.Max(colFirst, colLast);
		}
		#endregion

		#region ** object model
		/// <summary>
		/// Gets the first row number in this range
		/// </summary>
		public int RowFirst { get; private set; }

		/// <summary>
		/// Gets the first column number in this range
		/// </summary>
		public int ColumnFirst { get; private set; }

		/// <summary>
		/// Gets the last row number in this range
		/// </summary>
		public int RowLast { get; private set; }

		/// <summary>
		/// Gets the last column number in this range
		/// </summary>
		public int ColumnLast { get; private set; }
		#endregion

		/// <summary>
		/// Clones this range with all the properties from this
		/// </summary>
		/// <returns>Cloned range.</returns>
		public XLRange Clone()
		{
			// A shallow copy is enough because the whole state is four ints.
			return (XLRange)MemberwiseClone();
		}

		#region ** Object override
		/// <inheritdoc/>
		public override int GetHashCode() {
			return base.GetHashCode();
		}
		/// <inheritdoc/>
		public override bool Equals(object obj) {
			if (obj is XLRange) {
				var xlRange = (XLRange)obj;
				return xlRange.RowFirst == RowFirst && xlRange.RowLast == RowLast && xlRange.ColumnFirst == ColumnFirst && xlRange.ColumnLast == ColumnLast;
			}
			return base.Equals(obj);
		}
		
		/// <inheritdoc/>
		public override string ToString() {
			CellRangeList ca;
			CellReference c1 = new CellReference(RowFirst, ColumnFirst);
			// A one-cell range prints as a single reference; anything larger prints as a two-cell
			// area.
			if (RowFirst == RowLast && ColumnFirst == ColumnLast) {
				ca = new CellRangeList(new CellReference[] { c1 });
			} else {
				CellReference c2 = new CellReference(RowLast, ColumnLast);
				ca = new CellRangeList(new CellReference[] { c1, c2 });
			}
			return ca.ToString();
		}
		#endregion

		/// <summary>
		/// Field order is row first, row last, column first, column last, 16 bits each. WriteRecord
		/// keeps the same order.
		/// </summary>
		internal XLRange(BiffReader reader) {
			RowFirst = reader.ReadUInt16();
			RowLast = reader.ReadUInt16();
			ColumnFirst = reader.ReadUInt16();
			ColumnLast = reader.ReadUInt16();
		}

		internal void WriteRecord(BiffWriter recorder) {
			// Values outside 0..65535 wrap when cast to ushort.
			recorder.WriteUInt16((ushort)RowFirst);
			recorder.WriteUInt16((ushort)RowLast);
			recorder.WriteUInt16((ushort)ColumnFirst);
			recorder.WriteUInt16((ushort)ColumnLast);
		}

		/// <summary>
		/// A bound at or below insertRow moves by count. When rows are removed (count &lt; 0) just
		/// above insertRow and inside a multi-row range, only the last row shrinks. Example: rows
		/// 2..5 with ShiftRows(6, -2) become rows 2..3. A single-row range never shrinks this way.
		/// </summary>
		internal void ShiftRows(int insertRow, int count) {
			if (insertRow <= RowFirst)
				RowFirst += count;
			if (insertRow <= RowLast)
				RowLast += count;
			else if (count < 0 && insertRow + count <= RowLast &&
					RowFirst < RowLast)
				RowLast += count;
		}

		internal void ShiftColumns(int insertColumn, int count) {
			if (insertColumn <= ColumnFirst)
				ColumnFirst += count;
			if (insertColumn <= ColumnLast)
				ColumnLast += count;
			else if (count < 0 && insertColumn + count <= ColumnLast &&
					ColumnFirst < ColumnLast)
				ColumnLast += count;
		}

		internal static XLRange[] ParseList(string str, XLReferenceMode mode = XLReferenceMode.A1) {
			List<XLRange> xlRanges = new List<XLRange>();
			// Entries are separated by spaces. Runs of spaces produce empty pieces, which are
			// skipped. An empty string yields an empty array.
			var refs = str.Split(new char[] { ' ' });
			foreach (var r in refs) {
				if (r.Length > 0) {
					xlRanges.Add(new XLRange(r, mode));
				}
			}
			return xlRanges.ToArray();
		}
	}
}
