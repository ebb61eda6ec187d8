/*
 * Declares a drawing contract in which stroke, fill and font are set by separate calls, and the
 * shape and text methods take only geometry, so a caller sets these values before drawing.
 * Transforms and clips come as Push and Pop pairs. IFlowRendering adds the current clip rectangle
 * and a RectangleF clip overload. ISvgRendering adds output as bytes or text, and IUsingRendering
 * pairs a renderer with a Render call over a rectangle.
 */
using System.Drawing;

namespace C1.Util
{
    public interface IRendering
    {
        void SetStroke(object brush);
        void SetStrokeThickness(double thickness);
        void SetStrokePattern(double[] pattern);
        void SetFill(object brush);
        void SetFont(object font);
        void PushTransform(object transform);
        void PopTransform();
        void PushClipRect(double x, double y, double w, double h);
        /// <summary>
        /// The xs, ys and types arrays are parallel, with one entry per path point, the same shape
        /// DrawPath takes.
        /// </summary>
        void PushClipPath(double[] xs, double[] ys, byte[] types);
        void PopClip();
        void DrawLine(double x1, double y1, double x2, double y2);
        void DrawLines(double[] xs, double[] ys);
        void DrawRect(double x, double y, double w, double h);
        void DrawRoundRect(double x, double y, double w, double h, double rx = 0d, double ry = 0d);
        void DrawPolygon(double[] xs, double[] ys);
        void DrawEllipse(double cx, double cy, double rx, double ry);
        void DrawArc(double cx, double cy, double rx, double ry, double angle, double sweep);
        void DrawPieSegment(double cx, double cy, double rx, double ry, double angle, double sweep);
        void DrawDonutSegment(double cx, double cy, double rx, double ry, double innerRx, double innerRy, double angle, double sweep);
        void DrawPath(double[] xs, double[] ys, byte[] types, bool close);
        void DrawImage(object source, double x, double y, double w, double h);
        (double, double) MeasureString(string s, double width = 0d);
        void DrawString(string s, double x, double y);
        /// <summary>
        /// The horz and vert defaults of 0 equal TextAlignType.Near, the byte-backed enum declared
        /// below.
        /// </summary>
        void DrawString(string s, double x, double y, double w, double h, byte horz = 0, byte vert = 0);
    }

    public interface IFlowRendering : IRendering
    {
        RectangleF ClipRect { get; }
        void PushClipRect(RectangleF rectangle);
    }

    public interface ISvgRendering : IFlowRendering, IRendering
    {
        byte[] ToBytes();
        string ToText();
    }

    public interface IUsingRendering
    {
        IRendering Rendering { get; }
        void Render(RectangleF rc);
    }

    public enum TextAlignType : byte
    {
        Near = 0,
        Center = 1,
        Far = 2,
        Justify = 3,
    }
}
