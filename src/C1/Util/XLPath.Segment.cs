namespace C1.Util
{
    public partial class XLPath
    {
        /// <summary>
        /// Base of the segments a figure of the path is made of.
        /// </summary>
        private abstract class Segment
        {
        }
    }

    /// <summary>
    /// Specifies the type of a point of a path (the types passed to <see cref="IRendering.DrawPath"/>).
    /// </summary>
    public enum X1PathPointType : byte
    {
        Start = 0,
        Line = 1,
        QBezier = 2,
        Bezier = 3,
        /// <summary>
        /// A flag ORed onto the type of a closed figure's last point, never used alone.
        /// </summary>
        CloseSubpath = 0x80,
    }
}
