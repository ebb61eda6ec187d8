namespace C1.Excel
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml;
    using GrapeCity.Documents.Imaging;

    /// <summary>
    /// Writes a <see cref="C1XLBook"/> as an OpenXml package (.xlsx, .xlsm, .xltx) and encodes images.
    /// </summary>
    /// <remarks>
    /// The caller runs PrepareSave before <see cref="Save(Stream)"/> (it fills <see cref="SheetInfos"/>, the style,
    /// font, number format and shared string tables) and EndSave after <see cref="Dispose"/>.
    /// </remarks>
    internal sealed class ImageEncoder : IDisposable
    {
        #region ** constants

        /// <summary>
        /// BuildPackage checks every LastColumn against this before anything is written.
        /// WriteColumns and WriteCell check each index again, so a column at 16384 or beyond makes
        /// the save throw.
        /// </summary>
        private const int MaxXlsxColumns = 16384;

        private const string NsMain = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string NsRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string NsPkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string NsContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
        private const string NsA = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private const string NsXdr = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
        private const string NsV = "urn:schemas-microsoft-com:vml";
        private const string NsO = "urn:schemas-microsoft-com:office:office";
        private const string NsX = "urn:schemas-microsoft-com:office:excel";

        private const string RelOfficeDocument = NsRel + "/officeDocument";
        private const string RelWorksheet = NsRel + "/worksheet";
        private const string RelStyles = NsRel + "/styles";
        private const string RelTheme = NsRel + "/theme";
        private const string RelSharedStrings = NsRel + "/sharedStrings";
        private const string RelCustomXml = NsRel + "/customXml";
        private const string RelComments = NsRel + "/comments";
        private const string RelVmlDrawing = NsRel + "/vmlDrawing";
        private const string RelDrawing = NsRel + "/drawing";
        private const string RelImage = NsRel + "/image";
        private const string RelHyperlink = NsRel + "/hyperlink";
        private const string RelExtendedProperties = NsRel + "/extended-properties";
        private const string RelCoreProperties = "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties";

        private const string CtPrefix = "application/vnd.openxmlformats-officedocument.spreadsheetml.";
        private const string CtWorkbook = CtPrefix + "sheet.main+xml";
        private const string CtTemplate = CtPrefix + "template.main+xml";
        private const string CtMacro = "application/vnd.ms-excel.sheet.macroEnabled.main+xml";
        private const string CtWorksheet = CtPrefix + "worksheet+xml";
        private const string CtStyles = CtPrefix + "styles+xml";
        private const string CtSharedStrings = CtPrefix + "sharedStrings+xml";
        private const string CtComments = CtPrefix + "comments+xml";
        private const string CtTheme = "application/vnd.openxmlformats-officedocument.theme+xml";
        private const string CtDrawing = "application/vnd.openxmlformats-officedocument.drawing+xml";
        private const string CtVml = "application/vnd.openxmlformats-officedocument.vmlDrawing";
        private const string CtCore = "application/vnd.openxmlformats-package.core-properties+xml";
        private const string CtApp = "application/vnd.openxmlformats-officedocument.extended-properties+xml";
        private const string CtRels = "application/vnd.openxmlformats-package.relationships+xml";

        /// <summary>
        /// Indexed by the numeric value of XLPattern. A code past the end is written as 'none'.
        /// </summary>
        private static readonly string[] PatternNames =
        {
            "none", "solid", "mediumGray", "darkGray", "lightGray", "darkHorizontal", "darkVertical", "darkDown", "darkUp",
            "darkGrid", "darkTrellis", "lightHorizontal", "lightVertical", "lightDown", "lightUp", "lightGrid", "lightTrellis",
            "gray125", "gray0625"
        };

        /// <summary>
        /// Indexed by XLLineStyle. A code past the end writes the side as if it had no style.
        /// </summary>
        private static readonly string[] LineStyleNames =
        {
            "none", "thin", "medium", "dashed", "dotted", "thick", "double", "hair", "mediumDashed", "dashDot",
            "mediumDashDot", "dashDotDot", "mediumDashDotDot", "slantDashDot"
        };

        /// <summary>
        /// Indexed by the numeric alignment. Undefined or out-of-range values write no attribute,
        /// so Excel keeps its default.
        /// </summary>
        private static readonly string[] HorizontalNames = { "general", "left", "center", "right", "fill", "justify", "centerContinuous" };
        private static readonly string[] VerticalNames = { "top", "center", "bottom", "justify" };
        /// <summary>
        /// Entry 0 of this and the following validation tables is never written, because every
        /// lookup requires a value above 0.
        /// </summary>
        private static readonly string[] ValidationTypeNames = { "none", "whole", "decimal", "list", "date", "time", "textLength", "custom" };
        private static readonly string[] ValidationOperatorNames =
        {
            "between", "notBetween", "equal", "notEqual", "greaterThan", "lessThan", "greaterThanOrEqual", "lessThanOrEqual"
        };
        private static readonly string[] ErrorStyleNames = { "stop", "warning", "information" };
        private static readonly string[] ImeModeNames =
        {
            "noControl", "on", "off", "disabled", "hiragana", "fullKatakana", "halfKatakana", "fullAlpha", "halfAlpha", "fullHangul", "halfHangul"
        };
        /// <summary>
        /// Slot 0 is null and never looked up. Only operators 1..8 are written.
        /// </summary>
        private static readonly string[] CfOperatorNames =
        {
            null, "between", "notBetween", "equal", "notEqual", "greaterThan", "lessThan", "greaterThanOrEqual", "lessThanOrEqual"
        };
        /// <summary>
        /// 'sng' and 'solid' sit at index 0 and are never written, because the lookups require a
        /// value above 0.
        /// </summary>
        private static readonly string[] CompoundLineNames = { "sng", "dbl", "thickThin", "thinThick", "tri" };
        private static readonly string[] DashNames =
        {
            "solid", "sysDash", "sysDot", "sysDashDot", "sysDashDotDot", "dot", "dash", "lgDash", "dashDot", "lgDashDot", "lgDashDotDot"
        };

        // number formats Excel knows without a <numFmt> element
        private static readonly HashSet<int> ImplicitFormats = new HashSet<int>
        {
            0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 37, 38, 39, 40, 45, 46, 47, 48, 49
        };

        #endregion

        #region ** fields

        private readonly C1XLBook _book;
        private readonly List<SheetInfo> _sheetInfos = new List<SheetInfo>();

        // state of one save
        private ZipArchive _zip;
        /// <summary>
        /// Settings shared by every XML part of one save. BuildPackage recreates them together with
        /// the collections below.
        /// </summary>
        private XmlWriterSettings _settings;
        private List<KeyValuePair<string, string>> _overrides;
        private HashSet<string> _defaults;
        /// <summary>
        /// Compared by reference, so one image object used many times shares one media part, while
        /// equal copies get one part each.
        /// </summary>
        private Dictionary<GrapeCity.Documents.Drawing.Image, string> _media;
        /// <summary>
        /// Part numbers restart at 0 on every save. Names are therefore unique within one package,
        /// not across saves.
        /// </summary>
        private int _mediaCount;
        private int _drawingCount;
        private int _commentCount;
        private int _vmlCount;
        /// <summary>
        /// Filled while the sheets are written and emitted by WriteStyles, which is why styles come
        /// after all sheets.
        /// </summary>
        private List<string> _dxfs;

        #endregion

        #region ** ctor

        /// <summary>
        /// Creates a writer for a book.
        /// </summary>
        internal ImageEncoder(C1XLBook book)
        {
            _book = book;
        }

        #endregion

        #region ** object model

        /// <summary>
        /// Gets the per-sheet information that PrepareSave fills, in sheet order.
        /// </summary>
        internal List<SheetInfo> SheetInfos
        {
            get { return _sheetInfos; }
        }

        /// <summary>
        /// Saves the package to a file, creating or overwriting it.
        /// </summary>
        internal void Save(string fileName)
        {
            // The package is built before the file is opened, so a failure while building leaves
            // an existing file as it was.
            byte[] package = BuildPackage();
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                stream.Write(package, 0, package.Length);
            }
        }

        /// <summary>
        /// Saves the package to a readable, seekable stream; leaves the stream open and positioned where the package starts.
        /// </summary>
        internal void Save(Stream stream)
        {
            // Needs a seekable stream, since the position is read and restored. Example: a package
            // written at position 100 leaves the stream at 100.
            long start = stream.Position;
            byte[] package = BuildPackage();
            stream.Write(package, 0, package.Length);
            stream.Position = start;
        }

        /// <summary>
        /// Saves the package to a file asynchronously, creating or overwriting it.
        /// </summary>
        internal async Task SaveAsync(string fileName)
        {
            // Building is synchronous; only the write to the file is awaited.
            byte[] package = BuildPackage();
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, 4096, true))
            {
                await stream.WriteAsync(package, 0, package.Length).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Saves the package to a readable, seekable stream asynchronously; leaves the stream open and positioned where the package starts.
        /// </summary>
        internal async Task SaveAsync(Stream stream)
        {
            long start = stream.Position;
            byte[] package = BuildPackage();
            await stream.WriteAsync(package, 0, package.Length).ConfigureAwait(false);
            stream.Position = start;
        }

        /// <summary>
        /// Gets the format an image is stored in by the BIFF writer: Jpeg for JPEG sources, Png otherwise.
        /// </summary>
        internal static ImageFormat GetImageFormat(GrapeCity.Documents.Drawing.Image img)
        {
            return img != null && img.EncodedFormat == GrapeCity.Documents.Drawing.EncodedImageFormat.Jpeg
                ? ImageFormat.Jpeg : ImageFormat.Png;
        }

        /// <summary>
        /// Gets the bytes of an image encoded in the given format: the original bytes when the format matches, PNG otherwise.
        /// </summary>
        internal static byte[] GetImageBytes(GrapeCity.Documents.Drawing.Image img, ImageFormat fmt)
        {
            if (img == null)
                return new byte[0];
            // The source bytes are returned unchanged only for JPEG to JPEG and PNG to PNG. Every
            // other pairing is decoded and re-encoded as PNG, even when Jpeg was asked for.
            if (fmt == ImageFormat.Jpeg && img.EncodedFormat == GrapeCity.Documents.Drawing.EncodedImageFormat.Jpeg
                || fmt == ImageFormat.Png && img.EncodedFormat == GrapeCity.Documents.Drawing.EncodedImageFormat.Png)
            {
                return img.GetEncodedBytes();
            }
            return EncodePng(img.GetEncodedBytes());
        }

        /// <summary>
        /// Releases the resources of the writer.
        /// </summary>
        public void Dispose()
        {
            // _zip stays set after a failed BuildPackage, because the reset after its using block
            // is skipped.
            if (_zip != null)
            {
                _zip.Dispose();
                _zip = null;
            }
        }

        #endregion

        #region ** package

        // writes the whole package into memory, so the zip offsets do not depend on the target stream
        private byte[] BuildPackage()
        {
            // Checked before any part is written, so an oversized sheet fails without a partial
            // package.
            foreach (SheetInfo info in _sheetInfos)
            {
                if (info.LastColumn >= MaxXlsxColumns)
                    throw new ArgumentException(ExceptionMessages.TooManyColumnsForFormat);
            }

            // Formulas are rendered as A1 text while saving. The caller's mode is restored in
            // finally and passed on so calcPr can still record R1C1.
            XLReferenceMode referenceMode = _book.ReferenceMode;
            _book.ReferenceMode = XLReferenceMode.A1;
            try
            {
                using (MemoryStream memory = new MemoryStream())
                {
                    // leaveOpen keeps memory usable once the archive is disposed. Disposing is
                    // what writes the central directory, so ToArray must come after this block.
                    using (_zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                    {
                        // No byte order mark. Newline characters are written as character
                        // references so readers do not normalize them. CloseOutput makes disposing
                        // a part writer also close its entry stream.
                        _settings = new XmlWriterSettings
                        {
                            Encoding = new UTF8Encoding(false),
                            NewLineHandling = NewLineHandling.Entitize,
                            CloseOutput = true,
                        };
                        // Per-save state is reset here, so a second save on the same instance
                        // numbers its parts from 1 again.
                        _overrides = new List<KeyValuePair<string, string>>();
                        _defaults = new HashSet<string>();
                        _media = new Dictionary<GrapeCity.Documents.Drawing.Image, string>(ReferenceComparer.Instance);
                        _dxfs = new List<string>();
                        _mediaCount = _drawingCount = _commentCount = _vmlCount = 0;

                        WritePackageParts(referenceMode);
                    }
                    _zip = null;
                    return memory.ToArray();
                }
            }
            finally
            {
                _book.ReferenceMode = referenceMode;
            }
        }

        /// <summary>
        /// Sheet relationships are added first and get rId1..rIdN in sheet order. WriteWorkbook
        /// looks them up by position.
        /// </summary>
        private void WritePackageParts(XLReferenceMode referenceMode)
        {
            Relationships workbookRels = new Relationships();
            List<string> sheetRelIds = new List<string>();

            // sheets first: writing them adds styles, fonts and dxfs
            for (int i = 0; i < _book.Sheets.Count; i++)
            {
                string partName = "xl/worksheets/sheet" + (i + 1) + ".xml";
                sheetRelIds.Add(workbookRels.Add(RelWorksheet, "worksheets/sheet" + (i + 1) + ".xml"));
                // A sheet beyond the collected SheetInfos is written without info: its dimension
                // is A1 and only rows with outline data appear.
                WriteSheet(_book.Sheets[i], i < _sheetInfos.Count ? _sheetInfos[i] : null, i, partName);
                AddOverride(partName, CtWorksheet);
            }

            workbookRels.Add(RelTheme, "theme/theme1.xml");
            WriteTheme();
            AddOverride("xl/theme/theme1.xml", CtTheme);

            // A book without strings gets neither the part nor its relationship.
            if (_book.sharedStrings.UniqueCount > 0)
            {
                workbookRels.Add(RelSharedStrings, "sharedStrings.xml");
                WriteSharedStrings();
                AddOverride("xl/sharedStrings.xml", CtSharedStrings);
            }

            workbookRels.Add(RelStyles, "styles.xml");
            WriteStyles();
            AddOverride("xl/styles.xml", CtStyles);

            // Stored outside xl/, so the target climbs one level. The 'xml' default covers its
            // content type instead of an override.
            if (!string.IsNullOrWhiteSpace(_book.CustomXml))
            {
                workbookRels.Add(RelCustomXml, "../customXml/item1.xml");
                WriteBytes("customXml/item1.xml", Encoding.UTF8.GetBytes(_book.CustomXml));
                _defaults.Add("xml");
            }

            WriteWorkbook(sheetRelIds, referenceMode);
            AddOverride("xl/workbook.xml", GetMainContentType());
            WriteRelationships("xl/_rels/workbook.xml.rels", workbookRels);

            WriteCoreProperties();
            AddOverride("docProps/core.xml", CtCore);
            WriteAppProperties();
            AddOverride("docProps/app.xml", CtApp);

            Relationships rootRels = new Relationships();
            rootRels.Add(RelOfficeDocument, "xl/workbook.xml");
            rootRels.Add(RelCoreProperties, "docProps/core.xml");
            rootRels.Add(RelExtendedProperties, "docProps/app.xml");
            WriteRelationships("_rels/.rels", rootRels);

            // Last, because it lists the overrides and extensions that every part before it
            // collected.
            WriteContentTypes();
        }

        /// <summary>
        /// Template and macro formats need their own main content type; any other format is a plain
        /// workbook.
        /// </summary>
        private string GetMainContentType()
        {
            switch (_book.CurrentFormat)
            {
                case FileFormat.OpenXmlTemplate:
                    return CtTemplate;
                case FileFormat.OpenXmlMacro:
                    return CtMacro;
                default:
                    return CtWorkbook;
            }
        }

        /// <summary>
        /// Part names in [Content_Types].xml start with '/', while zip entry names do not.
        /// </summary>
        private void AddOverride(string partName, string contentType)
        {
            _overrides.Add(new KeyValuePair<string, string>("/" + partName, contentType));
        }

        /// <summary>
        /// The caller must dispose the writer, which also closes the entry stream. An archive in
        /// Create mode allows one open entry at a time, so no other part may be created before
        /// then.
        /// </summary>
        private XmlWriter CreatePart(string partName)
        {
            ZipArchiveEntry entry = _zip.CreateEntry(partName, CompressionLevel.Optimal);
            XmlWriter w = XmlWriter.Create(entry.Open(), _settings);
            // The declaration carries standalone="yes".
            w.WriteStartDocument(true);
            return w;
        }

        private void WriteBytes(string partName, byte[] data)
        {
            ZipArchiveEntry entry = _zip.CreateEntry(partName, CompressionLevel.Optimal);
            using (Stream s = entry.Open())
            {
                s.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// The rels and xml defaults are always written, so the 'xml' that custom XML records is
        /// skipped to avoid a duplicate. Any other extension is taken as an image type, with the
        /// extension doubling as the subtype: 'jpeg' gives image/jpeg.
        /// </summary>
        private void WriteContentTypes()
        {
            using (XmlWriter w = CreatePart("[Content_Types].xml"))
            {
                w.WriteStartElement("Types", NsContentTypes);
                WriteDefault(w, "rels", CtRels);
                WriteDefault(w, "xml", "application/xml");
                foreach (string ext in _defaults)
                {
                    switch (ext)
                    {
                        case "xml":
                            break;
                        case "vml":
                            WriteDefault(w, ext, CtVml);
                            break;
                        default:
                            WriteDefault(w, ext, "image/" + ext);
                            break;
                    }
                }
                foreach (KeyValuePair<string, string> item in _overrides)
                {
                    w.WriteStartElement("Override", NsContentTypes);
                    w.WriteAttributeString("PartName", item.Key);
                    w.WriteAttributeString("ContentType", item.Value);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }

        private static void WriteDefault(XmlWriter w, string ext, string contentType)
        {
            w.WriteStartElement("Default", NsContentTypes);
            w.WriteAttributeString("Extension", ext);
            w.WriteAttributeString("ContentType", contentType);
            w.WriteEndElement();
        }

        private void WriteRelationships(string partName, Relationships rels)
        {
            using (XmlWriter w = CreatePart(partName))
            {
                w.WriteStartElement("Relationships", NsPkgRel);
                foreach (Relationship rel in rels.Items)
                {
                    w.WriteStartElement("Relationship", NsPkgRel);
                    w.WriteAttributeString("Id", rel.Id);
                    w.WriteAttributeString("Type", rel.Type);
                    w.WriteAttributeString("Target", rel.Target);
                    if (rel.External)
                        w.WriteAttributeString("TargetMode", "External");
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }

        // adds a media part for an image once and returns its path inside xl/media
        private string AddMedia(GrapeCity.Documents.Drawing.Image img)
        {
            string name;
            if (_media.TryGetValue(img, out name))
                return name;

            // Listed formats keep their encoded bytes. Any other format is decoded and saved as
            // PNG.
            byte[] data = img.GetEncodedBytes();
            string ext;
            switch (img.EncodedFormat)
            {
                case GrapeCity.Documents.Drawing.EncodedImageFormat.Jpeg:
                    ext = "jpeg";
                    break;
                case GrapeCity.Documents.Drawing.EncodedImageFormat.Png:
                case GrapeCity.Documents.Drawing.EncodedImageFormat.Gif:
                case GrapeCity.Documents.Drawing.EncodedImageFormat.Bmp:
                case GrapeCity.Documents.Drawing.EncodedImageFormat.Tiff:
                    // Example: Tiff gives 'tiff', which also names the content type image/tiff.
                    ext = img.EncodedFormat.ToString().ToLowerInvariant();
                    break;
                default:
                    ext = "png";
                    data = EncodePng(data);
                    break;
            }
            name = AddMedia(data, ext);
            // Cached only after the part is written, so a failed encode leaves no entry for the
            // image.
            _media.Add(img, name);
            return name;
        }

        private string AddMedia(byte[] data, string ext)
        {
            // One counter serves all media, including backgrounds and header/footer pictures:
            // image1.png, image2.jpeg, and so on.
            _mediaCount++;
            string name = "image" + _mediaCount + "." + ext;
            WriteBytes("xl/media/" + name, data);
            _defaults.Add(ext);
            return name;
        }

        private static byte[] EncodePng(byte[] data)
        {
            // Disposed even when loading fails.
            GcBitmap bitmap = new GcBitmap();
            try
            {
                bitmap.Load(data);
                return EncodePng(bitmap);
            }
            finally
            {
                bitmap.Dispose();
            }
        }

        private static byte[] EncodePng(GcBitmap bitmap)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.SaveAsPng(ms);
                return ms.ToArray();
            }
        }

        #endregion

        #region ** workbook, theme, properties

        private void WriteWorkbook(List<string> sheetRelIds, XLReferenceMode referenceMode)
        {
            using (XmlWriter w = CreatePart("xl/workbook.xml"))
            {
                w.WriteStartElement("workbook", NsMain);
                w.WriteAttributeString("xmlns", "r", null, NsRel);

                w.WriteStartElement("workbookPr", NsMain);
                if (_book.date1904)
                    w.WriteAttributeString("date1904", "1");
                w.WriteEndElement();

                XLSheetCollection sheets = _book.Sheets;
                w.WriteStartElement("bookViews", NsMain);
                w.WriteStartElement("workbookView", NsMain);
                // A negative FirstIndex counts as 0, and 0 is the default, so firstSheet appears
                // only for a later first tab. activeTab follows the same rule.
                int firstIndex = Math.Max(0, sheets.FirstIndex);
                if (firstIndex > 0)
                    w.WriteAttributeString("firstSheet", Int(firstIndex));
                int activeTab = sheets.FirstSelectedIndex();
                if (activeTab > 0)
                    w.WriteAttributeString("activeTab", Int(activeTab));
                w.WriteEndElement();
                w.WriteEndElement();

                w.WriteStartElement("sheets", NsMain);
                for (int i = 0; i < sheets.Count; i++)
                {
                    XLSheet sheet = sheets[i];
                    w.WriteStartElement("sheet", NsMain);
                    w.WriteAttributeString("name", Escape(sheet.Name));
                    // sheetId is the position + 1, so ids are renumbered on every save.
                    w.WriteAttributeString("sheetId", Int(i + 1));
                    // Code 1 is written as hidden and 2 as veryHidden. Any other code leaves the
                    // sheet visible.
                    if (sheet.VisibilityCode == 1)
                        w.WriteAttributeString("state", "hidden");
                    else if (sheet.VisibilityCode == 2)
                        w.WriteAttributeString("state", "veryHidden");
                    w.WriteAttributeString("id", NsRel, sheetRelIds[i]);
                    w.WriteEndElement();
                }
                w.WriteEndElement();

                WriteDefinedNames(w);

                w.WriteStartElement("calcPr", NsMain);
                w.WriteAttributeString("calcId", "191029");
                if (_book.CalculationMode == CalculationMode.Manual)
                    w.WriteAttributeString("calcMode", "manual");
                else if (_book.CalculationMode == CalculationMode.AutoNoTable)
                    w.WriteAttributeString("calcMode", "autoNoTable");
                if (referenceMode == XLReferenceMode.R1C1)
                    w.WriteAttributeString("refMode", "R1C1");
                if (_book.CalculationMode != CalculationMode.Manual)
                    w.WriteAttributeString("fullCalcOnLoad", "1");
                w.WriteEndElement();

                w.WriteEndElement();
            }
        }

        /// <summary>
        /// Names are collected first, so definedNames is written only when at least one survives.
        /// </summary>
        private void WriteDefinedNames(XmlWriter w)
        {
            List<string[]> names = new List<string[]>();
            foreach (XLNamedRange nr in _book.NamedRanges)
            {
                if (nr.IsNameOnly)
                    continue;
                string name;
                int localSheet;
                if (nr.IsBuiltInName)
                {
                    if (nr.builtInId == 7)
                        continue; // Print_Titles: written from the sheets below
                    name = "_xlnm." + XLNamedRange.GetBuiltInNameText(nr.builtInId);
                    // Both sheet indexes are 1-based here, with 0 meaning book scope, while
                    // localSheetId is 0-based. Example: SheetIndex 2 gives localSheetId 1, and
                    // book scope gives no attribute.
                    localSheet = nr.SheetIndex - 1;
                }
                else
                {
                    name = nr.Name;
                    localSheet = nr.sheetIndexValue - 1;
                }
                if (string.IsNullOrEmpty(name))
                    continue;

                string text = null;
                try
                {
                    // Ranges take precedence over tokens.
                    if (nr.CellRanges.Count > 0)
                    {
                        text = nr.Refers;
                    }
                    else if (nr.Tokens != null && nr.Tokens.Count > 0)
                    {
                        ParsedToken[] tokens = nr.Tokens.ToArray();
                        // A reversed copy; nr.Tokens keeps its own order.
                        Array.Reverse(tokens);
                        text = new FormulaCodec(_book) { Tokens = tokens }.Formula;
                    }
                }
                catch (Exception)
                {
                    // A name that fails to render is dropped rather than stopping the save.
                    text = null;
                }
                if (string.IsNullOrEmpty(text))
                    continue;
                // definedName text carries no leading '='.
                text = text.TrimStart('=');

                // Layout of each entry: name, localSheetId, formula, comment, description, help,
                // statusBar, customMenu, then the flags as text.
                names.Add(new string[]
                {
                    name, localSheet >= 0 ? Int(localSheet) : null, text, nr.Comment, nr.Description, nr.HelpTopic,
                    nr.StatusBarText, nr.MenuText, ((int)nr.Flags).ToString(CultureInfo.InvariantCulture)
                });
            }

            // print titles
            for (int i = 0; i < _book.Sheets.Count; i++)
            {
                XLSheet sheet = _book.Sheets[i];
                int rowFrom, rowTo, colFrom, colTo;
                if (!sheet.GetRangeToRepeat(out rowFrom, out rowTo, out colFrom, out colTo))
                    continue;
                string sheetName = XLCellRange.QuoteSheetName(sheet.Name);
                StringBuilder sb = new StringBuilder();
                // Rows 0..1 give sheet!$1:$2. Columns follow after a comma in the same form with
                // letters.
                if (rowFrom >= 0 && rowTo >= 0)
                    sb.Append(sheetName).Append("!$").Append(rowFrom + 1).Append(":$").Append(rowTo + 1);
                if (colFrom >= 0 && colTo >= 0)
                {
                    if (sb.Length > 0)
                        sb.Append(',');
                    sb.Append(sheetName).Append("!$").Append(CellReference.ToColumnLetters(colFrom))
                        .Append(":$").Append(CellReference.ToColumnLetters(colTo));
                }
                if (sb.Length > 0)
                    names.Add(new string[] { "_xlnm.Print_Titles", Int(i), sb.ToString(), null, null, null, null, null, "0" });
            }

            if (names.Count == 0)
                return;
            w.WriteStartElement("definedNames", NsMain);
            foreach (string[] item in names)
            {
                w.WriteStartElement("definedName", NsMain);
                w.WriteAttributeString("name", item[0]);
                if (item[1] != null)
                    w.WriteAttributeString("localSheetId", item[1]);
                WriteOptionalAttribute(w, "comment", item[3]);
                WriteOptionalAttribute(w, "description", item[4]);
                WriteOptionalAttribute(w, "help", item[5]);
                WriteOptionalAttribute(w, "statusBar", item[6]);
                WriteOptionalAttribute(w, "customMenu", item[7]);
                int flags = int.Parse(item[8], CultureInfo.InvariantCulture);
                if ((flags & (int)OptionFlags.Hidden) != 0)
                    w.WriteAttributeString("hidden", "1");
                if ((flags & (int)OptionFlags.Function) != 0)
                    w.WriteAttributeString("function", "1");
                if ((flags & (int)OptionFlags.VbProcedure) != 0)
                    w.WriteAttributeString("vbProcedure", "1");
                if ((flags & (int)OptionFlags.Xlm) != 0)
                    w.WriteAttributeString("xlm", "1");
                w.WriteString(Escape(item[2]));
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        private void WriteTheme()
        {
            Color[] palette = _book.GetPalette(_book.ThemeName);
            string fontName = _book.DefaultFont != null ? _book.DefaultFont.FontName : "Calibri";
            using (XmlWriter w = CreatePart("xl/theme/theme1.xml"))
            {
                w.WriteStartElement("a", "theme", NsA);
                w.WriteAttributeString("name", _book.ThemeName);
                w.WriteStartElement("a", "themeElements", NsA);

                w.WriteStartElement("a", "clrScheme", NsA);
                w.WriteAttributeString("name", _book.ThemeName);
                string[] slots = { "dk1", "lt1", "dk2", "lt2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink" };
                // The dk1/lt1 and dk2/lt2 pairs take palette entries 1, 0 and 3, 2, so each pair
                // is swapped. The accents and links map straight to 4..11.
                int[] indexes = { 1, 0, 3, 2, 4, 5, 6, 7, 8, 9, 10, 11 };
                for (int i = 0; i < slots.Length; i++)
                {
                    Color c = XLStyle.GetPaletteColor(indexes[i], palette);
                    w.WriteStartElement("a", slots[i], NsA);
                    w.WriteStartElement("a", "srgbClr", NsA);
                    w.WriteAttributeString("val", XLStyle.ToRgbHex(c));
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();

                w.WriteStartElement("a", "fontScheme", NsA);
                w.WriteAttributeString("name", "Office");
                // majorFont gets FontSchemeMapAsian and minorFont gets FontSchemeMap. Both share
                // the same Latin typeface.
                WriteThemeFonts(w, "majorFont", fontName, _book.FontSchemeMapAsian);
                WriteThemeFonts(w, "minorFont", fontName, _book.FontSchemeMap);
                w.WriteEndElement();

                // Raw text bypasses the writer, so this relies on the 'a' prefix already bound on
                // the root element.
                w.WriteRaw(FormatSchemeTemplate);
                w.WriteEndElement();
                w.WriteStartElement("a", "objectDefaults", NsA);
                w.WriteEndElement();
                w.WriteStartElement("a", "extraClrSchemeLst", NsA);
                w.WriteEndElement();
                w.WriteEndElement();
            }
        }

        private static void WriteThemeFonts(XmlWriter w, string element, string latin, Dictionary<string, string> scripts)
        {
            w.WriteStartElement("a", element, NsA);
            w.WriteStartElement("a", "latin", NsA);
            w.WriteAttributeString("typeface", latin);
            w.WriteEndElement();
            w.WriteStartElement("a", "ea", NsA);
            w.WriteAttributeString("typeface", "");
            w.WriteEndElement();
            w.WriteStartElement("a", "cs", NsA);
            w.WriteAttributeString("typeface", "");
            w.WriteEndElement();
            if (scripts != null)
            {
                foreach (KeyValuePair<string, string> item in scripts)
                {
                    w.WriteStartElement("a", "font", NsA);
                    w.WriteAttributeString("script", item.Key);
                    w.WriteAttributeString("typeface", item.Value ?? string.Empty);
                    w.WriteEndElement();
                }
            }
            w.WriteEndElement();
        }

        // the default Office format scheme; the model holds none of it
        private const string FormatSchemeTemplate =
            "<a:fmtScheme name=\"Office\">" +
            "<a:fillStyleLst><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>" +
            "<a:solidFill><a:schemeClr val=\"phClr\"><a:tint val=\"50000\"/></a:schemeClr></a:solidFill>" +
            "<a:solidFill><a:schemeClr val=\"phClr\"><a:shade val=\"50000\"/></a:schemeClr></a:solidFill></a:fillStyleLst>" +
            "<a:lnStyleLst><a:ln w=\"6350\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln>" +
            "<a:ln w=\"12700\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln>" +
            "<a:ln w=\"19050\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln></a:lnStyleLst>" +
            "<a:effectStyleLst><a:effectStyle><a:effectLst/></a:effectStyle><a:effectStyle><a:effectLst/></a:effectStyle>" +
            "<a:effectStyle><a:effectLst/></a:effectStyle></a:effectStyleLst>" +
            "<a:bgFillStyleLst><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>" +
            "<a:solidFill><a:schemeClr val=\"phClr\"><a:tint val=\"95000\"/></a:schemeClr></a:solidFill>" +
            "<a:solidFill><a:schemeClr val=\"phClr\"><a:shade val=\"80000\"/></a:schemeClr></a:solidFill></a:bgFillStyleLst>" +
            "</a:fmtScheme>";

        private void WriteCoreProperties()
        {
            const string NsCp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
            const string NsDc = "http://purl.org/dc/elements/1.1/";
            const string NsDcTerms = "http://purl.org/dc/terms/";
            const string NsXsi = "http://www.w3.org/2001/XMLSchema-instance";
            // One timestamp in UTC serves as both created and modified.
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            using (XmlWriter w = CreatePart("docProps/core.xml"))
            {
                w.WriteStartElement("cp", "coreProperties", NsCp);
                w.WriteAttributeString("xmlns", "dc", null, NsDc);
                w.WriteAttributeString("xmlns", "dcterms", null, NsDcTerms);
                w.WriteAttributeString("xmlns", "xsi", null, NsXsi);
                if (!string.IsNullOrEmpty(_book.DocumentTitle))
                    w.WriteElementString("dc", "title", NsDc, _book.DocumentTitle);
                if (!string.IsNullOrEmpty(_book.Author))
                {
                    w.WriteElementString("dc", "creator", NsDc, _book.Author);
                    w.WriteElementString("cp", "lastModifiedBy", NsCp, _book.Author);
                }
                foreach (string element in new string[] { "created", "modified" })
                {
                    w.WriteStartElement("dcterms", element, NsDcTerms);
                    w.WriteAttributeString("xsi", "type", NsXsi, "dcterms:W3CDTF");
                    w.WriteString(now);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }

        private void WriteAppProperties()
        {
            const string NsApp = "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties";
            const string NsVt = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
            using (XmlWriter w = CreatePart("docProps/app.xml"))
            {
                w.WriteStartElement("Properties", NsApp);
                w.WriteAttributeString("xmlns", "vt", null, NsVt);
                w.WriteElementString("Application", NsApp, "Microsoft Excel");
                w.WriteStartElement("HeadingPairs", NsApp);
                w.WriteStartElement("vt", "vector", NsVt);
                // Two entries: the 'Worksheets' label and the sheet count. TitlesOfParts must then
                // list exactly that many names.
                w.WriteAttributeString("size", "2");
                w.WriteAttributeString("baseType", "variant");
                w.WriteStartElement("vt", "variant", NsVt);
                w.WriteElementString("vt", "lpstr", NsVt, "Worksheets");
                w.WriteEndElement();
                w.WriteStartElement("vt", "variant", NsVt);
                w.WriteElementString("vt", "i4", NsVt, Int(_book.Sheets.Count));
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteStartElement("TitlesOfParts", NsApp);
                w.WriteStartElement("vt", "vector", NsVt);
                w.WriteAttributeString("size", Int(_book.Sheets.Count));
                w.WriteAttributeString("baseType", "lpstr");
                foreach (XLSheet sheet in _book.Sheets)
                    w.WriteElementString("vt", "lpstr", NsVt, sheet.Name);
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
        }

        #endregion

        #region ** styles and shared strings

        /// <summary>
        /// cellXfs lists every style in styleTable in order, so the style index a cell writes is
        /// its position there.
        /// </summary>
        private void WriteStyles()
        {
            StyleCollection styles = _book.styleTable;

            // fills and borders, deduplicated by their xml
            List<string> fills = new List<string> { FillXml(XLPattern.None, Color.Empty, Color.Empty, false), FillXml(XLPattern.Gray12, Color.Empty, Color.Empty, false) };
            // Fills 0 and 1 (none and gray125) and the empty border 0 are the entries the format
            // reserves. A style without fill or border therefore maps to 0.
            List<string> borders = new List<string> { "<border><left/><right/><top/><bottom/><diagonal/></border>" };
            int[] fillIds = new int[styles.Count];
            int[] borderIds = new int[styles.Count];
            SortedDictionary<int, string> numFmts = new SortedDictionary<int, string>();
            for (int i = 0; i < styles.Count; i++)
            {
                XLStyle style = styles[i];
                // A style without a pattern keeps fillId 0.
                if (style.pattern != XLPattern.None)
                    fillIds[i] = IndexOfOrAdd(fills, FillXml(style.pattern, style.solidFillColor, style.fillColor, false));
                borderIds[i] = IndexOfOrAdd(borders, BorderXml(style.BorderLeft, style.BorderColorLeft, style.BorderRight, style.BorderColorRight,
                    style.BorderTop, style.BorderColorTop, style.BorderBottom, style.BorderColorBottom,
                    style.Diagonal, style.DiagonalStyle, style.DiagonalColor, false));
                int format = style.GetFormatIndex();
                string code;
                // A numFmt is written only for an id that is not implicit and has a known code.
                // Any other id still appears in its xf, without a numFmt.
                if (!ImplicitFormats.Contains(format) && !numFmts.ContainsKey(format)
                    && _book.builtinFormatNames.TryGetValue((short)format, out code))
                {
                    numFmts.Add(format, code);
                }
            }

            using (XmlWriter w = CreatePart("xl/styles.xml"))
            {
                w.WriteStartElement("styleSheet", NsMain);

                if (numFmts.Count > 0)
                {
                    w.WriteStartElement("numFmts", NsMain);
                    w.WriteAttributeString("count", Int(numFmts.Count));
                    foreach (KeyValuePair<int, string> item in numFmts)
                    {
                        w.WriteStartElement("numFmt", NsMain);
                        w.WriteAttributeString("numFmtId", Int(item.Key));
                        w.WriteAttributeString("formatCode", Escape(item.Value));
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }

                w.WriteStartElement("fonts", NsMain);
                // Written in fontTable order, so GetFontIndex values index straight into this
                // list.
                w.WriteAttributeString("count", Int(_book.fontTable.Count));
                foreach (XLFont font in _book.fontTable)
                    w.WriteRaw(FontXml(font, "font", "name"));
                w.WriteEndElement();

                w.WriteStartElement("fills", NsMain);
                w.WriteAttributeString("count", Int(fills.Count));
                foreach (string fill in fills)
                    w.WriteRaw(fill);
                w.WriteEndElement();

                w.WriteStartElement("borders", NsMain);
                w.WriteAttributeString("count", Int(borders.Count));
                foreach (string border in borders)
                    w.WriteRaw(border);
                w.WriteEndElement();

                w.WriteStartElement("cellStyleXfs", NsMain);
                w.WriteAttributeString("count", "1");
                // A single base cell style; every xf refers to it with xfId 0.
                w.WriteRaw("<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/>");
                w.WriteEndElement();

                w.WriteStartElement("cellXfs", NsMain);
                w.WriteAttributeString("count", Int(styles.Count));
                for (int i = 0; i < styles.Count; i++)
                    WriteXf(w, styles[i], fillIds[i], borderIds[i]);
                w.WriteEndElement();

                w.WriteRaw("<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>");

                w.WriteStartElement("dxfs", NsMain);
                w.WriteAttributeString("count", Int(_dxfs.Count));
                foreach (string dxf in _dxfs)
                    w.WriteRaw(dxf);
                w.WriteEndElement();

                IReadOnlyList<Color> palette = _book.Palette;
                // An indexed palette is written only with more than 8 entries. Each color gets
                // full opacity, FF, in front of its RGB.
                if (palette != null && palette.Count > 8)
                {
                    w.WriteStartElement("colors", NsMain);
                    w.WriteStartElement("indexedColors", NsMain);
                    foreach (Color c in palette)
                    {
                        w.WriteStartElement("rgbColor", NsMain);
                        w.WriteAttributeString("rgb", "FF" + XLStyle.ToRgbHex(c));
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteEndElement();
                }

                w.WriteEndElement();
            }
        }

        /// <summary>
        /// The apply flags are set only where a value differs from index 0 or the default.
        /// </summary>
        private void WriteXf(XmlWriter w, XLStyle style, int fillId, int borderId)
        {
            int format = style.GetFormatIndex();
            int font = style.GetFontIndex();
            w.WriteStartElement("xf", NsMain);
            w.WriteAttributeString("numFmtId", Int(format));
            w.WriteAttributeString("fontId", Int(font));
            w.WriteAttributeString("fillId", Int(fillId));
            w.WriteAttributeString("borderId", Int(borderId));
            w.WriteAttributeString("xfId", "0");
            if (style.QuotePrefix)
                w.WriteAttributeString("quotePrefix", "1");
            if (format != 0)
                w.WriteAttributeString("applyNumberFormat", "1");
            if (font != 0)
                w.WriteAttributeString("applyFont", "1");
            if (fillId != 0)
                w.WriteAttributeString("applyFill", "1");
            if (borderId != 0)
                w.WriteAttributeString("applyBorder", "1");

            bool hasAlignment = style.AlignHorz != XLAlignHorz.Undefined || style.AlignVert != XLAlignVert.Undefined || style.WordWrap
                || style.ShrinkToFit || style.Indent > 0 || style.Rotation != 0 || style.Direction != XLReadingDirection.Context || style.IsJustified;
            if (hasAlignment)
                w.WriteAttributeString("applyAlignment", "1");
            if (!style.Locked)
                w.WriteAttributeString("applyProtection", "1");

            if (hasAlignment)
            {
                w.WriteStartElement("alignment", NsMain);
                int horizontal = (int)style.AlignHorz;
                if (style.AlignHorz != XLAlignHorz.Undefined && horizontal < HorizontalNames.Length)
                    w.WriteAttributeString("horizontal", HorizontalNames[horizontal]);
                int vertical = (int)style.AlignVert;
                if (style.AlignVert != XLAlignVert.Undefined && vertical < VerticalNames.Length)
                    w.WriteAttributeString("vertical", VerticalNames[vertical]);
                if (style.Rotation != 0)
                    w.WriteAttributeString("textRotation", Int(style.Rotation));
                if (style.WordWrap)
                    w.WriteAttributeString("wrapText", "1");
                if (style.Indent > 0)
                    w.WriteAttributeString("indent", Int(style.Indent));
                if (style.IsJustified)
                    w.WriteAttributeString("justifyLastLine", "1");
                if (style.ShrinkToFit)
                    w.WriteAttributeString("shrinkToFit", "1");
                // Written as the numeric value of the direction.
                if (style.Direction != XLReadingDirection.Context)
                    w.WriteAttributeString("readingOrder", Int((int)style.Direction));
                w.WriteEndElement();
            }
            // Locked is the default, so only an unlocked style writes a protection element.
            if (!style.Locked)
            {
                w.WriteStartElement("protection", NsMain);
                w.WriteAttributeString("locked", "0");
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        /// <summary>
        /// Linear search by the exact XML text, so equal fills or borders share one index. Example:
        /// two styles with the same solid red fill both get fillId 2.
        /// </summary>
        private static int IndexOfOrAdd(List<string> list, string item)
        {
            int index = list.IndexOf(item);
            if (index < 0)
            {
                list.Add(item);
                index = list.Count - 1;
            }
            return index;
        }

        // <fill> of a cell style (fgColor = solidFillColor, bgColor = fillColor) or of a dxf
        private string FillXml(XLPattern pattern, Color fore, Color back, bool dxf)
        {
            StringBuilder sb = new StringBuilder("<fill><patternFill");
            int code = (int)pattern;
            // Only a dxf without a pattern omits patternType. A cell fill always has one, 'none'
            // included.
            if (!dxf || pattern != XLPattern.None)
                sb.Append(" patternType=\"").Append(code < PatternNames.Length ? PatternNames[code] : "none").Append('"');
            sb.Append('>');
            // A color with alpha 0 produces no element.
            sb.Append(ColorXml("fgColor", fore, false));
            sb.Append(ColorXml("bgColor", back, false));
            sb.Append("</patternFill></fill>");
            return sb.ToString();
        }

        private string BorderXml(XLLineStyle left, Color leftColor, XLLineStyle right, Color rightColor, XLLineStyle top, Color topColor,
            XLLineStyle bottom, Color bottomColor, XLDiagonalFlags diagonal, XLLineStyle diagonalStyle, Color diagonalColor, bool dxf)
        {
            StringBuilder sb = new StringBuilder("<border");
            // Backward maps to diagonalUp and Forward to diagonalDown.
            if ((diagonal & XLDiagonalFlags.Backward) != 0)
                sb.Append(" diagonalUp=\"1\"");
            if ((diagonal & XLDiagonalFlags.Forward) != 0)
                sb.Append(" diagonalDown=\"1\"");
            sb.Append('>');
            sb.Append(BorderSideXml("left", left, leftColor, dxf));
            sb.Append(BorderSideXml("right", right, rightColor, dxf));
            sb.Append(BorderSideXml("top", top, topColor, dxf));
            sb.Append(BorderSideXml("bottom", bottom, bottomColor, dxf));
            sb.Append(BorderSideXml("diagonal", diagonalStyle, diagonalColor, dxf));
            sb.Append("</border>");
            return sb.ToString();
        }

        private string BorderSideXml(string element, XLLineStyle style, Color color, bool dxf)
        {
            int code = (int)style;
            // A cell border writes an empty element for a missing side, while a dxf omits the
            // side.
            if (style == XLLineStyle.None || code >= LineStyleNames.Length)
                return dxf ? string.Empty : "<" + element + "/>";
            // Side colors are required, so a transparent color is written as auto.
            return "<" + element + " style=\"" + LineStyleNames[code] + "\">" + ColorXml("color", color, true) + "</" + element + ">";
        }

        // <font> of the font table, or <rPr> of a rich text run (nameElement "rFont")
        private string FontXml(XLFont font, string element, string nameElement)
        {
            StringBuilder sb = new StringBuilder("<").Append(element).Append('>');
            if (font.Bold)
                sb.Append("<b/>");
            if (font.Italic)
                sb.Append("<i/>");
            if (font.Strikeout)
                sb.Append("<strike/>");
            AppendUnderline(sb, font.Underline);
            AppendScript(sb, font.Script);
            // Size in points, with round-trip precision.
            sb.Append("<sz val=\"").Append(Num(font.FontSize)).Append("\"/>");
            sb.Append(ColorXml("color", font.colorValue, false));
            // Escaped for raw XML: first _xHHHH_ codes, then entities.
            sb.Append('<').Append(nameElement).Append(" val=\"").Append(XmlAttribute(font.FontName)).Append("\"/>");
            if (font.FontFamily > 0)
                sb.Append("<family val=\"").Append(Int(font.FontFamily)).Append("\"/>");
            if (font.CharSet != 0)
                sb.Append("<charset val=\"").Append(Int(font.CharSet)).Append("\"/>");
            if (!string.IsNullOrEmpty(font.FontScheme))
                sb.Append("<scheme val=\"").Append(XmlAttribute(font.FontScheme)).Append("\"/>");
            sb.Append("</").Append(element).Append('>');
            return sb.ToString();
        }

        private static void AppendUnderline(StringBuilder sb, XLUnderlineStyle underline)
        {
            switch (underline)
            {
                case XLUnderlineStyle.Single:
                    sb.Append("<u/>");
                    break;
                case XLUnderlineStyle.Double:
                    sb.Append("<u val=\"double\"/>");
                    break;
                case XLUnderlineStyle.SingleAccounting:
                    sb.Append("<u val=\"singleAccounting\"/>");
                    break;
                case XLUnderlineStyle.DoubleAccounting:
                    sb.Append("<u val=\"doubleAccounting\"/>");
                    break;
            }
        }

        private static void AppendScript(StringBuilder sb, XLFontScript script)
        {
            if (script == XLFontScript.Superscript)
                sb.Append("<vertAlign val=\"superscript\"/>");
            else if (script == XLFontScript.Subscript)
                sb.Append("<vertAlign val=\"subscript\"/>");
        }

        // a differential format of a conditional formatting rule; returns its index in <dxfs>
        private int AddDxf(XLConditionalFormattingRule rule)
        {
            StringBuilder sb = new StringBuilder("<dxf>");
            XLFontFormatting font = rule.Font;
            if (font != null)
            {
                sb.Append("<font>");
                if (font.Bold)
                    sb.Append("<b/>");
                if (font.Italic)
                    sb.Append("<i/>");
                if (font.Strikeout)
                    sb.Append("<strike/>");
                AppendUnderline(sb, font.Underline);
                AppendScript(sb, font.Escapement);
                // FontHeight is in twentieths of a point, and a negative value writes no size.
                // Example: 240 gives 12.
                if (font.FontHeight >= 0)
                    sb.Append("<sz val=\"").Append(Num(font.FontHeight / 20.0)).Append("\"/>");
                sb.Append(ColorXml("color", font.FontColor, false));
                sb.Append("</font>");
            }
            XLPatternFormatting pattern = rule.Pattern;
            if (pattern != null)
                sb.Append(FillXml(pattern.Pattern, pattern.ForeColor, pattern.BackColor, true));
            XLBorderFormatting border = rule.Border;
            if (border != null)
            {
                sb.Append(BorderXml(border.LeftBorder, border.LeftColor, border.RightBorder, border.RightColor, border.TopBorder, border.TopColor,
                    border.BottomBorder, border.BottomColor, border.Diagonal, border.DiagonalStyle, border.DiagonalColor, true));
            }
            sb.Append("</dxf>");
            _dxfs.Add(sb.ToString());
            // Each rule appends its own dxf, even when an equal one already exists.
            return _dxfs.Count - 1;
        }

        // the color codec; returns an empty string when the color is transparent and not required
        private string ColorXml(string element, Color c, bool required)
        {
            // Alpha serves as a tag. 0 means none, or auto when required. 254 means a palette
            // index. 1..253 means a theme color with tint. 255, or a color with no match, is
            // written as RGB.
            if (c.A == 0)
                return required ? "<" + element + " auto=\"1\"/>" : string.Empty;
            if (c.A == 254)
            {
                int index = _book.ColorToIndex(c);
                if (index == XLStyle.BlackIndex)
                    return "<" + element + " auto=\"1\"/>";
                // Indexes above 65 cannot be written as indexed and fall through to RGB.
                if (index <= 65)
                    return "<" + element + " indexed=\"" + Int(index) + "\"/>";
            }
            else if (c.A < 255)
            {
                int index;
                double tint;
                if (_book.TryFindNearestColor(c, out index, out tint))
                {
                    string theme = "<" + element + " theme=\"" + Int(index) + "\"";
                    // Round-trip formatting, so the tint reads back unchanged.
                    if (tint != 0)
                        theme += " tint=\"" + tint.ToString("R", CultureInfo.InvariantCulture) + "\"";
                    return theme + "/>";
                }
            }
            return "<" + element + " rgb=\"FF" + XLStyle.ToRgbHex(c) + "\"/>";
        }

        private void WriteSharedStrings()
        {
            SharedStringTable table = _book.sharedStrings;
            using (XmlWriter w = CreatePart("xl/sharedStrings.xml"))
            {
                w.WriteStartElement("sst", NsMain);
                // count is the total number of uses and uniqueCount the number of entries. A
                // cell's shared string index is its position in this list.
                w.WriteAttributeString("count", Int(table.TotalCount));
                w.WriteAttributeString("uniqueCount", Int(table.UniqueCount));
                for (int i = 0; i < table.UniqueCount; i++)
                {
                    w.WriteStartElement("si", NsMain);
                    object item = table[i];
                    RtfConverter converter = item as RtfConverter;
                    if (converter != null)
                    {
                        WriteRuns(w, converter);
                    }
                    else
                    {
                        string text = item == null ? string.Empty : item.ToString();
                        // Plain strings holding RTF are reduced to their text; the formatting is
                        // not kept.
                        if (text.StartsWith("{\\rtf"))
                            text = new RtfConverter(_book) { Rtf = text }.PlainText;
                        WriteText(w, text);
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }

        // the runs of a rich text (shared string item or comment text)
        private void WriteRuns(XmlWriter w, RtfConverter converter)
        {
            string text = converter.PlainText ?? string.Empty;
            // FontIndexes maps a character offset to the font used from there on. Example: 'Hello
            // world' with offsets 0 and 6 gives runs 'Hello ' and 'world'. Text before the first
            // offset becomes a run without rPr.
            List<int> offsets = new List<int>(converter.FontIndexes.Keys);
            offsets.Sort();
            if (offsets.Count == 0)
            {
                WriteText(w, text);
                return;
            }
            if (offsets[0] > 0)
                WriteRun(w, text.Substring(0, Math.Min(offsets[0], text.Length)), null);
            for (int i = 0; i < offsets.Count; i++)
            {
                // Offsets past the text are clamped, and empty runs are skipped.
                int start = Math.Min(offsets[i], text.Length);
                int end = i + 1 < offsets.Count ? Math.Min(offsets[i + 1], text.Length) : text.Length;
                if (end <= start)
                    continue;
                int fontIndex = converter.FontIndexes[offsets[i]];
                // An unknown font index gives a run without rPr.
                XLFont font = fontIndex >= 0 && fontIndex < _book.fontTable.Count ? _book.fontTable[fontIndex] : null;
                WriteRun(w, text.Substring(start, end - start), font);
            }
        }

        private void WriteRun(XmlWriter w, string text, XLFont font)
        {
            w.WriteStartElement("r", NsMain);
            if (font != null)
                w.WriteRaw(FontXml(font, "rPr", "rFont"));
            WriteText(w, text);
            w.WriteEndElement();
        }

        private static void WriteText(XmlWriter w, string text)
        {
            w.WriteStartElement("t", NsMain);
            // Leading or trailing whitespace needs xml:space="preserve", or readers trim it.
            if (text.Length > 0 && (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[text.Length - 1])))
                w.WriteAttributeString("xml", "space", null, "preserve");
            w.WriteString(Escape(text));
            w.WriteEndElement();
        }

        #endregion

        #region ** worksheets

        /// <summary>
        /// Every part the sheet refers to is created before the sheet part is opened, since the
        /// archive allows one open entry at a time. Hyperlink relationships need no entry and are
        /// added while the sheet is written.
        /// </summary>
        private void WriteSheet(XLSheet sheet, SheetInfo info, int sheetIndex, string partName)
        {
            Relationships rels = new Relationships();
            List<KeyValuePair<string, string>> hyperlinks = new List<KeyValuePair<string, string>>();
            XLPrintSettings print = sheet.PrintOptions;

            // parts that hang off the sheet
            string drawingId = null;
            List<XLPictureShape> pictures = new List<XLPictureShape>();
            for (int i = 0; i < sheet.Shapes.Count; i++)
            {
                XLPictureShape picture = sheet.Shapes[i] as XLPictureShape;
                if (picture != null && picture.Image != null)
                    pictures.Add(picture);
            }
            if (pictures.Count > 0)
            {
                _drawingCount++;
                // Relationship ids follow the order of Add calls: drawing, comments, comment VML,
                // header/footer VML, background, then hyperlinks.
                drawingId = rels.Add(RelDrawing, "../drawings/drawing" + _drawingCount + ".xml");
                WriteDrawing(sheet, pictures, _drawingCount);
            }

            string commentsId = null;
            if (sheet.Comments.Count > 0)
            {
                _commentCount++;
                // Comments need both the comments part and a VML drawing. legacyDrawing refers to
                // the VML relationship.
                _vmlCount++;
                rels.Add(RelComments, "../comments" + _commentCount + ".xml");
                commentsId = rels.Add(RelVmlDrawing, "../drawings/vmlDrawing" + _vmlCount + ".vml");
                WriteComments(sheet, sheetIndex, _commentCount, _vmlCount);
            }

            string headerFooterId = null;
            if (print != null && print.PictureCount > 0)
            {
                print.RefreshPictureCodes();
                // Comment and header/footer VML share one counter, so a sheet with both uses two
                // numbers.
                _vmlCount++;
                headerFooterId = rels.Add(RelVmlDrawing, "../drawings/vmlDrawingHF" + _vmlCount + ".vml");
                WriteHeaderFooterPictures(print, sheetIndex, _vmlCount);
            }

            string backgroundId = null;
            if (sheet.Background != null)
            {
                // A background is always re-encoded as PNG, even when the same image was stored
                // before.
                string media = AddMedia(EncodePng(sheet.Background), "png");
                backgroundId = rels.Add(RelImage, "../media/" + media);
            }

            using (XmlWriter w = CreatePart(partName))
            {
                w.WriteStartElement("worksheet", NsMain);
                w.WriteAttributeString("xmlns", "r", null, NsRel);

                // The calls below write the worksheet children in the sequence the schema
                // requires. Reordering them makes the file invalid.
                WriteSheetProperties(w, sheet, print);

                w.WriteStartElement("dimension", NsMain);
                w.WriteAttributeString("ref", info == null ? "A1" : RangeRef(info.FirstRow, info.FirstColumn, info.LastRow, info.LastColumn));
                w.WriteEndElement();

                WriteSheetView(w, sheet);
                WriteSheetFormat(w, sheet);
                WriteColumns(w, sheet);
                // Collects cell hyperlinks, which are written later, after merges, conditional
                // formats and validations.
                WriteSheetData(w, sheet, info, hyperlinks);

                if (sheet.Locked)
                {
                    w.WriteStartElement("sheetProtection", NsMain);
                    w.WriteAttributeString("sheet", "1");
                    w.WriteAttributeString("objects", "1");
                    w.WriteAttributeString("scenarios", "1");
                    w.WriteEndElement();
                }

                if (sheet.MergedCells.Count > 0)
                {
                    w.WriteStartElement("mergeCells", NsMain);
                    w.WriteAttributeString("count", Int(sheet.MergedCells.Count));
                    for (int i = 0; i < sheet.MergedCells.Count; i++)
                    {
                        XLCellRange range = sheet.MergedCells[i];
                        w.WriteStartElement("mergeCell", NsMain);
                        w.WriteAttributeString("ref", CellRef(range.RowFrom, range.ColumnFrom) + ":" + CellRef(range.RowTo, range.ColumnTo));
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }

                WriteConditionalFormats(w, sheet);
                WriteDataValidations(w, sheet);

                if (hyperlinks.Count > 0)
                {
                    w.WriteStartElement("hyperlinks", NsMain);
                    foreach (KeyValuePair<string, string> link in hyperlinks)
                    {
                        w.WriteStartElement("hyperlink", NsMain);
                        w.WriteAttributeString("ref", link.Key);
                        string text = link.Value;
                        // '#Sheet2!A1' becomes an internal location. 'a.htm#top' becomes an
                        // external relationship to 'a.htm' with location 'top'.
                        if (text.StartsWith("#"))
                        {
                            w.WriteAttributeString("location", Escape(text.Substring(1)));
                        }
                        else
                        {
                            int hash = text.LastIndexOf('#');
                            string target = hash >= 0 ? text.Substring(0, hash) : text;
                            w.WriteAttributeString("id", NsRel, rels.Add(RelHyperlink, target, true));
                            if (hash >= 0)
                                w.WriteAttributeString("location", Escape(text.Substring(hash + 1)));
                        }
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }

                if (print != null)
                    WritePrintSettings(w, print);

                if (info != null)
                {
                    // A row break spans the columns (max 16383), and a column break spans the rows
                    // (max 1048575).
                    WriteBreaks(w, "rowBreaks", info.RowBreaks, MaxXlsxColumns - 1);
                    WriteBreaks(w, "colBreaks", info.ColumnBreaks, 1048575);
                }

                WriteRelationshipElement(w, "drawing", drawingId);
                WriteRelationshipElement(w, "legacyDrawing", commentsId);
                WriteRelationshipElement(w, "legacyDrawingHF", headerFooterId);
                WriteRelationshipElement(w, "picture", backgroundId);

                w.WriteEndElement();
            }

            // The rels part is written only if the sheet has any relationship, and only after the
            // sheet part is closed.
            if (rels.Items.Count > 0)
                WriteRelationships("xl/worksheets/_rels/sheet" + (sheetIndex + 1) + ".xml.rels", rels);
        }

        private static void WriteRelationshipElement(XmlWriter w, string element, string id)
        {
            if (id == null)
                return;
            w.WriteStartElement(element, NsMain);
            w.WriteAttributeString("id", NsRel, id);
            w.WriteEndElement();
        }

        /// <summary>
        /// Nothing is written when every value is the default: no code name, no tab color,
        /// summaries below and right, and no fit to page.
        /// </summary>
        private void WriteSheetProperties(XmlWriter w, XLSheet sheet, XLPrintSettings print)
        {
            string codeName = !string.IsNullOrEmpty(sheet.CodeNameOverride) ? sheet.CodeNameOverride : sheet.RawCodeName;
            bool hasTab = !XLStyle.IsTransparentBlack(sheet.TabColorValue);
            // Without print settings, summaries count as below and right.
            bool summaryBelow = print == null || print.OutlinesBelow;
            bool summaryRight = print == null || print.OutlinesRight;
            bool fitToPage = print != null && print.AutoScale;
            if (string.IsNullOrEmpty(codeName) && !hasTab && summaryBelow && summaryRight && !fitToPage)
                return;

            w.WriteStartElement("sheetPr", NsMain);
            if (!string.IsNullOrEmpty(codeName))
                w.WriteAttributeString("codeName", codeName);
            if (hasTab)
                w.WriteRaw(ColorXml("tabColor", sheet.TabColorValue, true));
            if (!summaryBelow || !summaryRight)
            {
                w.WriteStartElement("outlinePr", NsMain);
                if (!summaryBelow)
                    w.WriteAttributeString("summaryBelow", "0");
                if (!summaryRight)
                    w.WriteAttributeString("summaryRight", "0");
                w.WriteEndElement();
            }
            if (fitToPage)
            {
                w.WriteStartElement("pageSetUpPr", NsMain);
                w.WriteAttributeString("fitToPage", "1");
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        private void WriteSheetView(XmlWriter w, XLSheet sheet)
        {
            w.WriteStartElement("sheetViews", NsMain);
            w.WriteStartElement("sheetView", NsMain);
            if (sheet.HideGridLinesFlag)
                w.WriteAttributeString("showGridLines", "0");
            if (sheet.HideHeadersFlag)
                w.WriteAttributeString("showRowColHeaders", "0");
            if (sheet.HideZerosFlag)
                w.WriteAttributeString("showZeros", "0");
            if (_book.Sheets.IsSelected(sheet))
                w.WriteAttributeString("tabSelected", "1");
            // A grid color index of 0 or 64 counts as the default. Any other index writes both
            // defaultGridColor="0" and colorId.
            if (sheet.GridColorIndex != 64 && sheet.GridColorIndex != 0)
                w.WriteAttributeString("defaultGridColor", "0");
            if (sheet.ViewLayoutValue == ViewLayout.PageBreakPreview)
                w.WriteAttributeString("view", "pageBreakPreview");
            else if (sheet.ViewLayoutValue == ViewLayout.PageLayout)
                w.WriteAttributeString("view", "pageLayout");
            if (sheet.GridColorIndex != 64 && sheet.GridColorIndex != 0)
                w.WriteAttributeString("colorId", Int(sheet.GridColorIndex));
            // Zoom 100 and non-positive values are omitted.
            if (sheet.ZoomPercent > 0 && sheet.ZoomPercent != 100)
                w.WriteAttributeString("zoomScale", Int(sheet.ZoomPercent));
            if (sheet.NormalZoomPercent > 0)
                w.WriteAttributeString("zoomScaleNormal", Int(sheet.NormalZoomPercent));
            w.WriteAttributeString("workbookViewId", "0");

            // The frozen state picks the active pane. An unfrozen sheet gets no pane element, and
            // its selection gets no pane attribute.
            string activePane = null;
            switch (sheet.FrozenPaneState)
            {
                case XLSheet.FrozenPaneKind.Both:
                    activePane = "bottomRight";
                    break;
                case XLSheet.FrozenPaneKind.RowsOnly:
                    activePane = "bottomLeft";
                    break;
                case XLSheet.FrozenPaneKind.ColumnsOnly:
                    activePane = "topRight";
                    break;
            }
            if (activePane != null)
            {
                w.WriteStartElement("pane", NsMain);
                if (sheet.Columns.Frozen > 0)
                    w.WriteAttributeString("xSplit", Int(sheet.Columns.Frozen));
                if (sheet.Rows.Frozen > 0)
                    w.WriteAttributeString("ySplit", Int(sheet.Rows.Frozen));
                // The first cell below and right of the frozen area. Example: frozen counts 2 and
                // 1 give row index 2, column index 1.
                w.WriteAttributeString("topLeftCell", CellRef(sheet.VisibleFrozenRowCount, sheet.VisibleFrozenColumnCount));
                w.WriteAttributeString("activePane", activePane);
                w.WriteAttributeString("state", "frozen");
                w.WriteEndElement();
            }

            XLCellRangeCollection selection = sheet.SelectedCells;
            if (selection != null && selection.Count > 0)
            {
                // activeCell is the top-left of the active range. activeCellId is that range's
                // position in the space-separated sqref and is omitted when 0.
                int active = selection.ActiveIndex;
                XLCellRange activeRange = selection[active];
                StringBuilder sqref = new StringBuilder();
                for (int i = 0; i < selection.Count; i++)
                {
                    XLCellRange range = selection[i];
                    if (sqref.Length > 0)
                        sqref.Append(' ');
                    sqref.Append(RangeRef(range.RowFrom, range.ColumnFrom, range.RowTo, range.ColumnTo));
                }
                w.WriteStartElement("selection", NsMain);
                if (activePane != null)
                    w.WriteAttributeString("pane", activePane);
                w.WriteAttributeString("activeCell", CellRef(activeRange.RowFrom, activeRange.ColumnFrom));
                if (active > 0)
                    w.WriteAttributeString("activeCellId", Int(active));
                w.WriteAttributeString("sqref", sqref.ToString());
                w.WriteEndElement();
            }

            w.WriteEndElement();
            w.WriteEndElement();
        }

        private static void WriteSheetFormat(XmlWriter w, XLSheet sheet)
        {
            w.WriteStartElement("sheetFormatPr", NsMain);
            if (!sheet.HasStandardColumnWidth)
                w.WriteAttributeString("defaultColWidth", Num(sheet.DefaultColumnWidthValue / 256.0));
            w.WriteAttributeString("defaultRowHeight", Num(sheet.DefaultRowHeightValue / 20.0));
            // Bit 0 of the stored default height marks it as custom.
            if ((sheet.StoredDefaultRowHeight & 1) != 0)
                w.WriteAttributeString("customHeight", "1");
            int rowLevel = sheet.RowMaxLevel;
            if (rowLevel > 0)
                w.WriteAttributeString("outlineLevelRow", Int(rowLevel));
            int columnLevel = sheet.ColumnMaxLevel;
            if (columnLevel > 0)
                w.WriteAttributeString("outlineLevelCol", Int(columnLevel));
            w.WriteEndElement();
        }

        private void WriteColumns(XmlWriter w, XLSheet sheet)
        {
            bool open = false;
            for (int index = 0; index < sheet.Columns.Count; index++)
            {
                XLColumn col = sheet.Columns[index];
                // A column with default width, no style, no outline and visible is skipped. Others
                // get one element each with min = max; column index 3 gives min 4, max 4.
                if (col.Width < 0 && col.Visible && col.Style == null && col.OutlineLevel == 0)
                    continue;
                if (index >= MaxXlsxColumns)
                    throw new ArgumentException(ExceptionMessages.TooManyColumnsForFormat);
                int width = col.Width < 0 ? sheet.DefaultColumnWidthValue : col.width;
                if (!open)
                {
                    w.WriteStartElement("cols", NsMain);
                    open = true;
                }
                w.WriteStartElement("col", NsMain);
                w.WriteAttributeString("min", Int(index + 1));
                w.WriteAttributeString("max", Int(index + 1));
                w.WriteAttributeString("width", Num(width / 256.0));
                if (col.Style != null)
                    w.WriteAttributeString("style", Int(_book.AddStyle(col.Style)));
                if (col.Hidden)
                    w.WriteAttributeString("hidden", "1");
                if (col.CustomWidth || width != sheet.DefaultColumnWidthValue)
                    w.WriteAttributeString("customWidth", "1");
                if (col.OutlineLevel > 0)
                    w.WriteAttributeString("outlineLevel", Int(col.OutlineLevel));
                if (col.Collapsed)
                    w.WriteAttributeString("collapsed", "1");
                w.WriteEndElement();
            }
            if (open)
                w.WriteEndElement();
        }

        private void WriteSheetData(XmlWriter w, XLSheet sheet, SheetInfo info, List<KeyValuePair<string, string>> hyperlinks)
        {
            // A row is written when PrepareSave listed it, or when it carries an outline level or
            // the collapsed flag. Every other row is skipped.
            Dictionary<int, RowSpan> spans = new Dictionary<int, RowSpan>();
            if (info != null)
            {
                foreach (RowSpan span in info.RowSpans)
                    spans[span.Row] = span;
            }

            w.WriteStartElement("sheetData", NsMain);
            for (int r = 0; r < sheet.Rows.Count; r++)
            {
                XLRow row = sheet.Rows[r];
                RowSpan span;
                bool listed = spans.TryGetValue(r, out span);
                if (!listed && row.OutlineLevel == 0 && !row.Collapsed)
                    continue;

                w.WriteStartElement("row", NsMain);
                w.WriteAttributeString("r", Int(r + 1));
                // spans is 1-based: content columns 0..4 give '1:5'. It is only written for listed
                // rows that have cells.
                if (listed && row.CellCount > 0)
                    w.WriteAttributeString("spans", Int(span.MinColumn + 1) + ":" + Int(span.MaxColumn + 1));
                if (row.Style != null)
                {
                    w.WriteAttributeString("s", Int(_book.AddStyle(row.Style)));
                    w.WriteAttributeString("customFormat", "1");
                }
                // Twentieths of a point to points: 300 gives 15.
                if (row.HeightSet)
                    w.WriteAttributeString("ht", Num(row.height / 20.0));
                if (row.IsCustomHeight)
                    w.WriteAttributeString("customHeight", "1");
                if (row.Hidden)
                    w.WriteAttributeString("hidden", "1");
                if (row.OutlineLevel > 0)
                    w.WriteAttributeString("outlineLevel", Int(row.OutlineLevel));
                if (row.Collapsed)
                    w.WriteAttributeString("collapsed", "1");

                int cellCount = row.CellCount;
                for (int c = 0; c < cellCount; c++)
                {
                    XLCell cell = row.cells[c];
                    if (cell != null)
                        WriteCell(w, sheet, row, r, c, cell, hyperlinks);
                }
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        /// <summary>
        /// The hyperlink is collected before the empty check, so a link on a cell that writes no
        /// element is still listed.
        /// </summary>
        private void WriteCell(XmlWriter w, XLSheet sheet, XLRow row, int r, int c, XLCell cell, List<KeyValuePair<string, string>> hyperlinks)
        {
            string hyperlink = cell.Hyperlink;
            if (!string.IsNullOrEmpty(hyperlink))
                hyperlinks.Add(new KeyValuePair<string, string>(CellRef(r, c), hyperlink));

            object value = cell.Value;
            FormulaCodec formula = cell.FormulaData;
            // Images, bitmaps and shapes stored as values count as empty.
            bool noValue = value == null || value == DBNull.Value || value.Equals(string.Empty)
                || value is GrapeCity.Documents.Drawing.Image || value is GcBitmap || value is XLShape;
            if (noValue && cell.Style == null && formula == null)
                return;
            if (c >= MaxXlsxColumns)
                throw new ArgumentException(ExceptionMessages.TooManyColumnsForFormat);

            // The style falls back from cell to row to column; an index of 0 moves on to the next
            // level.
            int xf = _book.AddStyle(cell.Style);
            if (xf == 0)
                xf = _book.AddStyle(row.Style);
            if (xf == 0 && c < sheet.Columns.Count)
                xf = _book.AddStyle(sheet.Columns[c].Style);

            string formulaText = null;
            if (formula != null)
            {
                // A formula without a sheet is bound to this one before rendering, and it keeps
                // that binding afterwards.
                if (formula.Sheet == null)
                    formula.Sheet = sheet;
                try
                {
                    formulaText = formula.Formula;
                }
                catch (Exception)
                {
                    // A formula that fails to render is dropped, and only the value is written.
                    formulaText = null;
                }
                if (formulaText != null)
                    formulaText = formulaText.TrimStart('=');
            }

            string type = null;
            string text = null;
            string inline = null;
            if (!noValue)
            {
                if (value is string || value is StringBuilder || value is Enum)
                {
                    string s = value.ToString();
                    if (s.Length > 0)
                    {
                        // A formula's string result is stored in the cell as 'str'. A plain string
                        // refers to the shared string table through FindIndex.
                        if (formulaText != null)
                        {
                            type = "str";
                            text = s.StartsWith("{\\rtf") ? new RtfConverter(_book) { Rtf = s }.PlainText : s;
                        }
                        else
                        {
                            type = "s";
                            text = Int(_book.sharedStrings.FindIndex(s));
                        }
                    }
                }
                else if (value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint
                    || value is long || value is ulong || value is float || value is double || value is decimal)
                {
                    // Floats within decimal range go through decimal, so 0.1f is written as 0.1
                    // rather than 0.10000000149011612.
                    if (value is float && Math.Abs((float)value) < (float)decimal.MaxValue)
                        value = Convert.ToDecimal(value);
                    double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    // NaN becomes #N/A and either infinity #DIV/0!, as neither can be stored as a
                    // number.
                    if (double.IsNaN(d))
                    {
                        type = "e";
                        text = "#N/A";
                    }
                    else if (double.IsInfinity(d))
                    {
                        type = "e";
                        text = "#DIV/0!";
                    }
                    else
                    {
                        // No type attribute, which marks the value as numeric.
                        text = d.ToString("R", CultureInfo.InvariantCulture);
                    }
                }
                else if (value is bool)
                {
                    type = "b";
                    text = (bool)value ? "1" : "0";
                }
                else if (value is DateTime)
                {
                    // Dates become serial numbers, and a 1904-based book shifts them back by 1462
                    // days.
                    double d = XLCell.ToOADate((DateTime)value);
                    if (_book.date1904)
                        d -= 1462;
                    text = d.ToString("R", CultureInfo.InvariantCulture);
                }
                else if (value is Exception)
                {
                    type = "e";
                    text = ErrorText(XLCell.ToErrorCode((Exception)value));
                }
                else if (value is IFormattable && cell.Style != null && !string.IsNullOrEmpty(cell.Style.Format))
                {
                    // Reached only by formattable types not handled above. They are formatted with
                    // the cell's format string in invariant culture and written as text.
                    string s = ((IFormattable)value).ToString(cell.Style.Format, CultureInfo.InvariantCulture);
                    if (formulaText != null)
                    {
                        type = "str";
                        text = s;
                    }
                    else
                    {
                        type = "inlineStr";
                        inline = s;
                    }
                }
            }

            w.WriteStartElement("c", NsMain);
            w.WriteAttributeString("r", CellRef(r, c));
            if (xf != 0)
                w.WriteAttributeString("s", Int(xf));
            if (type != null)
                w.WriteAttributeString("t", type);
            if (formulaText != null)
            {
                w.WriteStartElement("f", NsMain);
                w.WriteString(Escape(formulaText));
                w.WriteEndElement();
            }
            if (text != null)
            {
                w.WriteStartElement("v", NsMain);
                // Only 'str' values are escaped. Numbers, booleans, errors and shared string
                // indexes need no escaping.
                w.WriteString(type == "str" ? Escape(text) : text);
                w.WriteEndElement();
            }
            if (inline != null)
            {
                w.WriteStartElement("is", NsMain);
                WriteText(w, inline);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        /// <summary>
        /// Any code not listed becomes '#N/A'.
        /// </summary>
        private static string ErrorText(byte code)
        {
            switch (code)
            {
                case 0:
                    return "#NULL!";
                case 7:
                    return "#DIV/0!";
                case 15:
                    return "#VALUE!";
                case 23:
                    return "#REF!";
                case 29:
                    return "#NAME?";
                case 36:
                    return "#NUM!";
                default:
                    return "#N/A";
            }
        }

        /// <summary>
        /// A format whose ranges are empty or which has no rules is skipped whole. Rules of types
        /// not listed below are skipped one by one.
        /// </summary>
        private void WriteConditionalFormats(XmlWriter w, XLSheet sheet)
        {
            XLConditionalFormattingCollection formats = sheet.ConditionalFormattings;
            if (formats == null)
                return;
            foreach (XLConditionalFormatting format in formats)
            {
                string sqref = format.Ranges.ToString();
                if (string.IsNullOrEmpty(sqref) || format.Rules.Count == 0)
                    continue;
                w.WriteStartElement("conditionalFormatting", NsMain);
                w.WriteAttributeString("sqref", sqref);
                foreach (XLConditionalFormattingRule rule in format.Rules)
                {
                    string type;
                    switch (rule.Type)
                    {
                        case XLConditionalFormattingType.CellIs:
                            type = "cellIs";
                            break;
                        case XLConditionalFormattingType.Expression:
                            type = "expression";
                            break;
                        case XLConditionalFormattingType.EndsWith:
                            type = "endsWith";
                            break;
                        case XLConditionalFormattingType.ContainsText:
                            type = "containsText";
                            break;
                        case XLConditionalFormattingType.TimePeriod:
                            type = "timePeriod";
                            break;
                        case XLConditionalFormattingType.DuplicateValues:
                            type = "duplicateValues";
                            break;
                        case XLConditionalFormattingType.Top10:
                        // The four top and bottom variants share top10 and differ only by the
                        // percent and bottom attributes below.
                        case XLConditionalFormattingType.Top10Percent:
                        case XLConditionalFormattingType.Bottom10:
                        case XLConditionalFormattingType.Bottom10Percent:
                            type = "top10";
                            break;
                        case XLConditionalFormattingType.AboveAverage:
                        case XLConditionalFormattingType.BelowAverage:
                            type = "aboveAverage";
                            break;
                        default:
                            continue;
                    }
                    w.WriteStartElement("cfRule", NsMain);
                    w.WriteAttributeString("type", type);
                    // A dxf is created only when the rule changes font, border or fill.
                    if (rule.Font != null || rule.Border != null || rule.Pattern != null)
                        w.WriteAttributeString("dxfId", Int(AddDxf(rule)));
                    w.WriteAttributeString("priority", Int(rule.Priority));
                    if (rule.StopIfTrue)
                        w.WriteAttributeString("stopIfTrue", "1");
                    if (rule.Type == XLConditionalFormattingType.BelowAverage)
                        w.WriteAttributeString("aboveAverage", "0");
                    if (rule.Type == XLConditionalFormattingType.Top10Percent || rule.Type == XLConditionalFormattingType.Bottom10Percent)
                        w.WriteAttributeString("percent", "1");
                    if (rule.Type == XLConditionalFormattingType.Bottom10 || rule.Type == XLConditionalFormattingType.Bottom10Percent)
                        w.WriteAttributeString("bottom", "1");
                    int op = (int)rule.Operator;
                    if (rule.Type == XLConditionalFormattingType.CellIs && op > 0 && op < CfOperatorNames.Length)
                        w.WriteAttributeString("operator", CfOperatorNames[op]);
                    // The parameter is written only for the types that take one; for the others it
                    // is ignored.
                    if (rule.Parameter != null)
                    {
                        switch (type)
                        {
                            case "top10":
                                w.WriteAttributeString("rank", Convert.ToString(rule.Parameter, CultureInfo.InvariantCulture));
                                break;
                            case "containsText":
                            case "endsWith":
                                w.WriteAttributeString("text", Escape(rule.Parameter.ToString()));
                                break;
                            case "timePeriod":
                                w.WriteAttributeString("timePeriod", rule.Parameter.ToString());
                                break;
                        }
                    }
                    // Both formulas use the same element name, and an empty second formula writes
                    // nothing.
                    WriteFormulaElement(w, "formula", rule.FirstFormula);
                    WriteFormulaElement(w, "formula", rule.SecondFormula);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }

        /// <summary>
        /// Formulas are stored without a leading '='.
        /// </summary>
        private static void WriteFormulaElement(XmlWriter w, string element, string formula)
        {
            if (string.IsNullOrEmpty(formula))
                return;
            w.WriteStartElement(element, NsMain);
            w.WriteString(Escape(formula.TrimStart('=')));
            w.WriteEndElement();
        }

        /// <summary>
        /// count covers the whole collection, because every validation is written, even one without
        /// a type.
        /// </summary>
        private static void WriteDataValidations(XmlWriter w, XLSheet sheet)
        {
            XLDataValidationCollection validations = sheet.DataValidations;
            if (validations == null || validations.Count == 0)
                return;
            w.WriteStartElement("dataValidations", NsMain);
            if (validations.DisablePrompts)
                w.WriteAttributeString("disablePrompts", "1");
            if (validations.XWindow != 0)
                w.WriteAttributeString("xWindow", Int(validations.XWindow));
            if (validations.YWindow != 0)
                w.WriteAttributeString("yWindow", Int(validations.YWindow));
            w.WriteAttributeString("count", Int(validations.Count));
            foreach (XLDataValidation validation in validations)
            {
                w.WriteStartElement("dataValidation", NsMain);
                int type = (int)validation.ValidationType;
                if (type > 0 && type < ValidationTypeNames.Length)
                    w.WriteAttributeString("type", ValidationTypeNames[type]);
                int style = (int)validation.ErrorStyle;
                if (style > 0 && style < ErrorStyleNames.Length)
                    w.WriteAttributeString("errorStyle", ErrorStyleNames[style]);
                int ime = (int)validation.IMEMode;
                if (ime > 0 && ime < ImeModeNames.Length)
                    w.WriteAttributeString("imeMode", ImeModeNames[ime]);
                int op = (int)validation.Operator;
                if (op > 0 && op < ValidationOperatorNames.Length)
                    w.WriteAttributeString("operator", ValidationOperatorNames[op]);
                if (validation.AllowBlank)
                    w.WriteAttributeString("allowBlank", "1");
                // The attribute is named showDropDown, but set to 1 it hides the in-cell list, so
                // HideDropDown maps onto it directly.
                if (validation.HideDropDown)
                    w.WriteAttributeString("showDropDown", "1");
                if (validation.ShowInputMessage)
                    w.WriteAttributeString("showInputMessage", "1");
                if (validation.ShowErrorMessage)
                    w.WriteAttributeString("showErrorMessage", "1");
                WriteOptionalAttribute(w, "errorTitle", validation.ErrorTitle);
                WriteOptionalAttribute(w, "error", validation.Error);
                WriteOptionalAttribute(w, "promptTitle", validation.PromptTitle);
                WriteOptionalAttribute(w, "prompt", validation.Prompt);
                w.WriteAttributeString("sqref", validation.Ranges.ToString());
                WriteFormulaElement(w, "formula1", validation.FirstFormula);
                WriteFormulaElement(w, "formula2", validation.SecondFormula);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        private static void WritePrintSettings(XmlWriter w, XLPrintSettings print)
        {
            if (print.CenterHorizontal || print.CenterVertical || print.PrintHeaders || print.PrintGridlines)
            {
                w.WriteStartElement("printOptions", NsMain);
                if (print.CenterHorizontal)
                    w.WriteAttributeString("horizontalCentered", "1");
                if (print.CenterVertical)
                    w.WriteAttributeString("verticalCentered", "1");
                if (print.PrintHeaders)
                    w.WriteAttributeString("headings", "1");
                if (print.PrintGridlines)
                    w.WriteAttributeString("gridLines", "1");
                w.WriteEndElement();
            }

            // If any margin is set, all six are written. An unset one, meaning negative, takes
            // 0.7, 0.75 or 0.3 inches as listed.
            if (print.MarginLeft >= 0 || print.MarginRight >= 0 || print.MarginTop >= 0 || print.MarginBottom >= 0
                || print.MarginHeader >= 0 || print.MarginFooter >= 0)
            {
                w.WriteStartElement("pageMargins", NsMain);
                w.WriteAttributeString("left", Num(print.MarginLeft >= 0 ? print.MarginLeft : 0.7));
                w.WriteAttributeString("right", Num(print.MarginRight >= 0 ? print.MarginRight : 0.7));
                w.WriteAttributeString("top", Num(print.MarginTop >= 0 ? print.MarginTop : 0.75));
                w.WriteAttributeString("bottom", Num(print.MarginBottom >= 0 ? print.MarginBottom : 0.75));
                w.WriteAttributeString("header", Num(print.MarginHeader >= 0 ? print.MarginHeader : 0.3));
                w.WriteAttributeString("footer", Num(print.MarginFooter >= 0 ? print.MarginFooter : 0.3));
                w.WriteEndElement();
            }

            w.WriteStartElement("pageSetup", NsMain);
            // A negative paper kind or fit value means unset and is omitted.
            if (print.paperKind >= 0)
                w.WriteAttributeString("paperSize", Int(print.paperKind));
            if (print.ScalingFactor != 100)
                w.WriteAttributeString("scale", Int(print.ScalingFactor));
            if (print.StartPage != 1)
                w.WriteAttributeString("firstPageNumber", Int(print.StartPage));
            if (print.fitPagesAcross >= 0)
                w.WriteAttributeString("fitToWidth", Int(print.fitPagesAcross));
            if (print.fitPagesDown >= 0)
                w.WriteAttributeString("fitToHeight", Int(print.fitPagesDown));
            if (print.PrintPagesInRows)
                w.WriteAttributeString("pageOrder", "overThenDown");
            w.WriteAttributeString("orientation", print.Landscape ? "landscape" : "portrait");
            if (print.BlackAndWhite)
                w.WriteAttributeString("blackAndWhite", "1");
            if (print.DraftQuality)
                w.WriteAttributeString("draft", "1");
            // Set together with firstPageNumber, whenever the start page is not 1.
            if (print.StartPage != 1)
                w.WriteAttributeString("useFirstPageNumber", "1");
            if (print.Copies != 1)
                w.WriteAttributeString("copies", Int(print.Copies));
            w.WriteEndElement();

            if (print.HasHeaderOrFooter || !print.ScaleWithDocument || !print.AlignWithMargins)
            {
                w.WriteStartElement("headerFooter", NsMain);
                // Even-page or first-page texts turn on the matching flag. Without them, the odd
                // header and footer apply to all pages.
                if (print.HeaderEven.Length > 0 || print.FooterEven.Length > 0)
                    w.WriteAttributeString("differentOddEven", "1");
                if (print.HeaderFirst.Length > 0 || print.FooterFirst.Length > 0)
                    w.WriteAttributeString("differentFirst", "1");
                if (!print.ScaleWithDocument)
                    w.WriteAttributeString("scaleWithDoc", "0");
                if (!print.AlignWithMargins)
                    w.WriteAttributeString("alignWithMargins", "0");
                // Element order is fixed by the schema: odd, even, then first.
                WriteOptionalElement(w, "oddHeader", print.Header);
                WriteOptionalElement(w, "oddFooter", print.Footer);
                WriteOptionalElement(w, "evenHeader", print.HeaderEven);
                WriteOptionalElement(w, "evenFooter", print.FooterEven);
                WriteOptionalElement(w, "firstHeader", print.HeaderFirst);
                WriteOptionalElement(w, "firstFooter", print.FooterFirst);
                w.WriteEndElement();
            }
        }

        /// <summary>
        /// Written 1-based, so index 9 becomes id 10. count and manualBreakCount are equal because
        /// every break is written as manual.
        /// </summary>
        private static void WriteBreaks(XmlWriter w, string element, List<int> breaks, int max)
        {
            if (breaks.Count == 0)
                return;
            w.WriteStartElement(element, NsMain);
            w.WriteAttributeString("count", Int(breaks.Count));
            w.WriteAttributeString("manualBreakCount", Int(breaks.Count));
            foreach (int index in breaks)
            {
                w.WriteStartElement("brk", NsMain);
                w.WriteAttributeString("id", Int(index + 1));
                w.WriteAttributeString("max", Int(max));
                w.WriteAttributeString("man", "1");
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        #endregion

        #region ** drawings, comments and header/footer pictures

        // the cell anchor of a shape, in twips: from-cell (column, row) and the offsets of its corners
        private static void GetAnchor(XLSheet sheet, int column, int row, PointF start, PointF end,
            out int col1, out int dx1, out int row1, out int dy1, out int col2, out int dx2, out int row2, out int dy2,
            out int x, out int y, out int cx, out int cy)
        {
            // x, y, cx and cy are the top-left position and size, with the size clamped to be
            // non-negative. The from and to cells are found by offset from the sheet origin.
            int left = sheet.GetColumnWidth(column);
            int top = sheet.GetRowHeight(row);
            x = (int)Math.Round(left + start.X);
            y = (int)Math.Round(top + start.Y);
            int x2 = (int)Math.Round(left + end.X);
            int y2 = (int)Math.Round(top + end.Y);
            cx = Math.Max(0, x2 - x);
            cy = Math.Max(0, y2 - y);
            col1 = sheet.FindColumnAtOffset(0, x, out dx1);
            row1 = sheet.FindRowAtOffset(0, y, out dy1);
            col2 = sheet.FindColumnAtOffset(0, x2, out dx2);
            row2 = sheet.FindRowAtOffset(0, y2, out dy2);
        }

        private void WriteDrawing(XLSheet sheet, List<XLPictureShape> pictures, int number)
        {
            Relationships rels = new Relationships();
            Dictionary<string, string> imageIds = new Dictionary<string, string>();
            HashSet<int> usedIds = new HashSet<int>();
            // New ids start above the highest shape id. A missing or repeated id takes the next
            // free one. Example: ids 3, 3, 0 become 3, 4, 5.
            int nextId = 1;
            foreach (XLPictureShape picture in pictures)
                nextId = Math.Max(nextId, picture.shapeId + 1);

            // media parts first: no entry may be created while the drawing part is open
            foreach (XLPictureShape picture in pictures)
            {
                string media = AddMedia(picture.Image);
                // Pictures sharing an image object share one relationship.
                if (!imageIds.ContainsKey(media))
                    imageIds.Add(media, rels.Add(RelImage, "../media/" + media));
            }

            string partName = "xl/drawings/drawing" + number + ".xml";
            using (XmlWriter w = CreatePart(partName))
            {
                w.WriteStartElement("xdr", "wsDr", NsXdr);
                w.WriteAttributeString("xmlns", "a", null, NsA);
                w.WriteAttributeString("xmlns", "r", null, NsRel);
                foreach (XLPictureShape picture in pictures)
                {
                    // AddMedia returns the cached name here, so it creates no entry while this
                    // part is open.
                    string imageId = imageIds[AddMedia(picture.Image)];
                    int id = picture.shapeId;
                    if (id <= 0 || usedIds.Contains(id))
                        id = nextId++;
                    usedIds.Add(id);

                    int col1, dx1, row1, dy1, col2, dx2, row2, dy2, x, y, cx, cy;
                    GetAnchor(sheet, picture.Column, picture.Row, picture.StartPoint, picture.EndPoint,
                        out col1, out dx1, out row1, out dy1, out col2, out dx2, out row2, out dy2, out x, out y, out cx, out cy);

                    w.WriteStartElement("xdr", "twoCellAnchor", NsXdr);
                    // Moves with the from cell but keeps its size.
                    w.WriteAttributeString("editAs", "oneCell");
                    WriteAnchorPoint(w, "from", col1, dx1, row1, dy1);
                    WriteAnchorPoint(w, "to", col2, dx2, row2, dy2);

                    w.WriteStartElement("xdr", "pic", NsXdr);
                    if (picture.Macro.Length > 0)
                        w.WriteAttributeString("macro", picture.Macro);
                    w.WriteStartElement("xdr", "nvPicPr", NsXdr);
                    w.WriteStartElement("xdr", "cNvPr", NsXdr);
                    w.WriteAttributeString("id", Int(id));
                    w.WriteAttributeString("name", Escape(picture.Name));
                    if (picture.AlternateText.Length > 0)
                        w.WriteAttributeString("descr", Escape(picture.AlternateText));
                    if (picture.Hyperlink.Length > 0)
                    {
                        w.WriteStartElement("a", "hlinkClick", NsA);
                        // Hyperlinks only add relationships and create no zip entry, so they may
                        // be added while the part is open.
                        w.WriteAttributeString("id", NsRel, rels.Add(RelHyperlink, picture.Hyperlink, true));
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteStartElement("xdr", "cNvPicPr", NsXdr);
                    w.WriteStartElement("a", "picLocks", NsA);
                    w.WriteAttributeString("noChangeAspect", "1");
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndElement();

                    w.WriteStartElement("xdr", "blipFill", NsXdr);
                    w.WriteStartElement("a", "blip", NsA);
                    w.WriteAttributeString("embed", NsRel, imageId);
                    if (picture.ViewType == XLPictureViewType.GrayScale)
                    {
                        w.WriteStartElement("a", "grayscl", NsA);
                        w.WriteEndElement();
                    }
                    else if (picture.ViewType == XLPictureViewType.BlackAndWhite)
                    {
                        w.WriteStartElement("a", "biLevel", NsA);
                        // Black and white is a 50% threshold.
                        w.WriteAttributeString("thresh", "50000");
                        w.WriteEndElement();
                    }
                    // Percent times 1000: 20% brightness gives 20000.
                    int bright = (int)Math.Round(picture.BrightnessInPercents * 1000);
                    int contrast = (int)Math.Round(picture.ContrastInPercents * 1000);
                    if (bright != 0 || contrast != 0)
                    {
                        w.WriteStartElement("a", "lum", NsA);
                        if (bright != 0)
                            w.WriteAttributeString("bright", Int(bright));
                        if (contrast != 0)
                            w.WriteAttributeString("contrast", Int(contrast));
                        w.WriteEndElement();
                    }
                    // The chosen color is mapped to itself with alpha 0.
                    if (picture.Transparent != Color.Empty)
                    {
                        w.WriteStartElement("a", "clrChange", NsA);
                        w.WriteStartElement("a", "clrFrom", NsA);
                        WriteSrgb(w, picture.Transparent, false);
                        w.WriteEndElement();
                        w.WriteStartElement("a", "clrTo", NsA);
                        WriteSrgb(w, picture.Transparent, true);
                        w.WriteEndElement();
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    if (picture.leftClipFraction != 0 || picture.topClipFraction != 0 || picture.rightClipFraction != 0 || picture.bottomClipFraction != 0)
                    {
                        w.WriteStartElement("a", "srcRect", NsA);
                        WriteFraction(w, "l", picture.leftClipFraction);
                        WriteFraction(w, "t", picture.topClipFraction);
                        WriteFraction(w, "r", picture.rightClipFraction);
                        WriteFraction(w, "b", picture.bottomClipFraction);
                        w.WriteEndElement();
                    }
                    w.WriteStartElement("a", "stretch", NsA);
                    w.WriteStartElement("a", "fillRect", NsA);
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndElement();

                    w.WriteStartElement("xdr", "spPr", NsXdr);
                    w.WriteStartElement("a", "xfrm", NsA);
                    // Degrees times 60000: 90 degrees gives 5400000.
                    int rotation = (int)Math.Round(picture.Rotation * 60000.0);
                    if (rotation != 0)
                        w.WriteAttributeString("rot", Int(rotation));
                    w.WriteStartElement("a", "off", NsA);
                    // Twips to EMU at 635 per twip: 1440 twips give 914400.
                    w.WriteAttributeString("x", Long(x * 635L));
                    w.WriteAttributeString("y", Long(y * 635L));
                    w.WriteEndElement();
                    w.WriteStartElement("a", "ext", NsA);
                    w.WriteAttributeString("cx", Long(cx * 635L));
                    w.WriteAttributeString("cy", Long(cy * 635L));
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteStartElement("a", "prstGeom", NsA);
                    w.WriteAttributeString("prst", "rect");
                    w.WriteStartElement("a", "avLst", NsA);
                    w.WriteEndElement();
                    w.WriteEndElement();
                    if (picture.LineWidth > 0)
                    {
                        w.WriteStartElement("a", "ln", NsA);
                        w.WriteAttributeString("w", Long(picture.LineWidth * 635L));
                        int compound = (int)picture.LineStyle;
                        if (compound > 0 && compound < CompoundLineNames.Length)
                            w.WriteAttributeString("cmpd", CompoundLineNames[compound]);
                        w.WriteStartElement("a", "solidFill", NsA);
                        WriteSrgb(w, picture.LineColor, false);
                        w.WriteEndElement();
                        int dash = (int)picture.DashedLineStyle;
                        if (dash > 0 && dash < DashNames.Length)
                        {
                            w.WriteStartElement("a", "prstDash", NsA);
                            w.WriteAttributeString("val", DashNames[dash]);
                            w.WriteEndElement();
                        }
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();

                    w.WriteEndElement();
                    w.WriteStartElement("xdr", "clientData", NsXdr);
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            AddOverride(partName, CtDrawing);
            WriteRelationships("xl/drawings/_rels/drawing" + number + ".xml.rels", rels);
        }

        private static void WriteAnchorPoint(XmlWriter w, string element, int col, int dx, int row, int dy)
        {
            w.WriteStartElement("xdr", element, NsXdr);
            w.WriteElementString("xdr", "col", NsXdr, Int(col));
            w.WriteElementString("xdr", "colOff", NsXdr, Long(dx * 635L));
            w.WriteElementString("xdr", "row", NsXdr, Int(row));
            w.WriteElementString("xdr", "rowOff", NsXdr, Long(dy * 635L));
            w.WriteEndElement();
        }

        private static void WriteSrgb(XmlWriter w, Color c, bool transparent)
        {
            w.WriteStartElement("a", "srgbClr", NsA);
            w.WriteAttributeString("val", XLStyle.ToRgbHex(c));
            if (transparent)
            {
                w.WriteStartElement("a", "alpha", NsA);
                w.WriteAttributeString("val", "0");
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        private static void WriteFraction(XmlWriter w, string name, double fraction)
        {
            // Fraction times 100000: 0.25 gives 25000. Zero edges are omitted.
            int value = (int)Math.Round(fraction * 100000);
            if (value != 0)
                w.WriteAttributeString(name, Int(value));
        }

        private void WriteComments(XLSheet sheet, int sheetIndex, int commentNumber, int vmlNumber)
        {
            // Authors are numbered by first appearance, and a null author counts as empty.
            List<string> authors = new List<string>();
            foreach (XLComment comment in sheet.Comments)
            {
                string author = comment.Author ?? string.Empty;
                if (!authors.Contains(author))
                    authors.Add(author);
            }

            string partName = "xl/comments" + commentNumber + ".xml";
            using (XmlWriter w = CreatePart(partName))
            {
                w.WriteStartElement("comments", NsMain);
                w.WriteStartElement("authors", NsMain);
                foreach (string author in authors)
                    w.WriteElementString("author", NsMain, Escape(author));
                w.WriteEndElement();
                w.WriteStartElement("commentList", NsMain);
                foreach (XLComment comment in sheet.Comments)
                {
                    w.WriteStartElement("comment", NsMain);
                    w.WriteAttributeString("ref", CellRef(comment.RowIndex, comment.ColumnIndex));
                    w.WriteAttributeString("authorId", Int(authors.IndexOf(comment.Author ?? string.Empty)));
                    w.WriteStartElement("text", NsMain);
                    string text = comment.TextBox != null ? comment.TextBox.Text : string.Empty;
                    if (text.StartsWith("{\\rtf"))
                        WriteRuns(w, new RtfConverter(_book) { Rtf = text });
                    else
                        WriteText(w, text);
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndElement();
            }
            AddOverride(partName, CtComments);

            using (XmlWriter w = CreatePart("xl/drawings/vmlDrawing" + vmlNumber + ".vml"))
            {
                WriteVmlStart(w, vmlNumber);
                w.WriteRaw("<v:shapetype id=\"_x0000_t202\" coordsize=\"21600,21600\" o:spt=\"202\" path=\"m,l,21600r21600,l21600,xe\">"
                    + "<v:stroke joinstyle=\"miter\"/><v:path gradientshapeok=\"t\" o:connecttype=\"rect\"/></v:shapetype>");
                int n = 0;
                foreach (XLComment comment in sheet.Comments)
                {
                    n++;
                    XLCommentShape box = comment.TextBox;
                    int col1, dx1, row1, dy1, col2, dx2, row2, dy2, x, y, cx, cy;
                    GetAnchor(sheet, box.Column, box.Row, box.StartPoint, box.EndPoint,
                        out col1, out dx1, out row1, out dy1, out col2, out dx2, out row2, out dy2, out x, out y, out cx, out cy);
                    bool visible = comment.IsShow;

                    w.WriteStartElement("v", "shape", NsV);
                    // Shape ids start at 1024 times vmlNumber plus 1. Example: the second note in
                    // vmlDrawing2 is _x0000_s2050.
                    w.WriteAttributeString("id", "_x0000_s" + Int(1024 * vmlNumber + n));
                    w.WriteAttributeString("type", "#_x0000_t202");
                    // Twips divided by 20 give points.
                    w.WriteAttributeString("style", "position:absolute;margin-left:" + Num(x / 20.0) + "pt;margin-top:" + Num(y / 20.0)
                        + "pt;width:" + Num(cx / 20.0) + "pt;height:" + Num(cy / 20.0) + "pt;z-index:" + Int(n)
                        + ";visibility:" + (visible ? "visible" : "hidden"));
                    w.WriteAttributeString("fillcolor", XLStyle.ToExcelColorName(box.FillColor));
                    w.WriteAttributeString("o", "insetmode", NsO, "auto");
                    w.WriteStartElement("v", "fill", NsV);
                    w.WriteAttributeString("color2", XLStyle.ToExcelColorName(box.BackColor));
                    w.WriteEndElement();
                    w.WriteRaw("<v:shadow on=\"t\" color=\"black\" obscured=\"t\"/><v:path o:connecttype=\"none\"/>");
                    w.WriteStartElement("v", "textbox", NsV);
                    w.WriteAttributeString("style", "mso-direction-alt:auto" + LayoutFlow(box.Orientation));
                    w.WriteStartElement("div");
                    w.WriteAttributeString("style", "text-align:left");
                    w.WriteEndElement();
                    w.WriteEndElement();

                    w.WriteStartElement("x", "ClientData", NsX);
                    w.WriteAttributeString("ObjectType", "Note");
                    w.WriteElementString("x", "MoveWithCells", NsX, string.Empty);
                    w.WriteElementString("x", "SizeWithCells", NsX, string.Empty);
                    // Column, x offset, row and y offset for both corners, with the offsets in
                    // pixels.
                    w.WriteElementString("x", "Anchor", NsX, Int(col1) + ", " + Int(C1XLBook.TwipsToPixels(dx1)) + ", " + Int(row1) + ", "
                        + Int(C1XLBook.TwipsToPixels(dy1)) + ", " + Int(col2) + ", " + Int(C1XLBook.TwipsToPixels(dx2)) + ", " + Int(row2) + ", "
                        + Int(C1XLBook.TwipsToPixels(dy2)));
                    w.WriteElementString("x", "AutoFill", NsX, "False");
                    w.WriteElementString("x", "LockText", NsX, box.Locked ? "True" : "False");
                    string horizontal = TextAlignName((int)box.HorizAlign, "Left", "Center", "Right");
                    if (horizontal != null)
                        w.WriteElementString("x", "TextHAlign", NsX, horizontal);
                    string vertical = TextAlignName((int)box.VertAlign, "Top", "Center", "Bottom");
                    if (vertical != null)
                        w.WriteElementString("x", "TextVAlign", NsX, vertical);
                    // 0-based, unlike the 1-based ref in the comments part.
                    w.WriteElementString("x", "Row", NsX, Int(comment.RowIndex));
                    w.WriteElementString("x", "Column", NsX, Int(comment.ColumnIndex));
                    if (visible)
                        w.WriteElementString("x", "Visible", NsX, string.Empty);
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            _defaults.Add("vml");
        }

        // Orientation ↔ the layout-flow of the text box (fixed mapping, read back the same way)
        private static string LayoutFlow(XLTextOrientation orientation)
        {
            switch (orientation)
            {
                case XLTextOrientation.TopToBottom:
                    return ";layout-flow:vertical;mso-layout-flow-alt:top-to-bottom";
                case XLTextOrientation.RightRotation:
                    return ";layout-flow:vertical";
                case XLTextOrientation.LeftRotation:
                    return ";layout-flow:vertical;mso-layout-flow-alt:bottom-to-top";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// 1, 2 and 3 map to the given names and 4 to Justify. Any other value writes nothing.
        /// </summary>
        private static string TextAlignName(int value, string first, string center, string last)
        {
            switch (value)
            {
                case 1:
                    return first;
                case 2:
                    return center;
                case 3:
                    return last;
                case 4:
                    return "Justify";
                default:
                    return null;
            }
        }

        // each VML part takes its own block of 1024 shape ids, numbered as the part
        private static void WriteVmlStart(XmlWriter w, int vmlNumber)
        {
            w.WriteStartElement("xml");
            w.WriteAttributeString("xmlns", "v", null, NsV);
            w.WriteAttributeString("xmlns", "o", null, NsO);
            w.WriteAttributeString("xmlns", "x", null, NsX);
            w.WriteStartElement("o", "shapelayout", NsO);
            w.WriteAttributeString("v", "ext", NsV, "edit");
            w.WriteStartElement("o", "idmap", NsO);
            w.WriteAttributeString("v", "ext", NsV, "edit");
            // The block number used for the shape ids of this part.
            w.WriteAttributeString("data", Int(vmlNumber));
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private void WriteHeaderFooterPictures(XLPrintSettings print, int sheetIndex, int vmlNumber)
        {
            Relationships rels = new Relationships();
            object[] pictures =
            {
                print.HeaderPictureLeft, print.HeaderPictureCenter, print.HeaderPictureRight,
                print.FooterPictureLeft, print.FooterPictureCenter, print.FooterPictureRight
            };
            string[] codes = { "LH", "CH", "RH", "LF", "CF", "RF" };
            string[] relIds = new string[pictures.Length];
            // Media and relationships are created before the VML part is opened.
            for (int i = 0; i < pictures.Length; i++)
            {
                XLPictureShape picture = pictures[i] as XLPictureShape;
                if (picture != null && picture.Image != null)
                    relIds[i] = rels.Add(RelImage, "../media/" + AddMedia(picture.Image));
            }
            using (XmlWriter w = CreatePart("xl/drawings/vmlDrawingHF" + vmlNumber + ".vml"))
            {
                WriteVmlStart(w, vmlNumber);
                w.WriteRaw("<v:shapetype id=\"_x0000_t75\" coordsize=\"21600,21600\" o:spt=\"75\" o:preferrelative=\"t\" "
                    + "path=\"m@4@5l@4@11@9@11@9@5xe\" filled=\"f\" stroked=\"f\"><v:stroke joinstyle=\"miter\"/>"
                    + "<v:path o:extrusionok=\"f\" gradientshapeok=\"t\" o:connecttype=\"rect\"/><o:lock v:ext=\"edit\" aspectratio=\"t\"/></v:shapetype>");
                for (int i = 0; i < pictures.Length; i++)
                {
                    XLPictureShape picture = pictures[i] as XLPictureShape;
                    string relId = relIds[i];
                    if (relId == null)
                        continue;
                    RectangleF rect = picture.Rectangle;
                    // An empty rectangle takes the image's own size. Sizes in twips become points.
                    SizeF size = rect.IsEmpty ? (SizeF)XLPictureShape.GetImageSize(picture.Image) : rect.Size;
                    string name = picture.Name.Length >= 2 ? picture.Name : codes[i];

                    w.WriteStartElement("v", "shape", NsV);
                    w.WriteAttributeString("id", name);
                    // Uses the slot number, not a running count. Example: the center footer (i =
                    // 4) of vmlDrawingHF3 is _x0000_s3077.
                    w.WriteAttributeString("o", "spid", NsO, "_x0000_s" + Int(1024 * vmlNumber + i + 1));
                    w.WriteAttributeString("type", "#_x0000_t75");
                    w.WriteAttributeString("style", "position:absolute;margin-left:0;margin-top:0;width:" + Num(size.Width / 20.0)
                        + "pt;height:" + Num(size.Height / 20.0) + "pt;z-index:" + Int(i + 1));
                    w.WriteStartElement("v", "imagedata", NsV);
                    w.WriteAttributeString("o", "relid", NsO, relId);
                    w.WriteAttributeString("o", "title", NsO, string.Empty);
                    w.WriteEndElement();
                    w.WriteStartElement("o", "lock", NsO);
                    w.WriteAttributeString("v", "ext", NsV, "edit");
                    w.WriteAttributeString("rotation", "t");
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            _defaults.Add("vml");
            WriteRelationships("xl/drawings/_rels/vmlDrawingHF" + vmlNumber + ".vml.rels", rels);
        }

        #endregion

        #region ** helpers

        private static string Int(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Long(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The R format in invariant culture keeps enough digits to read back the same double: 8.43
        /// stays '8.43'.
        /// </summary>
        private static string Num(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Row and column are 0-based; the row is shown 1-based.
        /// </summary>
        private static string CellRef(int row, int col)
        {
            return CellReference.ToColumnLetters(col) + Int(row + 1);
        }

        /// <summary>
        /// A single cell gives one reference with no colon.
        /// </summary>
        private static string RangeRef(int row1, int col1, int row2, int col2)
        {
            if (row1 == row2 && col1 == col2)
                return CellRef(row1, col1);
            return CellRef(row1, col1) + ":" + CellRef(row2, col2);
        }

        private static void WriteOptionalAttribute(XmlWriter w, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
                w.WriteAttributeString(name, Escape(value));
        }

        private static void WriteOptionalElement(XmlWriter w, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
                w.WriteElementString(name, NsMain, Escape(value));
        }

        // escapes control characters as _xHHHH_ and a literal _xHHHH_ as _x005F_xHHHH_
        internal static string Escape(string text)
        {
            // Tab, line feed and carriage return are kept. The builder is created only at the
            // first change, so text needing no escape is returned as the same instance. Example:
            // 'a' followed by U+0001 gives 'a_x0001_', and '_x0041_' gives '_x005F_x0041_'.
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            StringBuilder sb = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                string replacement = null;
                if (c < 0x20 && c != '\t' && c != '\n' && c != '\r' || c == '\uFFFE' || c == '\uFFFF')
                    replacement = "_x" + ((int)c).ToString("X4", CultureInfo.InvariantCulture) + "_";
                else if (c == '_' && IsEscapeCode(text, i))
                    replacement = "_x005F_";
                if (replacement != null && sb == null)
                    sb = new StringBuilder(text, 0, i, text.Length + 16);
                if (sb != null)
                {
                    if (replacement != null)
                        sb.Append(replacement);
                    else
                        sb.Append(c);
                }
            }
            return sb == null ? text : sb.ToString();
        }

        private static bool IsEscapeCode(string text, int index)
        {
            // Needs '_x', four hex digits and '_' starting at index: 7 characters in all.
            if (index + 6 >= text.Length || text[index + 1] != 'x' || text[index + 6] != '_')
                return false;
            for (int i = index + 2; i < index + 6; i++)
            {
                if (!Uri.IsHexDigit(text[i]))
                    return false;
            }
            return true;
        }

        // an attribute value for xml written raw
        private static string XmlAttribute(string text)
        {
            // Raw XML skips the writer's own escaping, so entities are added here after Escape.
            // '&' goes first so the other entities are not doubled.
            return Escape(text).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private sealed class Relationship
        {
            internal string Id;
            internal string Type;
            internal string Target;
            internal bool External;
        }

        private sealed class Relationships
        {
            internal readonly List<Relationship> Items = new List<Relationship>();

            internal string Add(string type, string target, bool external = false)
            {
                // Ids run rId1, rId2, and so on in order of addition, and are unique only within
                // one rels part.
                string id = "rId" + (Items.Count + 1).ToString(CultureInfo.InvariantCulture);
                Items.Add(new Relationship { Id = id, Type = type, Target = target, External = external });
                return id;
            }
        }

        /// <summary>
        /// Identity, not content: the hash ignores any override of GetHashCode.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<GrapeCity.Documents.Drawing.Image>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();

            public bool Equals(GrapeCity.Documents.Drawing.Image x, GrapeCity.Documents.Drawing.Image y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(GrapeCity.Documents.Drawing.Image obj)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }
        }

        #endregion

        #region ** nested types

        /// <summary>
        /// The extent, page breaks and row spans of a sheet, collected by PrepareSave.
        /// </summary>
        internal sealed class SheetInfo
        {
            private readonly List<int> _columnBreaks = new List<int>();
            private readonly List<int> _rowBreaks = new List<int>();
            private readonly List<RowSpan> _rowSpans = new List<RowSpan>();

            /// <summary>
            /// Creates the information for a sheet.
            /// </summary>
            internal SheetInfo(XLSheet sheet)
            {
                Sheet = sheet;
                // Starts empty, with first at int.MaxValue and last at -1, so the first visited
                // cell sets both.
                FirstRow = int.MaxValue;
                FirstColumn = int.MaxValue;
                LastRow = -1;
                LastColumn = -1;
            }

            /// <summary>
            /// Gets the sheet.
            /// </summary>
            internal XLSheet Sheet { get; private set; }

            /// <summary>
            /// Gets or sets the first used row.
            /// </summary>
            internal int FirstRow { get; set; }

            /// <summary>
            /// Gets or sets the first used column.
            /// </summary>
            internal int FirstColumn { get; set; }

            /// <summary>
            /// Gets or sets the last used row.
            /// </summary>
            internal int LastRow { get; set; }

            /// <summary>
            /// Gets or sets the last used column.
            /// </summary>
            internal int LastColumn { get; set; }

            /// <summary>
            /// Gets the column page breaks.
            /// </summary>
            internal List<int> ColumnBreaks
            {
                get { return _columnBreaks; }
            }

            /// <summary>
            /// Gets the row page breaks.
            /// </summary>
            internal List<int> RowBreaks
            {
                get { return _rowBreaks; }
            }

            /// <summary>
            /// Gets the rows to write, in ascending order.
            /// </summary>
            internal List<RowSpan> RowSpans
            {
                get { return _rowSpans; }
            }

            /// <summary>
            /// Normalizes the extent and the break lists once every cell was visited.
            /// </summary>
            internal void Complete()
            {
                // A sheet with no visited cells collapses to A1.
                if (LastRow < 0)
                {
                    FirstRow = FirstColumn = LastRow = LastColumn = 0;
                }
                Normalize(_rowBreaks);
                Normalize(_columnBreaks);
            }

            /// <summary>
            /// Sorts and removes duplicates: {5, 2, 5} gives {2, 5}.
            /// </summary>
            private static void Normalize(List<int> list)
            {
                list.Sort();
                for (int i = list.Count - 1; i > 0; i--)
                {
                    if (list[i] == list[i - 1])
                        list.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// A row to write with its first and last content column.
        /// </summary>
        internal struct RowSpan
        {
            /// <summary>
            /// Creates a row span.
            /// </summary>
            internal RowSpan(int row, int minCol, int maxCol)
            {
                // Row and columns are 0-based; spans are written 1-based.
                Row = row;
                MinColumn = minCol;
                MaxColumn = maxCol;
            }

            /// <summary>
            /// Gets the 0-based row.
            /// </summary>
            internal int Row { get; }

            /// <summary>
            /// Gets the first content column.
            /// </summary>
            internal int MinColumn { get; }

            /// <summary>
            /// Gets the last content column.
            /// </summary>
            internal int MaxColumn { get; }
        }
        #endregion
    }
}
