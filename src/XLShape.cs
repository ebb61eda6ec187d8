/*
 * Holds the geometry, line, fill and shadow settings shared by every drawn sheet object, and
 * converts them to and from a dictionary of numeric drawing properties. ParseProperties consumes
 * the keys it knows into fields and returns the rest, so XLTextShape and XLCommentShape call the
 * base first and then handle only the leftover keys. CreateProperties runs the other way: each
 * subclass adds its own keys and then calls the base. Colors go through the owning book's palette
 * when the shape has a sheet with a book, and through the XLStyle palette otherwise, so the sheet
 * matters before parsing or writing. A few flag properties are kept unchanged from parsing and
 * written back exactly as read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace C1.Excel
{
    /// <summary>
    /// Class represents a base class for all drawn XLSheet objects including <see cref="XLCommentShape"/>s.
    /// </summary>
    public abstract class XLShape : ICloneable
    {
        /// <summary>
        /// Property keys are compared after masking with this value, so only the low 14 bits pick
        /// the case; key 0x4181 masks to 385 and is read as the fill color. The unmasked key is
        /// what goes into the leftover and backup dictionaries.
        /// </summary>
        internal const int PropertyIdMask = 0x3FFF;
        private const ushort RotationProperty = 4;
        private const ushort ProtectionFlagsProperty = 127;
        private const ushort FillColorProperty = 385;
        private const ushort FillOpacityProperty = 386;
        private const ushort FillBackColorProperty = 387;
        private const ushort FillFlagsProperty = 447;
        private const ushort LineColorProperty = 448;
        private const ushort LineWidthProperty = 459;
        private const ushort LineStyleProperty = 461;
        private const ushort LineDashStyleProperty = 462;
        private const ushort LineFlagsProperty = 511;
        private const ushort ShapeFlagsProperty = 831;
        /// <summary>
        /// OR-ed onto a palette index when a color is written; on read, masking with 0xffff drops
        /// it again. For example, index 10 is written as 0x0800000A and read back as 10.
        /// </summary>
        private const int ColorIndexFlag = 0x08000000;
        /// <summary>
        /// Full opacity, 1.0 on the same scale of 65536 per unit that rotation uses; an opacity
        /// equal to this is not written out.
        /// </summary>
        private const int DefaultOpacity = 65536;
        /// <summary>
        /// Line width is kept in twips but stored in drawing properties at 635 units per twip, so
        /// 20 twips become 12700.
        /// </summary>
        private const int EmuPerTwip = 635;
        private const int TransparentFillFlags = 0x110010;

        /// <summary>
        /// Set by ShapeCollection.Insert or by the sheet constructor; null on a detached shape,
        /// which switches color conversion to the XLStyle palette.
        /// </summary>
        internal XLSheet ownerSheet;

        /// <summary>
        /// Stays -1 until ShapeCollection.Insert gives the shape an id one above the highest id
        /// already in that collection.
        /// </summary>
        internal int shapeId;
        internal int rowIndex;
        internal int columnIndex;
        private PointF _startPoint;
        private PointF _endPoint;
        private object _tag;
        private float _rotation;
        private string _hyperlink;
        private SheetScope _placement;
        private int _lineWidth;
        private Color _lineColor;
        private XLShapeLineStyle _lineStyle;
        private XLShapeDashedLineStyle _lineDashStyle;
        private Color _fillColor;
        private Color _backColor;
        private int _fillOpacity;
        private int _fillFlag;
        private Color _shadowColor;
        private string _name;
        private string _alternateText;
        private byte[] _imageData;
        private BorderFlags _flags;
        /// <summary>
        /// -1 means no explicit class id, so ClassId derives one from the shape kind and anchor.
        /// </summary>
        private long _spid;
        /// <summary>
        /// Keeps protection, line flag and shape flag properties from ParseProperties under their
        /// original keys, so that CreateProperties can write them back unchanged.
        /// </summary>
        private Dictionary<ushort, int> _backupProps;
        private RecordEntry _objectData;
        
        private AnchorType _anchorType;

		/// <summary>
        /// Returns true if none of shape properties were set.
        /// </summary>
        public abstract bool IsEmpty { get; }

        internal abstract ShapeType ShapeKind { get; }
        internal abstract bool HasText { get; }

        /// <summary>
        /// Starts visible with default flags, transparent fill and back colors, black line and
        /// shadow, full opacity and no id. Anchor is virtual, so a subclass that overrides its
        /// getter, such as XLCommentShape, reports its own anchor whatever is stored here.
        /// </summary>
        internal XLShape()
        {
            _flags = BorderFlags.VisibleFlag | BorderFlags.DefaultFormattedFlag | 
                BorderFlags.HaveSpt | BorderFlags.HaveAnchor;
            _backupProps = new Dictionary<ushort, int>();
            Anchor = AnchorType.Default;
            
            _fillColor = Color.Transparent;
            _backColor = Color.Transparent;

            _shadowColor = Color.Black;
            _lineColor = Color.Black;
            _fillOpacity = DefaultOpacity;
            _spid = -1;

            shapeId = -1;
        }

        internal XLShape(XLSheet sheet) : this()
        {
            ownerSheet = sheet;
        }
        
        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Creates a copy of the XLShape.
        /// </summary>
        /// <returns>Copy of this XLShape.</returns>
        public XLShape Clone()
        {
            return Clone(null);
        }
        /// <summary>
        /// MemberwiseClone copies fields shallowly, so the backup property dictionary, image bytes,
        /// object data record and tag are shared with the original. The clone keeps the original id
        /// but is attached to the given sheet, or to none when called through the public Clone;
        /// ShapeCollection.Insert then replaces the id if it already exists in the target
        /// collection.
        /// </summary>
        internal virtual XLShape Clone(XLSheet sheet)
        {
            XLShape shape = (XLShape)MemberwiseClone();
            shape.ownerSheet = sheet;
            return shape;
        }
        
        /// <summary>
        /// Gets the unique Id of a shape. Returns -1 for a shape that has not yet been added to a sheet.
        /// </summary>
        public int Id
        {
            get { return shapeId; }
        }

        /// <summary>
        /// Gets or sets the row the shape is anchored to.
        /// </summary>
        public int Row
        {
            get
            {
                return rowIndex;
            }
            set
            {
                // Negative rows are clamped to zero, so -3 is stored as 0; Column below does the
                // same.
                rowIndex = Math.Max(0, value);
            }
        }

        /// <summary>
        /// Gets or sets the column the shape is anchored to.
        /// </summary>
        public int Column
        {
            get
            {
                return columnIndex;
            }
            set
            {
                columnIndex = Math.Max(0, value);
            }
        }

        /// <summary>
        /// Returns sheet the shape belongs to.
        /// </summary>
        public XLSheet Sheet
        {
            get
            {
                return ownerSheet;
            }
        }

        /// <summary>
        /// Returns instance of C1XLBook the shape belongs to.
        /// </summary>
        public C1XLBook Workbook
        {
            get
            {
                // Null for a shape not yet on a sheet, or for one whose sheet has no book.
                return ownerSheet == null ? null : ownerSheet.Book;
            }
        }
        
        /// <summary>
        /// Gets or sets the rectangle that defines location and size of the shape.
        /// </summary>
        public RectangleF Rectangle
        {
            get
            {
                // Normalizes the two corners, so the result always has a non-negative width and
                // height even when the end point lies above or left of the start. For example,
                // start (10,20) and end (4,5) give X 4, Y 5, width 6, height 15.
                var point = new PointF(Math.Min(_startPoint.X, _endPoint.X), Math.Min(_startPoint.Y, _endPoint.Y));
                float height = Math.Abs(_startPoint.Y - _endPoint.Y);
                float width = Math.Abs(_startPoint.X - _endPoint.X);
                return new RectangleF(point.X, point.Y, width, height);
            }
            set
            {
                // Compares against the normalized rectangle, then stores X,Y as the start and
                // Right,Bottom as the end without normalizing. XLCommentShape passes a width and
                // height of -1 by default, so (0,0,-1,-1) stores end (-1,-1) and reads back as X
                // -1, Y -1, width 1, height 1.
                if (value != Rectangle)
                {
                    _startPoint = new PointF(value.X, value.Y);
                    _endPoint = new PointF(value.Right, value.Bottom);
                }
            }
        }

        /// <summary>
        /// Rotation of the shape in degrees.
        /// </summary>
        public float Rotation
        {
            get
            {
                return _rotation;
            }
            set
            {
                _rotation = value;
            }
        }

        /// <summary>
        /// Gets or sets the weight of shape's outline in TWIPs.
        /// </summary>
        public int LineWidth
        {
            get
            {
                return _lineWidth;
            }
            set
            {
                _lineWidth = value;
            }
        }

        /// <summary>
        /// Gets or sets the color of shape's outline.
        /// </summary>
        public Color LineColor
        {
            get
            {
                return _lineColor;
            }
            set
            {
                _lineColor = value;
            }
        }

        /// <summary>
        /// Gets or sets the style of shape's outline.
        /// </summary>
        public XLShapeLineStyle LineStyle
        {
            get
            {
                return _lineStyle;
            }
            set
            {
                _lineStyle = value;
            }
        }

        /// <summary>
        /// Gets or sets the dash pattern of shape's outline.
        /// </summary>
        public XLShapeDashedLineStyle DashedLineStyle
        {
            get
            {
                return _lineDashStyle;
            }
            set
            {
                _lineDashStyle = value;
            }
        }

        internal Color FillColor
        {
            get
            {
                return _fillColor;
            }
            set
            {
                _fillColor = value;
            }
        }

        internal Color ShadowColor
        {
            get
            {
                return _shadowColor;
            }
            set
            {
                _shadowColor = value;
            }
        }

        internal Color BackColor
        {
            get
            {
                return _backColor;
            }
            set
            {
                // A transparent back color sets the fill flags that CreateProperties writes, and
                // any other color sets them to 0 so that no flag property is written. Assigning a
                // back color after parsing therefore replaces the parsed flags.
                _fillFlag = XLStyle.IsTransparent(value) ? TransparentFillFlags : 0;
                _backColor = value;
            }
        }

        internal int Opacity
        {
            get
            {
                return _fillOpacity;
            }
            set
            {
                // Clamped to the range 0 to 65536, so 70000 becomes 65536 and -5 becomes 0.
                // ParseProperties assigns the field directly and does not pass through this
                // setter.
                _fillOpacity = Math.Max(0, Math.Min(value, DefaultOpacity));
            }
        }

        /// <summary>
        /// Gets or sets the Uri string that will be opened when user click on a shape.
        /// </summary>
        public string Hyperlink
        {
            get
            {
                return _hyperlink != null ? _hyperlink : String.Empty;
            }
            set
            {
                _hyperlink = value;
            }
        }

        /// <summary>
        /// Gets or sets the top-left corner of the shape.
        /// </summary>
        public PointF StartPoint
        {
            get
            {
                return _startPoint;
            }
            // Internal so that outside code moves the shape through Rectangle, which sets both
            // corners together.
            internal set
            {
                _startPoint = value;
            }
        }

        /// <summary>
        /// Gets or sets the bottom-right corner of the shape.
        /// </summary>
        public PointF EndPoint
        {
            get
            {
                return _endPoint;
            }
            internal set
            {
                _endPoint = value;
            }
        }

        internal object Tag
        {
            get
            {
                return _tag;
            }
            set
            {
                _tag = value;
            }
        }

		internal virtual AnchorType Anchor
        {
            get
            {
                return _anchorType;
            }
            set
            {
                _anchorType = value;
            }
        }

        internal string Name
        {
            get
            {
                return _name != null ? _name : String.Empty;
            }
            set
            {
                _name = value;
            }
        }

        internal string AlternateText
        {
            get
            {
                return _alternateText != null ? _alternateText : String.Empty;
            }
            set
            {
                _alternateText = value;
            }
        }

        internal SheetScope Placement
        {
            get
            {
                return _placement;
            }
            set
            {
                _placement = value;
            }
        }

        internal RecordEntry ObjectData
        {
            get
            {
                return _objectData;
            }
            set
            {
                _objectData = value;
            }
        }

        internal byte[] ImageData
        {
            get
            {
                return _imageData;
            }
            set
            {
                _imageData = value;
            }
        }

        internal BorderFlags Options
        {
            get
            {
                return _flags;
            }
            set
            {
                _flags = value;
            }
        }

        internal long ClassId
        {
            get
            {
                // An explicitly assigned id wins; assigning -1 returns to the kind-based values
                // below.
                if (_spid != -1)
                {
                    return _spid;
                }

                switch (ShapeKind)
                {
                    case ShapeType.Rectangle:
                    case ShapeType.RoundRectangle:
                    case ShapeType.TextBox:
                        // Comment-anchored rectangles and text boxes report 0, and other anchors
                        // report a fixed value. Shape kinds not listed here share the default at
                        // the end.
                        return Anchor == AnchorType.Comment ? 0 : 96906900442913604;

                    case ShapeType.PictureFrame:
                        return 19860828;

                    default:
                        return 19859168;
                }
            }
            set
            {
                _spid = value;
            }
        }

        #region Support methods
        /// <summary>
        /// Fills properties hash table from data of escher drawing records.
        /// </summary>
        /// <param name="properties">Properties from OfficeArt records.</param>
        protected internal virtual IDictionary ParseProperties(IDictionary properties)
        {
            // Every key whose masked id matches a case is consumed into a field, and all other
            // keys are returned in this new dictionary to the caller. Each value is cast to int,
            // so the input must hold boxed ints.
            Dictionary<UInt16, int> rest = new Dictionary<UInt16, int>();
            foreach (UInt16 key in properties.Keys)
            {
                int value = (int)properties[key];
                switch (key & PropertyIdMask)
                {
                    case RotationProperty:
                        // Rotation arrives scaled by 65536, so 5898240 becomes 90 degrees;
                        // CreateProperties multiplies back with rounding.
                        _rotation = value / 65536F;
                        break;
                    
                    case FillColorProperty:
                        // This exact value is replaced by XLStyle.InfoBackgroundIndex before the
                        // low 16 bits are taken as a palette index.
                        if (value == 0x00E1FFFF)
                        {
                            value = XLStyle.InfoBackgroundIndex;
                        }
                        // Uses the book's palette when the shape is on a sheet with a book and
                        // XLStyle's otherwise; the low 16 bits drop the index flag added on write.
                        _fillColor = Sheet == null || Sheet.Book == null ?
                            XLStyle.ColorFromIndex(value & 0xffff) : Sheet.Book.IndexToColor(value & 0xffff);
                        break;
                    
                    case FillOpacityProperty:
                        _fillOpacity = value & 0xffff;
                        break;
                    
                    case FillBackColorProperty:
                        if (value == 0x00E1FFFF)
                        {
                            value = XLStyle.InfoBackgroundIndex;
                        }
                        _backColor = Sheet == null || Sheet.Book == null ?
                            XLStyle.ColorFromIndex(value & 0xffff) : Sheet.Book.IndexToColor(value & 0xffff);
                        break;

                    case FillFlagsProperty:
                        // Stored as read, including any value that the BackColor setter would
                        // produce; written back whenever it is nonzero.
                        _fillFlag = value;
                        break;

                    case LineColorProperty:
                        _lineColor = Sheet == null || Sheet.Book == null ? 
                            XLStyle.ColorFromIndex(value & 0xffff) : Sheet.Book.IndexToColor(value & 0xffff);
                        break;

                    case LineWidthProperty:
                        // Converted to twips with rounding, so 12700 becomes 20 and 1000 becomes
                        // 2, since 1000 / 635 is about 1.57.
                        _lineWidth = (int)Math.Round(value / (float)EmuPerTwip);
                        break;

                    case LineStyleProperty:
                        // Cast without a range check, so an unknown number becomes an undefined
                        // enum value that CreateProperties writes back as the same int.
                        _lineStyle = (XLShapeLineStyle)value;
                        break;

                    case LineDashStyleProperty:
                        _lineDashStyle = (XLShapeDashedLineStyle)value;
                        break;

                    case ProtectionFlagsProperty:
                    case LineFlagsProperty:
                    case ShapeFlagsProperty:
                        // Only the first value seen for a given original key is kept, and these
                        // keys never reach the returned dictionary.
                        if (!_backupProps.ContainsKey(key))
                        {
                            _backupProps.Add(key, value);
                        }
                        break;

                    default:
                        rest.Add(key, value);
                        break;
                }
            }
            return rest;
        }

        /// <summary>
        /// Fills properties hash table with data from properties in the shape.
        /// </summary>
        /// <param name="properties"></param>
        protected internal virtual void CreateProperties(IDictionary properties)
        {
            // Writes only values that differ from the constructor defaults, so a shape left at
            // those values adds nothing here. Keys are added after any that a subclass adds before
            // calling this method.
            if (_rotation != 0f)
            {
                // Multiplies back by 65536 and rounds, so 90 degrees becomes 5898240.
                properties.Add(RotationProperty, (int)Math.Round(_rotation * 65536));
            }
            // Color equality compares how a color was created as well as its ARGB value, so a
            // transparent color built from ARGB values still counts as set and is written.
            if (_fillColor != Color.Transparent)
            {
                // Converts through the book's palette when the shape is attached and through
                // XLStyle otherwise, then tags the index with ColorIndexFlag.
                int color = Sheet != null && Sheet.Book != null ? 
                    Sheet.Book.ColorToIndex(_fillColor) : XLStyle.IndexFromColor(_fillColor);
                properties.Add(FillColorProperty, color | ColorIndexFlag);
            }
            if (_fillOpacity != DefaultOpacity)
            {
                properties.Add(FillOpacityProperty, _fillOpacity);
            }
            if (_backColor != Color.Transparent)
            {
                int color = Sheet != null && Sheet.Book != null ?
                    Sheet.Book.ColorToIndex(_backColor) : XLStyle.IndexFromColor(_backColor);
                properties.Add(FillBackColorProperty, color | ColorIndexFlag);
            }
            if (_fillFlag != 0)
            {
                properties.Add(FillFlagsProperty, _fillFlag);
            }
            // Black is the default line color and is not written; the equality rule of the fill
            // test applies here too.
            if (_lineColor != Color.Black)
            {
                int color = Sheet != null && Sheet.Book != null ?
                    Sheet.Book.ColorToIndex(_lineColor) : XLStyle.IndexFromColor(_lineColor);
                properties.Add(LineColorProperty, color | ColorIndexFlag);
            }
            // Width, style and dash pattern are written only for a positive width. The style is
            // also skipped when it is 0, while the dash pattern is written even when 0; a width of
            // 20 twips is stored as 12700.
            if (_lineWidth > 0)
            {
                properties.Add(LineWidthProperty, _lineWidth * EmuPerTwip);
            }
            if (_lineWidth > 0 && _lineStyle != 0)
            {
                properties.Add(LineStyleProperty, (int)_lineStyle);
            }
            if (_lineWidth > 0)
            {
                properties.Add(LineDashStyleProperty, (int)_lineDashStyle);
            }

            // Backed-up flag properties from parsing are written last, under their original
            // unmasked keys.
            if (_backupProps.Count > 0)
            {
                foreach (ushort propertyId in _backupProps.Keys)
                {
                    properties.Add(propertyId, _backupProps[propertyId]);
                }
            }
        }
		#endregion
    }
}
