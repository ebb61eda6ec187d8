namespace C1.Util
{
    /// <summary>
    /// Provides image for <see cref="System.Drawing.Bitmap"/> based on provided data.
    /// </summary>
    public class BitmapGraphicsRendering : GraphicsRendering
    {
        /// <summary>
        /// Runs once, before the first instance is built, so the key is set before any GcBitmap is
        /// created.
        /// </summary>
        static BitmapGraphicsRendering()
        {
            GrapeCity.Documents.Imaging.GcBitmap.SetLicenseKey(GraphicsRendering.LicenseKey);
        }

        /// <summary>
        /// Creates a new instance of the <see cref="BitmapGraphicsRendering"/> with specified size.
        /// </summary>
        /// <param name="width">Width in pixels.</param>
        /// <param name="height">Height in pixels.</param>
        public BitmapGraphicsRendering(int width, int height) : base(
            new GrapeCity.Documents.Imaging.GcBitmap(width, height, false, 96, 96, false).CreateGraphics(null))
        {
        }

        /// <summary>
        /// Releases resource.
        /// </summary>
        public override void Dispose()
        {
            if (BitmapGraphics != null)
            {
                // Bitmap is read through the graphics object, so take it before base.Dispose
                // releases that object.
                var b = Bitmap;
                base.Dispose();
                // The bitmap goes last, after the graphics that draw on it.
                b?.Dispose();
            }
        }

        /// <summary>
        /// Gets instance of <see cref="GrapeCity.Documents.Imaging.GcBitmap"/>.
        /// </summary>
        [System.CLSCompliant(false)]
        public GrapeCity.Documents.Imaging.GcBitmap Bitmap => BitmapGraphics.Bitmap;

        /// <summary>
        /// Gets instance of <see cref="GrapeCity.Documents.Imaging.GcBitmapGraphics"/>.
        /// </summary>
        [System.CLSCompliant(false)]
        public GrapeCity.Documents.Imaging.GcBitmapGraphics BitmapGraphics =>
            (GrapeCity.Documents.Imaging.GcBitmapGraphics)Graphics;
    }
}
