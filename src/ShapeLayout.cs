using System;

internal class ShapeLayout : ICloneable
{
    private int _left;
    private int _top;
    private int _right;
    private int _bottom;
    private float _scale;
    private float _opacity;
    private int _layer;
    public int Left
    {
        get { return _left; }
        set { _left = value; }
    }

    public int Top
    {
        get { return _top; }
        set { _top = value; }
    }

    public int Right
    {
        get { return _right; }
        set { _right = value; }
    }

    public int Bottom
    {
        get { return _bottom; }
        set { _bottom = value; }
    }

    public float Scale
    {
        get { return _scale; }
        set { _scale = value; }
    }

    public float Opacity
    {
        get { return _opacity; }
        set { _opacity = value; }
    }

    public int Layer
    {
        get { return _layer; }
        set { _layer = value; }
    }

    #region ICloneable Members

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
        return (ShapeLayout)MemberwiseClone();
    }
    #endregion

}
