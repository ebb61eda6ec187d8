namespace C1.Util
{
    using System.Drawing;
    using GrapeCity.Documents.Drawing;

    // placeholder until "Rendering sheets to SVG and bitmaps (J17, J19 fonts)" is resolved
    public class GraphicsRendering : IFlowRendering, IRendering, System.IDisposable
    {
        public GraphicsRendering(GcGraphics graphics) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
        public GcGraphics Graphics => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
        public static string LicenseKey { get; set; }
        public static float ToDeviceUnits(float value) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
        public virtual void Dispose() => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
        public virtual RectangleF ClipRect => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
        public virtual void SetStroke(object brush) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void SetStrokeThickness(double thickness) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void SetStrokePattern(double[] pattern) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void SetFill(object brush) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void SetFont(object font) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void PushTransform(object transform) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void PopTransform() => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void PushClipRect(double x, double y, double w, double h) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void PushClipPath(double[] xs, double[] ys, byte[] types) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void PopClip() => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void DrawLine(double x1, double y1, double x2, double y2) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void DrawLines(double[] xs, double[] ys) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void DrawRect(double x, double y, double w, double h) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void DrawRoundRect(double x, double y, double w, double h, double rx = 0d, double ry = 0d) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void DrawPolygon(double[] xs, double[] ys) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void DrawEllipse(double cx, double cy, double rx, double ry) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void DrawArc(double cx, double cy, double rx, double ry, double angle, double sweep) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void DrawPieSegment(double cx, double cy, double rx, double ry, double angle, double sweep) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void DrawDonutSegment(double cx, double cy, double rx, double ry, double innerRx, double innerRy, double angle, double sweep) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void DrawPath(double[] xs, double[] ys, byte[] types, bool close) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void DrawImage(object source, double x, double y, double w, double h) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual (double, double) MeasureString(string s, double width = 0d) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void DrawString(string s, double x, double y) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void DrawString(string s, double x, double y, double w, double h, byte horz = 0, byte vert = 0) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");

        public virtual void PushClipRect(RectangleF rectangle) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
    }

    // placeholder until "Rendering sheets to SVG and bitmaps (J17, J19 fonts)" is resolved
    public static class SvgRendering
    {
        public static Image ToImage(this GrapeCity.Documents.Imaging.GcBitmap bitmap) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
        public static Image ToImage(this byte[] data) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
        public static Image ToImage(this System.IO.Stream stream) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
        public static Image ToImage(this string fileName) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
        public static GrapeCity.Documents.Imaging.GcBitmap ToGcBitmap(this Image image) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
        public static Image ToBlackWhiteImage(Image image) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
        public static Image ToGrayscaleImage(Image image) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
        public static PointF Transform(this System.Numerics.Matrix3x2 matrix, PointF point) => throw new System.NotImplementedException("Rendering sheets to SVG and bitmaps (J17, J19 fonts)");
    }
}
