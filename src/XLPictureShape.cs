using System;
using System.Collections.Generic;
using C1.Zip;
using C1.Util;
using System.Drawing;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Collections;
using GrapeCity.Documents.Imaging;
using GrapeCity.Documents.Text;
using GrapeCity.Documents.Drawing;


namespace C1.Excel
{
	/// <summary>
	/// Represents an unsupported shape.
	/// </summary>
	public class XLOpaqueShape : XLShape
	{
		/// <summary>
		/// Keeps the raw property table of a shape that has no dedicated class, so it can be
		/// written back as it was read.
		/// </summary>
		private Dictionary<UInt16, int> _properties;
		private ShapeType _shapeType;
		private Dictionary<NumericFormat, byte[]> _subRecords;
		private byte[] _data;

		internal XLOpaqueShape() : this(null)
		{
		}

		internal XLOpaqueShape(XLSheet sheet)
			: base(sheet)
		{
			_properties = new Dictionary<UInt16, int>();
			_subRecords = new Dictionary<NumericFormat, byte[]>();
			_shapeType = ShapeType.None;
		}

        /// <summary>
        /// Gets a value indicating whether this <see cref="XLShape"/> is empty.
        /// </summary>
        /// <value><b>true</b> if the shape has no properties; otherwise, <b>false</b>.</value>
        public override bool IsEmpty
        {
            get
            {
                // An opaque shape counts as empty only when no properties were read for it.
                return _properties.Count == 0;
            }
        }

        internal Dictionary<UInt16, int> Properties
		{
			get
			{
				return _properties;
			}
		}

        internal override ShapeType ShapeKind
		{
			get
			{
				return _shapeType;
			}
		}

        internal override bool HasText
        {
            get
            {
                // Only rectangle, rounded rectangle and text box shape types report text.
                if (ShapeKind == ShapeType.Rectangle || ShapeKind == ShapeType.RoundRectangle || ShapeKind == ShapeType.TextBox)
                {
                    return true;
                }
                return false;
            }
        }

