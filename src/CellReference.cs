/*
 * Parses, stores and formats one spreadsheet cell address, in A1 form such as "$B$12" or R1C1 form
 * such as "$R12$C2", as a zero-based row and column with an absolute/relative flag for each axis.
 * A part missing from the text stays at -1. The string constructor asks DetectMode which form the
 * text is in, then parses with SplitCoords and ColumnLettersToIndex for A1, or splits on 'R' and
 * 'C' otherwise. ToString writes the reference back in the mode given to the constructor.
 * CellRangeList splits colon-separated text into such references and reads the first two as the
 * inclusive corners of a rectangle.
 */
using System;
using System.Text;
using C1.Excel;

/// <exclude/>
internal class CellReference
{
    private int _row;
    private int _col;
    private XLReferenceType _rowRef;
    private XLReferenceType _colRef;
    private XLReferenceMode _refMode;

	/// <exclude/>
	public CellReference(string s, XLReferenceMode rm)
	{
        // Both axes default to relative and both coordinates to -1, so a part absent from the text
        // (a column-only or row-only reference) stays -1 and ToString skips it.
        _rowRef = _colRef = XLReferenceType.Relative;
        _row = _col = -1;
        // The mode is stored before detection, so ToString writes the caller's mode even when the
        // text was recognised as the other form.
        _refMode = rm;
        rm = DetectMode(s, rm);
        if (rm == XLReferenceMode.A1) // A1 mode 
        {
            // SplitCoords cuts the text where the row part begins, e.g. "$B$12" gives "$B" and
            // "$12".
            string[] coords = SplitCoords(s);
            string coord = coords[0];
            if (coord.Length > 1 && coord[0] == '$')
            {
                _colRef = XLReferenceType.Absolute;
                coord = coord.Substring(1);
            }
            if (coord.Length > 0)
            {
                // Zero-based column index: "B" gives 1.
                _col = ColumnLettersToIndex(coord);
            }
            coord = coords.Length > 1 ? coords[1].Trim() : string.Empty;
            if (coord.Length > 1 && coord[0] == '$')
            {
                _rowRef = XLReferenceType.Absolute;
                coord = coord.Substring(1);
            }
            if (coord.Length > 0)
            {
                // Rows are one-based in the text and zero-based here: "12" gives 11.
                _row = Convert.ToInt32(coord) - 1;
            }
        }
        else // R1C1
        {
            // Splitting on 'R' and 'C' puts any row '$' in the first piece, the row number in the
            // second (with a trailing '$' when the column is absolute) and the column number in
            // the third: "$R3$C4" gives "$", "3$" and "4", so row 2 and column 3, both absolute.
            string[] coords = s.Split(new char[] { 'R', 'C' });
            string coord = coords[0].Trim();
            if (coord.Length > 0 && coord[0] == '$')
            {
                _rowRef = XLReferenceType.Absolute;
            }
            coord = coords.Length > 1 ? coords[1].Trim() : string.Empty;
            if (coord.Length > 1 && coord[coord.Length - 1] == '$')
            {
                _colRef = XLReferenceType.Absolute;
                coord = coord.TrimEnd(new char[] { '$', ' ' });
            }
            if (coord.Length > 0)
            {
                _row = Convert.ToInt32(coord) - 1;
            }
            coord = coords.Length > 2 ? coords[2].Trim() : string.Empty;
            if (coord.Length > 0)
            {
                _col = Convert.ToInt32(coord.Trim()) - 1;
            }
		}
	}

	//--------------------------------------------------------------------
	/// <exclude/>
	public CellReference(int row, int col)
    {
        _rowRef = _colRef = XLReferenceType.Relative;
        _row = row;
        _col = col;
    }

    /// <exclude/>
    public CellReference(int row, int col, XLReferenceType rowRef, XLReferenceType colRef)
    {
        _row = row;
        _col = col;
        _rowRef = rowRef;
        _colRef = colRef;
    }

	/// <exclude/>
	public XLReferenceMode Mode
	{
		get { return _refMode; }
		set { _refMode = value; }
	}

	/// <exclude/>
	public int Row
	{
		get { return _row; }
		set { _row = value; }
	}
	/// <exclude/>
	public int Column
	{
		get { return _col; }
		set { _col = value; }
	}
    /// <exclude/>
    public XLReferenceType RowType
    { 
        get { return _rowRef; }
        set { _rowRef = value; }
    }
    /// <exclude/>
    public XLReferenceType ColumnType
    {
        get { return _colRef; }
        set { _colRef = value; }
    }

