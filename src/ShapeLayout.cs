/*
 * Holds a shape's anchoring cell range (from and to row and column), its width and height and a
 * cell count as plain mutable properties, and can copy itself.
 */
using System;

internal class ShapeLayout : ICloneable
{
    private int _rowFrom;
    private int _columnFrom;
    private int _rowTo;
    private int _columnTo;
    private float _width;
    private float _height;
    private int _cellCount;
    public int RowFrom
    {
        get { return _rowFrom; }
        set { _rowFrom = value; }
    }

    public int ColumnFrom
    {
        get { return _columnFrom; }
        set { _columnFrom = value; }
    }

    public int RowTo
    {
        get { return _rowTo; }
        set { _rowTo = value; }
    }

    public int ColumnTo
    {
        get { return _columnTo; }
        set { _columnTo = value; }
    }

    public float Width
    {
        get { return _width; }
        set { _width = value; }
    }

    public float Height
    {
        get { return _height; }
        set { _height = value; }
    }

    public int CellCount
    {
        get { return _cellCount; }
        set { _cellCount = value; }
    }

    #region ICloneable Members

    /// <summary>
    /// Callers that go through ICloneable get the same copy that Duplicate returns.
    /// </summary>
    object ICloneable.Clone()
    {
        return Duplicate();
    }

    /// <summary>
    /// Returns a copy of this <see cref="ShapeLayout"/> object.
    /// </summary>
    /// <returns>
    /// A copy of this <see cref="ShapeLayout"/>.
    /// </returns>
    public ShapeLayout Duplicate()
    {
        // Every field is a value type, so the memberwise copy shares no state with the original
        // and can be changed freely.
        return (ShapeLayout)MemberwiseClone();
    }
    #endregion

}
