using System;
using System.Collections;
using System.Collections.Generic;

namespace C1.Excel
{
    /// <summary>
    /// Represent a base class for text shape types.
    /// </summary>
    public abstract class XLTextShape : XLShape
    {
        private const int _RtfRunLength = 8; // number of bytes per rich text run

        /// <summary>
        /// Property ids of the text options. ParseProperties compares them after masking the key
        /// with PropertyIdMask.
        /// </summary>
        private const ushort TextIdProperty = 128;
        private const ushort TextLeftProperty = 129;
        private const ushort TextTopProperty = 130;
        private const ushort TextRightProperty = 131;
        private const ushort TextBottomProperty = 132;
        private const ushort TextWrapProperty = 133;
        private const ushort TextScaleProperty = 134;
        private const ushort TextBidirectionalProperty = 139;
        private const ushort TextFlagsProperty = 191;
        /// <summary>
        /// TextFlags is written for every shape. TextToFitFlags differs from it only by 0x8 and is
        /// the only value read back as TextToFit.
        /// </summary>
        private const int TextFlags = 0x80000;
        private const int TextToFitFlags = 0x80008;
       
        private string _text;
        private int _version;
        private Stack<ParsedToken> _richTextStack;
        private byte? _pad;

        private XLTextOrientation _orientation;
        private XLHorizTextAlign _halign;
        private XLVertTextAlign _valign;
        private bool _locked;
        private bool _wrap;
        private float _textScale;
        private int _textId;
        private int _bidirectional;
        private bool _textToFit;
        private int _ileftMargin;
        private int _irightMargin;
        private int _itopMargin;
        private int _ibottomMargin;

        internal XLTextShape()
        {
            Init();
        }

        internal XLTextShape(XLSheet sheet) : base(sheet)
        {
            Init();
        }

        /// <summary>
        /// Both constructors apply these defaults: bidirectional value 2, scale 1, locked, and
        /// left/top alignment. Because 2 is positive, CreateProperties writes the bidirectional
        /// property unless it is changed.
        /// </summary>
        private void Init()
        {
            Bidirectional = 2;
            TextScale = 1F;
            Locked = true;
            HorizAlign = XLHorizTextAlign.Left;
            VertAlign = XLVertTextAlign.Top;
        }

        /// <summary>
        /// Rich text tokens are cloned only when the stack is non-empty and the target sheet has a
        /// book, because CloneFor re-binds each token to that book.
        /// </summary>
        internal override XLShape Clone(XLSheet sheet)
        {
            XLTextShape shape = (XLTextShape)base.Clone(sheet);
            if (_richTextStack != null && _richTextStack.Count > 0 && sheet != null && sheet.Book != null)
            {
                shape._version = _version;
                shape._richTextStack = new Stack<ParsedToken>();
                foreach (ParsedToken rt in _richTextStack.ToArray())
                {
                    shape._richTextStack.Push(rt.CloneFor(sheet.Book));
                }
                shape._pad = _pad;
            }
            return shape;
        }
        
        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        public string Text
        {
            get
            {
                // Never returns null; unset text reads as empty.
                return _text != null ? _text : String.Empty;
            }
            set
            {
                _text = value;
            }
        }

        /// <summary>
        /// Gets or sets the orientation of the text in the shape.
        /// </summary>
        public XLTextOrientation Orientation
        {
            get
            {
                return _orientation;
            }
            set
            {
                _orientation = value;
            }
        }

        /// <summary>
        /// Gets or sets the horizontal alignment of the text within the shape.
        /// </summary>
        public XLHorizTextAlign HorizAlign
        {
            get
            {
                return _halign;
            }
            set
            {
                _halign = value;
            }
        }

        /// <summary>
        /// Gets or sets the vertical alignment of the text within the shape.
        /// </summary>
        public XLVertTextAlign VertAlign
        {
            get
            {
                return _valign;
            }
            set
            {
                _valign = value;
            }
        }
   
        /// <summary>
        /// Gets or sets a Boolean value that specifies whether the shape is locked for editing.
        /// </summary>
        public bool Locked
        {
            get
            {
                return _locked;
            }
            set
            {
                _locked = value;
            }
        }

