/*
 * Keeps a workbook's ordered list of sheets together with a first-index value and a list of
 * selected sheet positions. Every change to the list or to those positions ends in
 * ValidateIndexes, which clamps the positions into range and drops duplicates. It also restamps
 * each merged-cell range with the book and with the position of the sheet that owns it. Removing a
 * sheet first deletes each named range whose RemoveSheetRef reports true and notifies the formula
 * cache, and only then takes the sheet out of the list. Names are matched without regard to case
 * and may carry a bracketed numeric prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace C1.Excel
{
  public class XLSheetCollection : IEnumerable
  {
    private C1XLBook book;
    private readonly List<XLSheet> sheets;
    /// <summary>
    /// Clamped by ValidateIndexes to 0 .. Count - 1; with no sheets that upper bound is -1, so the
    /// value becomes -1.
    /// </summary>
    private int firstIndex;
    /// <summary>
    /// Sheet positions, not references; an empty list is treated as the first sheet being selected.
    /// Positions are stored as plain numbers and are not shifted when sheets are inserted or
    /// removed in front of them.
    /// </summary>
    internal readonly List<int> selectedIndexes;

        internal XLSheetCollection(C1XLBook book)
        {
            this.book = book;
            this.sheets = new List<XLSheet>();
            this.selectedIndexes = new List<int>();
        }

        IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)this.sheets).GetEnumerator();
        }

        public C1XLBook Book
        {
            get
            {
                return this.book;
            }
        }
        
        public int Count
        {
            get
            {
                return this.sheets.Count;
            }
        }
        
        public XLSheet Add()
        {
            return this.Insert(this.Count);
        }

        public XLSheet Add(XLSheet sheet)
        {
            return this.Insert(this.Count, sheet);
        }

        public XLSheet Insert(int index)
        {
            return this.Insert(index, new XLSheet(this.Book));
        }

        public bool Contains(XLSheet sheet)
        {
            return this.sheets.Contains(sheet);
        }

        public bool Contains(string sheetName)
        {
            return this.IndexOf(sheetName) > -1;
        }

        public int IndexOf(XLSheet sheet)
        {
            return this.sheets.IndexOf(sheet);
        }

        public void Remove(XLSheet sheet)
        {
            // References are handled first, while the sheet still reports its book.
            this.RemoveSheetReferences(sheet);
            this.sheets.Remove(sheet);
            this.ValidateIndexes();
        }

        public void RemoveAt(int index)
        {
            // A bad index throws from the list indexer before anything is changed.
            this.RemoveSheetReferences(this.sheets[index]);
            this.sheets.RemoveAt(index);
            this.ValidateIndexes();
        }

        public void Clear()
        {
            foreach (XLSheet sheet in this.sheets)
                this.RemoveSheetReferences(sheet);
            this.sheets.Clear();
            this.ValidateIndexes();
        }

        public XLSheet Add(string name)
        {
            // Goes through Insert, so a name that already exists in any letter case throws.
            return this.Add(new XLSheet(this.book) { Name = name });
        }

        public void Remove(string name)
        {
            int index = this.IndexOf(name);
            // Throws IndexOutOfRangeException when no sheet matches.
            if (index < 0)
                throw new IndexOutOfRangeException(string.Format(ExceptionMessages.SheetNotFound, name));
            this.RemoveAt(index);
            this.ValidateIndexes();
        }

        public XLSheet Insert(int index, XLSheet sheet)
        {
            // A sheet that another book still holds is refused; one whose old book no longer lists
            // it can be moved here.
            if (sheet.Book != this.Book && sheet.Book != null && sheet.Book.Sheets.Contains(sheet))
                throw new ArgumentException(ExceptionMessages.SheetBelongsToOtherBook);
            if (this.Contains(sheet))
                throw new ArgumentException(ExceptionMessages.SheetAlreadyInBook);
            if (this.Contains(sheet.Name))
                throw new ArgumentException(ExceptionMessages.SheetNamesMustBeUnique);
            sheet.Workbook = this.Book;
            this.sheets.Insert(index, sheet);
            // Merged ranges still at sheet 0 get the new position here. ValidateIndexes then sets
            // every sheet's ranges to that sheet's position, which also covers the sheets shifted
            // by this insert.
            foreach (XLCellRange cellRange in sheet.MergedCells)
            {
                if (cellRange.SheetFrom == 0)
                    cellRange.SheetFrom = index;
                if (cellRange.SheetTo == 0)
                    cellRange.SheetTo = index;
            }
            this.ValidateIndexes();
            return sheet;
        }

        public int IndexOf(string name)
        {
            // Strips a leading bracketed number: "[1]Sheet1" splits into "", "1" and "Sheet1",
            // parses 1, and Substring(2 + 1) leaves "Sheet1". If the bracket text is not an
            // integer, the name is used as given.
            if (name.StartsWith("["))
            {
                string[] parts = name.Split(new char[2] { '[', ']' });
                int result;
                if (parts.Length >= 3 && int.TryParse(parts[1], out result))
                    name = name.Substring(2 + result.ToString().Length);
            }
            foreach (XLSheet sheet in this.sheets)
            {
                // Invariant-culture, case-insensitive compare; the first match wins.
                if (string.Compare(sheet.Name, name, StringComparison.InvariantCultureIgnoreCase) == 0)
                    return this.sheets.IndexOf(sheet);
            }
            return -1;
        }

        public int FirstIndex
        {
            get
            {
                return this.firstIndex;
            }
            set
            {
                // Any value is accepted and then clamped; for example, 10 with three sheets
                // becomes 2, and selected positions below the new value are raised to it.
                this.firstIndex = value;
                this.ValidateIndexes();
            }
        }

        [Obsolete]
        public int SelectedIndex
        {
            get
            {
                return this.FirstSelectedIndex();
            }
            // Replaces the whole selection with one position, clamped by ValidateIndexes.
            set
            {
                this.selectedIndexes.Clear();
                this.selectedIndexes.Add(value);
                this.ValidateIndexes();
            }
        }

        public IReadOnlyList<int> SelectedIndexes
        {
            get
            {
                // Returns the live list, so later changes show through this reference.
                return this.selectedIndexes;
            }
            set
            {
                // Example with three sheets and firstIndex 1: assigning 0, 2, 5, 2 yields 1, 2
                // after clamping and removing duplicates.
                this.selectedIndexes.Clear();
                this.selectedIndexes.AddRange(value);
                this.ValidateIndexes();
            }
        }
        public XLSheet this[int index]
        {
            get
            {
                return this.sheets[index];
            }
        }
        
        /// <summary>
        /// Uses the same name matching as IndexOf(string) and throws IndexOutOfRangeException when
        /// nothing matches.
        /// </summary>
        public XLSheet this[string name]
        {
            get
            {
                int index = this.IndexOf(name);
                if (index < 0)
                    throw new IndexOutOfRangeException(string.Format(ExceptionMessages.SheetNotFound, name));
                return this.sheets[index];
            }
        }

        /// <summary>
        /// Copies the selected positions and clones each sheet for the new book; firstIndex is not
        /// copied and starts at 0.
        /// </summary>
        internal XLSheetCollection CloneForBook(C1XLBook book)
        {
            XLSheetCollection sheetCollection = new XLSheetCollection(book);
            sheetCollection.selectedIndexes.AddRange(this.selectedIndexes);
            for (int i = 0; i < this.Count; ++i)
            {
                sheetCollection.sheets.Add(this[i].CloneWithBook(book));
            }
            return sheetCollection;
        }

        /// <summary>
        /// Does nothing for null or for a sheet with no book; otherwise it works on that sheet's
        /// own book.
        /// </summary>
        private void RemoveSheetReferences(XLSheet sheet)
        {
            if (sheet == null || sheet.Book == null)
                return;
            sheet.Book.Sheets.IndexOf(sheet);
            int index = 0;
            // The index advances only when the range is kept, because removing a range shifts the
            // following ones down into the current slot.
            while (index < sheet.Book.NamedRanges.Count)
            {
                XLNamedRange namedRange = sheet.Book.NamedRanges[index];
                if (namedRange.RemoveSheetRef(sheet))
                    sheet.Book.NamedRanges.Remove(namedRange);
                else
                    ++index;
            }
            sheet.Book.formulaCache.NotifySheetChanged(sheet, -1);
        }

        internal int FirstSelectedIndex()
        {
            // No selection means the first sheet.
            if (this.selectedIndexes.Count <= 0)
                return 0;
            return this.selectedIndexes[0];
        }
        
        public bool IsSelected(XLSheet sheet)
        {
            int index = this.IndexOf(sheet);
            // A sheet outside this collection gets -1 and is never selected; the first sheet also
            // counts as selected while the list is empty.
            if (index >= 0 && this.selectedIndexes.Contains(index) || index == 0 && this.selectedIndexes.Count == 0)
                return true;
            return false;
        }

        public void AddToSelected(XLSheet sheet)
        {
            this.SelectIndex(this.IndexOf(sheet));
        }

        internal void SelectIndex(int index)
        {
            // Ignores -1, which AddToSelected passes for a sheet not in the collection, and
            // ignores positions already selected.
            if (index < 0 || this.selectedIndexes.Contains(index))
                return;
            this.selectedIndexes.Add(index);
            this.ValidateIndexes();
        }

        private void ValidateIndexes()
        {
            // firstIndex is clamped first because the selected positions are clamped against it.
            if (this.firstIndex < 0)
                this.firstIndex = 0;
            else if (this.firstIndex > this.Count - 1)
                this.firstIndex = this.Count - 1;
            List<int> list = new List<int>();
            for (int i = 0; i < this.selectedIndexes.Count; ++i)
            {
                int selectedIndex = this.selectedIndexes[i];
                // A position below firstIndex is raised to it, and one past the end is lowered to
                // the last sheet; with no sheets every entry becomes -1.
                if (selectedIndex < this.firstIndex)
                {
                    selectedIndex = this.firstIndex;
                }
                else if (selectedIndex > this.Count - 1)
                {
                    selectedIndex = this.Count - 1;
                }
                // Keeps first-occurrence order while dropping duplicates created by clamping.
                if (!list.Contains(selectedIndex))
                    list.Add(selectedIndex);
            }
            this.selectedIndexes.Clear();
            this.selectedIndexes.AddRange(list);
            // Every merged range is restamped, so ranges follow their sheet after any insert or
            // removal shifts positions.
            for (int index = 0; index < this.sheets.Count; ++index)
            {
                foreach (XLCellRange cellRange in this.sheets[index].MergedCells)
                {
                    cellRange.Book = this.book;
                    cellRange.SheetFrom = index;
                    cellRange.SheetTo = index;
                }
            }
        }
    }
}
