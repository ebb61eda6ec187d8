using System;
using System.Diagnostics.CodeAnalysis;

namespace C1.Excel
{
	/// <summary>
	/// Indicates formatting for a range of cells, based on specific conditions.
	/// </summary>
	public class XLConditionalFormatting
	{
		XLConditionalFormattingRuleCollection _rules;
		XLConditionalFormattingRangeCollection _ranges;

        /// <summary>
        /// Initializes a new instance of the <see cref="XLConditionalFormatting"/> class.
        /// </summary>
        public XLConditionalFormatting()
        {
            Rules = new XLConditionalFormattingRuleCollection(this);
            Ranges = new XLConditionalFormattingRangeCollection(this);
        }

        /// <summary>
        /// Gets a collection of the rules applied to a cell or range.
        /// </summary>
        public XLConditionalFormattingRuleCollection Rules
        {
            get	{ return _rules; }
            private set	{ _rules = value; }
        }

        /// <summary>
        /// Gets a collection of the ranges to apply the rules to.
        /// </summary>
        public XLConditionalFormattingRangeCollection Ranges
        {
            get { return _ranges; }
            private set	{ _ranges = value; }
        }

        /// <summary>
        /// Creates a copy of the XLConditionalFormatting object.
        /// </summary>
        /// <returns>A copy of the XLConditionalFormatting object.</returns>
        public XLConditionalFormatting Clone()
		{
			XLConditionalFormatting fmt = (XLConditionalFormatting)MemberwiseClone();
			fmt.Rules = new XLConditionalFormattingRuleCollection(fmt);
			foreach (XLConditionalFormattingRule rule in Rules)
				fmt.Rules.Add(rule.Clone());
			fmt.Ranges = new XLConditionalFormattingRangeCollection(fmt);
			foreach (XLRange range in Ranges)
				fmt.Ranges.Add(range.Clone());
			return fmt;
		}

		static XLRange Bounds(XLConditionalFormattingRangeCollection ranges) 
		{
			int row1 = int.MaxValue;
			int row2 = int.MinValue;
			int col1 = int.MaxValue;
			int col2 = int.MinValue;
			foreach (XLRange range in ranges) 
			{
				row1 = Math.Min(row1, range.RowFirst);
				row2 = Math.Max(row2, range.RowLast);
				col1 = Math.Min(col1, range.ColumnFirst);
				col2 = Math.Max(col2, range.ColumnLast);
			}
			return new XLRange(row1, col1, row2, col2);
		}

		internal void Read(BiffReader reader)
		{
			ushort rulesCount = reader.ReadUInt16();
			ushort flags = reader.ReadUInt16();
			Ranges.ToughRecalc = (flags & (ushort)1) == 1;

			// This structure specifies the bounding rectangle of all the cell ranges.
			new XLRange(reader);

			ushort rangesCount = reader.ReadUInt16();
			for (int i = 0; i < rangesCount; i++)
			{
				Ranges.Add(new XLRange(reader));
			}

			for (int i = 0; i < rulesCount; i++)
			{
				Rules.Add(new XLConditionalFormattingRule());
			}
		}

		internal void Write(BiffWriter writer, int sheetIndex)
		{
			if (Ranges.Count == 0 || Rules.Count == 0) return;

			XLRange bounds = Bounds(Ranges);

			writer.BeginRecord(WorksheetFunction.CondFmt);
			writer.WriteUInt16((ushort)Rules.Count); // rulesCount
			int flags = 0;
			if (Ranges.ToughRecalc)
				flags |= 1;
            flags |= (sheetIndex+1) << 1;
			writer.WriteUInt16((ushort)flags);
			bounds.WriteRecord(writer);
			writer.WriteUInt16((ushort)Ranges.Count); // rangesCount
			foreach (XLRange range in Ranges)
				range.WriteRecord(writer);

			writer.EndRecord();
		}
	}
}
