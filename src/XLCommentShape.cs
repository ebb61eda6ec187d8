using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace C1.Excel
{
    /// <summary>
    /// Represents a shape that contains either simple text stored in a cell or a reference to a note that is displayed on the Drawings layer.
    /// </summary>
    public class XLCommentShape : XLTextShape
    {
        private const ushort ConnectionSiteTypeProperty = 344;
        private const ushort ShadowColorProperty = 513;
        private const ushort ShadowFlagsProperty = 575;
        private const ushort GroupFlagsProperty = 959;
        private const int HiddenPropertyFlags = 0x20002;
        private const int ShadowFlagsValue = 0x30003;

        private bool _visible;
        private List<RecordEntry> _fragments = new List<RecordEntry>();
        private XLShape _parent;

        /// <summary>
        /// Initializes a new instance of the <see cref="XLCommentShape"/> class.
        /// </summary>
        /// <param name="text">Text of comment.</param>
        /// <param name="x">Starting X-coordinate of shape.</param>
        /// <param name="y">Starting Y-coordinate of shape.</param>
        public XLCommentShape(string text, int x, int y) : this(text, x, y, -1, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLCommentShape"/> class.
        /// </summary>
        /// <param name="text">Text of comment.</param>
        /// <param name="x">Starting X-coordinate of shape.</param>
        /// <param name="y">Starting Y-coordinate of shape.</param>
        /// <param name="width">Shape width.</param>
        /// <param name="height">Shape height.</param>
        public XLCommentShape(string text, int x, int y, int width, int height)
        {
            // The shorter constructors pass -1 for width and height.
            Rectangle = new Rectangle(x, y, width, height);
            Text = text;
            
            Init();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLCommentShape"/> class.
        /// </summary>
        /// <param name="text">Text of comment.</param>
        /// <param name="rc">Rectangle that determines size and location of new shape.</param>
        public XLCommentShape(string text, Rectangle rc) : this(text, rc.X, rc.Y, rc.Width, rc.Height)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XLCommentShape"/> class.
        /// </summary>
        /// <param name="text">Text of comment.</param>
        public XLCommentShape(string text) : this(text, 0, 0, -1, -1)
        {
        }

        internal XLCommentShape(XLSheet sheet, string text) : base(sheet)
        {
            Text = text;
            
            Init();
        }

        /// <summary>
        /// New comment shapes start hidden, with a black shadow and light yellow fill and
        /// background, sized to fit their text.
        /// </summary>
        private void Init()
        {
            base.ShadowColor = Color.Black;
            FillColor = XLStyle.ToIndexedColor(Color.LightYellow);
            BackColor = XLStyle.ToIndexedColor(Color.LightYellow);
            TextToFit = true;
            Visible = false;
        }

        /// <summary>
        /// Checks if comment is empty, that is, does not contain text.
        /// </summary>
        public override bool IsEmpty
        {
            get
            {
                return String.IsNullOrEmpty(Text);
            }
        }

        /// <summary>
        /// Gets or sets a Boolean value that specifies whether the cell comment is visible.
        /// </summary>
        public bool Visible
        {
            get
            {
                return _visible;
            }
            set
            {
                _visible = value;
            }
        }
        internal override ShapeType ShapeKind
        {
            get
            {
                return ShapeType.TextBox;
            }
        }
        internal override AnchorType Anchor
        {
            get
            {
                return AnchorType.Comment;
            }
        }
        internal override bool HasText
        {
            get
            {
                return true;
            }
        }
        internal List<RecordEntry> Fragments
        {
            get
            {
                return _fragments;
            }
        }
        internal XLShape Parent
        {
            get
            {
                return _parent;
            }
            set
            {
                _parent = value;
            }
        }

        #region Support methods

        /// <summary>
        /// Fills properties hash table from data of escher drawing records.
        /// </summary>
        /// <param name="properties">Properties from OfficeArt records.</param>
        protected internal override IDictionary ParseProperties(IDictionary properties)
        {
            // Only properties not consumed below are returned, so callers receive what this shape
            // did not handle.
            Dictionary<ushort, int> rest = new Dictionary<ushort, int>();
            
            properties = base.ParseProperties(properties);
            foreach (ushort key in properties.Keys)
            {
                int value = (int)properties[key];
                // The key is masked before matching, so extra bits in a stored key do not prevent
                // a match.
                switch (key & PropertyIdMask)
                {
                    case ShadowColorProperty:
                        base.ShadowColor = Color.FromArgb(value);
                        break;
                    
                    case GroupFlagsProperty:
                        // Any value other than HiddenPropertyFlags marks the comment as visible.
                        Visible = value != HiddenPropertyFlags;
                        break;
                    
                    case ConnectionSiteTypeProperty:
                    case ShadowFlagsProperty:
                        break;
                    
                    default:
                        // The unmasked key is kept, so the returned entry matches what was read.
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
        protected internal override void CreateProperties(IDictionary properties)
        {
            properties.Add(
                GroupFlagsProperty, 
                HiddenPropertyFlags);
            properties.Add(
                ShadowFlagsProperty, 
                ShadowFlagsValue);
            // The alpha channel is dropped: Color.Black (ARGB 0xFF000000) is stored as 0.
            properties.Add(ShadowColorProperty, base.ShadowColor.ToArgb() & 0xffffff);
            properties.Add(ConnectionSiteTypeProperty, 0);

            // The base entries are added after the comment-specific ones.
            base.CreateProperties(properties);
        }
        #endregion
    }
}