        /// <summary>
        /// Gets or sets a Boolean value that specifies whether the text is wrapped at the right side of the shape.
        /// </summary>
        public bool Wrapped
        {
            get
            {
                return _wrap;
            }
            set
            {
                _wrap = value;
            }
        }

        /// <summary>
        /// Gets or sets the zoom factor that will be applied to the text when rendering the shape.
        /// </summary>
        public float TextScale
        {
            get
            {
                return _textScale;
            }
            set
            {
                _textScale = value;
            }
        }

        /// <summary>
        /// Gets or sets a on off flag that inidcates if the TXOPEN record contains the monodirectional, true 
        /// bidirectional control strings. When <b> TextId</b> is zero , the bidirectoinal state of the textbox is unknown. 
        /// When <b>TextId</b> is nonzero , this <b>TextId</b> should be used instead of the bidirectional control strings.
        /// This should only be used when <b>TextId</b> is zero .
        /// </summary>
        public int TextId
        {
            get
            {
                return _textId;
            }
            set
            {
                _textId = value;
            }
        }

        /// <summary>
        /// Gets or sets which control string should be placed at the beginning to force the text explicitly to be left-to-right or right-to-left when <b>TextId</b> is 0;
        /// ignored unless <b>TextId</b> is 0.
        /// </summary>
        public int Bidirectional
        {
            get
            {
                return _bidirectional;
            }
            set
            {
                _bidirectional = value;
            }
        }

        /// <summary>
        /// Gets or sets a Boolean value that specifies whether the text will be resized or not when resizing the shape.
        /// </summary>
        public bool TextToFit
        {
            get
            {
                return _textToFit;
            }
            set
            {
                _textToFit = value;
            }
        }

        /// <summary>
        /// Gets or sets the size of the left text inset within the shape.
        /// </summary>
        public int LeftMargin
        {
            get
            {
                return _ileftMargin;
            }
            set
            {
                _ileftMargin = value;
            }
        }

        /// <summary>
        /// Gets or sets the size of the right text inset within the shape.
        /// </summary>
        public int RightMargin
        {
            get
            {
                return _irightMargin;
            }
            set
            {
                _irightMargin = value;
            }
        }

        /// <summary>
        /// Gets or sets the size of the top text inset within the shape.
        /// </summary>
        public int TopMargin
        {
            get
            {
                return _itopMargin;
            }
            set
            {
                _itopMargin = value;
            }
        }

        /// <summary>
        /// Gets or sets the size of the bottom text inset within the shape.
        /// </summary>
        public int BottomMargin
        {
            get
            {
                return _ibottomMargin;
            }
            set
            {
                _ibottomMargin = value;
            }
        }


        #region Support Methods