        internal byte[] ComplexData
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
            }
        }

        internal Dictionary<NumericFormat, byte[]> SubRecords
        {
            get
            {
                return _subRecords;
            }
        }

		internal void SetShapeType(ShapeType value)
		{
			_shapeType = value;
		}

        /// <summary>
        /// Every incoming property is stored, so the returned dictionary is always empty and
        /// nothing is left for other handling.
        /// </summary>
        protected internal override IDictionary ParseProperties(IDictionary properties)
        {
            var ret = new Dictionary<ushort, int>();
            // Cleared first because Dictionary.Add throws on a duplicate key, which would happen
            // if properties were parsed twice.
            _properties.Clear();
            foreach (ushort id in properties.Keys)
            {
                _properties.Add(id, (int)properties[id]);
            }
            return ret;
        }

        /// <summary>
        /// Copies the stored properties back unchanged. Add throws if the caller's dictionary
        /// already holds one of these ids.
        /// </summary>
        protected internal override void CreateProperties(IDictionary properties)
        {
            foreach (ushort id in _properties.Keys)
            {
                properties.Add(id, _properties[id]);
            }
        }
    }

    /// <summary>
    /// Represents a picture in a shape collection.
    /// </summary>
    public class XLPictureShape : XLShape
    {
        private XLPictureViewType _viewType;
        private string _filename, _macro;
        private Color _transparent;
        private float _brightness, _contrast;
        /// <summary>
        /// The clip fractions are parts of the natural image size, so 0.1 means a tenth of the
        /// width or height is cropped.
        /// </summary>
        internal GrapeCity.Documents.Drawing.Image image;
        internal double leftClipFraction, topClipFraction, rightClipFraction, bottomClipFraction;

		/// <summary>
		/// Initializes a new instance of the <see cref="XLPictureShape"/>.
		/// </summary>
		/// <param name="img">An <see cref="GrapeCity.Documents.Drawing.Image"/> object represents a picture.</param>
		/// <param name="x">Horizontal position of left-top conner.</param>
		/// <param name="y">Vertical position of left-top conner.</param>
        [CLSCompliant(false)]
		public XLPictureShape(GrapeCity.Documents.Drawing.Image img, int x, int y) : this(null, img, x, y, -1, -1)
        {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="XLPictureShape"/>.
		/// </summary>
		/// <param name="img">An <see cref="GrapeCity.Documents.Drawing.Image"/> object represents a picture.</param>
		/// <param name="x">Horizontal position of left-top conner.</param>
		/// <param name="y">Vertical position of left-top conner.</param>
		/// <param name="width">Width of the shape.</param>
		/// <param name="height">Height of the shape.</param>
        [CLSCompliant(false)]
		public XLPictureShape(GrapeCity.Documents.Drawing.Image img, int x, int y, int width, int height)
			: this(null, img, x, y, width, height)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="XLPictureShape"/>.
		/// </summary>
		/// <param name="img">An <see cref="GrapeCity.Documents.Drawing.Image"/> object represents a picture.</param>
		/// <param name="rc">left-top conner and size of the shape.</param>
        [CLSCompliant(false)]
		public XLPictureShape(GrapeCity.Documents.Drawing.Image img, RectangleF rc)
			: this(null, img, rc)
		{
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="img">An <see cref="GrapeCity.Documents.Drawing.Image"/> object represents a picture.</param>
        [CLSCompliant(false)]
        public XLPictureShape(GrapeCity.Documents.Drawing.Image img)
            : this(null, img, 0, 0, -1, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="img">An <see cref="GrapeCity.Documents.Drawing.Image"/> object represents a picture.</param>
        /// <param name="cellSize">Cell size.</param>
        /// <param name="align">Alignment.</param>
        /// <param name="valign">Vertical alignment.</param>
        /// <param name="scale">Scaling method.</param>
        [CLSCompliant(false)]
        public XLPictureShape(GrapeCity.Documents.Drawing.Image img, Size cellSize, XLAlignHorz align, XLAlignVert valign, ImageScaling scale)
            : this(null, img, 0, 0, -1, -1)
        {
            // GetImageSize returns twips, and cellSize is compared with it directly below.
            // cellSize must therefore be in the same units.
            Size imgSize = GetImageSize(img);
            RectangleF rc;
            switch (scale)
            {
                case ImageScaling.Stretch:
                    imgSize = cellSize;
                    break;
                case ImageScaling.Scale:
                    // The smaller ratio keeps the aspect ratio and fits both sides. For example,
                    // an image of 2000x1000 in a 1000x1000 cell gives factor 0.5, so 1000x500. A
                    // factor above 1 enlarges small images.
                    float factor = Math.Min((float)cellSize.Width / imgSize.Width, (float)cellSize.Height / imgSize.Height);
                    imgSize.Width = (int)Math.Round(imgSize.Width * factor);
                    imgSize.Height = (int)Math.Round(imgSize.Height * factor);
                    break;
                case ImageScaling.Clip:
                    break;
            }
            rc = new RectangleF(new Point(0, 0), imgSize);
            switch (valign)
            {
                case XLAlignVert.Top:
                    break;
                case XLAlignVert.Center:
                    // Integer division, so an odd difference loses half a unit. Stretch and Scale
                    // make the image fit, so only Clip can give a negative offset here.
                    rc.Y += (cellSize.Height - imgSize.Height) / 2;
                    break;
                case XLAlignVert.Bottom:
                    rc.Y += cellSize.Height - imgSize.Height;
                    break;
                default:
                    break;
            }
            switch (align)
            {
                case XLAlignHorz.General:
                case XLAlignHorz.Left:
                case XLAlignHorz.Fill:
                    break;
                case XLAlignHorz.Center:
                    rc.X += (cellSize.Width - imgSize.Width) / 2;
                    break;
                case XLAlignHorz.Right:
                    rc.X += cellSize.Width - imgSize.Width;
                    break;
                default:
                    break;
            }
            // In Clip mode, a negative offset or an overhang becomes a crop and the rectangle is
            // trimmed to the cell. Top and left run first because they reset Y or X to 0 and
            // shrink the size, and the right and bottom checks use that adjusted rectangle. For
            // example, an image 1200 wide centred in a 1000-wide cell gives X = -100. That yields
            // LeftClip 100 and width 1100, then Right 1100 > 1000 yields RightClip 100 and width
            // 1000.
            if (scale == ImageScaling.Clip)
            {
                if (rc.Y < 0)
                {
                    // The clip setters divide by ImageSize, so they depend on the image already
                    // assigned by the chained constructor.
                    TopClip = -rc.Y;
                    rc.Height += rc.Y;// subtract the part above the top border from the height
                    rc.Y = 0;
                }
                if (rc.X < 0)
                {
                    LeftClip = -rc.X;
                    rc.Width += rc.X;// subtract the part left of the left border from the width
                    rc.X = 0;
                }
                if (rc.Right > cellSize.Width)
                {
                    RightClip = rc.Right - cellSize.Width;
                    rc.Width = cellSize.Width - rc.X;
                }
                if (rc.Bottom > cellSize.Height)
                {
                    BottomClip = rc.Bottom - cellSize.Height;
                    rc.Height = cellSize.Height - rc.Y;
                }
            }
            Rectangle = rc;
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="XLPictureShape"/>.
		/// </summary>
		/// <param name="sheet">The <see cref="XLSheet"/>.</param>
		/// <param name="img">An <see cref="GrapeCity.Documents.Drawing.Image"/> object represents a picture.</param>
		/// <param name="x">Horizontal position of left-top conner.</param>
		/// <param name="y">Vertical position of left-top conner.</param>
		/// <param name="width">Width of the shape.</param>
		/// <param name="height">Height of the shape.</param>
        [CLSCompliant(false)]
		public XLPictureShape(XLSheet sheet, GrapeCity.Documents.Drawing.Image img, int x, int y, int width, int height)
			: this(sheet, img, new RectangleF((float)x, (float)y, (float)width, (float)height))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="XLPictureShape"/>.
		/// </summary>
		/// <param name="sheet">The <see cref="XLSheet"/>.</param>
		/// <param name="img">An <see cref="GrapeCity.Documents.Drawing.Image"/> object represents a picture.</param>
		/// <param name="rc">left-top conner and size of the shape.</param>
        [CLSCompliant(false)]
		public XLPictureShape(XLSheet sheet, GrapeCity.Documents.Drawing.Image img, RectangleF rc) : this(sheet, img)
		{
            // A negative width or height, such as the -1 passed by the shorter constructors, means
            // the image's natural size in twips. With a null image the negative size stays as
            // given.
            if(img != null)
            {
                if (rc.Width < 0 || rc.Height < 0)
                {
                    Size naturalSize = GetImageSize(img);
                    if (rc.Width < 0)
                        rc.Width = naturalSize.Width;
                    if (rc.Height < 0)
                        rc.Height = naturalSize.Height;
                }
            }
            Rectangle = rc;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="bitmap">A <see cref="GcBitmap"/> object represents a picture.</param>
        /// <param name="x">Horizontal position of left-top conner.</param>
        /// <param name="y">Vertical position of left-top conner.</param>
        [CLSCompliant(false)]
        public XLPictureShape(GcBitmap bitmap, int x, int y)
            : this(null, bitmap.ToImage(), x, y, -1, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="bitmap">A <see cref="GcBitmap"/> object represents a picture.</param>
        /// <param name="x">Horizontal position of left-top conner.</param>
        /// <param name="y">Vertical position of left-top conner.</param>
        /// <param name="width">Width of the shape.</param>
        /// <param name="height">Height of the shape.</param>
        [CLSCompliant(false)]
        public XLPictureShape(GcBitmap bitmap, int x, int y, int width, int height)
            : this(null, bitmap.ToImage(), x, y, width, height)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="bitmap">A <see cref="GcBitmap"/> object represents a picture.</param>
        /// <param name="rc">left-top conner and size of the shape.</param>
        [CLSCompliant(false)]
        public XLPictureShape(GcBitmap bitmap, RectangleF rc)
            : this(null, bitmap.ToImage(), rc)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="bitmap">A <see cref="GcBitmap"/> object represents a picture.</param>
        [CLSCompliant(false)]
        public XLPictureShape(GcBitmap bitmap)
            : this(null, bitmap.ToImage(), 0, 0, -1, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="bitmap">A <see cref="GcBitmap"/> object represents a picture.</param>
        /// <param name="cellSize">Cell size.</param>
        /// <param name="align">Alignment.</param>
        /// <param name="valign">Vertical alignment.</param>
        /// <param name="scale">Scaling method.</param>
        [CLSCompliant(false)]
        public XLPictureShape(GcBitmap bitmap, Size cellSize, XLAlignHorz align, XLAlignVert valign, ImageScaling scale)
            : this(bitmap.ToImage(), cellSize, align, valign, scale)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/> with a specified sheet.
        /// </summary>
        /// <param name="sheet">The <see cref="XLSheet"/>.</param>
        /// <param name="bitmap">A <see cref="GcBitmap"/> object represents a picture.</param>
        /// <param name="x">Horizontal position of left-top conner.</param>
        /// <param name="y">Vertical position of left-top conner.</param>
        /// <param name="width">Width of the shape.</param>
        /// <param name="height">Height of the shape.</param>
        [CLSCompliant(false)]
        public XLPictureShape(XLSheet sheet, GcBitmap bitmap, int x, int y, int width, int height)
            : this(sheet, bitmap.ToImage(), x, y, width, height)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/> with a specified sheet.
        /// </summary>
        /// <param name="sheet">The <see cref="XLSheet"/>.</param>
        /// <param name="bitmap">A <see cref="GcBitmap"/> object represents a picture.</param>
        /// <param name="rc">left-top conner and size of the shape.</param>
        [CLSCompliant(false)]
        public XLPictureShape(XLSheet sheet, GcBitmap bitmap, RectangleF rc)
            : this(sheet, bitmap.ToImage(), rc)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="data">A byte[] represents a picture.</param>
        /// <param name="x">Horizontal position of left-top conner.</param>
        /// <param name="y">Vertical position of left-top conner.</param>
        public XLPictureShape(byte[] data, int x, int y)
            : this(null, data.ToImage(), x, y, -1, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="data">A byte[] represents a picture.</param>
        /// <param name="x">Horizontal position of left-top conner.</param>
        /// <param name="y">Vertical position of left-top conner.</param>
        /// <param name="width">Width of the shape.</param>
        /// <param name="height">Height of the shape.</param>
        public XLPictureShape(byte[] data, int x, int y, int width, int height)
            : this(null, data.ToImage(), x, y, width, height)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="data">A byte[] represents a picture.</param>
        /// <param name="rc">left-top conner and size of the shape.</param>
        public XLPictureShape(byte[] data, RectangleF rc)
            : this(null, data.ToImage(), rc)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="data">A byte[] represents a picture.</param>
        public XLPictureShape(byte[] data)
            : this(null, data.ToImage(), 0, 0, -1, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="data">A byte[] represents a picture.</param>
        /// <param name="cellSize">Cell size.</param>
        /// <param name="align">Alignment.</param>
        /// <param name="valign">Vertical alignment.</param>
        /// <param name="scale">Scaling method.</param>
        public XLPictureShape(byte[] data, Size cellSize, XLAlignHorz align, XLAlignVert valign, ImageScaling scale)
            : this(data.ToImage(), cellSize, align, valign, scale)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/> with a specified sheet.
        /// </summary>
        /// <param name="sheet">The <see cref="XLSheet"/>.</param>
        /// <param name="data">A byte[] represents a picture.</param>
        /// <param name="x">Horizontal position of left-top conner.</param>
        /// <param name="y">Vertical position of left-top conner.</param>
        /// <param name="width">Width of the shape.</param>
        /// <param name="height">Height of the shape.</param>
        public XLPictureShape(XLSheet sheet, byte[] data, int x, int y, int width, int height)
            : this(sheet, data.ToImage(), x, y, width, height)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/> with a specified sheet.
        /// </summary>
        /// <param name="sheet">The <see cref="XLSheet"/>.</param>
        /// <param name="data">A byte[] represents a picture.</param>
        /// <param name="rc">left-top conner and size of the shape.</param>
        public XLPictureShape(XLSheet sheet, byte[] data, RectangleF rc)
            : this(sheet, data.ToImage(), rc)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="x">Horizontal position of left-top conner.</param>
        /// <param name="y">Vertical position of left-top conner.</param>
        public XLPictureShape(Stream stream, int x, int y)
            : this(null, stream.ToImage(), x, y, -1, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="x">Horizontal position of left-top conner.</param>
        /// <param name="y">Vertical position of left-top conner.</param>
        /// <param name="width">Width of the shape.</param>
        /// <param name="height">Height of the shape.</param>
        public XLPictureShape(Stream stream, int x, int y, int width, int height)
            : this(null, stream.ToImage(), x, y, width, height)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="rc">left-top conner and size of the shape.</param>
        public XLPictureShape(Stream stream, RectangleF rc)
            : this(null, stream.ToImage(), rc)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="stream">Stream.</param>
        public XLPictureShape(Stream stream)
            : this(null, stream.ToImage(), 0, 0, -1, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="cellSize">Cell size.</param>
        /// <param name="align">Alignment.</param>
        /// <param name="valign">Vertical alignment.</param>
        /// <param name="scale">Scaling method.</param>
        public XLPictureShape(Stream stream, Size cellSize, XLAlignHorz align, XLAlignVert valign, ImageScaling scale)
            : this(stream.ToImage(), cellSize, align, valign, scale)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/> with a specified sheet.
        /// </summary>
        /// <param name="sheet">The <see cref="XLSheet"/>.</param>
        /// <param name="stream">Stream.</param>
        /// <param name="x">Horizontal position of left-top conner.</param>
        /// <param name="y">Vertical position of left-top conner.</param>
        /// <param name="width">Width of the shape.</param>
        /// <param name="height">Height of the shape.</param>
        public XLPictureShape(XLSheet sheet, Stream stream, int x, int y, int width, int height)
            : this(sheet, stream.ToImage(), x, y, width, height)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/> with a specified sheet.
        /// </summary>
        /// <param name="sheet">The <see cref="XLSheet"/>.</param>
        /// <param name="stream">Stream.</param>
        /// <param name="rc">left-top conner and size of the shape.</param>
        public XLPictureShape(XLSheet sheet, Stream stream, RectangleF rc)
            : this(sheet, stream.ToImage(), rc)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="source">File name or image url that should be a valid absolute to a local file or a remote file. The remote image file url
        /// will be resolved to a local image file instead of being hold on the remote location in the exported file.</param>
        /// <param name="x">Horizontal position of left-top conner.</param>
        /// <param name="y">Vertical position of left-top conner.</param>
        public XLPictureShape(string source, int x, int y)
            : this(null, source.ToImage(), x, y, -1, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="source">File name or image url that should be a valid absolute to a local file or a remote file. The remote image file url
        /// will be resolved to a local image file instead of being hold on the remote location in the exported file.</param>
        /// <param name="x">Horizontal position of left-top conner.</param>
        /// <param name="y">Vertical position of left-top conner.</param>
        /// <param name="width">Width of the shape.</param>
        /// <param name="height">Height of the shape.</param>
        public XLPictureShape(string source, int x, int y, int width, int height)
            : this(null, source.ToImage(), x, y, width, height)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="source">File name or image url that should be a valid absolute to a local file or a remote file. The remote image file url
        /// will be resolved to a local image file instead of being hold on the remote location in the exported file.</param>
        /// <param name="rc">left-top conner and size of the shape.</param>
        public XLPictureShape(string source, RectangleF rc)
            : this(null, source.ToImage(), rc)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="source">File name or image url that should be a valid absolute to a local file or a remote file. The remote image file url
        /// will be resolved to a local image file instead of being hold on the remote location in the exported file.</param>
        public XLPictureShape(string source)
            : this(null, source.ToImage(), 0, 0, -1, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/>.
        /// </summary>
        /// <param name="source">File name or image url that should be a valid absolute to a local file or a remote file. The remote image file url
        /// will be resolved to a local image file instead of being hold on the remote location in the exported file.</param>
        /// <param name="cellSize">Cell size.</param>
        /// <param name="align">Alignment.</param>
        /// <param name="valign">Vertical alignment.</param>
        /// <param name="scale">Scaling method.</param>
        public XLPictureShape(string source, Size cellSize, XLAlignHorz align, XLAlignVert valign, ImageScaling scale)
            : this(source.ToImage(), cellSize, align, valign, scale)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/> with a specified sheet.
        /// </summary>
        /// <param name="sheet">The <see cref="XLSheet"/>.</param>
        /// <param name="source">File name or image url that should be a valid absolute to a local file or a remote file. The remote image file url
        /// will be resolved to a local image file instead of being hold on the remote location in the exported file.</param>
        /// <param name="x">Horizontal position of left-top conner.</param>
		/// <param name="y">Vertical position of left-top conner.</param>
		/// <param name="width">Width of the shape.</param>
		/// <param name="height">Height of the shape.</param>
        public XLPictureShape(XLSheet sheet, string source, int x, int y, int width, int height)
            : this(sheet, source.ToImage(), x, y, width, height)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPictureShape"/> with a specified sheet.
        /// </summary>
        /// <param name="sheet">The <see cref="XLSheet"/>.</param>
        /// <param name="source">File name or image url that should be a valid absolute to a local file or a remote file. The remote image file url
        /// will be resolved to a local image file instead of being hold on the remote location in the exported file.</param>
        /// <param name="rc">left-top conner and size of the shape.</param>
        public XLPictureShape(XLSheet sheet, string source, RectangleF rc)
            : this(sheet, source.ToImage(), rc)
        {
        }

        /// <summary>
        /// A brightness and contrast of 0.5 mean the image is unchanged, and Color.Empty means no
        /// transparent color. CreateProperties writes only values that differ from these defaults.
        /// </summary>
        internal XLPictureShape(XLSheet sheet) : base(sheet)
		{
            _transparent = Color.Empty;
            _brightness = 0.5f;
            _contrast = 0.5f;
		}

        internal XLPictureShape(XLSheet sheet, GrapeCity.Documents.Drawing.Image img) : this(sheet)
		{
            image = img;
		}

        /// <summary>
        /// Gets a value indicating whether this <see cref="XLPictureShape"/> is empty.
        /// </summary>
        /// <value><b>true</b> if image is null; otherwise, <b>false</b>.</value>
		public override bool IsEmpty
		{
			get
			{
                return image == null;
			}
		}

		/// <summary>
		/// Gets the image which represents this object.
		/// </summary>
        [CLSCompliant(false)]
        public GrapeCity.Documents.Drawing.Image Image
        {
            get
            {
                return image;
            }
        }

        /// <summary>
        /// Gets or sets the view type of this picture.
        /// </summary>
        public XLPictureViewType ViewType
        {
            get
            {
                return _viewType;
            }
            set
            {
                _viewType = value;
            }
        }

        /// <summary>
        /// Gets or sets the brightness of this picture.
        /// <para>range from 0.0 to 1.0</para>
        /// <para>0.0 means black, 0.5 means origin image, 1.0 means white</para>
        /// </summary>
        public float Brightness
        {
            get
            {
                return _brightness;
            }
            set
            {
                // Out-of-range values are clamped to 0..1 rather than rejected.
                _brightness = Math.Max(0, Math.Min(1, value));
            }
        }

        /// <summary>
        /// Gets or sets the contrast of this picture.
        /// <para>range from 0.0 to 1.0</para>
        /// <para>0.0 means zero contrast, 0.5 means origin image, 1.0 means high contrast</para>
        /// </summary>
        public float Contrast
        {
            get
            {
                return _contrast;
            }
            set
            {
                _contrast = Math.Max(0, Math.Min(1, value));
            }
        }

        /// <summary>
        /// Gets or sets the brightness of this picture.
        /// <para>range from -100 to 100</para>
        /// <para>-100 means black, 0.0 means origin image, 100 means white</para>
        /// </summary>
        public float BrightnessInPercents
        {
            get
            {
                // Maps 0..1 onto -100..100. For example, 0.75 gives 50. Setting 150 gives 1.25,
                // which the Brightness setter clamps to 1.
                return (_brightness - 0.5f) * 200;
            }
            set
            {
                Brightness = value / 200 + 0.5f;
            }
        }

        /// <summary>
        /// Gets or sets the contrast of this picture.
        /// <para>range from -100 to 100</para>
        /// <para>-100 means zero contrast, 0.0 means origin image, 100 means high contrast</para>
        /// </summary>
        public float ContrastInPercents
        {
            get
            {
                // Same mapping as brightness, and values set beyond ±100 are clamped through the
                // Contrast setter.
                return (_contrast - 0.5f) * 200;
            }
            set
            {
                Contrast = value / 200 + 0.5f;
            }
        }

        /// <summary>
        /// Gets or sets the transparent color of this picture.
        /// </summary>
        public Color Transparent
        {
            get
            {
                return _transparent;
            }
            set
            {
                _transparent = value;
            }
        }

        /// <summary>
        /// Gets or sets the left end points coordinate of this picture.
        /// </summary>
        public double LeftClip
        {
            get
            {
                // Stored as a fraction and returned in image units. For example, a fraction of
                // 0.05 on an image 2000 wide gives 100. The setter caps the fraction at 1, the
                // whole width.
                return Math.Round(leftClipFraction * ImageSize.Width);
            }
            set
            {
                leftClipFraction = Math.Min(1, value / ImageSize.Width);
            }
        }

        /// <summary>
        /// Gets or sets the right end points coordinate of this picture.
        /// </summary>
        public double RightClip
        {
            get
            {
                return Math.Round(rightClipFraction * ImageSize.Width);
            }
            set
            {
                rightClipFraction = Math.Min(1, value / ImageSize.Width);
            }
        }

        /// <summary>
        /// Gets or sets the top end points coordinate of this picture.
        /// </summary>
        public double TopClip
        {
            get
            {
                return Math.Round(topClipFraction * ImageSize.Height);
            }
            set
            {
                topClipFraction = Math.Min(1, value / ImageSize.Height);
            }
        }

        /// <summary>
        /// Gets or sets the bottom end points coordinate of this picture.
        /// </summary>
        public double BottomClip
        {
            get
            {
                return Math.Round(bottomClipFraction * ImageSize.Height);
            }
            set
            {
                bottomClipFraction = Math.Min(1, value / ImageSize.Height);
            }
        }

        /// <summary>
        /// Gets the original width and height of this image.
        /// </summary>
        public SizeF ImageSize
        {
            get
            {
                // With no image, the shape's own rectangle stands in for the natural size, so the
                // clip properties still have a base to divide by.
                if (image == null)
                {
                    return new SizeF(Rectangle.Width, Rectangle.Height);
                }
                else
                {
                    return GetImageSize(image);
                }
            }
        }

        /// <summary>
        /// Gets or sets the file name of this picture.
        /// </summary>
        public string FileName
        {
            get
            {
                // A null file name is reported as an empty string, so callers never see null.
                if (_filename == null)
                {
                    return string.Empty;
                }
                return _filename;
            }
            set
            {
                _filename = value;
            }
        }

        /// <summary>
        /// Gets or sets the macro of this picture.
        /// </summary>
        public string Macro
        {
            get
            {
                if (_macro == null)
                {
                    return string.Empty;
                }
                return _macro;
            }
            set
            {
                _macro = value;
            }
        }

        internal override ShapeType ShapeKind
		{
			get
			{
				return ShapeType.PictureFrame;
			}
		}

		internal override AnchorType Anchor
		{
			get
			{
				return AnchorType.Picture;
			}
		}

        internal override bool HasText
        {
            get
            {
                return false;
            }
        }

        protected internal override IDictionary ParseProperties(IDictionary properties)
        {
            var ret = new Dictionary<ushort, int>();
            // The base class handles its own properties and returns the rest. This method takes
            // the picture-specific ones from those and returns whatever it does not recognise.
            properties = base.ParseProperties(properties);
            //parse properties
            foreach (ushort id in properties.Keys)
            {
                // value of option
                int value = (int)properties[id];
                // id of option
                int key = id & PropertyIdMask;
                // The id is masked with PropertyIdMask for matching, but unrecognised entries are
                // returned under their original unmasked id.
                switch (key)
                {
                    case 0x0100:    // Shape Top Crop
                        // Crops are stored as value/65535 and capped at 1. For example, 6554 gives
                        // about 0.1.
                        topClipFraction = Math.Min(1f, value / 65535f);
                        break;

                    case 0x0101:    // Shape Bottom Crop
                        bottomClipFraction = Math.Min(1f, value / 65535f);
                        break;

                    case 0x0102:    // Shape Left Crop
                        leftClipFraction = Math.Min(1f, value / 65535f);
                        break;

                    case 0x0103:    // Shape Right Crop
                        rightClipFraction = Math.Min(1f, value / 65535f);
                        break;

                    case 0x0104:    // Shape image
                        // The image reference is a 1-based index into Workbook.images. A value of
                        // 0 or one beyond the list leaves the image unset.
                        if (value > 0 && value <= Workbook.images.Count)
                        {
                            image = Workbook.images[value - 1];
                        }
                        break;

                    case 0x0107:    // Transparent
                        _transparent = Color.FromArgb(value);
                        break;

                    case 0x0108:    // Contrast
                        _contrast = DecodeContrast(value);
                        break;

                    case 0x0109:    // Brightness
                        // Zero means unchanged (0.5). For example, 16384 gives 0.75 and -16384
                        // gives 0.25. The value is not clamped here, unlike the Brightness setter.
                        _brightness = (float)(0.5 + value / 65536.0f);
                        break;

                    case 0x013F:    // Image flag
                        // Only the low byte decides the view type. Any value other than 4 or 6
                        // falls back to Auto.
                        switch (value & 0xff)
                        {
                            case 0x04:      //grayscale
                                _viewType = XLPictureViewType.GrayScale;
                                break;
                            case 0x06:      //blackWhite
                                _viewType = XLPictureViewType.BlackAndWhite;
                                break;
                            default:        //automatic
                                _viewType = XLPictureViewType.Auto;
                                break;
                        }
                        break;

                    default:
                        ret.Add(id, value);
                        break;
                }
            }
            return ret;
        }

        protected internal override void CreateProperties(IDictionary properties)
        {
            // Written 1-based to match ParseProperties. An image missing from Workbook.images
            // gives IndexOf -1 and so 0, which ParseProperties does not resolve to an image.
            properties.Add((ushort)0x0104, 1 + Workbook.images.IndexOf(image));
            // Only non-default values are emitted. An absent property reads back as the default:
            // no crop, no transparency, 0.5 contrast and brightness, and Auto view.
            if (topClipFraction > 0)
                properties.Add((ushort)0x0100, (int)Math.Round(topClipFraction * 65535.0));
            if (bottomClipFraction > 0)
                properties.Add((ushort)0x0101, (int)Math.Round(bottomClipFraction * 65535.0));
            if (leftClipFraction > 0)
                properties.Add((ushort)0x0102, (int)Math.Round(leftClipFraction * 65535.0));
            if (rightClipFraction > 0)
                properties.Add((ushort)0x0103, (int)Math.Round(rightClipFraction * 65535.0));
            if (_transparent != Color.Empty)
                properties.Add((ushort)0x0107, _transparent.ToArgb());
            if (_contrast != 0.5f)
                properties.Add((ushort)0x0108, EncodeContrast(_contrast));
            if (_brightness != 0.5f)
                properties.Add((ushort)0x0109, (int)Math.Round((_brightness - 0.5f) * 65536.0, 0));
            if (_viewType != XLPictureViewType.Auto)
            {
                // ParseProperties reads only the low byte of this value, so the view type lives in
                // that byte.
                var value = 0x00060000;
                if (_viewType == XLPictureViewType.GrayScale)
                {
                    value |= 0x0004;
                }
                else if (_viewType == XLPictureViewType.BlackAndWhite)
                {
                    value |= 0x0006;
                }
                properties.Add((ushort)0x013F, value);
            }
            // The base properties are added after the picture ones. Add throws if both ever use
            // the same id.
            base.CreateProperties(properties);
        }

        /// <summary>
        /// Converts pixels to twips at 1440 per inch. For example, 960 px at 96 dpi gives 14400
        /// twips. A resolution of 0 is treated as 96 dpi so the division stays defined.
        /// </summary>
        internal static Size GetImageSize(GrapeCity.Documents.Drawing.Image img)
        {
            var hResolution = img.HorizontalResolution; ;
            var vResolution = img.VerticalResolution;
            if (hResolution == 0)
            {
                hResolution = 96;
            }
            if (vResolution == 0)
            {
                vResolution = 96;
            }
            int physicalWidth = (int)Math.Round(img.Width * 1440.0 / hResolution);
            int physicalHeight = (int)Math.Round(img.Height * 1440.0 / vResolution);
            return new Size(physicalWidth, physicalHeight);
        }

        /// <summary>
        /// Same pixel-to-twip conversion as GetImageSize, using the bitmap's DPI and pixel size.
        /// </summary>
        internal static Size GetBitmapSize(GcBitmap img)
        {
            var hResolution = img.DpiX;
            var vResolution = img.DpiY;
            if (hResolution == 0)
            {
                hResolution = 96;
            }
            if (vResolution == 0)
            {
                vResolution = 96;
            }
            int physicalWidth = (int)Math.Round(img.PixelWidth * 1440.0 / hResolution);
            int physicalHeight = (int)Math.Round(img.PixelHeight * 1440.0 / vResolution);
            return new Size(physicalWidth, physicalHeight);
        }

        /// <summary>
        /// Maps the stored ratio (value/65536) onto 0..1 with 1.0 as the midpoint 0.5. Ratios below
        /// 1 scale linearly, so 0.5 gives 0.25. Ratios above 1 follow 1 - 1/(2r), so 2.0 gives
        /// 0.75. Int32.MaxValue stands for maximum contrast, 1.0.
        /// </summary>
        internal static float DecodeContrast(Int32 value)
        {
            if (value == Int32.MaxValue)
            {
                return 1.0f;
            }
            float ret = value / 65536.0f;
            if (ret == 1f)
            {
                ret = 0.5f;
            }
            else if (ret > 1f)
            {
                ret = 1 - 1f / (ret * 2f);
            }
            else if (ret < 1f)
            {
                ret = ret / 2f;
            }
            return ret;
        }

        /// <summary>
        /// Inverse of DecodeContrast. For example, 0.75 gives 1/(2-1.5) = 2, which is 131072, and
        /// 0.25 gives 0.5, which is 32768.
        /// </summary>
        internal static Int32 EncodeContrast(float value)
        {
            double ret = Math.Max(0, Math.Min(value, 1.0f));
            // Exactly 1 must be handled separately because 1/(2 - 2) would divide by zero. It is
            // written as Int32.MaxValue, which DecodeContrast maps back to 1.0.
            if (ret == 1f)
            {
                return Int32.MaxValue;
            }
            if (ret == 0.5f)
            {
                ret = 1.0f;
            }
            else if (ret > 0.5f)
            {
                ret = 1.0 / (2.0 - ret * 2);
            }
            else if (ret < 0.5f)
            {
                ret = ret * 2;
            }
            return (Int32)Math.Round(ret * 65536.0);
        }
    }
}
