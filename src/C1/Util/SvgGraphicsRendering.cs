namespace C1.Util
{
    /// <summary>
    /// Generates SVG based on provided data.
    /// </summary>
    public class SvgGraphicsRendering : GraphicsRendering, ISvgRendering, IFlowRendering, IRendering
    {
        /// <summary>
        /// Runs once before the first instance, so the key is in place before the constructor
        /// creates GcSvgGraphics.
        /// </summary>
        static SvgGraphicsRendering()
        {
            GrapeCity.Documents.Svg.GcSvgGraphics.SetLicenseKey(GraphicsRendering.LicenseKey);
        }

        /// <summary>
        /// Creates a new instance of the <see cref="SvgGraphicsRendering"/> with specified size.
        /// </summary>
        /// <param name="width">Width in pixels.</param>
        /// <param name="height">Height in pixels.</param>
        public SvgGraphicsRendering(float width, float height) : base(new GrapeCity.Documents.Svg.GcSvgGraphics(width, height))
        {
        }

        /// <summary>
        /// Gets instance of <see cref="GrapeCity.Documents.Svg.GcSvgGraphics"/>.
        /// </summary>
        [System.CLSCompliant(false)]
        public GrapeCity.Documents.Svg.GcSvgGraphics SvgGraphics => (GrapeCity.Documents.Svg.GcSvgGraphics)Graphics;

        /// <summary>
        /// Generates document from the current context.
        /// </summary>
        [System.CLSCompliant(false)]
        public GrapeCity.Documents.Svg.GcSvgDocument ToDocument() => SvgGraphics.ToSvgDocument();

        /// <summary>
        /// Converts SVG to byte array.
        /// </summary>
        public byte[] ToBytes()
        {
            // The document reflects what has been drawn up to this call.
            var doc = ToDocument();
            using var fs = new System.IO.MemoryStream();
            doc.Save(fs);
            // ToArray copies the written bytes, so the result outlives the stream that using
            // disposes.
            return fs.ToArray();
        }

        /// <summary>
        /// Converts SVG to text.
        /// </summary>
        public string ToText()
        {
            var sb = new System.Text.StringBuilder();
            // Saving into a StringBuilder yields text with no byte stream or encoding step.
            ToDocument().Save(sb);
            return sb.ToString();
        }
    }
}
