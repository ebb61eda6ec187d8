namespace C1.Excel
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// Represents a collection of <see cref="XLConditionalFormatting"/> objects
    /// that belong to an <see cref="XLSheet"/>.
    /// </summary>
    public class XLConditionalFormattingCollection : Collection<XLConditionalFormatting>
    {
        private XLSheet _sheet;

        internal XLConditionalFormattingCollection(XLSheet sheet)
        {
            this.Sheet = sheet;
        }

        /// <summary>
        /// Gets or sets the <see cref="XLSheet"/> that the collection belongs to.
        /// </summary>
        public XLSheet Sheet
        {
            get { return _sheet; }
            private set { _sheet = value; }
        }

        internal XLConditionalFormattingCollection CloneForSheet(XLSheet outer_sheet)
        {
            var outer_cfc = new XLConditionalFormattingCollection(outer_sheet);

            foreach (var cf in this)
            {
                outer_cfc.Add(cf.Clone());
            }

            return outer_cfc;
        }

        internal void ReadRecord(BiffReader xls)
        {
            switch (xls.RecordType)
            {
                case WorksheetFunction.CondFmt:
                    var cf = new XLConditionalFormatting();
                    cf.Read(xls);
                    this.Add(cf);
                    break;

                case WorksheetFunction.CF:
                    var count = this.Count;
                    if (count > 0)
                    {
                        var cf2 = this[count - 1];
                        int row = (cf2.Ranges.Count > 0) ? cf2.Ranges[0].RowFirst : 0;
                        int col = (cf2.Ranges.Count > 0) ? cf2.Ranges[0].ColumnFirst : 0;
                        foreach (var rule in cf2.Rules)
                        {
                            if (rule.IsEmpty)
                            {
                                rule.Read(xls, this.Sheet, row, col);
                                break;
                            }
                        }
                    }
                    break;
            }
        }

        internal void WriteRecords(BiffWriter xls)
        {
            var index = 0;
            foreach (var cf in this)
            {
                if (cf.Rules.Count > 0)
                {
                    switch (cf.Rules[0].Type)
                    {
                        // Conditional formatting can only exist for specific rules, skip otherwise.
                        case XLConditionalFormattingType.Expression:
                        case XLConditionalFormattingType.CellIs:
                        case XLConditionalFormattingType.ColorScale:
                        case XLConditionalFormattingType.DataBar:
                        case XLConditionalFormattingType.IconSet:
                            cf.Write(xls, index++);
                            var row = cf.Ranges.Count > 0 ? cf.Ranges[0].RowFirst : 0;
                            var col = cf.Ranges.Count > 0 ? cf.Ranges[0].ColumnFirst : 0;
                            foreach (var rule in cf.Rules)
                            {
                                rule.Write(xls, Sheet, row, col);
                            }
                            break;
                    }
                }
            }
        }

        internal void OnRowsInserted(XLSheet sheet, int index, int count)
        {
            if (this.Sheet != sheet)
            {
                return;
            }
            if (index >= sheet.Rows.Count)
            {
                return;
            }

            for (int i = 0; i < this.Count; i++)
            {
                foreach (XLRange r in this[i].Ranges)
                {
                    r.ShiftRows(index, count);
                }
            }
        }

        internal void OnColumnsInserted(XLSheet sheet, int index, int count)
        {
            if (this.Sheet != sheet)
            {
                return;
            }
            if (index >= sheet.Columns.Count)
            {
                return;
            }

            for (int i = 0; i < this.Count; i++)
            {
                foreach (XLRange r in this[i].Ranges)
                {
                    r.ShiftColumns(index, count);
                }
            }
        }
    }
}
