/*
 * Converts between RTF and the form the book's cells use: plain text plus FontIndexes, a map from
 * character offsets to indexes in the book's font table. Assigning Rtf parses it into PlainText
 * and FontIndexes, and assigning PlainText rebuilds RTF from those two. Parsing moves one cursor,
 * position, over the rtf buffer. ReadChar, PeekChar, MatchKeyword, ReadNumber, ReadText and
 * TryReadEscape each leave that cursor just past what they consumed, or put it back on a failed
 * match. The charset and unicodeSkip fields carry state between these readers and the writer.
 * FontIndexes must be filled before PlainText is set, because the setter rebuilds at once and
 * produces no RTF while the map is empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Globalization;
using C1.Excel;

/// <summary>
/// Holds one rich text value at a time: each Rtf or PlainText assignment replaces the buffers.
/// Fonts met while parsing that match no entry in the book's font table are appended to that table.
/// </summary>
internal class RtfConverter
{
    /// <summary>
    /// Maps each plain-text offset where the character format changes to an index in
    /// book.fontTable. ParseRtf adds keys in rising offset order, and BuildRtf inserts codes at
    /// each key in the order it enumerates them.
    /// </summary>
    private Dictionary<int, int> fontIndexes = new Dictionary<int, int>();

    /// <summary>
    /// Replaced while parsing by the culture built from a \lang, \langfe or \deflang identifier. If
    /// that identifier cannot be turned into a culture, the current UI culture is used instead.
    /// </summary>
    private CultureInfo culture = CultureInfo.CurrentCulture;

    /// <summary>
    /// Holds the assigned RTF while parsing and the generated RTF after BuildRtf. It is null after
    /// a build that had no runs or no text, and the Rtf getter then falls back to PlainText.
    /// </summary>
    private StringBuilder rtf;

    private C1XLBook book;

    /// <summary>
    /// Null until text is parsed or assigned; the PlainText getter turns null into an empty string.
    /// </summary>
    private string plainText;

    /// <summary>
    /// Charset of the font most recently selected: set from \fcharset while reading the font table,
    /// then again at each \f reference in the text. TryReadEscape decodes \' bytes with GetEncoding
    /// of this value, and EscapeChar encodes characters 128 to 255 with it.
    /// </summary>
    private byte charset;

    /// <summary>
    /// Read cursor into rtf, shared by every reader method. ParseRtf resets it to 0 before each
    /// pass.
    /// </summary>
    private int position;

    private bool hasParagraph;

    private byte unicodeSkip = 0;

    private class RtfCharFormat
    {
        private string fontName;
        private float fontSize;
        private Color textColor;
        private bool bold;
        private bool italic;
        private byte script;
        private bool strikeout;
        private byte underline;
        private byte charset;

        public RtfCharFormat() 
        { 
            FontName = "Arial"; 
            FontSize = 10; 
            TextColor = XLStyle.ToIndexedColor(Color.Black); 
            Bold = false; 
            Italic = false; 
            Script = 0; 
            Strikeout = false; 
            Underline = 0; 
            // XLFont carries no charset, so formats built from a font keep this 0. Equals compares
            // Charset, so a parsed format can only match a book font while its own Charset is 0.
            Charset = 0; 
        }

        public RtfCharFormat(XLFont font) 
            : this()
        {
            FontName = font.FontName; 
            FontSize = font.FontSize; 
            Bold = font.Bold; 
            Italic = font.Italic; 
            Script = (byte)font.Script; 
            Strikeout = font.Strikeout; 
            Underline = (byte)font.Underline;
            if (font.Underline == XLUnderlineStyle.Single && Underline == 0)
            {
                Underline = 1;
            }
            TextColor = font.Color;
        }

        public string FontName
        {
            get
            {
                return this.fontName;
            }
            set
            {
                this.fontName = value;
            }
        }

        public float FontSize { get => this.fontSize; set => this.fontSize = value; }
        public Color TextColor { get => this.textColor; set => this.textColor = value; }
        public bool Bold { get => this.bold; set => this.bold = value; }
        public bool Italic { get => this.italic; set => this.italic = value; }
        public byte Script { get => this.script; set => this.script = value; }
        public bool Strikeout { get => this.strikeout; set => this.strikeout = value; }
        public byte Underline { get => this.underline; set => this.underline = value; }
        public byte Charset { get => this.charset; set => this.charset = value; }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Accepts another RtfCharFormat or an XLFont; an XLFont is converted first, so
        /// GetFontIndex can compare against book.fontTable entries directly. Any other object, or
        /// null, is unequal. Font name, size, styles, script, underline and charset must all match
        /// before colours are compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            RtfCharFormat other = obj as RtfCharFormat;
            if (other == null)
            {
                XLFont font = obj as XLFont;
                if (font != null)
                {
                    other = new RtfCharFormat(font);
                }
            }
            if (other == null)
            {
                return false;
            }
            if (other.fontName.Equals(fontName) && other.fontSize == fontSize && other.bold == bold && other.italic == italic && other.strikeout == strikeout && other.script == script && other.underline == underline && other.charset == charset)
            {
                // Colours compare on red, green and blue only, so an opaque colour from the colour
                // table matches a font colour with the same RGB whatever its alpha.
                if (other.textColor.R == textColor.R && other.textColor.G == textColor.G && other.textColor.B == textColor.B)
                {
                    return true;
                }
                // Different RGB values still match when XLStyle.IndexFromColor maps both to the
                // same palette index.
                if (XLStyle.IndexFromColor(other.textColor) == XLStyle.IndexFromColor(textColor))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every field is a value type or a string, so the shallow MemberwiseClone copy is
        /// independent of the original. ParseRtf clones before pushing, recording or storing a
        /// format, so later edits to current leave those copies alone.
        /// </summary>
        public RtfCharFormat Clone()
        {
            return (RtfCharFormat)MemberwiseClone();
        }
    }

    /// <summary>
    /// The book supplies the font table that runs index into, the default font parsing starts from,
    /// and the base font that building starts from.
    /// </summary>
    public RtfConverter(C1XLBook book)
    {
        this.book = book;
    }

    /// <summary>
    /// Exposes the live dictionary, not a copy. A caller fills it before assigning PlainText, and
    /// reads it after assigning Rtf.
    /// </summary>
    public System.Collections.Generic.Dictionary<int, int> FontIndexes => fontIndexes;

    public string Rtf
    {
        get
        {
            // Returns the assigned or built RTF when there is any, otherwise the plain text. Text
            // that has no runs therefore comes back as itself.
            if ((rtf != null) && (rtf.Length > 0))
            {
                return rtf.ToString();
            }
            return PlainText;
        }
        set
        {
            rtf = new StringBuilder(value);
            // Half-points of the base font, e.g. 11 pt gives 22. These are used to recreate the
            // "\pard\plain\cf0\fs22 " prefix that BuildRtf writes when the base font is neither
            // bold nor italic and the text does not open with a code.
            int halfPoints = (int)Math.Round(book.baseFont.FontSize * 2f);
            // When that prefix is present, ParseRtf records no run for the first text, unless a
            // formatting code met before that text clears the flag.
            ParseRtf(value.Contains(string.Format("\\pard\\plain\\cf0\\fs{0} ", halfPoints)));
        }
    }

    public string PlainText
    {
        get
        {
            if (plainText == null)
            {
                return string.Empty;
            }
            return plainText;
        }
        set
        {
            // Setting plain text rebuilds rtf immediately from the current FontIndexes, so the
            // runs have to be in place first.
            plainText = value;
            BuildRtf();
        }
    }

    /// <summary>
    /// Set by ParseRtf from the last \ql, \qc, \qr or \qj met inside text. BuildRtf does not write
    /// it.
    /// </summary>
    public C1.Excel.XLAlignHorz HorizontalAlign { get; set; }

    /// <summary>
    /// Starting format for parsing; when it is null, the book's DefaultFont is used.
    /// </summary>
    public C1.Excel.XLFont Font { get; set; }

    /// <summary>
    /// Replaces the starting colour in ParseRtf only when its alpha is above 0, so the default
    /// Color.Empty leaves the font's own colour in place.
    /// </summary>
    public Color TextColor { get; set; }

    /// <summary>
    /// True only after a \pard has been parsed and the text came out non-empty.
    /// </summary>
    public bool HasContent => hasParagraph && (PlainText.Length > 0);
    public C1XLBook Book { get => book; }

    /// <summary>
    /// Maps an RTF font charset number to a Windows code page, maps 255 to UTF-16, and maps every
    /// other value, including 0, to ASCII. Callers test the result for Encoding.ASCII and then
    /// treat each byte as the character with that code instead of decoding it.
    /// </summary>
    public static Encoding GetEncoding(int charset)
    {
        switch (charset)
        {
        case 128:
            return Encoding.GetEncoding(932);
        case 129:
            return Encoding.GetEncoding(949);
        case 130:
            return Encoding.GetEncoding(1361);
        case 134:
            return Encoding.GetEncoding(936);
        case 136:
            return Encoding.GetEncoding(950);
        case 161:
            return Encoding.GetEncoding(1253);
        case 162:
            return Encoding.GetEncoding(1254);
        case 163:
            return Encoding.GetEncoding(1258);
        case 177:
            return Encoding.GetEncoding(1255);
        case 178:
            return Encoding.GetEncoding(1256);
        case 186:
            return Encoding.GetEncoding(1257);
        case 204:
            return Encoding.GetEncoding(1251);
        case 222:
            return Encoding.GetEncoding(874);
        case 238:
            return Encoding.GetEncoding(1250);
        case 255:
            return Encoding.Unicode;
        default:
            return Encoding.ASCII;
        }
    }

    /// <summary>
    /// Searches the book's font table in order for the first font that Equals the format and
    /// returns its index. When no font matches, a new XLFont is appended and the old count is
    /// returned as its index, so the table grows by at most one entry per call.
    /// </summary>
    private int GetFontIndex(RtfCharFormat format)
    {
        short k;
        for (k = 0; k < book.fontTable.Count; k++)
        {
            if (format.Equals(book.fontTable[k]))
            {
                return k;
            }
        }
        int index = book.fontTable.Count;
        XLFont font = new XLFont(format.FontName, format.FontSize, format.Bold, format.Italic, format.Strikeout, (XLFontScript)format.Script, (C1.Excel.XLUnderlineStyle)format.Underline, format.TextColor, (byte)0);
        book.fontTable.Add(font);
        return index;
    }

    /// <summary>
    /// Makes one pass over rtf that fills plainText and fontIndexes. Text is read into pending and
    /// appended at the top of the next pass. Before that, any difference between current and
    /// applied is recorded at text.Length, so each key marks where a differently formatted stretch
    /// begins. Control words edit current, and only group braces restore it.
    /// </summary>
    private void ParseRtf(bool ignoreInitialFormat)
    {
        // Empty input gives empty text and leaves fontIndexes and HorizontalAlign as they were.
        if ((rtf == null) || (rtf.Length == 0))
        {
            plainText = string.Empty;
            return;
        }
        StringBuilder text = new StringBuilder();
        // Text read by the previous pass. It is held until the next pass has recorded its format,
        // and only then appended.
        string pending = string.Empty;
        // True while a paragraph opened by \pard has not yet been ended by \par or by a closing
        // brace.
        bool inParagraph = false;
        // A \line or \par whose newline is held back until more text or a \pard arrives, so a
        // break at the very end of the text adds nothing.
        bool pendingNewLine = false;
        // True while the last token was a control word. A space that follows is then its
        // delimiter, and a lone '*' is the \* marker rather than text.
        bool afterControl = false;
        position = 0;
        fontIndexes.Clear();
        List<Color> colors = new List<Color>();
        Dictionary<int, string> fonts = new Dictionary<int, string>();
        int fontCount = 0;
        // current is the format that control words edit; applied is the format last recorded in
        // fontIndexes.
        RtfCharFormat current = new RtfCharFormat(Font ?? book.DefaultFont);
        // The constructor leaves Charset at 0, so this starts current at 1 until a \f reference
        // sets it from the font table.
        current.Charset = (byte)((current.Charset != 1) ? 1 : 0);
        if (TextColor.A > 0)
        {
            current.TextColor = TextColor;
        }
        current.Clone();
        RtfCharFormat applied = current.Clone();
        int firstColorPosition = -1;
        string styleKey = string.Empty;
        // Formats captured from the stylesheet under keys such as "s1"; a \s1 in the text copies
        // the stored format into current.
        Dictionary<string, RtfCharFormat> styles = new Dictionary<string, RtfCharFormat>();
        // depth counts open braces. skipDepth, textDepth and styleDepth hold the depth at which
        // skipping, text collection and the stylesheet began, with -1 meaning none of them is
        // active.
        int depth = 0;
        int skipDepth = -1;
        int textDepth = 0;
        int styleDepth = -1;
        // Both stacks are pushed at each '{' and popped at each '}', so a closing brace restores
        // the text depth and format of the enclosing group.
        Stack<int> textDepthStack = new Stack<int>();
        Stack<RtfCharFormat> formatStack = new Stack<RtfCharFormat>();

        while (position < rtf.Length)
        {
            char ch;
            // Flushes pending before reading on: first the deferred newline, then a font entry at
            // the current offset if the format changed, then the text itself.
            if (!string.IsNullOrEmpty(pending))
            {
                if (pendingNewLine)
                {
                    text.Append(Environment.NewLine);
                    pendingNewLine = false;
                }
                // With the initial format ignored, the first text takes applied as its format and
                // no entry is written for it.
                if (ignoreInitialFormat)
                {
                    ignoreInitialFormat = false;
                    current = applied.Clone();
                }
                else if (!applied.Equals(current))
                {
                    int fontIndex = GetFontIndex(current);
                    int offset = text.Length;
                    // Text can drop back to length 0 after entries were recorded, because the
                    // stylesheet handler empties it. Reaching offset 0 therefore discards those
                    // older entries.
                    if (offset == 0)
                    {
                        fontIndexes.Clear();
                    }
                    // A second format change at the same offset, with no text in between,
                    // overwrites the first entry.
                    if (fontIndexes.ContainsKey(offset))
                    {
                        fontIndexes[offset] = fontIndex;
                    }
                    else
                    {
                        fontIndexes.Add(text.Length, fontIndex);
                    }
                    applied = current.Clone();
                }
                // A lone '*' read right after a control word is the \* destination marker and is
                // dropped.
                if (!afterControl || !pending.Equals("*"))
                {
                    text.Append(pending);
                }
                pending = string.Empty;
            }
            // ReadChar returns '\0' past the end of the buffer, and that also ends the loop.
            ch = ReadChar();
            if (ch == '\0')
            {
                break;
            }
            // Each group saves the current text depth and a copy of the format, so its closing
            // brace can restore both.
            if (ch == '{')
            {
                textDepthStack.Push(textDepth);
                formatStack.Push(current.Clone());
                depth++;
            }
            else if (ch == '}')
            {
                // This -1 lasts only when formatStack is empty; otherwise the pop below replaces
                // textDepth with the saved value.
                if (textDepth >= depth)
                {
                    textDepth = -1;
                }
                // Closing the group of a style entry stores the format gathered for its \s key;
                // Dictionary.Add throws if that key was stored already.
                if (styleDepth >= 0 && styleDepth + 1 >= depth && styleKey != string.Empty)
                {
                    styles.Add(styleKey, current.Clone());
                    styleKey = string.Empty;
                }
                // Closing the stylesheet group itself ends style mode.
                if (styleDepth >= depth)
                {
                    styleDepth = -1;
                }
                // Closing the group in which a destination was being skipped resumes normal
                // parsing.
                if (skipDepth >= depth)
                {
                    skipDepth = -1;
                }
                if (formatStack.Count > 0)
                {
                    // Only the font name outlives the group; every other property goes back to its
                    // value from before the opening brace.
                    string fontName = current.FontName;
                    inParagraph = false;
                    textDepth = textDepthStack.Pop();
                    current = formatStack.Pop();
                    current.FontName = fontName;
                    depth--;
                }
            }
            else if (skipDepth <= 0 || skipDepth > depth)
            {
                if (ch == '\\')
                {
                    // Marks that a control word was just read; only a text pass that reaches its
                    // end clears it.
                    afterControl = true;
                    // The font table is read in a loop of its own until its group closes. Entries
                    // are stored in fonts as "name|charset" under their \f number, e.g.
                    // "{\f0\fswiss\fcharset0 Arial;}" gives fonts[0] = "Arial|0".
                    if (MatchKeyword("fonttbl"))
                    {
                        int tableDepth = depth;
                        skipDepth = -1;
                        int fontNumber = -1;
                        string tableFontName = string.Empty;
                        string familyFont = string.Empty;
                        while ((depth >= tableDepth) && (position < rtf.Length))
                        {
                            // Once an entry's name is known, it is stored with the charset seen so
                            // far, under its \f number or, if it has none, under the next free
                            // slot. fontCount stays one above the highest number used, e.g. \f0
                            // and \f3 give 4.
                            if (!string.IsNullOrEmpty(tableFontName))
                            {
                                if (fontNumber >= 0)
                                {
                                    if (fontNumber >= fontCount)
                                    {
                                        fontCount = fontNumber + 1;
                                    }
                                    fonts[fontNumber] = string.Format("{0}|{1}", tableFontName, charset);
                                }
                                else
                                {
                                    fonts[fontCount] = string.Format("{0}|{1}", tableFontName, charset);
                                    fontCount++;
                                }
                                tableFontName = familyFont = string.Empty;
                                fontNumber = -1;
                            }
                            ch = ReadChar();
                            if (ch == '\0')
                            {
                                break;
                            }
                            if (ch == '{')
                            {
                                depth++;
                            }
                            else if (ch == '}')
                            {
                                // Closing the group of a skipped part such as \*\falt resumes
                                // reading the entry.
                                if (skipDepth == depth)
                                {
                                    skipDepth = -1;
                                }
                                depth--;
                            }
                            else if (skipDepth <= 0 || skipDepth > depth)
                            {
                                if (ch == ';')
                                {
                                    // A ';' that ends an entry without a name falls back to the
                                    // face chosen for its family keyword.
                                    if (string.IsNullOrEmpty(tableFontName) && !string.IsNullOrEmpty(familyFont))
                                    {
                                        tableFontName = familyFont;
                                    }
                                }
                                else if (MatchKeyword("*\\fname"))
                                {
                                    // \*\fname supplies the name; the rest of its group is then
                                    // skipped.
                                    tableFontName = ReadText().Trim(' ', ';').Replace(Environment.NewLine, string.Empty);
                                    skipDepth = depth;
                                }
                                else if (MatchKeyword("*\\falt") || MatchKeyword("*\\panose"))
                                {
                                    skipDepth = depth;
                                }
                                else if (ch != '\\')
                                {
                                    // Plain text inside an entry is the font name. The cursor
                                    // steps back onto the character just read, and the text up to
                                    // ';' or a brace is taken, trimmed of spaces and semicolons.
                                    position--;
                                    tableFontName = ReadText().Trim(' ', ';').Replace(Environment.NewLine, string.Empty);
                                }
                                else if (MatchKeyword("u"))
                                {
                                    position -= 2;
                                    tableFontName = ReadText().Trim(' ', ';').Replace(Environment.NewLine, string.Empty);
                                }
                                else if (MatchKeyword("froman"))
                                {
                                    familyFont = "Times New Roman";
                                }
                                else if (MatchKeyword("fswiss"))
                                {
                                    familyFont = "Arial";
                                }
                                else if (MatchKeyword("fmodern"))
                                {
                                    familyFont = "Courier New";
                                }
                                else if (MatchKeyword("fdecor"))
                                {
                                    familyFont = "Tempus Sans ITC";
                                }
                                else if (MatchKeyword("fscript"))
                                {
                                    familyFont = "Viner Hand ITC";
                                }
                                else if (!MatchKeyword("fnil") && !MatchKeyword("fbidi") && !MatchKeyword("flomajor") && !MatchKeyword("fdbmajor") && !MatchKeyword("fhimajor") && !MatchKeyword("fbimajor") && !MatchKeyword("flominor") && !MatchKeyword("fdbminor") && !MatchKeyword("fhiminor") && !MatchKeyword("fbiminor"))
                                {
                                    if (MatchKeyword("fprq"))
                                    {
                                        ReadNumber();
                                    }
                                    else if (MatchKeyword("fcharset"))
                                    {
                                        charset = (byte)ReadNumber();
                                    }
                                    else if (MatchKeyword("f"))
                                    {
                                        fontNumber = ReadNumber();
                                    }
                                }
                            }
                        }
                        // The table's charset applies only inside the table; each \f reference in
                        // the text sets it again from that font's entry.
                        charset = 0;
                        // The inner loop consumed the table's closing brace itself, so the format
                        // saved for the table's opening brace is dropped here.
                        formatStack.Pop();
                        continue;
                    }

                    // Each ';' in the colour table appends the red, green and blue values read so
                    // far, and those values carry over to the next entry. An entry with no values
                    // before its ';' adds black, so "{\colortbl ;\red255\green0\blue0;}" gives
                    // index 0 black and index 1 red. The loop consumes the closing brace itself.
                    if (MatchKeyword("colortbl"))
                    {
                        int red = 0;
                        int green = 0;
                        int blue = 0;
                        while ((ch = ReadChar()) != '}' && ch != '\0')
                        {
                            if (ch == ';')
                            {
                                // The byte casts keep only the low eight bits of each value, so
                                // 256 becomes 0.
                                colors.Add(Color.FromArgb(255, (byte)red, (byte)green, (byte)blue));
                            }
                            if (ch == '\\')
                            {
                                if (MatchKeyword("red"))
                                {
                                    red = ReadNumber();
                                }
                                else if (MatchKeyword("green"))
                                {
                                    green = ReadNumber();
                                }
                                else if (MatchKeyword("blue"))
                                {
                                    blue = ReadNumber();
                                }
                            }
                        }
                        continue;
                    }
                    // Entering the stylesheet discards the text collected so far. It turns text
                    // collection off for this group and every enclosing one by replacing each
                    // saved text depth with -1. Setting styleDepth lets the formatting keywords
                    // build each style's format.
                    if (MatchKeyword("stylesheet"))
                    {
                        textDepth = -1;
                        int count = textDepthStack.Count;
                        textDepthStack.Clear();
                        for (int k = 0; k < count; k++)
                        {
                            textDepthStack.Push(textDepth);
                        }
                        text.Remove(0, text.Length);
                        styleDepth = depth;
                        continue;
                    }
                    // The keyword is consumed, but the content of its group stays in the text.
                    if (MatchKeyword("fldrslt") || MatchKeyword("listtext"))
                    {
                        continue;
                    }
                    // These destinations never hold cell text, so their group is skipped up to its
                    // closing brace.
                    if (MatchKeyword("*\\generator") || MatchKeyword("info") || MatchKeyword("pict") || MatchKeyword("object") || MatchKeyword("header") || MatchKeyword("footer") || MatchKeyword("headerl") || MatchKeyword("headerc") || MatchKeyword("headerr") || MatchKeyword("footerl") || MatchKeyword("footerc") || MatchKeyword("footerr") || MatchKeyword("*\\hyphen2") || MatchKeyword("*\\fldinst") || MatchKeyword("*\\ftnsep") || MatchKeyword("*\\ftnsepc") || MatchKeyword("*\\aftnsep") || MatchKeyword("*\\aftnsepc") || MatchKeyword("*\\mmathPr") || MatchKeyword("*\\pnseclvl") || MatchKeyword("*\\bkmkstart") || MatchKeyword("*\\bkmkend"))
                    {
                        skipDepth = depth;
                        continue;
                    }
                    // These groups also set textDepth to -1 until they close and the saved depth
                    // is restored.
                    if (MatchKeyword("*\\themedata") || MatchKeyword("*\\latentstyles") || MatchKeyword("*\\datastore") || MatchKeyword("*\\colorschememapping"))
                    {
                        skipDepth = depth;
                        textDepth = -1;
                        continue;
                    }
                    // Underline colour is read and ignored.
                    if (textDepth >= 0 && (MatchKeyword("ulc") || MatchKeyword("ulc")))
                    {
                        ReadNumber();
                        continue;
                    }
                    if (MatchKeyword("langfe") || MatchKeyword("deflang") || MatchKeyword("lang"))
                    {
                        // A missing number (-1) or 0 leaves the culture unchanged.
                        int lcid = ReadNumber();
                        if (lcid > 0)
                        {
                            try
                            {
                                culture = new System.Globalization.CultureInfo(lcid, true);
                            }
                            catch
                            {
                                culture = System.Globalization.CultureInfo.CurrentUICulture;
                            }
                        }
                        continue;
                    }
                    // \pard starts a paragraph at this depth and first writes any deferred
                    // newline. A further \pard inside an open paragraph ends it with a deferred
                    // break. If that \pard is nested deeper than the group where text began, the
                    // whole parse stops and the rest of the input is dropped.
                    if (MatchKeyword("pard"))
                    {
                        if (pendingNewLine)
                        {
                            text.Append(Environment.NewLine);
                        }
                        pendingNewLine = false;
                        if (textDepth >= 0 & inParagraph)
                        {
                            if (textDepth < depth)
                            {
                                break;
                            }
                            pendingNewLine = true;
                        }
                        textDepth = depth;
                        inParagraph = true;
                        hasParagraph = true;
                        continue;
                    }
                    // \plain does not reset current, so formatting carries across it.
                    if (MatchKeyword("plain"))
                    {
                        continue;
                    }
                    if (textDepth >= 0 && MatchKeyword("tab"))
                    {
                        text.Append('\x0009');
                        continue;
                    }
                    // Breaks are deferred: a second \line in a row writes the first one. So
                    // "a\line\line b" yields "a", two newlines, then "b", while a \line at the end
                    // adds nothing.
                    if (textDepth >= 0 && MatchKeyword("line"))
                    {
                        if (pendingNewLine)
                        {
                            text.Append(Environment.NewLine);
                        }
                        pendingNewLine = true;
                        continue;
                    }
                    // Alignment keywords take effect only inside text, and the last one met wins.
                    if (textDepth >= 0 && MatchKeyword("ql"))
                    {
                        HorizontalAlign = C1.Excel.XLAlignHorz.Left;
                        continue;
                    }
                    if (textDepth >= 0 && MatchKeyword("qc"))
                    {
                        HorizontalAlign = C1.Excel.XLAlignHorz.Center;
                        continue;
                    }
                    if (textDepth >= 0 && MatchKeyword("qr"))
                    {
                        HorizontalAlign = C1.Excel.XLAlignHorz.Right;
                        continue;
                    }
                    if (textDepth >= 0 && MatchKeyword("qj"))
                    {
                        HorizontalAlign = C1.Excel.XLAlignHorz.Justify;
                        continue;
                    }
                    if (textDepth >= 0 && MatchKeyword("line"))
                    {
                        if (pendingNewLine)
                        {
                            text.Append(Environment.NewLine);
                        }
                        pendingNewLine = true;
                        continue;
                    }
                    // \par ends the paragraph. If the format is unchanged, the newline is
                    // deferred. Otherwise it goes through pending, so the format change is
                    // recorded at the newline's offset first.
                    if (textDepth >= 0 && MatchKeyword("par"))
                    {
                        if (pendingNewLine)
                        {
                            text.Append(Environment.NewLine);
                        }
                        inParagraph = false;
                        if (applied.Equals(current))
                        {
                            pendingNewLine = true;
                            continue;
                        }
                        else
                        {
                            pending = Environment.NewLine;
                            continue;
                        }
                    }
                    // Formatting keywords act inside text and also inside the stylesheet, where
                    // they build each style's format.
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        if (MatchKeyword("cf"))
                        {
                            // Indexes into colors. Out-of-range indexes, including any \cf read
                            // before a colour table, are ignored, and a colour whose RGB matches
                            // the current one changes nothing.
                            int colorIndex = ReadNumber();
                            if (firstColorPosition < 0 && colorIndex > 0)
                            {
                                firstColorPosition = text.Length;
                            }
                            if (colorIndex < 0 || colorIndex >= colors.Count)
                            {
                                continue;
                            }
                            Color color = colors[colorIndex];
                            if (current.TextColor.R == color.R && current.TextColor.G == color.G && current.TextColor.B == color.B)
                            {
                                continue;
                            }
                            current.TextColor = color;
                            if (!ignoreInitialFormat)
                            {
                                continue;
                            }
                            if (current.TextColor.A / 2 == color.A / 2)
                            {
                                continue;
                            }
                            ignoreInitialFormat = false;
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        // The highlight is folded into the text colour as a 3:1 blend. For
                        // example, black text with a (255,255,0) highlight gives (63,63,0) through
                        // integer division.
                        if (MatchKeyword("highlight"))
                        {
                            int highlightIndex = ReadNumber();
                            if (highlightIndex < 0 || highlightIndex >= colors.Count)
                            {
                                continue;
                            }
                            Color baseColor = current.TextColor;
                            Color highlight = colors[highlightIndex];
                            Color blended = Color.FromArgb(255, (byte)((3 * baseColor.R + highlight.R) / 4), (byte)((3 * baseColor.G + highlight.G) / 4), (byte)((3 * baseColor.B + highlight.B) / 4));
                            if (current.TextColor.R == blended.R && current.TextColor.G == blended.G && current.TextColor.B == blended.B)
                            {
                                continue;
                            }
                            current.TextColor = blended;
                            if (!ignoreInitialFormat)
                            {
                                continue;
                            }
                            if (current.TextColor.A / 2 == blended.A / 2)
                            {
                                continue;
                            }
                            ignoreInitialFormat = false;
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        // \fs is in half-points, so \fs21 sets 10.5 points; a missing number (-1)
                        // is ignored.
                        if (MatchKeyword("fs"))
                        {
                            int halfPoints = ReadNumber();
                            if (halfPoints < 0 || current.FontSize == halfPoints / 2f)
                            {
                                continue;
                            }
                            current.FontSize = halfPoints / 2f;
                            ignoreInitialFormat = false;
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        if (MatchKeyword("f"))
                        {
                            // Only numbers below fontCount are accepted. A number in that range
                            // with no entry falls back to Arial with charset 0. The entry's
                            // charset becomes the shared charset used to decode the \' bytes that
                            // follow.
                            int fontRef = ReadNumber();
                            if (fontRef < 0 || fontRef >= fontCount)
                            {
                                continue;
                            }
                            string fontEntry;
                            if (!fonts.TryGetValue(fontRef, out fontEntry))
                            {
                                fontEntry = "Arial|0";
                            }
                            string[] parts = fontEntry.Split('|');
                            charset = Convert.ToByte(parts[1]);
                            // Switching to a different face (unless it is font 0), or to a charset
                            // above 1, stops the initial format from being ignored.
                            if (fontRef > 0 && !current.FontName.Equals(parts[0]))
                            {
                                ignoreInitialFormat = false;
                            }
                            if (current.Charset != charset && charset > 1)
                            {
                                ignoreInitialFormat = false;
                            }
                            current.FontName = parts[0];
                            current.Charset = charset;
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        if (MatchKeyword("b"))
                        {
                            // ReadNumber gives -1 when no number follows, so \b means on and \b0
                            // means off; \i and \strike read their numbers the same way.
                            bool bold = ReadNumber() != 0;
                            if (current.Bold == bold)
                            {
                                continue;
                            }
                            current.Bold = bold;
                            ignoreInitialFormat = false;
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        if (MatchKeyword("i"))
                        {
                            bool italic = ReadNumber() != 0;
                            if (current.Italic == italic)
                            {
                                continue;
                            }
                            current.Italic = italic;
                            ignoreInitialFormat = false;
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        // The parser stores subscript as 2, superscript as 1 and neither as 0.
                        if (MatchKeyword("sub"))
                        {
                            if (current.Script == 2)
                            {
                                continue;
                            }
                            current.Script = 2;
                            ignoreInitialFormat = false;
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        if (MatchKeyword("super"))
                        {
                            if (current.Script == 1)
                            {
                                continue;
                            }
                            current.Script = 1;
                            ignoreInitialFormat = false;
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        if (MatchKeyword("nosupersub"))
                        {
                            if (current.Script == 0)
                            {
                                continue;
                            }
                            current.Script = 0;
                            ignoreInitialFormat = false;
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        if (MatchKeyword("strike"))
                        {
                            bool strike = ReadNumber() != 0;
                            if (current.Strikeout == strike)
                            {
                                continue;
                            }
                            current.Strikeout = strike;
                            ignoreInitialFormat = false;
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        if (MatchKeyword("s"))
                        {
                            // Inside the stylesheet, \sN names the style now being built and
                            // stores the previous style, if there was one. Inside text it replaces
                            // current with a copy of that style's format, and unknown styles are
                            // ignored. Storing the same number twice makes Dictionary.Add throw.
                            int styleNumber = ReadNumber();
                            string key = string.Format("s{0}", styleNumber);
                            if (styleDepth >= 0)
                            {
                                if (styleKey != string.Empty)
                                {
                                    styles.Add(styleKey, current.Clone());
                                }
                                styleKey = key;
                                continue;
                            }
                            else
                            {
                                if (!styles.ContainsKey(key))
                                {
                                    continue;
                                }
                                current = styles[key].Clone();
                                continue;
                            }
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        // Character and table style definitions are skipped, together with their
                        // numbers.
                        if (MatchKeyword("*\\cs"))
                        {
                            skipDepth = depth;
                            ReadNumber();
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        if (MatchKeyword("*\\ts"))
                        {
                            skipDepth = depth;
                            ReadNumber();
                            continue;
                        }
                    }
                    if (textDepth >= 0 && MatchKeyword("ql"))
                    {
                        ReadNumber();
                        continue;
                    }
                    if (textDepth >= 0 && MatchKeyword("qr"))
                    {
                        ReadNumber();
                        continue;
                    }
                    if (textDepth >= 0 && MatchKeyword("uc"))
                    {
                        unicodeSkip = (byte)ReadNumber();
                        continue;
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        if (MatchKeyword("ulnone"))
                        {
                            current.Underline = 0;
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        if (MatchKeyword("ulw"))
                        {
                            current.Underline = 2;
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        if (MatchKeyword("uldb"))
                        {
                            current.Underline = 3;
                            continue;
                        }
                    }
                    if (textDepth >= 0 || styleDepth >= 0)
                    {
                        if (MatchKeyword("ul"))
                        {
                            current.Underline = 1;
                            continue;
                        }
                    }
                    if (MatchKeyword("u") || MatchKeyword("'"))
                    {
                        if (textDepth < 0)
                        {
                            continue;
                        }
                        position--;
                    }
                    else
                    {
                        // Any other control word is skipped together with its letters, digits and
                        // hyphens, e.g. \sa120 or \li-360. A control symbol such as \~ consumes
                        // nothing here, and its symbol is read on the next pass.
                        char next;
                        while ((next = PeekChar()) == '-' || char.IsLetterOrDigit(next))
                        {
                            ReadChar();
                        }
                        continue;
                    }
                }

                // The cursor steps back to re-read from the current character; after a control
                // word, reading starts from the character after its delimiting space instead.
                if (textDepth >= 0)
                {
                    bool skippedSpace = false;
                    if (ch == ' ' & afterControl)
                    {
                        skippedSpace = true;
                        ReadChar();
                    }
                    position--;
                    pending = ReadText();
                    // Raw line breaks in the RTF source are not text and are removed.
                    pending = pending.Replace(Environment.NewLine, "\n").Replace("\n", string.Empty);
                    pending = pending.Replace("\x0010", Environment.NewLine);
                    // A '*' followed by another control word stays in pending; the flush at the
                    // top drops it while afterControl is still set.
                    if (!skippedSpace && pending.Equals("*") && PeekChar() == '\\')
                    {
                        continue;
                    }
                    // When nothing was read, a brace or backslash is left for the next pass. Any
                    // other character is skipped so that the loop moves forward.
                    if (string.IsNullOrEmpty(pending))
                    {
                        switch (PeekChar())
                        {
                        case '{':
                        case '\\':
                        case '}':
                            continue;
                        default:
                            position++;
                            continue;
                        }
                    }
                }
                // Reached only after text has been read, so the next space counts as text again.
                afterControl = false;
            }
        }
        plainText = text.ToString();
    }

    private string ReadText()
    {
        bool leadingSpace = false;
        char current = ' ';
        System.Text.StringBuilder result = new System.Text.StringBuilder();
        while (position < rtf.Length)
        {
            char previous = current;
            current = ReadChar();
            if (current == '\0')
            {
                return string.Empty;
            }
            if (current == ' ')
            {
                if (unicodeSkip > 127)
                {
                    unicodeSkip &= 127;
                    if (PeekChar() == '?')
                    {
                        ReadChar();
                        continue;
                    }
                }
                // A first leading space is taken out here and put back at the front once the text
                // is complete.
                if (!leadingSpace && result.Length == 0)
                {
                    leadingSpace = unicodeSkip < 128;
                    continue;
                }
            }
            // TryReadEscape receives the character after the backslash. On success, current
            // becomes '?' so the next character is not treated as escaped.
            if (current == '\\' && TryReadEscape(ReadChar(), result))
            {
                current = '?';
            }
            else if (!hasParagraph && previous == '\\' && current == 'u' && TryReadEscape(current, result))
            {
                current = '?';
            }
            else
            {
                // A backslash that starts a control word ends the text, with the cursor put back
                // on it. A backslash before a brace or another backslash makes that next character
                // literal.
                if (previous != '\\' && current == '\\')
                {
                    char next = PeekChar();
                    if (next != '{' && next != '}' && next != '\\')
                    {
                        position--;
                        break;
                    }
                    current = ReadChar();
                }
                else if (current == '{' || current == '}')
                {
                    position--;
                    break;
                }
                if (current == ';')
                {
                    char following = PeekChar();
                    if (following == '{' || following == '}')
                    {
                        position--;
                        break;
                    }
                    if (following == '\\' && !hasParagraph)
                    {
                        position--;
                        break;
                    }
                }
                _ = result.Append(current);
            }
        }
        if (leadingSpace)
        {
            result.Insert(0, " ");
        }
        return result.ToString();
    }

    /// <summary>
    /// Looks at the character under the cursor without moving it; returns '\0' when the cursor is
    /// outside the buffer.
    /// </summary>
    private char PeekChar()
    {
        if ((position >= 0) && (position < rtf.Length))
        {
            return rtf[position];
        }
        return '\0';
    }

    /// <summary>
    /// Returning '\0' past the end doubles as the end-of-input signal the loops check, and the
    /// cursor then stays where it is.
    /// </summary>
    private char ReadChar()
    {
        if ((position >= 0) && (position < rtf.Length))
        {
            char ch = rtf[position];
            position++;
            return ch;
        }
        return '\0';
    }

    /// <summary>
    /// Returns -1 when no number is present, and callers read that as absent, e.g. a bare \b means
    /// on.
    /// </summary>
    private int ReadNumber()
    {
        if (TryReadNumber(0, out int num))
        {
            return num;
        }
        return -1;
    }

    /// <summary>
    /// With hexDigits 0, reads an optional '-' and decimal digits, stopping before the first other
    /// character or a second '-'. With hexDigits above 0, takes exactly that many characters of any
    /// kind and parses them as hex, so "e9" gives 233. If no digit is found, the cursor is restored
    /// and false returned. Convert.ToInt32 throws OverflowException beyond the int range and
    /// FormatException for non-hex characters.
    /// </summary>
    private bool TryReadNumber(int hexDigits, out int value)
    {
        value = -1;
        int start = position;
        StringBuilder digits = new StringBuilder();
        while (position < rtf.Length)
        {
            char ch = ReadChar();
            if (ch != '-' && !char.IsDigit(ch))
            {
                if (hexDigits > 0 && digits.Length < hexDigits)
                {
                    digits.Append(ch);
                    if (hexDigits == digits.Length)
                    {
                        break;
                    }
                    continue;
                }
                if (digits.Length > 0)
                {
                    position--;
                    break;
                }
                position = start;
                return false;
            }
            else
            {
                if (ch == '-' && digits.Length > 0)
                {
                    position--;
                    break;
                }
                _ = digits.Append(ch);
                if (hexDigits > 0 && hexDigits == digits.Length)
                {
                    break;
                }
            }
        }
        value = Convert.ToInt32(digits.ToString(), (hexDigits > 0) ? 16 : 10);
        return true;
    }

    /// <summary>
    /// Matches the keyword literally at the cursor and consumes it, or restores the cursor on
    /// failure. When the keyword contains a letter, a following lowercase letter fails the match,
    /// so "b" matches \b0 and \b but not \bullet. Keywords made only of symbols, such as "\\'",
    /// skip that check.
    /// </summary>
    private bool MatchKeyword(string keyword)
    {
        int start = position;
        bool hasLetter = false;
        for (int k = 0; k < keyword.Length; k++)
        {
            char ch = ReadChar();
            if (ch != keyword[k])
            {
                position = start;
                return false;
            }
            if (char.IsLetter(ch))
            {
                hasLetter = true;
            }
        }
        if (hasLetter)
        {
            char next = PeekChar();
            if (char.IsLetter(next) && char.IsLower(next))
            {
                position = start;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Decodes the escape whose first character after the backslash is ch, which the caller has
    /// already consumed, and appends the result to output. Returns false with the cursor back on ch
    /// when no escape matches.
    /// </summary>
    private bool TryReadEscape(char ch, StringBuilder output)
    {
        if (ch == '\\')
        {
            _ = output.Append(ch);
            return true;
        }
        // the keywords are matched from their first letter, which the caller has read, and take the space that ends them
        position--;
        if (MatchKeyword("tab"))
        {
            _ = output.Append('\x0009');
            _ = MatchKeyword(" ");
            return true;
        }
        if (MatchKeyword("emdash"))
        {
            // These words map to the same codes that EscapeChar writes back as words, so they
            // survive a round trip.
            _ = output.Append('\x0097');
            _ = MatchKeyword(" ");
            return true;
        }
        if (MatchKeyword("endash"))
        {
            _ = output.Append('\x0096');
            _ = MatchKeyword(" ");
            return true;
        }
        if (MatchKeyword("bullet"))
        {
            _ = output.Append('\x0095');
            _ = MatchKeyword(" ");
            return true;
        }
        if (MatchKeyword("lquote"))
        {
            _ = output.Append('\x0091');
            _ = MatchKeyword(" ");
            return true;
        }
        if (MatchKeyword("rquote"))
        {
            _ = output.Append('\x0092');
            _ = MatchKeyword(" ");
            return true;
        }
        // No word matched, so the cursor steps past ch again.
        position++;
        if (ch == '\'')
        {
            // Consecutive \'xx escapes are gathered, so a multibyte character is decoded from all
            // of its bytes at once.
            List<byte> bytes = new List<byte>();
            do
            {
                if (!TryReadNumber(2, out int code))
                {
                    return false;
                }
                bytes.Add((byte)code);
            }
            while (MatchKeyword("\\'"));
            if (unicodeSkip > 127)
            {
                unicodeSkip &= 127;
                return true;
            }
            Encoding encoding = GetEncoding(charset);
            if (encoding == Encoding.ASCII)
            {
                // With ASCII, each byte becomes the character with the same code, e.g. \'e9 gives
                // (char)233.
                foreach (byte value in bytes)
                {
                    _ = output.Append((char)value);
                }
            }
            else
            {
                char[] chars = encoding.GetChars(bytes.ToArray());
                _ = output.Append(chars);
            }
            return true;
        }
        if (ch == 'u')
        {
            if (!TryReadNumber(0, out int codePoint))
            {
                position--;
                return false;
            }
            _ = output.Append((char)codePoint);
            unicodeSkip |= 128;
            return true;
        }
        position--;
        return false;
    }

    /// <summary>
    /// Rebuilds rtf from plainText and fontIndexes. At each key it inserts codes only for what
    /// differs from the running format, escapes the original text between insertions, and then
    /// prepends the header with the font and colour tables. The running format starts at the book's
    /// base font. Colour 0 and font 0 are the base font's colour and name, and later colours and
    /// names are numbered as first seen. Keys are taken in ascending offset order, since inserted
    /// only ever grows.
    /// </summary>
    private void BuildRtf()
    {
        // With no runs or no text, rtf is left null, so the Rtf getter returns the plain text.
        if (fontIndexes.Count == 0 || string.IsNullOrEmpty(plainText))
        {
            rtf = null;
            return;
        }
        rtf = new StringBuilder(plainText);
        List<Color> colors = new List<Color>();
        List<string> fontNames = new List<string>();
        XLFont baseFont = book.baseFont;
        colors.Add(baseFont.Color);
        fontNames.Add(baseFont.FontName);
        // lastFont starts at -1, so the first key always writes an \f code.
        int lastFont = -1;
        int lastColor = 0;
        // The underline state starts at 0 rather than at the base font's value, so an underlined
        // run writes its code.
        byte underline = 0;
        bool bold = baseFont.Bold;
        bool italic = baseFont.Italic;
        bool strikeout = baseFont.Strikeout;
        byte script = (byte)baseFont.Script;
        float fontSize = baseFont.FontSize;
        int inserted = 0;
        int firstRun = 0;
        int runStart = 0;
        Dictionary<int, int> runs = new Dictionary<int, int>();
        foreach (int offset in fontIndexes.Keys)
        {
            StringBuilder codes = new StringBuilder();
            int index = fontIndexes[offset];
            // Indexes of 32767 and above, or any outside the table, fall back to font 0.
            if (index >= 32767)
            {
                index = 0;
            }
            if (index < 0 || index >= book.fontTable.Count)
            {
                index = 0;
            }
            XLFont font = book.fontTable[index];
            if (bold != font.Bold)
            {
                codes.AppendFormat("\\b{0}", (font.Bold ? string.Empty : "0"));
                bold = font.Bold;
            }
            if (italic != font.Italic)
            {
                codes.AppendFormat("\\i{0}", (font.Italic ? string.Empty : "0"));
                italic = font.Italic;
            }
            if (strikeout != font.Strikeout)
            {
                codes.AppendFormat("\\strike{0}", (font.Strikeout ? string.Empty : "0"));
                strikeout = font.Strikeout;
            }
            if (script != (byte)font.Script)
            {
                switch (font.Script)
                {
                case XLFontScript.Subscript:
                    _ = codes.Append("\\sub");
                    break;
                case XLFontScript.Superscript:
                    _ = codes.Append("\\super");
                    break;
                default:
                    _ = codes.Append("\\nosupersub");
                    break;
                }
                script = (byte)font.Script;
            }
            if (underline != (byte)font.Underline)
            {
                switch (font.Underline)
                {
                case XLUnderlineStyle.None:
                    _ = codes.Append("\\ulnone");
                    break;
                default:
                    _ = codes.Append("\\ul");
                    break;
                case XLUnderlineStyle.Double:
                    _ = codes.Append("\\uldb");
                    break;
                }
                underline = (byte)font.Underline;
            }
            Color color = font.Color;
            index = colors.IndexOf(color);
            if (index == -1)
            {
                index = colors.Count;
                colors.Add(color);
            }
            if (index != lastColor)
            {
                codes.AppendFormat("\\cf{0}", index);
                lastColor = index;
            }
            if (fontSize != font.FontSize)
            {
                codes.AppendFormat("\\fs{0}", (int)Math.Round(font.FontSize * 2f));
                fontSize = font.FontSize;
            }
            index = fontNames.IndexOf(font.FontName);
            if (index == -1)
            {
                index = fontNames.Count;
                fontNames.Add(font.FontName);
            }
            if (index != lastFont)
            {
                codes.AppendFormat("\\f{0}", index);
                lastFont = index;
            }
            // A space separates the last code from the text that follows.
            if (codes.Length > 0)
            {
                _ = codes.Append(' ');
            }
            // inserted shifts each offset by the amount of code text already added before it.
            rtf.Insert(offset + inserted, codes.ToString());
            // runs maps each stretch of original text, in rtf positions, to its length, so
            // EscapeRuns escapes only text and never the inserted codes.
            if (codes.Length > 0 && !runs.ContainsKey(runStart))
            {
                runs.Add(runStart, offset + inserted - runStart);
                if (firstRun == 0)
                {
                    firstRun = runStart;
                }
            }
            inserted += codes.Length;
            runStart = offset + inserted;
        }
        // The final stretch runs to the end of the buffer.
        runs.Add(runStart, rtf.Length - runStart);
        EscapeRuns(runs);
        // A space separates the header codes from text that does not begin with a code.
        if (rtf[0] != '\\')
        {
            rtf.Insert(0, " ");
        }
        if (baseFont.Italic)
        {
            _ = rtf.Insert(0, "\\i");
        }
        if (baseFont.Bold)
        {
            _ = rtf.Insert(0, "\\b");
        }
        // For a black 10 pt Arial base font and one run at 0 using that font, "Hi" becomes
        // "{\rtf1{\fonttbl{\f0\fnil Arial;}}{\colortbl \red0\green0\blue0;}\pard\plain\cf0\fs20\f0
        // Hi\par}".
        _ = rtf.Insert(0, string.Format("\\cf0\\fs{0}", (int)Math.Round(baseFont.FontSize * 2f)));
        _ = rtf.Insert(0, "\\pard\\plain").Append("\\par");
        _ = rtf.Insert(0, "}");
        // Entries are inserted back to front at position 0, so they end up in index order. The
        // table has no empty first entry, so \cf0 names the base colour.
        for (int k = colors.Count; k > 0; k--)
        {
            Color color = colors[k - 1];
            _ = rtf.Insert(0, string.Format("\\red{0}\\green{1}\\blue{2};", color.R, color.G, color.B));
        }
        _ = rtf.Insert(0, "{\\colortbl ");
        _ = rtf.Insert(0, "}");
        // Each name is escaped and written as {\fN\fnil name;} without a charset.
        for (int k = fontNames.Count; k > 0; k--)
        {
            _ = rtf.Insert(0, "}");
            _ = rtf.Insert(0, string.Format("\\f{0}\\fnil {1};", k - 1, EscapeText(fontNames[k - 1])));
            _ = rtf.Insert(0, "{");
        }
        _ = rtf.Insert(0, "{\\fonttbl");
        _ = rtf.Insert(0, "\\rtf1");
        _ = rtf.Insert(0, '{').Append('}');
    }

    /// <summary>
    /// Returns what follows a backslash to write ch in RTF, or an empty string when ch can stay as
    /// it is. isWord reports a control word that needs a delimiting space. '\n' becomes \par, while
    /// '\r' stays literal like every other character below 0x80.
    /// </summary>
    private string EscapeChar(char ch, out bool isWord)
    {
        isWord = false;
        switch (ch)
        {
        case '\\':
        case '{':
        case '}':
            return new string(ch, 1);
        case '\x0009':
            isWord = true;
            return "tab";
        case '\x000a':
            isWord = true;
            return "par";
        case '\x0091':
            isWord = true;
            return "lquote";
        case '\x0092':
            isWord = true;
            return "rquote";
        case '\x0095':
            isWord = true;
            return "bullet";
        case '\x0096':
            isWord = true;
            return "endash";
        case '\x0097':
            isWord = true;
            return "emdash";
        default:
            if (ch <= '\x007f')
            {
                return string.Empty;
            }
            // Characters 128 to 255 become \'xx: with ASCII this is the character code itself,
            // otherwise the first byte the charset's encoding produces.
            if ((int)ch <= 255)
            {
                Encoding encoding = GetEncoding(charset);
                if (encoding == Encoding.ASCII)
                {
                    return string.Format("'{0}", ((byte)ch).ToString("x2"));
                }
                byte[] bytes = encoding.GetBytes(ch.ToString());
                if (bytes.Length != 0)
                {
                    return string.Format("'{0}", bytes[0].ToString("x2"));
                }
            }
            else
            {
                // Codes above 255 are written unsigned with a '?' fallback, e.g. U+20AC gives
                // "u8364 ?", and ReadText drops the " ?" when reading it back.
                return string.Format("u{0} ?", (ushort)ch);
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Used for font names; trailing whitespace, including the space after a final control word, is
    /// trimmed.
    /// </summary>
    private string EscapeText(string text)
    {
        StringBuilder result = new StringBuilder();
        for (int k = 0; k < text.Length; k++)
        {
            bool isWord;
            char ch = text[k];
            string escape = EscapeChar(ch, out isWord);
            if (escape.Length > 0)
            {
                _ = result.Append('\\').Append(escape);
                if (isWord)
                {
                    _ = result.Append(' ');
                }
            }
            else
            {
                _ = result.Append(ch);
            }
        }
        return result.ToString().TrimEnd(Array.Empty<char>());
    }

    /// <summary>
    /// Escapes each character of each stretch in place: the character becomes a backslash and its
    /// escape is inserted after it. shift counts the characters inserted so far, which moves every
    /// later position. For example, run (0,3) over "a{b" becomes "a\{b", and 'b' is then found at
    /// index 3.
    /// </summary>
    private void EscapeRuns(Dictionary<int, int> runs)
    {
        int shift = 0;
        foreach (int start in runs.Keys)
        {
            for (int k = 0; k < runs[start]; k++)
            {
                int index = start + shift + k;
                string escape;
                bool isWord;
                escape = EscapeChar(rtf[index], out isWord);
                if (escape.Length > 0)
                {
                    // Control words get a delimiting space unless a backslash follows or they end
                    // the buffer; BuildRtf then appends \par, which needs no space before it.
                    if (isWord && index < rtf.Length - 1 && rtf[index + 1] != '\\')
                    {
                        escape += " ";
                    }
                    rtf[index] = '\\';
                    _ = rtf.Insert(index + 1, escape);
                    shift += escape.Length;
                }
            }
        }
    }
}