        /// <summary>
        /// Fills properties hash table from data of escher drawing records.
        /// </summary>
        /// <param name="properties">Properties from OfficeArt records.</param>
        protected internal override IDictionary ParseProperties(IDictionary properties)
        {
            Dictionary<ushort, int> rest = new Dictionary<ushort, int>();
            
            // Only the entries returned by the base call are examined here. Keys not handled below
            // are passed on in the returned dictionary under their original, unmasked key.
            properties = base.ParseProperties(properties);
            foreach (ushort key in properties.Keys)
            {
                // Values must be boxed ints, since any other type makes this cast throw
                // InvalidCastException.
                int value = (int)properties[key];
                // The mask strips flag bits from the key so it can match the bare property ids.
                switch (key & PropertyIdMask)
                {
                    case TextIdProperty:
                        TextId = value;
                        break;
                    
                    case TextTopProperty:
                        TopMargin = value;
                        break;
                    
                    case TextBottomProperty:
                        BottomMargin = value;
                        break;
                    
                    case TextLeftProperty:
                        LeftMargin = value;
                        break;
                    
                    case TextRightProperty:
                        RightMargin = value;
                        break;
                    
                    case TextWrapProperty:
                        Wrapped = value != 0;
                        break;
                    
                    case TextScaleProperty:
                        // The scale is 16.16 fixed point, so 65536 reads as 1.0 and 98304 reads as
                        // 1.5.
                        TextScale = value / 65536F;
                        break;
                    
                    case TextBidirectionalProperty:
                        Bidirectional = value;
                        break;
                    
                    case TextFlagsProperty:
                        // Only the exact value 0x80008 turns this on; any other flags value reads
                        // as false.
                        TextToFit = value == TextToFitFlags;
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
        protected internal override void CreateProperties(IDictionary properties)
        {
            // The flags property is always written. The others are written only when they differ
            // from a default, so zero or negative margins, a TextId of 0, a scale of exactly 1 and
            // a bidirectional value of 0 or less are left out.
            properties.Add(TextFlagsProperty,
                TextToFit ? TextToFitFlags : TextFlags);
            if (TextId > 0)
            {
                properties.Add(TextIdProperty, TextId);
            }
            if (TopMargin > 0)
            {
                properties.Add(TextTopProperty, TopMargin);
            }
            if (BottomMargin > 0)
            {
                properties.Add(TextBottomProperty, BottomMargin);
            }
            if (LeftMargin > 0)
            {
                properties.Add(TextLeftProperty, LeftMargin);
            }
            if (RightMargin > 0)
            {
                properties.Add(TextRightProperty, RightMargin);
            }
            if (Wrapped)
            {
                properties.Add(TextWrapProperty, 1);
            }
            if (TextScale != 1F)
            {
                // The scale is written back as 16.16 fixed point, so 1.5 becomes 98304. The cast
                // drops any fraction finer than 1/65536.
                properties.Add(TextScaleProperty, (int)(TextScale * 65536));
            }
            if (Bidirectional > 0)
            {
                properties.Add(TextBidirectionalProperty, Bidirectional);
            }

            // The base properties are added after the text ones.
            base.CreateProperties(properties);
        }

        /// <summary>
        /// Reads a text object record. Fields are read in record order, so the reads whose results
        /// are discarded must stay to keep later fields aligned.
        /// </summary>
        internal void ReadTextRecord(BiffReader reader)
        {
            ushort options = reader.ReadUInt16();
            // Option bits 1-3 hold the horizontal alignment, bits 4-6 the vertical alignment, and
            // bit 9 the locked flag. For example, 0x0216 gives horizontal 3, vertical 1, locked.
            HorizAlign = (XLHorizTextAlign)((short)((options & (0xE)) >> 1));
            VertAlign = (XLVertTextAlign)((short)((options & (0x70)) >> 4));
            Locked = (options & 0x200) != 0;
            Orientation = (XLTextOrientation)(short)reader.ReadUInt16();
            // Three 16-bit fields are skipped.
            reader.ReadUInt16();
            reader.ReadUInt16();
            reader.ReadUInt16();
            int cchText = reader.ReadUInt16();
            int cbRuns = reader.ReadUInt16();
            // A 32-bit field is skipped before the characters.
            reader.ReadInt32();
            // An empty text reads no characters.
            string text = cchText > 0 ? reader.ReadStringOfLength(cchText) : String.Empty;

            RtfConverter converter = new RtfConverter(Workbook);
            if (cbRuns > 0)
            {
                // The run block must hold a whole number of 8-byte runs, and a bad length throws
                // before any run is read. For example, 24 bytes give 3 runs.
                if (cbRuns % _RtfRunLength != 0)
                {
                    throw new FormatException(
                        String.Format(ExceptionMessages.BadFormatRunLength, cbRuns));
                }

                for (int i = 0; i < cbRuns / _RtfRunLength; i++)
                {
                    // Each run holds the character position where a font starts, then the font
                    // index, then 4 unused bytes.
                    int charIndex = reader.ReadUInt16();
                    int fontIndex = reader.ReadUInt16();
                    reader.ReadInt32();
                    converter.FontIndexes.Add(charIndex, fontIndex);
                }
            }

            // Text ends up holding the converter's Rtf output, built from the characters and the
            // font runs, rather than the plain characters.
            converter.PlainText = text;
            _text = converter.Rtf;
        }
        #endregion
    }
}
