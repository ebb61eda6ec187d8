namespace C1.Excel
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// Reads an OpenXml package (.xlsx, .xlsm, .xltx) into a <see cref="C1XLBook"/>.
    /// </summary>
    internal sealed class BookLoader : IDisposable
    {
        #region ** constants
        private const string RelTypeBase = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        private const string StrictMain = "http://purl.oclc.org/ooxml/spreadsheetml/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace Xdr = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
        private static readonly XNamespace Pr = "http://schemas.openxmlformats.org/package/2006/relationships";
        private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
        private static readonly XNamespace Cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
        private static readonly XNamespace V = "urn:schemas-microsoft-com:vml";
        private static readonly XNamespace O = "urn:schemas-microsoft-com:office:office";
        private static readonly XNamespace X = "urn:schemas-microsoft-com:office:excel";
        /// <summary>
        /// Example: "A_x000D_B" becomes "A", a carriage return, then "B".
        /// </summary>
        private static readonly Regex EscapedChar = new Regex("_x([0-9A-Fa-f]{4})_", RegexOptions.Compiled);
        /// <summary>
        /// The order of each name table below must match the numeric values of the enum it is cast
        /// to. Index returns the position.
        /// </summary>
        private static readonly string[] Patterns =
        {
            "none", "solid", "mediumGray", "darkGray", "lightGray", "darkHorizontal", "darkVertical", "darkDown", "darkUp",
            "darkGrid", "darkTrellis", "lightHorizontal", "lightVertical", "lightDown", "lightUp", "lightGrid", "lightTrellis",
            "gray125", "gray0625",
        };
        private static readonly string[] LineStyles =
        {
            "none", "thin", "medium", "dashed", "dotted", "thick", "double", "hair", "mediumDashed", "dashDot",
            "mediumDashDot", "dashDotDot", "mediumDashDotDot", "slantDashDot",
        };
        private static readonly string[] HorzAligns = { "general", "left", "center", "right", "fill", "justify", "centerContinuous" };
        private static readonly string[] VertAligns = { "top", "center", "bottom", "justify" };
        private static readonly string[] DvOperators =
            { "between", "notBetween", "equal", "notEqual", "greaterThan", "lessThan", "greaterThanOrEqual", "lessThanOrEqual" };
        private static readonly string[] DvTypes = { "none", "whole", "decimal", "list", "date", "time", "textLength", "custom" };
        private static readonly string[] ImeModes =
        {
            "noControl", "on", "off", "disabled", "hiragana", "fullKatakana", "halfKatakana", "fullAlpha", "halfAlpha",
            "fullHangul", "halfHangul",
        };
        private static readonly string[] DashStyles =
        {
            "solid", "sysDash", "sysDot", "sysDashDot", "sysDashDotDot", "dot", "dash", "lgDash", "dashDot", "lgDashDot", "lgDashDotDot",
        };
        private static readonly string[] Compounds = { "sng", "dbl", "thickThin", "thinThick", "tri" };
        #endregion

        #region ** fields
        private readonly C1XLBook _book;
        private Stream _ownedStream;
        private ZipArchive _zip;
        private Dictionary<string, ZipArchiveEntry> _entries;
        private readonly List<object> _strings = new List<object>();
        private readonly List<XElement> _dxfs = new List<XElement>();
        private readonly Dictionary<string, GrapeCity.Documents.Drawing.Image> _media = new Dictionary<string, GrapeCity.Documents.Drawing.Image>();
        private readonly List<XLSheet> _tabSelected = new List<XLSheet>();
        private string _workbookPart;
        #endregion

        #region ** ctor
        /// <summary>
        /// Creates a reader for a book; nothing is opened yet.
        /// </summary>
        internal BookLoader(C1XLBook book)
        {
            _book = book;
        }
        #endregion

        #region ** public entry points
        /// <summary>
        /// Loads a package from a file into the book.
        /// </summary>
        internal void Load(string path, bool fillSheets)
        {
            // FileShare.ReadWrite lets a file that another process still has open be read. The
            // stream is kept until Dispose because zip entries are read lazily.
            _ownedStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            LoadBook(_ownedStream, fillSheets);
        }

        /// <summary>
        /// Loads a package from a stream into the book; the stream stays open.
        /// </summary>
        internal void Load(Stream stream, bool fillSheets)
        {
            LoadBook(Seekable(stream), fillSheets);
        }

        /// <summary>
        /// Loads a package from a file asynchronously.
        /// </summary>
        internal async Task LoadAsync(string path, bool fillSheets)
        {
            // The whole file is copied into memory asynchronously. Parsing then runs synchronously
            // on the copy, after the file is closed.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, true))
            {
                _ownedStream = new MemoryStream();
                await fs.CopyToAsync(_ownedStream).ConfigureAwait(false);
            }
            _ownedStream.Position = 0;
            LoadBook(_ownedStream, fillSheets);
        }

        /// <summary>
        /// Loads a package from a stream asynchronously.
        /// </summary>
        internal async Task LoadAsync(Stream stream, bool fillSheets)
        {
            // The caller's stream is copied, so it is only read once and left open.
            _ownedStream = new MemoryStream();
            await stream.CopyToAsync(_ownedStream).ConfigureAwait(false);
            _ownedStream.Position = 0;
            LoadBook(_ownedStream, fillSheets);
        }

        /// <summary>
        /// Fills one sheet of a book that was loaded with fillSheets false.
        /// </summary>
        internal void LoadSheet(string path, int sheetIndex)
        {
            _ownedStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            LoadOneSheet(_ownedStream, sheetIndex);
        }

        /// <summary>
        /// Fills one sheet of a book that was loaded with fillSheets false.
        /// </summary>
        internal void LoadSheet(Stream stream, int sheetIndex)
        {
            LoadOneSheet(Seekable(stream), sheetIndex);
        }

        /// <summary>
        /// Closes the package and any file stream the reader opened.
        /// </summary>
        public void Dispose()
        {
            if (_zip != null)
            {
                // The zip is closed before the stream it reads. Only a stream this reader created
                // is disposed, and a caller's stream stays open.
                _zip.Dispose();
                _zip = null;
            }
            if (_ownedStream != null)
            {
                _ownedStream.Dispose();
                _ownedStream = null;
            }
        }
        #endregion

        #region ** load lifecycle
        private Stream Seekable(Stream stream)
        {
            if (stream.CanSeek)
                return stream;
            // A non-seekable stream is copied into memory that this reader owns and disposes.
            _ownedStream = new MemoryStream();
            stream.CopyTo(_ownedStream);
            _ownedStream.Position = 0;
            return _ownedStream;
        }

        private void LoadBook(Stream stream, bool fillSheets)
        {
            var refMode = XLReferenceMode.A1;
            try
            {
                Open(stream);
                _book.BeginLoad();
                // Formulas and names are parsed in A1 form during the load. The stored refMode is
                // applied only afterwards.
                _book.ReferenceMode = XLReferenceMode.A1;
                var sheetParts = ReadWorkbookParts(true);
                if (fillSheets)
                {
                    for (int i = 0; i < sheetParts.Count; i++)
                    {
                        ReadSheet(_book.Sheets[i], sheetParts[i]);
                        // Progress runs from 1 to 99 over the sheets. Example: with 4 sheets the
                        // first reports 25.5 and the last 99.
                        _book.ReportLoadProgress(1f + 98f * (i + 1) / sheetParts.Count);
                    }
                    // tabSelected sheets are added only after all sheets are filled, so selecting
                    // one does not run before the others exist.
                    foreach (var sheet in _tabSelected)
                        _book.Sheets.AddToSelected(sheet);
                }
                // The reference mode is read after all sheets are loaded, because switching
                // earlier would parse formula text in the wrong notation.
                refMode = ReadRefMode();
                _book.ReferenceMode = refMode;
                if (fillSheets)
                    _book.EndLoad();
            }
            catch
            {
                // The loading flag is cleared so a failed load does not leave the book in loading
                // state, then the error is rethrown.
                _book.loadingFlag = false;
                throw;
            }
        }

        private void LoadOneSheet(Stream stream, int sheetIndex)
        {
            var saved = _book.ReferenceMode;
            _book.ReferenceMode = XLReferenceMode.A1;
            try
            {
                Open(stream);
                // Only styles, dxfs and shared strings are reread. Theme, palette and names stay
                // as loaded before.
                var sheetParts = ReadWorkbookParts(false);
                // An index outside the sheet parts or the book's existing sheets loads nothing.
                // This path does not create sheets, so the book must already hold them from an
                // earlier load with fillSheets false.
                if (sheetIndex >= 0 && sheetIndex < sheetParts.Count && sheetIndex < _book.Sheets.Count)
                {
                    ReadSheet(_book.Sheets[sheetIndex], sheetParts[sheetIndex]);
                    foreach (var sheet in _tabSelected)
                        _book.Sheets.AddToSelected(sheet);
                }
            }
            catch
            {
                _book.loadingFlag = false;
                throw;
            }
            finally
            {
                // The caller's reference mode is restored whether the sheet loads or fails.
                _book.ReferenceMode = saved;
            }
        }

        // opens the zip; an OLE file is either an encrypted package or not a workbook of this kind
        private void Open(Stream stream)
        {
            long start = stream.Position;
            var head = new byte[4];
            int n = stream.Read(head, 0, 4);
            // The peek is undone so that the compound-file reader or ZipArchive starts at the
            // package start. This needs a seekable stream, which Seekable ensures.
            stream.Position = start;
            // D0 CF 11 E0 is the compound-file signature. Such a file is never opened as a zip.
            if (n == 4 && head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0)
            {
                bool encrypted = false;
                try
                {
                    using (var cf = new CompoundFile(stream))
                        encrypted = cf.Entries.ContainsName("EncryptedPackage");
                }
                catch (Exception)
                {
                }
                if (encrypted)
                    throw new FileLoadException(ExceptionMessages.PasswordProtected);
                C1XLBook.ThrowFormatError(ExceptionMessages.InvalidOpenXmlFile);
            }
            try
            {
                // The zip is opened with leaveOpen, so disposing it never closes a caller's
                // stream.
                _zip = new ZipArchive(stream, ZipArchiveMode.Read, true);
                // Package part names are compared case-insensitively. A leading slash is dropped
                // so that resolved targets match. For duplicate names the last entry wins.
                _entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in _zip.Entries)
                    _entries[e.FullName.TrimStart('/')] = e;
            }
            catch (InvalidDataException)
            {
                C1XLBook.ThrowFormatError(ExceptionMessages.InvalidOpenXmlFile);
            }
            var rels = ReadRels(string.Empty);
            // The workbook part is found through the package relationships, not by a fixed name.
            // If it is missing, the file is reported as invalid.
            var wb = rels.Values.FirstOrDefault(r => r.Type.EndsWith("/officeDocument", StringComparison.Ordinal));
            if (wb == null || !_entries.ContainsKey(wb.Target))
                C1XLBook.ThrowFormatError(ExceptionMessages.InvalidOpenXmlFile);
            _workbookPart = wb.Target;
        }

        // reads theme, styles, strings, workbook and names; returns the worksheet parts in sheet order
        private List<string> ReadWorkbookParts(bool full)
        {
            var rels = ReadRels(_workbookPart);
            // The theme is read before styles because theme colors in styles resolve through the
            // palette it sets.
            if (full)
            {
                var theme = FindRel(rels, "theme");
                if (theme != null)
                    ReadTheme(theme);
            }
            var styles = FindRel(rels, "styles");
            if (styles != null)
                ReadStyles(styles, full);
            if (full)
                _book.DefaultFont = _book.styleTable.Count > 0 ? _book.styleTable[0].Font : _book.DefaultFont;
            var sst = FindRel(rels, "sharedStrings");
            if (sst != null)
                ReadSharedStrings(sst);

            var doc = ReadXml(_workbookPart);
            // A strict-namespace workbook is reported as invalid rather than partly read.
            if (doc == null || doc.Root.Name.NamespaceName == StrictMain)
                C1XLBook.ThrowFormatError(ExceptionMessages.InvalidOpenXmlFile);
            XNamespace ns = doc.Root.Name.Namespace;
            var parts = new List<string>();
            var modelIndex = new List<int>();
            foreach (var s in El(doc.Root, "sheets").Elements(ns + "sheet"))
            {
                Rel rel;
                string id = (string)s.Attribute(R + "id");
                if (id == null || !rels.TryGetValue(id, out rel) || !rel.Type.EndsWith("/worksheet", StringComparison.Ordinal))
                {
                    // A non-worksheet entry, such as a chart sheet, gets no part and no XLSheet.
                    // It still gets a slot in modelIndex so that workbook tab positions can be
                    // mapped to loaded sheets. The slot points at the next worksheet. Example:
                    // entries [worksheet, chart, worksheet] give modelIndex [0, 1, 1] and two
                    // parts, so activeTab 1 selects the second loaded sheet.
                    modelIndex.Add(parts.Count);
                    continue;
                }
                modelIndex.Add(parts.Count);
                parts.Add(rel.Target);
                if (!full)
                    continue;
                var sheet = new XLSheet(_book);
                sheet.Name = Unescape((string)s.Attribute("name"));
                string state = (string)s.Attribute("state");
                // hidden maps to 1, veryHidden to 2, and anything else to 0 (visible).
                sheet.VisibilityCode = (byte)(state == "hidden" ? 1 : state == "veryHidden" ? 2 : 0);
                sheet.SheetTypeCode = 0;
                _book.sheets.Add(sheet);
            }
            if (!full)
                return parts;

            var pr = El(doc.Root, "workbookPr");
            if (pr != null)
                _book.date1904 = Bool(pr, "date1904", false);
            var calc = El(doc.Root, "calcPr");
            if (calc != null)
            {
                string mode = (string)calc.Attribute("calcMode");
                _book.CalculationMode = mode == "manual" ? CalculationMode.Manual : mode == "autoNoTable" ? CalculationMode.AutoNoTable : CalculationMode.Auto;
            }
            var view = El(El(doc.Root, "bookViews"), "workbookView");
            if (view != null && _book.Sheets.Count > 0)
            {
                int first = Int(view, "firstSheet", 0);
                int active = Int(view, "activeTab", 0);
                // An index past the workbook's sheet list falls back to 0. The active tab is also
                // clamped to the last loaded sheet.
                _book.Sheets.FirstIndex = first < modelIndex.Count ? modelIndex[first] : 0;
                _book.Sheets.SelectIndex(Math.Min(active < modelIndex.Count ? modelIndex[active] : 0, _book.Sheets.Count - 1));
            }
            ReadDefinedNames(El(doc.Root, "definedNames"));
            ReadDocProps();
            // Only the first customXml relationship is read.
            var custom = rels.Values.FirstOrDefault(r => r.Type.EndsWith("/customXml", StringComparison.Ordinal));
            if (custom != null && _entries.ContainsKey(custom.Target))
            {
                using (var sr = new StreamReader(_entries[custom.Target].Open(), Encoding.UTF8))
                    _book.CustomXml = sr.ReadToEnd();
            }
            return parts;
        }

        private XLReferenceMode ReadRefMode()
        {
            var doc = ReadXml(_workbookPart);
            var calc = El(doc.Root, "calcPr");
            return calc != null && (string)calc.Attribute("refMode") == "R1C1" ? XLReferenceMode.R1C1 : XLReferenceMode.A1;
        }
        #endregion

        #region ** package helpers
        private sealed class Rel
        {
            internal string Type;
            internal string Target;
        }

        private static string RelsPartOf(string part)
        {
            int slash = part.LastIndexOf('/');
            // Example: "xl/workbook.xml" gives "xl/_rels/workbook.xml.rels", and "a.xml" gives
            // "_rels/a.xml.rels".
            return slash < 0 ? "_rels/" + part + ".rels" : part.Substring(0, slash) + "/_rels/" + part.Substring(slash + 1) + ".rels";
        }

        private static string Resolve(string sourcePart, string target)
        {
            // Targets are percent-unescaped first so they match the zip entry names. A leading
            // slash makes the target package-absolute.
            target = Uri.UnescapeDataString(target);
            if (target.StartsWith("/"))
                return target.Substring(1);
            int slash = sourcePart.LastIndexOf('/');
            // Path segments are resolved against the folder of the source part. Example:
            // "xl/worksheets/sheet1.xml" with "../drawings/drawing1.xml" gives
            // "xl/drawings/drawing1.xml". A ".." above the root is dropped.
            var stack = new List<string>(slash < 0 ? new string[0] : sourcePart.Substring(0, slash).Split('/'));
            foreach (var seg in target.Split('/'))
            {
                if (seg == "..")
                {
                    if (stack.Count > 0)
                        stack.RemoveAt(stack.Count - 1);
                }
                else if (seg != "." && seg.Length > 0)
                {
                    stack.Add(seg);
                }
            }
            return string.Join("/", stack);
        }

        // relationships of a part (the package when part is empty), keyed by id
        private Dictionary<string, Rel> ReadRels(string part)
        {
            var result = new Dictionary<string, Rel>();
            // An empty part name means the package-level relationships.
            var doc = ReadXml(part.Length == 0 ? "_rels/.rels" : RelsPartOf(part));
            if (doc == null)
                return result;
            foreach (var e in doc.Root.Elements(Pr + "Relationship"))
            {
                string id = (string)e.Attribute("Id");
                // External targets, such as hyperlink URLs, are kept verbatim. Only internal ones
                // are resolved to part names.
                string target = (string)e.Attribute("Target") ?? string.Empty;
                bool external = (string)e.Attribute("TargetMode") == "External";
                // A relationship without an Id cannot be referenced and is skipped. A repeated Id
                // replaces the earlier one.
                if (id == null)
                    continue;
                result[id] = new Rel
                {
                    Type = (string)e.Attribute("Type") ?? string.Empty,
                    Target = external ? target : Resolve(part, target),
                };
            }
            return result;
        }

        private static string FindRel(Dictionary<string, Rel> rels, string type)
        {
            foreach (var r in rels.Values)
            {
                // Matches on the type suffix after the last slash, for example
                // ".../relationships/styles" for "styles".
                if (r.Type.EndsWith("/" + type, StringComparison.Ordinal))
                    return r.Target;
            }
            return null;
        }

        private XDocument ReadXml(string part)
        {
            ZipArchiveEntry entry;
            // A null or absent part gives null. Malformed XML is reported as an invalid file.
            if (part == null || !_entries.TryGetValue(part, out entry))
                return null;
            try
            {
                using (var s = entry.Open())
                    return XDocument.Load(s);
            }
            catch (XmlException)
            {
                C1XLBook.ThrowFormatError(ExceptionMessages.InvalidOpenXmlFile);
                return null;
            }
        }

        private byte[] ReadBytes(string part)
        {
            ZipArchiveEntry entry;
            if (part == null || !_entries.TryGetValue(part, out entry))
                return null;
            using (var s = entry.Open())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // decodes a media part once and lists it in book.images (or previewImages)
        private GrapeCity.Documents.Drawing.Image ReadImage(string part, bool preview)
        {
            GrapeCity.Documents.Drawing.Image img;
            // Preview (header/footer) images are keyed separately. The same media part can then be
            // listed in previewImages without being added to book.images.
            string key = (preview ? "preview:" : string.Empty) + part;
            if (_media.TryGetValue(key, out img))
                return img;
            var bytes = ReadBytes(part);
            try
            {
                img = bytes == null ? null : GrapeCity.Documents.Drawing.Image.FromBytes(bytes, 0);
            }
            catch (Exception)
            {
                img = null;
            }
            // A failed decode is cached as null too, so each part is read and decoded at most
            // once.
            _media[key] = img;
            if (img != null && !preview)
                _book.images.Add(img);
            return img;
        }
        #endregion

        #region ** xml helpers
        private static XElement El(XElement parent, string localName)
        {
            // Elements are matched by local name only, so the namespace prefix or URI does not
            // matter.
            return parent == null ? null : parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        }

        private static IEnumerable<XElement> Els(XElement parent, string localName)
        {
            return parent == null ? Enumerable.Empty<XElement>() : parent.Elements().Where(e => e.Name.LocalName == localName);
        }

        private static string Val(XElement e, string attr = "val")
        {
            return e == null ? null : (string)e.Attribute(attr);
        }

        private static bool Bool(XElement e, string attr, bool def)
        {
            string s = Val(e, attr);
            if (s == null)
                return def;
            // Only "1", "true" and "on" are true. Any other present value, including "True", is
            // false.
            return s == "1" || s == "true" || s == "on";
        }

        private static int Int(XElement e, string attr, int def)
        {
            string s = Val(e, attr);
            int v;
            return s != null && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        private static double Dbl(XElement e, string attr, double def)
        {
            string s = Val(e, attr);
            double v;
            return s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        // a flag element such as <b/>, whose val defaults to true
        private static bool Flag(XElement parent, string localName)
        {
            var e = El(parent, localName);
            // <b/> is true, <b val="0"/> false, and no element false.
            return e != null && Bool(e, "val", true);
        }

        private static int Index(string[] names, string value, int def)
        {
            if (value == null)
                return def;
            int i = Array.IndexOf(names, value);
            return i < 0 ? def : i;
        }

        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf("_x", StringComparison.Ordinal) < 0)
                return s;
            return EscapedChar.Replace(s, m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber)).ToString());
        }

        // "B12" → (11, 1); returns false when not a cell reference
        private static bool ParseCell(string s, out int row, out int col)
        {
            row = col = -1;
            if (string.IsNullOrEmpty(s))
                return false;
            s = s.Replace("$", string.Empty);
            int i = 0, c = 0, r = 0;
            while (i < s.Length && char.IsLetter(s[i]))
                c = c * 26 + (char.ToUpperInvariant(s[i++]) - 'A' + 1);
            int digits = i;
            while (i < s.Length && char.IsDigit(s[i]))
                r = r * 10 + (s[i++] - '0');
            if (i != s.Length)
                return false;
            // Example: "B12" gives row 11, column 1. "C" alone gives row -1, column 2 (a whole
            // column). "5" gives row 4, column -1. "$" signs are ignored, and trailing letters
            // after digits fail.
            row = digits < s.Length ? r - 1 : -1;
            col = c - 1;
            return row >= 0 || col >= 0;
        }

        // "A1:C3" or "B2" → r1, r2, c1, c2
        private static bool ParseArea(string s, out int r1, out int r2, out int c1, out int c2)
        {
            r1 = r2 = c1 = c2 = -1;
            if (string.IsNullOrEmpty(s))
                return false;
            // A sheet prefix up to the last '!' is dropped. Only the first two colon parts are
            // read.
            int bang = s.LastIndexOf('!');
            if (bang >= 0)
                s = s.Substring(bang + 1);
            var parts = s.Split(':');
            if (!ParseCell(parts[0], out r1, out c1))
                return false;
            if (parts.Length < 2)
            {
                r2 = r1;
                c2 = c1;
                // A single reference must name both a row and a column. Only a range such as "1:3"
                // or "A:C" may leave one side at -1.
                return r1 >= 0 && c1 >= 0;
            }
            return ParseCell(parts[1], out r2, out c2);
        }
        #endregion

        #region ** colors
        private enum ColorContext
        {
            Other,
            Font,
            FillFore,
            FillBack,
        }

        // the color codec; null = leave the member at its default
        private Color? ReadColor(XElement c, ColorContext context)
        {
            // Automatic colors and missing elements return null so the caller keeps its default.
            if (c == null || Bool(c, "auto", false))
                return null;
            string rgb = Val(c, "rgb");
            if (rgb != null)
            {
                int v;
                // An ARGB hex string parses as a signed int. The alpha byte is discarded and
                // forced to 255. Example: "FF4472C4" gives R 0x44, G 0x72, B 0xC4.
                if (int.TryParse(rgb, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
                    return Color.FromArgb(255, (v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
                return null;
            }
            string indexed = Val(c, "indexed");
            if (indexed != null)
            {
                int n = Int(c, "indexed", 0);
                if (context == ColorContext.Font && n == 64)
                    return null;
                // Indexed 64 is special per context. For a font it means no color, so the default
                // stays. For a pattern foreground, and for a background at 64 or 65, it becomes
                // transparent white (alpha 0).
                if ((context == ColorContext.FillFore && n == 64) || (context == ColorContext.FillBack && (n == 64 || n == 65)))
                    return Color.FromArgb(0, 255, 255, 255);
                // Indexes 0 to 7 are looked up as 8 to 15 in the built-in table. All other indexes
                // go through the book palette, which ReadStyles may already have replaced.
                return n < 8 ? XLStyle.ColorFromIndex(n + 8) : _book.IndexToColor(n);
            }
            string theme = Val(c, "theme");
            if (theme != null)
                return XLStyle.ApplyTint(_book.GetColorByIndex(Int(c, "theme", 0)), Dbl(c, "tint", 0d));
            return null;
        }

        // a DrawingML color holder (srgbClr / sysClr / schemeClr child)
        private Color? ReadDrawingColor(XElement holder)
        {
            // Only srgbClr and the last known sysClr value are read. A scheme color returns null
            // and the default is kept.
            if (holder == null)
                return null;
            var srgb = holder.Element(A + "srgbClr");
            if (srgb != null)
                return HexColor(Val(srgb));
            var sys = holder.Element(A + "sysClr");
            if (sys != null)
                return HexColor(Val(sys, "lastClr"));
            return null;
        }

        private static Color? HexColor(string hex)
        {
            int v;
            if (hex == null || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
                return null;
            return Color.FromArgb(255, (v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
        }
        #endregion

        #region ** theme
        private void ReadTheme(string part)
        {
            var doc = ReadXml(part);
            if (doc == null)
                return;
            // Slots that the scheme does not give keep the default palette, or white past its end.
            var scheme = doc.Root.Descendants(A + "clrScheme").FirstOrDefault();
            if (scheme != null)
            {
                var colors = new Color[12];
                var defaults = XLStyle.defaultPalette;
                for (int i = 0; i < colors.Length; i++)
                    colors[i] = i < defaults.Length ? defaults[i] : Color.White;
                string[] order = { "dk1", "lt1", "dk2", "lt2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink" };
                // The dark/light pairs swap places, so lt1 lands in slot 0 and dk1 in slot 1, and
                // likewise lt2 and dk2. The accent and hyperlink colors keep their order in slots
                // 4 to 11.
                int[] slots = { 1, 0, 3, 2, 4, 5, 6, 7, 8, 9, 10, 11 };
                for (int i = 0; i < order.Length; i++)
                {
                    var c = ReadDrawingColor(scheme.Element(A + order[i]));
                    if (c.HasValue)
                        colors[slots[i]] = c.Value;
                }
                string name = (string)doc.Root.Attribute("name");
                _book.SetPalette(string.IsNullOrEmpty(name) ? "Office" : name, colors);
            }
            var fonts = doc.Root.Descendants(A + "fontScheme").FirstOrDefault();
            if (fonts != null)
            {
                ReadScriptFonts(fonts.Element(A + "majorFont"), _book.FontSchemeMapAsian);
                ReadScriptFonts(fonts.Element(A + "minorFont"), _book.FontSchemeMap);
            }
        }

        private static void ReadScriptFonts(XElement holder, Dictionary<string, string> map)
        {
            if (holder == null || map == null)
                return;
            foreach (var f in holder.Elements(A + "font"))
            {
                string script = (string)f.Attribute("script");
                if (!string.IsNullOrEmpty(script))
                    map[script] = (string)f.Attribute("typeface") ?? string.Empty;
            }
        }
        #endregion

        #region ** styles
        private void ReadStyles(string part, bool full)
        {
            var doc = ReadXml(part);
            if (doc == null)
                return;
            var root = doc.Root;
            _dxfs.Clear();
            // dxfs are read even for a single-sheet load, because conditional formats index them
            // by dxfId.
            _dxfs.AddRange(Els(El(root, "dxfs"), "dxf"));
            if (!full)
                return;

            // the palette comes last in the file but is needed by every indexed color
            var indexed = El(El(root, "colors"), "indexedColors");
            if (indexed != null)
            {
                var list = new List<Color>();
                foreach (var c in Els(indexed, "rgbColor"))
                {
                    var color = ReadColor(c, ColorContext.Other) ?? Color.Black;
                    // Alpha is cleared on every palette entry. The first 8 entries are read but
                    // not passed on.
                    list.Add(Color.FromArgb(0, color.R, color.G, color.B));
                }
                if (list.Count > 8)
                    _book.SetCustomPalette(list.Skip(8).ToList(), false);
            }
            foreach (var nf in Els(El(root, "numFmts"), "numFmt"))
                _book.builtinFormatNames[(short)Int(nf, "numFmtId", 0)] = Unescape((string)nf.Attribute("formatCode") ?? string.Empty);

            var fonts = new List<XLFont>();
            foreach (var f in Els(El(root, "fonts"), "font"))
            {
                var font = ReadFont(f);
                fonts.Add(font);
                // Fonts also go into the book's fontTable. fontId indexes the local list, which
                // follows the file's font order.
                _book.fontTable.Add(font);
            }
            var fills = Els(El(root, "fills"), "fill").ToList();
            var borders = Els(El(root, "borders"), "border").ToList();
            // Each xf appends one entry to styleTable in file order, and a cell's s attribute
            // indexes that table.
            foreach (var xf in Els(El(root, "cellXfs"), "xf"))
            {
                var style = new XLStyle(_book);
                int fontId = Int(xf, "fontId", 0);
                if (fontId >= 0 && fontId < fonts.Count)
                    style.font = fonts[fontId];
                int fillId = Int(xf, "fillId", 0);
                if (fillId >= 0 && fillId < fills.Count)
                    ReadFill(style, fills[fillId]);
                int borderId = Int(xf, "borderId", 0);
                if (borderId >= 0 && borderId < borders.Count)
                    ReadBorder(style, borders[borderId]);
                var al = El(xf, "alignment");
                if (al != null)
                {
                    string h = Val(al, "horizontal");
                    // distributed has no own value and is read as justify.
                    if (h == "distributed")
                        h = "justify";
                    int hi = Index(HorzAligns, h, -1);
                    if (hi >= 0)
                        style.AlignHorz = (XLAlignHorz)hi;
                    string v = Val(al, "vertical");
                    if (v == "distributed")
                        v = "justify";
                    int vi = Index(VertAligns, v, -1);
                    if (vi >= 0)
                        style.AlignVert = (XLAlignVert)vi;
                    style.WordWrap = Bool(al, "wrapText", false);
                    style.ShrinkToFit = Bool(al, "shrinkToFit", false);
                    style.IsJustified = Bool(al, "justifyLastLine", false);
                    int indent = Int(al, "indent", 0);
                    if (indent > 0)
                        style.Indent = indent;
                    if (Val(al, "textRotation") != null)
                        style.Rotation = Int(al, "textRotation", 0);
                    // readingOrder is clamped to 0 to 2.
                    style.Direction = (XLReadingDirection)Math.Max(0, Math.Min(2, Int(al, "readingOrder", 0)));
                }
                style.QuotePrefix = Bool(xf, "quotePrefix", false);
                var prot = El(xf, "protection");
                if (prot != null)
                    style.Locked = Bool(prot, "locked", true);
                int numFmtId = Int(xf, "numFmtId", 0);
                string format;
                // numFmtId 0 never sets a format string, but formatIndex is always stored.
                if (numFmtId != 0 && _book.builtinFormatNames.TryGetValue((short)numFmtId, out format))
                    style.Format = format;
                style.formatIndex = (short)numFmtId;
                _book.styleTable.Add(style);
            }
        }

        private XLFont ReadFont(XElement f)
        {
            // Rich-text runs name their font in rFont. Calibri 11 is used when no name or size is
            // given.
            string name = Val(El(f, "name")) ?? Val(El(f, "rFont")) ?? "Calibri";
            float size = (float)Dbl(El(f, "sz"), "val", 11d);
            var u = El(f, "u");
            var underline = XLUnderlineStyle.None;
            if (u != null)
            {
                // <u/> without val means single. Any other val, such as "none", leaves no
                // underline.
                switch (Val(u) ?? "single")
                {
                    case "single": underline = XLUnderlineStyle.Single; break;
                    case "double": underline = XLUnderlineStyle.Double; break;
                    case "singleAccounting": underline = XLUnderlineStyle.SingleAccounting; break;
                    case "doubleAccounting": underline = XLUnderlineStyle.DoubleAccounting; break;
                }
            }
            string va = Val(El(f, "vertAlign"));
            var script = va == "superscript" ? XLFontScript.Superscript : va == "subscript" ? XLFontScript.Subscript : XLFontScript.None;
            // A font without a usable color gets transparent black.
            var color = ReadColor(El(f, "color"), ColorContext.Font) ?? Color.FromArgb(0, 0, 0, 0);
            var font = new XLFont(name, size, Flag(f, "b"), Flag(f, "i"), Flag(f, "strike"), script, underline, color,
                (byte)Int(El(f, "charset"), "val", 0));
            font.FontFamily = Int(El(f, "family"), "val", 0);
            font.FontScheme = Val(El(f, "scheme"));
            return font;
        }

        private void ReadFill(XLStyle style, XElement fill)
        {
            var pf = El(fill, "patternFill");
            // A fill without patternFill, for example a gradientFill, leaves the style's fill
            // unchanged.
            if (pf == null)
                return;
            style.pattern = (XLPattern)Index(Patterns, Val(pf, "patternType"), 0);
            var fg = ReadColor(El(pf, "fgColor"), ColorContext.FillFore);
            if (fg.HasValue)
                style.solidFillColor = fg.Value;
            var bg = ReadColor(El(pf, "bgColor"), ColorContext.FillBack);
            if (bg.HasValue)
                style.fillColor = bg.Value;
        }

        private void ReadBorder(XLStyle style, XElement border)
        {
            Color color;
            // start and end are read when left and right are absent.
            style.BorderLeft = ReadLine(El(border, "left") ?? El(border, "start"), out color);
            style.BorderColorLeft = color;
            style.BorderRight = ReadLine(El(border, "right") ?? El(border, "end"), out color);
            style.BorderColorRight = color;
            style.BorderTop = ReadLine(El(border, "top"), out color);
            style.BorderColorTop = color;
            style.BorderBottom = ReadLine(El(border, "bottom"), out color);
            style.BorderColorBottom = color;
            var diag = ReadLine(El(border, "diagonal"), out color);
            var flags = XLDiagonalFlags.None;
            // diagonalDown maps to Forward and diagonalUp to Backward.
            if (Bool(border, "diagonalDown", false))
                flags |= XLDiagonalFlags.Forward;
            if (Bool(border, "diagonalUp", false))
                flags |= XLDiagonalFlags.Backward;
            style.Diagonal = flags;
            style.DiagonalStyle = diag;
            style.DiagonalColor = color;
        }

        private XLLineStyle ReadLine(XElement e, out Color color)
        {
            var c = e == null ? null : ReadColor(El(e, "color"), ColorContext.Other);
            // A missing side gives style none and Color.Empty.
            color = c ?? Color.Empty;
            return (XLLineStyle)Index(LineStyles, Val(e, "style"), 0);
        }
        #endregion

        #region ** strings
        private void ReadSharedStrings(string part)
        {
            _strings.Clear();
            var doc = ReadXml(part);
            if (doc == null)
                return;
            // List positions equal the indexes that t="s" cells refer to.
            foreach (var si in Els(doc.Root, "si"))
                _strings.Add(ReadRichText(si));
        }

        // <si>/<is>/<text>: a plain string, or an RTF string when a run has its own font
        private string ReadRichText(XElement si)
        {
            var runs = Els(si, "r").ToList();
            // Without runs only the first <t> is used. The result is plain text, not RTF.
            if (runs.Count == 0)
                return Unescape(Els(si, "t").Select(t => t.Value).FirstOrDefault() ?? string.Empty);
            var text = new StringBuilder();
            RtfConverter converter = null;
            foreach (var r in runs)
            {
                var rPr = El(r, "rPr");
                if (rPr != null)
                {
                    if (converter == null)
                        converter = new RtfConverter(_book);
                    var font = ReadFont(rPr);
                    // Run fonts are shared with fontTable by key. Reading styles before shared
                    // strings lets a run reuse a style font's index.
                    int idx = _book.fontTable.IndexOfKey(font.Key);
                    if (idx < 0)
                    {
                        _book.fontTable.Add(font);
                        idx = _book.fontTable.Count - 1;
                    }
                    // FontIndexes maps the character offset where a run starts to a fontTable
                    // index. Runs before the first run with rPr get no entry.
                    converter.FontIndexes[text.Length] = idx;
                }
                else if (converter != null)
                {
                    // After a formatted run, a run without rPr must reset to font 0, or it would
                    // inherit the previous run's font.
                    converter.FontIndexes[text.Length] = 0;
                }
                var t = El(r, "t");
                text.Append(Unescape(t == null ? string.Empty : t.Value));
            }
            if (converter == null)
                return text.ToString();
            converter.PlainText = text.ToString();
            return converter.Rtf;
        }
        #endregion

        #region ** names and document properties
        private void ReadDefinedNames(XElement names)
        {
            foreach (var dn in Els(names, "definedName"))
            {
                string name = (string)dn.Attribute("name");
                // A leading '=' is dropped. Names with an empty name or refers-to text are
                // skipped.
                string text = Unescape(dn.Value).TrimStart('=');
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(text))
                    continue;
                int local = Int(dn, "localSheetId", -1);
                try
                {
                    // Print titles become the sheet's repeat ranges rather than a named range.
                    // They need a valid localSheetId and are otherwise dropped.
                    if (name == "_xlnm.Print_Titles")
                    {
                        if (local >= 0 && local < _book.Sheets.Count)
                            ReadPrintTitles(_book.Sheets[local], text);
                        continue;
                    }
                    XLNamedRange nr;
                    var ranges = XLNamedRange.ParseRefers(_book, text);
                    if (ranges != null && ranges.Length > 0)
                    {
                        nr = new XLNamedRange(_book, name, ranges);
                        // SheetIndex is one-based with 0 for workbook scope, so a missing
                        // localSheetId of -1 becomes 0.
                        nr.SheetIndex = local + 1;
                        _book.NamedRanges.Add(nr);
                    }
                    else
                    {
                        // A refers-to text that is not a plain list of ranges is parsed as a
                        // formula. A null result skips the name.
                        nr = _book.NamedRanges.AddFromStack(name, FormulaCodec.Parse(_book, text, RefMode.DefaultOptions));
                        if (nr == null)
                            continue;
                        nr.SheetIndex = local + 1;
                    }
                    if (dn.Attribute("comment") != null)
                        nr.Comment = Unescape((string)dn.Attribute("comment"));
                    if (dn.Attribute("description") != null)
                        nr.Description = Unescape((string)dn.Attribute("description"));
                    if (dn.Attribute("help") != null)
                        nr.HelpTopic = Unescape((string)dn.Attribute("help"));
                    if (dn.Attribute("statusBar") != null)
                        nr.StatusBarText = Unescape((string)dn.Attribute("statusBar"));
                    if (dn.Attribute("customMenu") != null)
                        nr.MenuText = Unescape((string)dn.Attribute("customMenu"));
                    var flags = nr.Flags;
                    if (Bool(dn, "hidden", false))
                        flags |= OptionFlags.Hidden;
                    if (Bool(dn, "function", false))
                        flags |= OptionFlags.Function;
                    if (Bool(dn, "vbProcedure", false))
                        flags |= OptionFlags.VbProcedure;
                    if (Bool(dn, "xlm", false))
                        flags |= OptionFlags.Xlm;
                    nr.Flags = flags;
                }
                catch (Exception)
                {
                    // a name the formula parser does not understand is dropped, as an invalid BIFF name is
                }
            }
            // Names that could not be resolved are removed once all names are known, since one
            // name may refer to another.
            _book.NamedRanges.RemoveInvalid();
        }

        // 'Sheet'!$1:$2,'Sheet'!$A:$B → SetRangeToRepeat
        private static void ReadPrintTitles(XLSheet sheet, string text)
        {
            int rowFrom = -1, rowTo = -1, colFrom = -1, colTo = -1;
            // Example: "'Data'!$1:$2,'Data'!$A:$B". The first match has no column letters and sets
            // rows 0 to 1. The second has no row digits and sets columns 0 to 1. A missing half
            // stays -1.
            foreach (Match m in Regex.Matches(text, @"!\$?([A-Za-z]*)\$?(\d*):\$?([A-Za-z]*)\$?(\d*)"))
            {
                int r1, c1, r2, c2;
                ParseCell(m.Groups[1].Value + m.Groups[2].Value, out r1, out c1);
                ParseCell(m.Groups[3].Value + m.Groups[4].Value, out r2, out c2);
                if (m.Groups[1].Value.Length == 0 && r1 >= 0)
                {
                    rowFrom = r1;
                    rowTo = r2;
                }
                else if (m.Groups[2].Value.Length == 0 && c1 >= 0)
                {
                    colFrom = c1;
                    colTo = c2;
                }
            }
            if (rowFrom >= 0 || colFrom >= 0)
                sheet.SetRangeToRepeat(rowFrom, rowTo, colFrom, colTo);
        }

        private void ReadDocProps()
        {
            var rels = ReadRels(string.Empty);
            var core = ReadXml(rels.Values.Where(r => r.Type.EndsWith("/core-properties", StringComparison.Ordinal)).Select(r => r.Target).FirstOrDefault());
            if (core != null)
            {
                // lastModifiedBy is preferred to creator as the book author. A present but empty
                // title still replaces the book's title.
                string author = (string)core.Root.Element(Cp + "lastModifiedBy");
                if (string.IsNullOrEmpty(author))
                    author = (string)core.Root.Element(Dc + "creator");
                if (!string.IsNullOrEmpty(author))
                    _book.Author = author;
                string title = (string)core.Root.Element(Dc + "title");
                if (title != null)
                    _book.DocumentTitle = title;
            }
        }
        #endregion

        #region ** worksheet
        // per-sheet state while one worksheet part is read
        private sealed class SheetContext
        {
            internal XLSheet Sheet;
            internal Dictionary<string, Rel> Rels;
            internal Dictionary<string, int[]> SharedMasters = new Dictionary<string, int[]>();
            internal bool? FitToPage;
            internal bool PageSetup;
            internal string DrawingId;
            internal string LegacyId;
            internal string LegacyHFId;
            internal string PictureId;
            /// <summary>
            /// -1 makes the first row without r become row 0.
            /// </summary>
            internal int LastRow = -1;
        }

        private void ReadSheet(XLSheet sheet, string part)
        {
            ZipArchiveEntry entry;
            if (!_entries.TryGetValue(part, out entry))
                C1XLBook.ThrowFormatError(ExceptionMessages.InvalidOpenXmlFile);
            var ctx = new SheetContext { Sheet = sheet, Rels = ReadRels(part) };
            try
            {
                using (var s = entry.Open())
                using (var reader = XmlReader.Create(s, new XmlReaderSettings { IgnoreWhitespace = false, DtdProcessing = DtdProcessing.Prohibit }))
                {
                    reader.MoveToContent();
                    // The root namespace is checked before anything is read, since strict files
                    // use different names.
                    if (reader.NamespaceURI == StrictMain)
                        C1XLBook.ThrowFormatError(ExceptionMessages.InvalidOpenXmlFile);
                    // An empty root has no children, so nothing after the loop would change the
                    // sheet.
                    if (reader.IsEmptyElement)
                        return;
                    reader.Read();
                    while (!reader.EOF)
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            // The worksheet's own end tag ends the loop.
                            if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == 0)
                                break;
                            reader.Read();
                            continue;
                        }
                        if (reader.LocalName == "sheetData")
                        {
                            // sheetData is streamed row by row instead of built into one tree.
                            // ReadSheetData returns with the reader past its end tag, so the loop
                            // continues with the next sibling.
                            ReadSheetData(ctx, reader);
                            continue;
                        }
                        // XNode.ReadFrom consumes the whole element and leaves the reader on the
                        // next node. That is why the loop must not call Read after it, or one
                        // sibling would be skipped.
                        var e = (XElement)XNode.ReadFrom(reader);
                        ReadSheetElement(ctx, e);
                    }
                }
            }
            catch (XmlException)
            {
                C1XLBook.ThrowFormatError(ExceptionMessages.InvalidOpenXmlFile);
            }
            // AutoScale is only touched when the sheet had pageSetup or a fitToPage flag. Page
            // setup without fitToPage turns it off.
            if (ctx.PageSetup || ctx.FitToPage.HasValue)
                sheet.PrintSettings.AutoScale = ctx.FitToPage ?? false;

            // parts that need the column widths and row heights
            Rel rel;
            if (ctx.DrawingId != null && ctx.Rels.TryGetValue(ctx.DrawingId, out rel))
                ReadDrawing(sheet, rel.Target);
            string comments = FindRel(ctx.Rels, "comments");
            if (comments != null)
                ReadComments(sheet, comments, ctx.LegacyId != null && ctx.Rels.TryGetValue(ctx.LegacyId, out rel) ? rel.Target : null);
            if (ctx.LegacyHFId != null && ctx.Rels.TryGetValue(ctx.LegacyHFId, out rel))
                ReadHeaderFooterPictures(sheet, rel.Target);
            if (ctx.PictureId != null && ctx.Rels.TryGetValue(ctx.PictureId, out rel))
            {
                var bytes = ReadBytes(rel.Target);
                if (bytes != null)
                {
                    try
                    {
                        var bmp = new GrapeCity.Documents.Imaging.GcBitmap();
                        bmp.Load(bytes);
                        sheet.Background = bmp;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void ReadSheetElement(SheetContext ctx, XElement e)
        {
            var sheet = ctx.Sheet;
            switch (e.Name.LocalName)
            {
                case "sheetPr":
                    ReadSheetPr(ctx, e);
                    break;
                case "sheetViews":
                    ReadSheetView(ctx, El(e, "sheetView"));
                    break;
                case "sheetFormatPr":
                    if (e.Attribute("defaultRowHeight") != null)
                        sheet.DefaultRowHeightValue = (ushort)Math.Round(Dbl(e, "defaultRowHeight", 14.5) * 20);
                    if (Bool(e, "customHeight", false))
                        sheet.StoredDefaultRowHeight |= 1;
                    if (e.Attribute("defaultColWidth") != null)
                        sheet.DefaultColumnWidthValue = (ushort)Math.Round(Dbl(e, "defaultColWidth", 8.43) * XLSheet.WidthUnitScale);
                    else if (e.Attribute("baseColWidth") != null)
                        sheet.DefaultColumnWidthValue = (ushort)Math.Round((double)(Int(e, "baseColWidth", 8) * XLSheet.WidthUnitScale * 120f / _book.TwipsPerChar));
                    break;
                case "cols":
                    foreach (var col in Els(e, "col"))
                        ReadColumn(sheet, col);
                    break;
                case "sheetProtection":
                    sheet.Locked = Bool(e, "sheet", false);
                    break;
                case "mergeCells":
                    foreach (var mc in Els(e, "mergeCell"))
                    {
                        int r1, r2, c1, c2;
                        if (ParseArea(Val(mc, "ref"), out r1, out r2, out c1, out c2))
                            sheet.MergedCells.Add(new XLCellRange(r1, r2, c1, c2));
                    }
                    break;
                case "conditionalFormatting":
                    ReadConditionalFormatting(sheet, e);
                    break;
                case "dataValidations":
                    ReadDataValidations(sheet, e);
                    break;
                case "hyperlinks":
                    ReadHyperlinks(ctx, e);
                    break;
                case "printOptions":
                    {
                        var ps = sheet.PrintSettings;
                        ps.CenterHorizontal = Bool(e, "horizontalCentered", false);
                        ps.CenterVertical = Bool(e, "verticalCentered", false);
                        ps.PrintHeaders = Bool(e, "headings", false);
                        ps.PrintGridlines = Bool(e, "gridLines", false);
                    }
                    break;
                case "pageMargins":
                    {
                        var ps = sheet.PrintSettings;
                        ps.MarginLeft = Dbl(e, "left", 0.7);
                        ps.MarginRight = Dbl(e, "right", 0.7);
                        ps.MarginTop = Dbl(e, "top", 0.75);
                        ps.MarginBottom = Dbl(e, "bottom", 0.75);
                        ps.MarginHeader = Dbl(e, "header", 0.3);
                        ps.MarginFooter = Dbl(e, "footer", 0.3);
                    }
                    break;
                case "pageSetup":
                    ReadPageSetup(ctx, e);
                    break;
                case "headerFooter":
                    {
                        var ps = sheet.PrintSettings;
                        ps.ScaleWithDocument = Bool(e, "scaleWithDoc", true);
                        ps.AlignWithMargins = Bool(e, "alignWithMargins", true);
                        ps.Header = Unescape((string)El(e, "oddHeader") ?? string.Empty);
                        ps.Footer = Unescape((string)El(e, "oddFooter") ?? string.Empty);
                        ps.HeaderEven = Unescape((string)El(e, "evenHeader") ?? string.Empty);
                        ps.FooterEven = Unescape((string)El(e, "evenFooter") ?? string.Empty);
                        ps.HeaderFirst = Unescape((string)El(e, "firstHeader") ?? string.Empty);
                        ps.FooterFirst = Unescape((string)El(e, "firstFooter") ?? string.Empty);
                    }
                    break;
                case "rowBreaks":
                    foreach (var brk in Els(e, "brk"))
                    {
                        // An id of n marks Rows[n - 1], and id 0 is skipped. Columns follow the
                        // same rule.
                        int id = Int(brk, "id", 0);
                        if (id > 0)
                            sheet.Rows[id - 1].PageBreak = true;
                    }
                    break;
                case "colBreaks":
                    foreach (var brk in Els(e, "brk"))
                    {
                        int id = Int(brk, "id", 0);
                        if (id > 0)
                            sheet.Columns[id - 1].PageBreak = true;
                    }
                    break;
                case "drawing":
                    ctx.DrawingId = (string)e.Attribute(R + "id");
                    break;
                case "legacyDrawing":
                    ctx.LegacyId = (string)e.Attribute(R + "id");
                    break;
                case "legacyDrawingHF":
                    ctx.LegacyHFId = (string)e.Attribute(R + "id");
                    break;
                case "picture":
                    ctx.PictureId = (string)e.Attribute(R + "id");
                    break;
            }
        }

        private void ReadSheetPr(SheetContext ctx, XElement e)
        {
            var sheet = ctx.Sheet;
            string codeName = (string)e.Attribute("codeName");
            if (!string.IsNullOrEmpty(codeName))
            {
                sheet.CodeName = codeName;
                // The code name is kept in both members.
                sheet.RawCodeName = codeName;
            }
            var tab = ReadColor(El(e, "tabColor"), ColorContext.Other);
            if (tab.HasValue)
                sheet.TabColorValue = tab.Value;
            var outline = El(e, "outlinePr");
            if (outline != null)
            {
                // Outline settings change only when the attribute is present, so the sheet
                // defaults otherwise remain.
                if (outline.Attribute("summaryBelow") != null)
                    sheet.OutlinesBelow = Bool(outline, "summaryBelow", true);
                if (outline.Attribute("summaryRight") != null)
                    sheet.OutlinesRight = Bool(outline, "summaryRight", true);
            }
            var setup = El(e, "pageSetUpPr");
            // FitToPage stays null when the attribute is absent, so ReadSheet can tell absent from
            // false.
            if (setup != null && setup.Attribute("fitToPage") != null)
                ctx.FitToPage = Bool(setup, "fitToPage", false);
        }

        private void ReadSheetView(SheetContext ctx, XElement view)
        {
            if (view == null)
                return;
            var sheet = ctx.Sheet;
            // Only the first sheetView is read.
            if (Bool(view, "tabSelected", false))
                _tabSelected.Add(sheet);
            sheet.HideGridLinesFlag = !Bool(view, "showGridLines", true);
            sheet.HideHeadersFlag = !Bool(view, "showRowColHeaders", true);
            sheet.HideZerosFlag = !Bool(view, "showZeros", true);
            string layout = Val(view, "view");
            sheet.ViewLayoutValue = layout == "pageBreakPreview" ? ViewLayout.PageBreakPreview : layout == "pageLayout" ? ViewLayout.PageLayout : ViewLayout.Normal;
            if (view.Attribute("zoomScale") != null)
                sheet.ZoomPercent = Int(view, "zoomScale", 100);
            if (view.Attribute("zoomScaleNormal") != null)
                sheet.NormalZoomPercent = Int(view, "zoomScaleNormal", 0);
            // colorId is only used when the view asks for a non-default grid color.
            if (!Bool(view, "defaultGridColor", true))
                sheet.GridColorIndex = (short)Int(view, "colorId", 64);
            var pane = El(view, "pane");
            string state = Val(pane, "state");
            if (state == "frozen" || state == "frozenSplit")
            {
                // Frozen counts are taken only for frozen panes, and a plain split leaves them
                // unchanged. They are read as doubles and truncated.
                sheet.Columns.Frozen = (int)Dbl(pane, "xSplit", 0);
                sheet.Rows.Frozen = (int)Dbl(pane, "ySplit", 0);
            }
            var selections = Els(view, "selection").ToList();
            // The selection that belongs to the active pane is used. Without a pane both sides are
            // null, so a selection with no pane attribute matches. Otherwise the last selection is
            // used.
            var sel = selections.FirstOrDefault(s => Val(s, "pane") == Val(pane, "activePane")) ?? selections.LastOrDefault();
            if (sel != null)
            {
                // sqref may list several space-separated areas. activeCell is used when sqref is
                // absent.
                string sqref = Val(sel, "sqref") ?? Val(sel, "activeCell");
                if (!string.IsNullOrEmpty(sqref))
                {
                    sheet.SelectedCells.Clear();
                    foreach (var area in sqref.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int r1, r2, c1, c2;
                        if (ParseArea(area, out r1, out r2, out c1, out c2))
                            sheet.SelectedCells.Add(new XLCellRange(sheet, r1, r2, c1, c2));
                    }
                    sheet.SelectedCells.ActiveIndex = Int(sel, "activeCellId", 0);
                }
            }
        }

        private XLStyle StyleAt(string s)
        {
            int idx;
            // Index 0 and anything out of range give no style.
            if (s == null || !int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out idx) || idx <= 0 || idx >= _book.styleTable.Count)
                return null;
            return _book.styleTable[idx];
        }

        private void ReadColumn(XLSheet sheet, XElement e)
        {
            // min and max are one-based. A missing max makes the range the single column min.
            int first = Int(e, "min", 1) - 1;
            int last = Int(e, "max", first + 1) - 1;
            if (first < 0)
                return;
            // A very wide span, such as a trailing <col> up to the last column, is clamped to the
            // sheet's current column count. This avoids creating thousands of columns. Example:
            // min 5, max 16384 and Columns.Count 10 give columns 4 to 9.
            if (last >= 16383 || last - first > 1024)
                last = Math.Max(first, Math.Min(last, sheet.Columns.Count - 1));
            var style = StyleAt(Val(e, "style"));
            bool hasWidth = e.Attribute("width") != null;
            var width = (ushort)Math.Round(Dbl(e, "width", 0) * XLSheet.WidthUnitScale);
            for (int i = first; i <= last; i++)
            {
                var column = sheet.Columns[i];
                if (hasWidth)
                {
                    column.width = width;
                    // A width equal to the sheet default is not counted as set. Every attribute is
                    // applied to each column in the range, and a missing style clears the column
                    // style.
                    column.WidthSet = width != sheet.DefaultColumnWidthValue;
                }
                column.CustomWidth = Bool(e, "customWidth", false);
                column.Hidden = Bool(e, "hidden", false);
                column.Collapsed = Bool(e, "collapsed", false);
                column.outlineLevel = (ushort)Int(e, "outlineLevel", 0);
                column.Style = style;
            }
        }

        private void ReadPageSetup(SheetContext ctx, XElement e)
        {
            var ps = ctx.Sheet.PrintSettings;
            ctx.PageSetup = true;
            if (e.Attribute("paperSize") != null)
                ps.PaperKind = (short)Int(e, "paperSize", 9);
            if (e.Attribute("scale") != null)
                ps.ScalingFactor = Int(e, "scale", 100);
            if (e.Attribute("fitToWidth") != null)
                ps.FitPagesAcross = Int(e, "fitToWidth", 1);
            if (e.Attribute("fitToHeight") != null)
                ps.FitPagesDown = Int(e, "fitToHeight", 1);
            // The first page number is used only when useFirstPageNumber is set.
            if (Bool(e, "useFirstPageNumber", false))
                ps.StartPage = Int(e, "firstPageNumber", 1);
            string orientation = Val(e, "orientation");
            // "default" leaves the orientation unchanged.
            if (orientation != null && orientation != "default")
                ps.Landscape = orientation == "landscape";
            ps.PrintPagesInRows = Val(e, "pageOrder") == "overThenDown";
            ps.BlackAndWhite = Bool(e, "blackAndWhite", false);
            ps.DraftQuality = Bool(e, "draft", false);
            if (e.Attribute("copies") != null)
                ps.Copies = Int(e, "copies", 1);
        }
        #endregion

        #region ** cells
        // streams <sheetData> row by row
        private void ReadSheetData(SheetContext ctx, XmlReader reader)
        {
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            // The depth is recorded so the loop stops at sheetData's own end tag rather than at
            // any nested one.
            int depth = reader.Depth;
            reader.Read();
            while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "row")
                    ReadRow(ctx, (XElement)XNode.ReadFrom(reader));
                else
                    reader.Read();
            }
            // Step past sheetData's own end element so the caller's loop sees the following
            // sibling.
            reader.Read();
        }

        private void ReadRow(SheetContext ctx, XElement row)
        {
            var sheet = ctx.Sheet;
            // r is one-based. A row without r follows the previous row, and the first such row is
            // row 0. Example: after r="5" (LastRow 4), a row without r gets the default 6 and
            // becomes row 5.
            int r = Int(row, "r", ctx.LastRow + 2) - 1;
            ctx.LastRow = r;
            // Row objects are created only when the row carries one of these attributes, so plain
            // rows stay sparse.
            if (row.Attribute("ht") != null || row.Attribute("hidden") != null || row.Attribute("customFormat") != null
                || row.Attribute("outlineLevel") != null || row.Attribute("collapsed") != null)
            {
                var xr = sheet.Rows[r];
                if (row.Attribute("ht") != null)
                {
                    xr.height = (ushort)Math.Round(Dbl(row, "ht", 0) * 20);
                    xr.HeightSet = xr.height != sheet.DefaultRowHeightValue;
                }
                xr.CustomHeightFlag = Bool(row, "customHeight", false);
                xr.Hidden = Bool(row, "hidden", false);
                // The row style s counts only when customFormat is set.
                if (Bool(row, "customFormat", false))
                    xr.Style = StyleAt(Val(row, "s"));
                xr.outlineLevel = (ushort)Int(row, "outlineLevel", 0);
                xr.Collapsed = Bool(row, "collapsed", false);
            }
            int col = -1;
            foreach (var c in Els(row, "c"))
            {
                int cr, cc;
                // A cell without r, or whose r has no column letters, goes to the column after the
                // previous cell. Cells without r in one row fill columns 0, 1, 2 in turn.
                if (!ParseCell(Val(c, "r"), out cr, out cc) || cc < 0)
                    cc = col + 1;
                col = cc;
                ReadCell(ctx, c, r, cc);
            }
        }

        private void ReadCell(SheetContext ctx, XElement c, int r, int col)
        {
            var sheet = ctx.Sheet;
            var style = StyleAt(Val(c, "s"));
            var v = El(c, "v");
            var f = El(c, "f");
            object value = null;
            // A missing t means a number.
            string t = Val(c, "t") ?? "n";
            if (t == "inlineStr")
            {
                var inline = El(c, "is");
                if (inline != null)
                    value = ReadRichText(inline);
            }
            else if (v != null)
            {
                string text = v.Value;
                switch (t)
                {
                    case "s":
                        int idx;
                        // A shared string index that is unparsable or out of range leaves the
                        // value null.
                        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out idx) && idx >= 0 && idx < _strings.Count)
                            value = _strings[idx];
                        break;
                    case "str":
                        value = Unescape(text);
                        break;
                    case "b":
                        // Only "1" and "true" count as true. Other text, including "0", is false.
                        value = text.Trim() == "1" || text.Trim() == "true";
                        break;
                    case "e":
                        // The error text, for example "#DIV/0!", is mapped to an error code and
                        // stored as the matching error value.
                        value = XLCell.ToErrorException(XLCell.ToErrorCode(new Exception(text)));
                        break;
                    case "d":
                        DateTime dt;
                        // Dates (t="d") are ISO strings. RoundtripKind keeps a trailing Z or
                        // offset in the DateTime kind.
                        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt))
                            value = dt;
                        break;
                    default:
                        double d;
                        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                        {
                            value = d;
                            // A number in a date-formatted cell is stored as DateTime using the
                            // book's 1900 or 1904 base. A serial that cannot be converted stays a
                            // double.
                            if (style != null && !string.IsNullOrEmpty(style.Format) && style.IsDateFormat)
                            {
                                try
                                {
                                    value = XLCell.ToDateTime(d, _book.date1904);
                                }
                                catch (ArgumentException)
                                {
                                }
                            }
                        }
                        break;
                }
            }
            string ft = Val(f, "t");
            // Data-table formulas are never kept, and no formula is kept when KeepFormulas is off.
            // The cached value is still loaded.
            bool hasFormula = f != null && _book.KeepFormulas && ft != "dataTable";
            // Cells with no value, no style and no kept formula are not created, which keeps the
            // sheet sparse.
            if (value == null && style == null && !hasFormula)
                return;
            var cell = sheet[r, col];
            cell.Value = value;
            cell.Style = style;
            if (!hasFormula)
                return;
            string formula = Unescape(f.Value);
            string si = Val(f, "si");
            if (!string.IsNullOrEmpty(formula))
            {
                cell.Formula = formula;
                if (ft == "shared" && si != null)
                    ctx.SharedMasters[si] = new[] { r, col };
            }
            else if (ft == "shared" && si != null)
            {
                // A dependent cell has an empty <f t="shared" si=".."/>. Its formula is copied
                // from the master's row and column. If the master has not been seen yet, the
                // dependent gets no formula.
                int[] master;
                if (ctx.SharedMasters.TryGetValue(si, out master))
                    sheet.CopyFormula(master[0], master[1], r, col);
            }
            if (cell.FormulaData != null)
                cell.FormulaData.Sheet = sheet;
        }
        #endregion

        #region ** hyperlinks, validations, conditional formats
        private void ReadHyperlinks(SheetContext ctx, XElement e)
        {
            foreach (var h in Els(e, "hyperlink"))
            {
                int r1, r2, c1, c2;
                if (!ParseArea(Val(h, "ref"), out r1, out r2, out c1, out c2))
                    continue;
                string text = string.Empty;
                Rel rel;
                string id = (string)h.Attribute(R + "id");
                if (id != null && ctx.Rels.TryGetValue(id, out rel))
                    text = rel.Target;
                string location = Unescape(Val(h, "location"));
                // The location is appended after '#'. A link with only a location gives "#" plus
                // that location.
                if (!string.IsNullOrEmpty(location))
                    text += "#" + location;
                if (text.Length == 0)
                    continue;
                // The link text is set on every cell of the ref area.
                for (int r = r1; r <= r2; r++)
                {
                    for (int c = c1; c <= c2; c++)
                        ctx.Sheet[r, c].Hyperlink = text;
                }
            }
        }

        private void ReadDataValidations(XLSheet sheet, XElement e)
        {
            var list = sheet.DataValidations;
            list.DisablePrompts = Bool(e, "disablePrompts", false);
            list.XWindow = Int(e, "xWindow", 0);
            list.YWindow = Int(e, "yWindow", 0);
            foreach (var dv in Els(e, "dataValidation"))
            {
                var v = new XLDataValidation(_book);
                v.ValidationType = (XLValidationType)Index(DvTypes, Val(dv, "type"), 0);
                // The operator is set only when present. An unknown name gives index 0 (between).
                if (dv.Attribute("operator") != null)
                    v.Operator = (XLComparisonOperator)Index(DvOperators, Val(dv, "operator"), 0);
                v.AllowBlank = Bool(dv, "allowBlank", false);
                v.ShowInputMessage = Bool(dv, "showInputMessage", false);
                v.ShowErrorMessage = Bool(dv, "showErrorMessage", false);
                // In the file format a set showDropDown hides the in-cell arrow, so it maps to
                // HideDropDown.
                v.HideDropDown = Bool(dv, "showDropDown", false);
                string errorStyle = Val(dv, "errorStyle");
                v.ErrorStyle = errorStyle == "warning" ? XLErrorStyle.Warning : errorStyle == "information" ? XLErrorStyle.Information : XLErrorStyle.Stop;
                if (dv.Attribute("errorTitle") != null)
                    v.ErrorTitle = Unescape(Val(dv, "errorTitle"));
                if (dv.Attribute("error") != null)
                    v.Error = Unescape(Val(dv, "error"));
                if (dv.Attribute("promptTitle") != null)
                    v.PromptTitle = Unescape(Val(dv, "promptTitle"));
                if (dv.Attribute("prompt") != null)
                    v.Prompt = Unescape(Val(dv, "prompt"));
                if (dv.Attribute("imeMode") != null)
                    v.IMEMode = (IMEModeType)Index(ImeModes, Val(dv, "imeMode"), 0);
                foreach (var range in XLRange.ParseList(Val(dv, "sqref") ?? string.Empty))
                    v.Ranges.Add(range);
                var f1 = El(dv, "formula1");
                if (f1 != null)
                    v.FirstFormula = Unescape(f1.Value);
                var f2 = El(dv, "formula2");
                if (f2 != null)
                    v.SecondFormula = Unescape(f2.Value);
                v.EnableTextLookupForList();
                list.Add(v);
            }
        }

        private void ReadConditionalFormatting(XLSheet sheet, XElement e)
        {
            var cf = new XLConditionalFormatting();
            foreach (var range in XLRange.ParseList(Val(e, "sqref") ?? string.Empty))
                cf.Ranges.Add(range);
            foreach (var rule in Els(e, "cfRule"))
            {
                var cr = new XLConditionalFormattingRule();
                bool percent = Bool(rule, "percent", false), bottom = Bool(rule, "bottom", false);
                switch (Val(rule, "type"))
                {
                    case "cellIs": cr.Type = XLConditionalFormattingType.CellIs; break;
                    case "expression": cr.Type = XLConditionalFormattingType.Expression; break;
                    case "endsWith": cr.Type = XLConditionalFormattingType.EndsWith; break;
                    case "containsText": cr.Type = XLConditionalFormattingType.ContainsText; break;
                    case "timePeriod": cr.Type = XLConditionalFormattingType.TimePeriod; break;
                    case "duplicateValues": cr.Type = XLConditionalFormattingType.DuplicateValues; break;
                    case "top10":
                        cr.Type = bottom
                            ? (percent ? XLConditionalFormattingType.Bottom10Percent : XLConditionalFormattingType.Bottom10)
                            : (percent ? XLConditionalFormattingType.Top10Percent : XLConditionalFormattingType.Top10);
                        break;
                    case "aboveAverage":
                        cr.Type = Bool(rule, "aboveAverage", true) ? XLConditionalFormattingType.AboveAverage : XLConditionalFormattingType.BelowAverage;
                        break;
                    default: cr.Type = XLConditionalFormattingType.Unknown; break;
                }
                if (rule.Attribute("operator") != null)
                    cr.Operator = (XLConditionalFormattingOperator)(Index(DvOperators, Val(rule, "operator"), -1) + 1);
                cr.Priority = Int(rule, "priority", 0);
                cr.StopIfTrue = Bool(rule, "stopIfTrue", false);
                var formulas = Els(rule, "formula").ToList();
                if (formulas.Count > 0)
                    cr.FirstFormula = Unescape(formulas[0].Value);
                if (formulas.Count > 1)
                    cr.SecondFormula = Unescape(formulas[1].Value);
                // Only one parameter is kept: rank first, then text, then timePeriod.
                if (rule.Attribute("rank") != null)
                    cr.Parameter = Int(rule, "rank", 0);
                else if (rule.Attribute("text") != null)
                    cr.Parameter = Unescape(Val(rule, "text"));
                else if (rule.Attribute("timePeriod") != null)
                    cr.Parameter = Val(rule, "timePeriod");
                int dxfId = Int(rule, "dxfId", -1);
                // A missing or out-of-range dxfId leaves the rule without formatting.
                if (dxfId >= 0 && dxfId < _dxfs.Count)
                    ReadDxf(cr, _dxfs[dxfId]);
                cf.Rules.Add(cr);
            }
            sheet.ConditionalFormattings.Add(cf);
        }

        private void ReadDxf(XLConditionalFormattingRule rule, XElement dxf)
        {
            var f = El(dxf, "font");
            if (f != null)
            {
                var ff = new XLFontFormatting();
                ff.Bold = Flag(f, "b");
                ff.Italic = Flag(f, "i");
                ff.Strikeout = Flag(f, "strike");
                var u = El(f, "u");
                if (u != null)
                {
                    switch (Val(u) ?? "single")
                    {
                        case "single": ff.Underline = XLUnderlineStyle.Single; break;
                        case "double": ff.Underline = XLUnderlineStyle.Double; break;
                        case "singleAccounting": ff.Underline = XLUnderlineStyle.SingleAccounting; break;
                        case "doubleAccounting": ff.Underline = XLUnderlineStyle.DoubleAccounting; break;
                    }
                }
                string va = Val(El(f, "vertAlign"));
                ff.Escapement = va == "superscript" ? XLFontScript.Superscript : va == "subscript" ? XLFontScript.Subscript : XLFontScript.None;
                // Colors here use the plain context, so indexed 64 is not treated specially.
                var color = ReadColor(El(f, "color"), ColorContext.Other);
                if (color.HasValue)
                    ff.FontColor = color.Value;
                var sz = El(f, "sz");
                // The size is stored in twips. Example: 11 points become 220.
                if (sz != null)
                    ff.FontHeight = (int)Math.Round(Dbl(sz, "val", 11) * 20);
                rule.Font = ff;
            }
            var b = El(dxf, "border");
            if (b != null)
            {
                var bf = new XLBorderFormatting();
                Color color;
                bf.LeftBorder = ReadLine(El(b, "left") ?? El(b, "start"), out color);
                bf.LeftColor = color;
                bf.RightBorder = ReadLine(El(b, "right") ?? El(b, "end"), out color);
                bf.RightColor = color;
                bf.TopBorder = ReadLine(El(b, "top"), out color);
                bf.TopColor = color;
                bf.BottomBorder = ReadLine(El(b, "bottom"), out color);
                bf.BottomColor = color;
                bf.DiagonalStyle = ReadLine(El(b, "diagonal"), out color);
                bf.DiagonalColor = color;
                var flags = XLDiagonalFlags.None;
                if (Bool(b, "diagonalDown", false))
                    flags |= XLDiagonalFlags.Forward;
                if (Bool(b, "diagonalUp", false))
                    flags |= XLDiagonalFlags.Backward;
                bf.Diagonal = flags;
                rule.Border = bf;
            }
            var pf = El(El(dxf, "fill"), "patternFill");
            if (pf != null)
            {
                var p = new XLPatternFormatting();
                var fg = ReadColor(El(pf, "fgColor"), ColorContext.Other);
                var bg = ReadColor(El(pf, "bgColor"), ColorContext.Other);
                // A dxf fill often omits patternType. When a color is present the pattern defaults
                // to index 1 (solid), otherwise to 0 (none).
                p.Pattern = (XLPattern)Index(Patterns, Val(pf, "patternType"), fg.HasValue || bg.HasValue ? 1 : 0);
                if (fg.HasValue)
                    p.ForeColor = fg.Value;
                if (bg.HasValue)
                    p.BackColor = bg.Value;
                rule.Pattern = p;
            }
        }
        #endregion

        #region ** comments and VML
        private void ReadComments(XLSheet sheet, string part, string vmlPart)
        {
            var doc = ReadXml(part);
            if (doc == null)
                return;
            var authors = Els(El(doc.Root, "authors"), "author").Select(a => Unescape(a.Value)).ToList();
            var byCell = new Dictionary<long, XLComment>();
            foreach (var c in Els(El(doc.Root, "commentList"), "comment"))
            {
                int r, col;
                // Comments whose ref is not a single cell are skipped.
                if (!ParseCell(Val(c, "ref"), out r, out col) || r < 0 || col < 0)
                    continue;
                int authorId = Int(c, "authorId", 0);
                // An authorId outside the author list gives an empty author.
                string author = authorId >= 0 && authorId < authors.Count ? authors[authorId] : string.Empty;
                string text = ReadRichText(El(c, "text") ?? new XElement("text"));
                var comment = sheet.Comments.Add(new XLComment(sheet, r, col, author, text));
                if (comment != null)
                    byCell[((long)r << 16) | (uint)col] = comment;
            }
            if (vmlPart == null)
                return;
            foreach (var shape in ReadVmlShapes(vmlPart))
            {
                var cd = shape.Element(X + "ClientData");
                if (cd == null || (string)cd.Attribute("ObjectType") != "Note")
                    continue;
                int r, col;
                XLComment comment;
                // VML Row and Column are zero-based, like the values ParseCell returns. A note
                // without a matching comment is ignored.
                if (!int.TryParse((string)cd.Element(X + "Row"), out r) || !int.TryParse((string)cd.Element(X + "Column"), out col)
                    || !byCell.TryGetValue(((long)r << 16) | (uint)col, out comment))
                    continue;
                var box = comment.TextBox;
                // The note is shown when the x:Visible element exists, whatever its text.
                comment.IsShow = cd.Element(X + "Visible") != null;
                string fill = (string)shape.Attribute("fillcolor");
                if (!string.IsNullOrEmpty(fill))
                    box.FillColor = XLStyle.ParseColor(fill);
                string color2 = (string)shape.Element(V + "fill")?.Attribute("color2");
                if (!string.IsNullOrEmpty(color2))
                    box.BackColor = XLStyle.ParseColor(color2);
                switch ((string)cd.Element(X + "TextHAlign"))
                {
                    case "Left": box.HorizAlign = XLHorizTextAlign.Left; break;
                    case "Center": box.HorizAlign = XLHorizTextAlign.Center; break;
                    case "Right": box.HorizAlign = XLHorizTextAlign.Right; break;
                    case "Justify": box.HorizAlign = XLHorizTextAlign.Justify; break;
                }
                switch ((string)cd.Element(X + "TextVAlign"))
                {
                    case "Top": box.VertAlign = XLVertTextAlign.Top; break;
                    case "Center": box.VertAlign = XLVertTextAlign.Center; break;
                    case "Bottom": box.VertAlign = XLVertTextAlign.Bottom; break;
                    case "Justify": box.VertAlign = XLVertTextAlign.Justify; break;
                }
                string lockText = (string)cd.Element(X + "LockText");
                // Only "True" (any case, trimmed) locks the text. Any other present value unlocks
                // it.
                if (lockText != null)
                    box.Locked = lockText.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
                string flow = (string)shape.Element(V + "textbox")?.Attribute("style") ?? string.Empty;
                if (flow.Contains("layout-flow:vertical"))
                    box.Orientation = flow.Contains("bottom-to-top") ? XLTextOrientation.LeftRotation
                        : flow.Contains("top-to-bottom") ? XLTextOrientation.TopToBottom : XLTextOrientation.RightRotation;
                var anchor = ((string)cd.Element(X + "Anchor") ?? string.Empty).Split(',');
                var n = new int[8];
                // The anchor is eight integers: start column, x offset in pixels, start row, y
                // offset, end column, x offset, end row, y offset. Any other count, or an
                // unparsable entry, leaves the box geometry untouched.
                if (anchor.Length == 8 && anchor.Select((s, i) => int.TryParse(s.Trim(), out n[i])).All(ok => ok))
                {
                    box.columnIndex = n[0];
                    box.rowIndex = n[2];
                    box.StartPoint = new PointF(C1XLBook.PixelsToTwips(n[1]), C1XLBook.PixelsToTwips(n[3]));
                    // The end point is measured from the start cell, the same way ReadAnchor does
                    // it for drawings.
                    box.EndPoint = new PointF(
                        sheet.GetColumnWidth(n[4]) - sheet.GetColumnWidth(n[0]) + C1XLBook.PixelsToTwips(n[5]),
                        sheet.GetRowHeight(n[6]) - sheet.GetRowHeight(n[2]) + C1XLBook.PixelsToTwips(n[7]));
                }
            }
        }

        // the v:shape elements of a VML part; Excel's VML is often not well-formed, so fall back to one shape at a time
        private List<XElement> ReadVmlShapes(string part)
        {
            var result = new List<XElement>();
            var bytes = ReadBytes(part);
            if (bytes == null)
                return result;
            string text = Encoding.UTF8.GetString(bytes);
            try
            {
                result.AddRange(XDocument.Parse(text).Descendants(V + "shape"));
            }
            catch (XmlException)
            {
                // The whole part could not be parsed, so each v:shape is parsed separately. A
                // shape that still fails is dropped and the rest are kept.
                foreach (Match m in Regex.Matches(text, @"<v:shape\b[\s\S]*?</v:shape>"))
                {
                    // A bare <br> is a common reason the VML part fails as XML, so it is closed
                    // before parsing.
                    string fragment = Regex.Replace(m.Value, @"<br\s*>", "<br/>");
                    try
                    {
                        // A fragment cut out of the document loses the prefix declarations made on
                        // the VML root. The wrapper declares v, o, x and r again so that each
                        // shape parses on its own.
                        var root = XElement.Parse("<root xmlns:v=\"" + V.NamespaceName + "\" xmlns:o=\"" + O.NamespaceName + "\" xmlns:x=\""
                            + X.NamespaceName + "\" xmlns:r=\"" + R.NamespaceName + "\">" + fragment + "</root>");
                        result.AddRange(root.Elements(V + "shape"));
                    }
                    catch (XmlException)
                    {
                    }
                }
            }
            return result;
        }

        private void ReadHeaderFooterPictures(XLSheet sheet, string part)
        {
            var rels = ReadRels(part);
            foreach (var shape in ReadVmlShapes(part))
            {
                var data = shape.Element(V + "imagedata");
                // o:relid is preferred, and r:id is used when it is absent.
                string id = (string)data?.Attribute(O + "relid") ?? (string)data?.Attribute(R + "id");
                Rel rel;
                if (id == null || !rels.TryGetValue(id, out rel))
                    continue;
                var img = ReadImage(rel.Target, true);
                if (img == null)
                    continue;
                var pic = new XLPictureShape(sheet, img);
                pic.Name = (string)shape.Attribute("id") ?? string.Empty;
                var style = (string)shape.Attribute("style") ?? string.Empty;
                var w = Regex.Match(style, @"width:\s*([\d.]+)pt");
                var h = Regex.Match(style, @"height:\s*([\d.]+)pt");
                // Sizes in the style are in points and stored in twips. Example: width 72pt
                // becomes 1440.
                if (w.Success && h.Success)
                    pic.Rectangle = new RectangleF(0, 0,
                        (float)(20 * double.Parse(w.Groups[1].Value, CultureInfo.InvariantCulture)),
                        (float)(20 * double.Parse(h.Groups[1].Value, CultureInfo.InvariantCulture)));
                // A preview image is listed once even when several header or footer slots use it.
                if (sheet.PrintSettings.AssignPicture(pic) && !_book.previewImages.Contains(img))
                    _book.previewImages.Add(img);
            }
        }
        #endregion

        #region ** pictures
        private void ReadDrawing(XLSheet sheet, string part)
        {
            var doc = ReadXml(part);
            if (doc == null)
                return;
            var rels = ReadRels(part);
            foreach (var anchor in doc.Root.Elements())
            {
                var pic = anchor.Element(Xdr + "pic");
                // Only picture anchors are read. Other anchor content is skipped.
                if (pic == null)
                    continue;
                var blip = pic.Descendants(A + "blip").FirstOrDefault();
                string embed = (string)blip?.Attribute(R + "embed");
                Rel rel;
                if (embed == null || !rels.TryGetValue(embed, out rel))
                    continue;
                var img = ReadImage(rel.Target, false);
                if (img == null)
                    continue;
                var shape = new XLPictureShape(sheet, img);
                ReadAnchor(sheet, shape, anchor);

                var nv = pic.Descendants(Xdr + "cNvPr").FirstOrDefault();
                int id = Int(nv, "id", 0);
                shape.Name = Unescape(Val(nv, "name")) ?? string.Empty;
                shape.AlternateText = Unescape(Val(nv, "descr")) ?? string.Empty;
                string link = (string)nv?.Element(A + "hlinkClick")?.Attribute(R + "id");
                if (link != null && rels.TryGetValue(link, out rel))
                    shape.Hyperlink = rel.Target;
                if (pic.Attribute("macro") != null)
                    shape.Macro = (string)pic.Attribute("macro");

                var src = pic.Descendants(A + "srcRect").FirstOrDefault();
                if (src != null)
                {
                    // Crop values are in thousandths of a percent. Example: l="25000" gives 0.25.
                    shape.leftClipFraction = Dbl(src, "l", 0) / 100000d;
                    shape.topClipFraction = Dbl(src, "t", 0) / 100000d;
                    shape.rightClipFraction = Dbl(src, "r", 0) / 100000d;
                    shape.bottomClipFraction = Dbl(src, "b", 0) / 100000d;
                }
                var lum = blip.Element(A + "lum");
                if (lum != null)
                {
                    // Example: bright="20000" gives 20 percent.
                    shape.BrightnessInPercents = (float)(Dbl(lum, "bright", 0) / 1000d);
                    shape.ContrastInPercents = (float)(Dbl(lum, "contrast", 0) / 1000d);
                }
                var clr = blip.Element(A + "clrChange");
                if (clr != null)
                {
                    var from = ReadDrawingColor(clr.Element(A + "clrFrom"));
                    if (from.HasValue)
                        shape.Transparent = from.Value;
                }
                if (blip.Element(A + "grayscl") != null)
                    shape.ViewType = XLPictureViewType.GrayScale;
                else if (blip.Element(A + "biLevel") != null)
                    shape.ViewType = XLPictureViewType.BlackAndWhite;

                var spPr = pic.Element(Xdr + "spPr");
                var xfrm = spPr?.Element(A + "xfrm");
                if (xfrm != null && xfrm.Attribute("rot") != null)
                    shape.Rotation = (float)(Dbl(xfrm, "rot", 0) / 60000d);
                var ln = spPr?.Element(A + "ln");
                if (ln != null)
                {
                    int w = Int(ln, "w", 0);
                    // The line width in EMUs is integer-divided by 635. Example: 12700 (one point)
                    // gives 20.
                    if (w > 0)
                        shape.LineWidth = w / 635;
                    var lc = ReadDrawingColor(ln.Element(A + "solidFill"));
                    if (lc.HasValue)
                        shape.LineColor = lc.Value;
                    int cmpd = Index(Compounds, Val(ln, "cmpd"), -1);
                    if (cmpd >= 0)
                        shape.LineStyle = (XLShapeLineStyle)cmpd;
                    int dash = Index(DashStyles, Val(ln.Element(A + "prstDash")), -1);
                    if (dash >= 0)
                        shape.DashedLineStyle = (XLShapeDashedLineStyle)dash;
                }

                // The cNvPr id is kept unless it is not positive or already used on the sheet. In
                // that case the first free id from Count + 1 upwards is taken.
                if (id <= 0 || sheet.Shapes.Contains(id))
                {
                    id = sheet.Shapes.Count + 1;
                    while (sheet.Shapes.Contains(id))
                        id++;
                }
                shape.shapeId = id;
                sheet.Shapes.Add(shape);
            }
        }

        // anchor geometry as in the BIFF drawing loader: offsets in twips from the from-cell
        private static void ReadAnchor(XLSheet sheet, XLShape shape, XElement anchor)
        {
            var from = anchor.Element(Xdr + "from");
            int col = AnchorInt(from, "col"), row = AnchorInt(from, "row");
            // DrawingML offsets are in EMUs, and 914400 per inch over 1440 twips per inch gives
            // 635 per twip. Example: colOff 9525 is 15 twips.
            float x = AnchorInt(from, "colOff") / 635f, y = AnchorInt(from, "rowOff") / 635f;
            // An absolute anchor has no from element. Column and row stay 0 and the position is
            // taken from pos.
            if (anchor.Name.LocalName == "absoluteAnchor")
            {
                var pos = anchor.Element(Xdr + "pos");
                x = Int(pos, "x", 0) / 635f;
                y = Int(pos, "y", 0) / 635f;
            }
            shape.columnIndex = col;
            shape.rowIndex = row;
            shape.StartPoint = new PointF(x, y);
            var to = anchor.Element(Xdr + "to");
            // Only a two-cell anchor has a to cell. The end point is then the width and height
            // between the two cells plus the to offsets. Other anchors add ext to the start
            // offset.
            if (anchor.Name.LocalName == "twoCellAnchor" && to != null)
            {
                int col2 = AnchorInt(to, "col"), row2 = AnchorInt(to, "row");
                shape.EndPoint = new PointF(
                    sheet.GetColumnWidth(col2) - sheet.GetColumnWidth(col) + AnchorInt(to, "colOff") / 635f,
                    sheet.GetRowHeight(row2) - sheet.GetRowHeight(row) + AnchorInt(to, "rowOff") / 635f);
            }
            else
            {
                var ext = anchor.Element(Xdr + "ext");
                shape.EndPoint = new PointF(x + Int(ext, "cx", 0) / 635f, y + Int(ext, "cy", 0) / 635f);
            }
        }

        private static int AnchorInt(XElement holder, string name)
        {
            long v;
            var e = holder?.Element(Xdr + name);
            // A missing holder, element or number gives 0. The value is parsed as long and then
            // cast.
            return e != null && long.TryParse(e.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? (int)v : 0;
        }
        #endregion
    }
}