    /// <summary>
    /// Turns R1C1 text into A1 text for a paste target. A bracketed number is shifted by the paste
    /// offset; an unbracketed one is written with '$'. Both numbers are used as zero-based:
    /// "R[2]C[3]" with rowPaste 10 and colPaste 1 gives column 4 and row 12, i.e. "E13", while
    /// "R5C3" gives "$D$6".
    /// </summary>
    public static string ShiftA1(string A1baseRef, int rowPaste, int colPaste)
    {
        int x;
        // Searching from index 1 skips the leading 'R' and finds the 'C' that separates the row
        // part from the column part.
        int splitCoord = A1baseRef.IndexOf('C', 1);
        StringBuilder sb = new StringBuilder();

        if (TryParseRefAInt32(A1baseRef.Substring(splitCoord + 1), out x))
        { // column pasted
            x += colPaste;
        }
        else
        {
            sb.Append('$');
        }
        sb.Append(ToColumnLetters(x));
        if (TryParseRefAInt32(A1baseRef.Substring(1, splitCoord - 1), out x))
        { // row pasted
            x += rowPaste;
        }
        else
        {
            sb.Append('$');
        }
        sb.Append(x + 1);
        return sb.ToString();
    }

    /// <summary>
    /// Convert the cell reference to a string in R1C1 format.
    /// </summary>
	public string ToRelativeR1C1(int row, int col)
	{
		// A relative axis is written as its offset from the given zero-based cell, in brackets,
		// and a zero offset leaves the brackets empty. An absolute axis is written as a one-based
		// number. Row 5 relative and column 0 absolute, seen from row 2, give "R[3]C1".
		StringBuilder ret = new StringBuilder();

		ret.Append('R');
		if (_rowRef == XLReferenceType.Relative)
		{
            ret.Append('[');
			int o = (_row - row);
			if (o != 0)
			{
				ret.Append(o);
			}
            ret.Append(']');
		}
		else
		{
			ret.Append(_row + 1);
		}

		ret.Append('C');
		if (_colRef == XLReferenceType.Relative)
		{
            ret.Append('[');
			int o = (_col - col);
			if (o != 0)
			{
				ret.Append(o);
			}
            ret.Append(']');
		}
		else
		{
			ret.Append(_col + 1);
		}

		return ret.ToString();
	}

	/// <summary>
	/// Convert the cell reference to a string based on the current reference mode.
	/// </summary>
	public override string ToString()
	{
		// Negative coordinates are left out, so a column-only A1 reference prints just its
		// letters. Each '$' goes before the part it marks, giving "$B$12" in A1 or "$R12$C2" in
		// R1C1.
		StringBuilder ret = new StringBuilder();

		if (_refMode == XLReferenceMode.A1)
		{
			if (_col >= 0)
			{
				if (_colRef == XLReferenceType.Absolute)
				{
                    ret.Append('$');
				}
				ret.Append(ToColumnLetters(_col));
			}
			if (_row >= 0)
			{
				if (_rowRef == XLReferenceType.Absolute)
				{
                    ret.Append('$');
				}
				ret.Append(_row + 1);
			}
		}
		else // R1C1
		{
			if (_row >= 0)
			{
				if (_rowRef == XLReferenceType.Absolute)
				{
                    ret.Append('$');
				}
				ret.Append('R').Append(_row + 1);
			}
			if (_col >= 0)
			{
				if (_colRef == XLReferenceType.Absolute)
				{
                    ret.Append('$');
				}
                ret.Append('C').Append(_col + 1);
			}
		}

		return ret.ToString();
	}

    //---------------------------------------------

    internal static XLReferenceMode DetectMode(string s, XLReferenceMode rel)
    {
        // First test: text that leaves exactly two integers after removing '$', 'R' and 'C', such
        // as "R3C4" or "$R3$C4", is R1C1.
        string[] refs = s.Split(new char[] { '$', 'R', 'C' }, StringSplitOptions.RemoveEmptyEntries);
        if (refs.Length == 2)
        {
            int i;
            if (int.TryParse(refs[0], out i) && int.TryParse(refs[1], out i))
            {
                return XLReferenceMode.R1C1;
            }
        }

        int numChars = 0;
        int lcaseChars = 0;
        int ucaseChars = 0;
        bool isLetter = true;
        // Otherwise the text counts as A1 only if it is leading letters followed by digits, with
        // '$' allowed anywhere. isLetter turns false at the first other character, so a letter
        // after that point is not counted and makes numChars fall short of the length.
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '$')
            {
                numChars++;
            }
            else if (isLetter && Char.IsLetter(s, i))
            {
                if (Char.IsLower(s, i))
                {
                    lcaseChars++;
                }
                else if (Char.IsUpper(s, i))
                {
                    ucaseChars++;
                }
                numChars++;
            }
            else
            {
                isLetter = false;
                if (Char.IsDigit(s, i))
                {
                    numChars++;
                }
            }
        }
        // The letters must also be all one case. "b12" and "$B$12" pass. "Ab1" fails on mixed case
        // and "A1B" fails the length test, so both get the caller's default mode.
        if (numChars == s.Length && (
                !isLetter ||
                ucaseChars == numChars ||   lcaseChars == numChars) &&
                (ucaseChars == 0 || lcaseChars == 0))
        {
            return XLReferenceMode.A1;
        }
        return rel;
    }

    private static string[] SplitCoords(string s)
    {
        // Cuts at the first digit, or at the first '$' that either comes after the first character
        // or comes before a digit. "$B$12" splits at index 2 into "$B" and "$12"; "$12" splits at
        // 0 into an empty column part and "$12".
        string[] ret = new string[2];
        char[] chs = s.ToCharArray();
        int ii = 0;
        bool finRow = true;
        for (; ii < chs.Length; ii++)
        {
            if (char.IsDigit(chs[ii]) ||
                (chs[ii] == '$' && (!finRow || (ii + 1 < chs.Length && char.IsDigit(chs[ii + 1])))))
            {
                break;
            }
            finRow = false;
        }

        ret[0] = s.Substring(0, ii);
        ret[1] = s.Substring(ii);
        return ret;
    }

    private static bool TryParseRefAInt32(string str, out int val)
    {
        bool isAbs = false;
        // A leading '[' marks a bracketed number: the brackets are stripped and true is returned.
        // Plain numbers return false. Either way the number is parsed into val.
        if (str[0] == '[')
        {
            isAbs = true;
            str = str.Substring(1, str.Length - 2);
        }
        val = Convert.ToInt32(str);
        return isAbs;
    }
    /// <summary>
    /// Zero-based column index to letters in bijective base 26. Each pass prepends the lowest
    /// letter, and the decrement after dividing makes up for there being no zero digit: 0 gives
    /// "A", 25 "Z", 26 "AA" (26 gives 'A', then 1-1=0 gives 'A'), 27 "AB".
    /// </summary>
    internal static string ToColumnLetters(int num)
    {
        int x = num;
        StringBuilder s = new StringBuilder();
        while (true)
        {
            char ch = (char)((x % 26) + 'A');
            s.Insert(0, new string(ch, 1));
            x /= 26;
            if (x == 0)
            {
                break;
            }
            x--;
        }
        return s.ToString();
    }
    /// <summary>
    /// Inverse of ToColumnLetters, ignoring case. Each letter is worth A=1 to Z=26 times a power of
    /// 26, and one is subtracted for a zero-based result: "AB" gives 2 + 1*26 - 1 = 27.
    /// </summary>
    internal static int ColumnLettersToIndex(string s)
    {
        int len = s.Length;
        int n = 0;
        int mul = 1;
        for (int ii = len - 1; ii > -1; ii--)
        {
            int ch = (int)char.ToUpperInvariant(s[ii]);
            n += (ch - 64) * mul;
            mul *= 26;
        }
        return n - 1;
    }
}

/// <exclude/>
internal class CellRangeList
{
    /// <summary>
    /// Holds one reference for a single cell, or at least two, of which the first two are read as
    /// top-left and bottom-right corners.
    /// </summary>
    private CellReference[] _refs;
    /// <exclude/>
    public CellRangeList(string s, XLReferenceMode rm)
    {
        string[] refs = DecomposeReference(s);
        int len = refs.Length;
        _refs = new CellReference[len];
        for (int ii = 0; ii < len; ii++)
        {
            _refs[ii] = new CellReference(refs[ii], rm);
        }
    }

    /// <exclude/>
    public CellRangeList(CellReference[] refs)
    {
        _refs = refs;
    }

	/// <exclude/>
	public int Count
    {
        get { return _refs.Length; }
    }
    /// <exclude/>
    public CellReference[] Ranges
    {
        get { return _refs; }
        set { _refs = value; }
    }

    /// <exclude/>
    public bool Contains(int row, int col)
	{
        int idx;
		return this.TryGetOffset(row, col, out idx);
	}

    /// <exclude/>
    public bool TryGetOffset(int row, int col, out int offset)
	{
		// The offset stays int.MaxValue when the cell is outside the range or the list is empty.
		offset = int.MaxValue;
		if (_refs.Length == 1)
		{
			CellReference refStart = _refs[0];
			if (row == refStart.Row && col == refStart.Column)
			{
				offset = 0;
				return true;
			}
		}
		else if (_refs.Length > 1)
		{
			CellReference refStart = _refs[0];
			CellReference refEnd = _refs[1];
			if (row >= refStart.Row && row <= refEnd.Row &&
                col >= refStart.Column && col <= refEnd.Column)
			{
				// The offset is the sum of the row and column distances from the first corner, not
				// a row-major position: from corner (2,3), cell (4,5) gives 4.
				offset = (row - refStart.Row) + (col - refStart.Column);
				return true;
			}
		}
		return false;
	}

    /// <exclude/>
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        // Joins with ':' so the output has the shape DecomposeReference splits.
        for (int ii = 0; ii < this.Count; ii++)
        {
            if (ii > 0)
            {
                sb.Append(':');
            }
            sb.Append(_refs[ii].ToString());
        }
        return sb.ToString();
    }

    // multiple references should be separated with the colon character
    private static string[] DecomposeReference(string s)
    {
        return s.Split(new char[] { ':' });
    }
}
