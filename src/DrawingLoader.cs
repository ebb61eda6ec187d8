/*
 * Walks a sequence of Excel BIFF records and turns their Office drawing data into picture, comment
 * and opaque shapes on a sheet, plus book and header/footer images. LoadShapes drives the walk. It
 * calls ParseOfficeDrawing for drawing records and ReadOpaqueRecord for object records. Once
 * drawing data has been parsed, it removes the records it consumed. Both parsers share
 * _currentShape, so an object record is applied to the shape that the drawing just before it
 * created. Comment shapes wait in _commentShapes until a Note record with a matching id attaches
 * them to the sheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using C1.Excel;
using C1.Zip;

/// <summary>
/// Represents a parser for the Excel 97 drawing layer
/// </summary>
internal class DrawingLoader
{
    // comment shapes waiting for their note records
    private List<XLCommentShape> _commentShapes = new List<XLCommentShape>();

    // drawing records of the book or the sheet
    private RecordSequence _records;

    // object sub-records kept for opaque shapes
    private Dictionary<NumericFormat, byte[]> _subRecords = new Dictionary<NumericFormat, byte[]>();

    // the shape currently being read
    private XLShape _currentShape;
    /// <summary>
    /// Either the C1XLBook or the XLSheet that owns the records. Book and Sheet test its runtime
    /// type, so a parent of any other type leaves both null.
    /// </summary>
    private object _parentObject;

    /// <summary>
    /// LoadShapes starts at the sequence's current Position and both advances and shrinks the
    /// sequence as it goes.
    /// </summary>
    internal DrawingLoader(RecordSequence records, object parent)
    {
        _records = records;
        _parentObject = parent;
    }

    /// <summary>
    /// Resolves the book either directly or through the owning sheet.
    /// </summary>
    internal C1XLBook Book
    {
        get
        {
            if (_parentObject is C1XLBook)
            {
                return (C1XLBook)_parentObject;
            }
            if (_parentObject is XLSheet)
            {
                return ((XLSheet)_parentObject).Book;
            }
            return null;
        }
    }

    /// <summary>
    /// Null when the loader belongs to a book. The comment, shape and anchor steps dereference
    /// Sheet, so they rely on a sheet parent.
    /// </summary>
    internal XLSheet Sheet
    {
        get
        {
            if (_parentObject is XLSheet)
            {
                return (XLSheet)_parentObject;
            }
            return null;
        }
    }

    /// <summary>
    /// The shape most recently created by ParseOfficeDrawing or by an old-style object record. It
    /// stays set after parsing, so a following object record or image record can fill it in.
    /// </summary>
    internal XLShape CurrentShape
    {
        get { return _currentShape; }
    }

    /// <summary>
    /// Parse the Microsoft Office drawing layer
    /// </summary>
    internal void LoadShapes()
    {
        // Loops until Current is null. Each branch either moves Position forward or removes the
        // record at it, which pulls the following record under Position, so every pass makes
        // progress.
        if (_records == null || _records.Count == 0)
        {
            return;
        }

        // gotImages decides whether object, text and continuation records are parsed and removed.
        // It starts true only when the book already holds images, becomes true after any
        // successful drawing parse, and is cleared by the default branch once a parse has
        // happened.
        bool gotImages = Book.images.Count > 0;
        // Stays true until the first successful drawing parse; until then, unrelated records do
        // not clear gotImages.
        bool firstIteration = true;

        while (_records.Current != null)
        {
            RecordEntry record = _records.Current;

            using (MemoryStream stm = new MemoryStream(record.Data))
            {
                BiffReader rec = new BiffReader(stm, _records);

                switch (rec.RecordType)
                {
                    case WorksheetFunction.Obj:
                        // An object record is consumed only while images are in play and the
                        // sub-record parse reports a shape; otherwise it stays in the sequence.
                        if (gotImages && ReadOpaqueRecord(rec))
                        {
                            _records.RemoveFromPosition();
                        }
                        else
                        {
                            _records.MoveNext();
                        }
                        break;

                    case WorksheetFunction.MsoDrawingSelection:
                        // Selection records are always dropped.
                        _records.RemoveFromPosition();
                        break;

                    case WorksheetFunction.Continue:
                    case WorksheetFunction.MsoDrawingGroup:
                    case WorksheetFunction.MsoDrawing:
                    case WorksheetFunction.HFPicture:
                        // A continuation is stepped over when no images are in play. Otherwise, if
                        // a next record exists and the continuation has at least 4 bytes, it is
                        // parsed only when its header matches the value expected before a
                        // following Obj or TxO record.
                        if (rec.RecordType == WorksheetFunction.Continue)
                        {
                            if (!gotImages)
                            {
                                _records.MoveNext();
                                continue;
                            }
                            if (_records.Next != null && record.Data.Length >= 4)
                            {
                                byte[] b = record.Data;
                                RecordEntry next = _records.Next;
                                // The first four bytes are read little-endian. For example, bytes
                                // 0F 00 04 F0 give 0xF004000F, the value paired with a following
                                // Obj record.
                                UInt32 recType = (((UInt32)(b[3]) << 24) + ((UInt32)(b[2]) << 16) + ((UInt32)(b[1]) << 8) + b[0]);
                                if (!(next.RecordType == WorksheetFunction.Obj && recType == 0xF004000F ||
                                      next.RecordType == WorksheetFunction.TxO && recType == 0xF00D0000))
                                {
                                    _records.MoveNext();
                                    continue;
                                }
                            }
                        }
                        else if (rec.RecordType == WorksheetFunction.HFPicture && record.Data.Length >= 14)
                        {
                            // skip the future record header and its flags
                            rec.ReadBytes(14);
                        }

                        // HFPicture data goes to the header/footer preview list instead of the
                        // book images. The 14 bytes skipped above are the same size as the header
                        // InsertData puts before each continued HFPicture chunk.
                        if (ParseOfficeDrawing(rec, rec.RecordType == WorksheetFunction.HFPicture))
                        {
                            // On success the drawing record is removed and Position already points
                            // at what followed it, so the loop goes on without MoveNext.
                            _records.RemoveFromPosition();
                            firstIteration = false;
                            gotImages = true;
                            continue;
                        }
                        // On failure the record is dropped only while images are in play. An Obj
                        // record directly after it gets the same treatment here instead of going
                        // through ReadOpaqueRecord.
                        if (gotImages)
                        {
                            _records.RemoveFromPosition();
                        }
                        else
                        {
                            _records.MoveNext();
                        }
                        record = _records.Current;
                        if (record != null && record.RecordType == WorksheetFunction.Obj)
                        {
                            if (gotImages)
                            {
                                _records.RemoveFromPosition();
                            }
                            else
                            {
                                _records.MoveNext();
                            }
                        }
                        break;

                    case WorksheetFunction.Note:
                        {
                            bool haveMessage = false;
                            // The Note's shape id is masked to its low 10 bits (1023) before
                            // comparing; ParseOfficeDrawing masks ids the same way. For example,
                            // 0x0C01 matches a comment shape with id 1.
                            XLComment comment = new XLComment(rec);

                            foreach (XLCommentShape commentShape in _commentShapes)
                            {
                                if (commentShape.Id == (1023 & comment.ShapeId))
                                {
                                    comment.TextBox = commentShape;
                                    Sheet.Comments.Add(comment);
                                    // Removing from the list inside the foreach is followed by
                                    // break, so the enumeration never resumes. The Note record
                                    // goes first, then every record gathered as the comment's
                                    // fragments. Each removal before Position moves Position back
                                    // by one, so it keeps pointing at the same following record.
                                    _commentShapes.Remove(commentShape);
                                    _records.RemoveFromPosition();
                                    foreach (RecordEntry item in commentShape.Fragments)
                                    {
                                        int idx = _records.IndexOf(item);
                                        if (idx >= 0)
                                        {
                                            _records.RemoveAt(idx);
                                            if (idx < _records.Position)
                                            {
                                                _records.Position--;
                                            }
                                        }
                                    }
                                    haveMessage = true;
                                    break;
                                }
                            }

                            // With no pending comment shape of that id, the Note stays in the
                            // sequence.
                            if (!haveMessage)
                            {
                                _records.MoveNext();
                            }
                        }
                        break;

                    // cache images
                    case WorksheetFunction.ImageData:
                        {
                            rec.ReadInt16(); // format
                            rec.ReadInt16(); // environment
                            // The declared size is used only if it is non-negative and no larger
                            // than this record plus its continuations combined; otherwise no image
                            // is read.
                            int size = rec.ReadInt32();
                            GrapeCity.Documents.Drawing.Image img = null;
                            if (size >= 0 && size <= _records.GetCombinedData(_records.Position).Length)
                            {
                                using (MemoryStream bitmapStm = new MemoryStream(rec.ReadBytes(size)))
                                {
                                    img = GrapeCity.Documents.Drawing.Image.FromStream(bitmapStm, false, 0);
                                }
                            }
                            if (img != null)
                            {
                                // A decoded image is appended to the book's list. If the last
                                // drawing produced a picture shape, that shape also receives the
                                // image and is added to the sheet if it is not already there.
                                Book.images.Add(img);
                                if (_currentShape is XLPictureShape)
                                {
                                    ((XLPictureShape)_currentShape).image = img;
                                    if (!Sheet.Shapes.Contains(_currentShape))
                                    {
                                        Sheet.Shapes.Add(_currentShape);
                                    }
                                }
                            }

                            // The image record is always stepped over, never removed, whether or
                            // not an image came back.
                            _records.MoveNext();
                        }
                        break;

                    case WorksheetFunction.TxO:
                        // RemoveRecord deletes the text record and its continuations without
                        // moving Position, so the next record slides into place.
                        if (gotImages)
                        {
                            _records.RemoveRecord(_records.Position);
                        }
                        else
                        {
                            _records.MoveNext();
                        }
                        break;

                    default:
                        // After the first successful parse, any record type not handled above ends
                        // the image run. Later Obj, TxO and continuation records are then left
                        // alone until another drawing parses.
                        _records.MoveNext();
                        if (firstIteration == false)
                        {
                            gotImages = false;
                        }
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Parse the sub-records of an object record
    /// </summary>
    /// <param name="rec">BiffReader object.</param>
    /// <returns>Whether a shape was parsed.</returns>
    internal bool ReadOpaqueRecord(BiffReader rec)
    {
        // Reads the object record as a chain of sub-records, each a 2-byte kind and a 2-byte
        // length. Returns true when a Cmo sub-record set the current shape's id, options and class
        // id, or when an old-style record was read. Known payloads are buffered in _subRecords and
        // handed to an opaque current shape on exit.
        bool parsedProperty = false;
        _subRecords.Clear();
        NumericFormat kind;
        int length;
        long offset;

        try
        {
            while (true)
            {
                kind = (NumericFormat)rec.ReadInt16();
                length = rec.ReadInt16();
                // offset marks the payload start. After each case the reader moves to offset +
                // length, so a case that reads less, or nothing for unknown kinds, still lands on
                // the next header.
                offset = rec.StreamPosition;
                switch (kind)
                {
                    case NumericFormat.Cmo:
                        rec.ReadInt16(); // object type
                        if (_currentShape != null)
                        {
                            _currentShape.shapeId = rec.ReadInt16();
                            _currentShape.Options = (BorderFlags)rec.ReadInt16();
                            // The class id is built from two 32-bit reads, with the first placed
                            // in the high half.
                            _currentShape.ClassId = ((long)rec.ReadInt32() << 32) + rec.ReadInt32();
                            parsedProperty = true;
                        }
                        break;

                    case NumericFormat.Button:
                        // A Button kind with zero length marks an old-style record whose fixed
                        // layout follows directly. Parsing ends there and returns true even when
                        // no picture was built.
                        if (length == 0)
                        {
                            // an old-style object record: the anchor and line format follow
                            byte objectType = (byte)rec.ReadInt16();
                            rec.ReadInt16(); // id
                            rec.ReadInt16(); // flags
                            short col1 = rec.ReadInt16();
                            short dx1 = rec.ReadInt16();
                            short row1 = rec.ReadInt16();
                            short dy1 = rec.ReadInt16();
                            short col2 = rec.ReadInt16();
                            short dx2 = rec.ReadInt16();
                            short row2 = rec.ReadInt16();
                            short dy2 = rec.ReadInt16();
                            rec.ReadInt16(); // macro size
                            // Object type 8 builds a picture from the most recently added book
                            // image, or none if the list is empty. The picture is numbered one
                            // past the sheet's current shape count and added to the sheet at once.
                            if (objectType == 8)
                            {
                                XLSheet sheet = _parentObject as XLSheet;
                                int lastIdx = Book.images.Count;
                                GrapeCity.Documents.Drawing.Image img = null;
                                if (lastIdx > 0)
                                {
                                    img = Book.images[lastIdx - 1];
                                }
                                XLPictureShape picture = new XLPictureShape(Sheet, img);
                                _currentShape = picture;
                                _currentShape.shapeId = 1 + Sheet.Shapes.Count;
                                Sheet.Shapes.Add(_currentShape);
                                _currentShape.columnIndex = col1;
                                _currentShape.rowIndex = row1;
                                _currentShape.StartPoint = new System.Drawing.Point(dx1, dy1);
                                // The end point is relative to the start cell: the difference
                                // between the GetColumnWidth values for col2 and col1, plus dx2,
                                // and likewise for rows. For example, values 300 and 1200 with dx2
                                // = 50 give x = 950.
                                int x = sheet.GetColumnWidth(col2) - sheet.GetColumnWidth(col1);
                                int y = sheet.GetRowHeight(row2) - sheet.GetRowHeight(row1);
                                x += dx2;
                                y += dy2;
                                _currentShape.EndPoint = new System.Drawing.Point(x, y);
                                // Skips 6 bytes to reach the fill and line bytes; of these, only
                                // the line color, dash style and width are kept.
                                rec.StreamPosition += 6;
                                XLStyle.ColorFromIndex(rec.ReadByte()); // back color
                                XLStyle.ColorFromIndex(rec.ReadByte()); // fore color
                                rec.ReadByte(); // fill pattern
                                rec.ReadByte(); // automatic fill
                                picture.LineColor = XLStyle.ColorFromIndex(rec.ReadByte());
                                picture.DashedLineStyle = (XLShapeDashedLineStyle)rec.ReadByte();
                                picture.LineWidth = rec.ReadByte();
                                rec.ReadByte(); // automatic border
                                rec.ReadInt16();
                                rec.ReadInt16();
                            }
                            return true;
                        }
                        // A Button with a nonzero length is buffered like the other known kinds.
                        _subRecords.Add(kind, rec.ReadBytes(length));
                        break;

                    case NumericFormat.Macro:
                    case NumericFormat.Gmo:
                    case NumericFormat.Cbls:
                    case NumericFormat.Rbo:
                    case NumericFormat.Sbs:
                    case NumericFormat.Nts:
                    case NumericFormat.SbsFmla:
                    case NumericFormat.GboData:
                    case NumericFormat.EdoData:
                    case NumericFormat.RboData:
                    case NumericFormat.CblsData:
                    case NumericFormat.CblsFmla:
                        // Payloads are kept by kind until the finally block hands them to an
                        // opaque shape.
                        _subRecords.Add(kind, rec.ReadBytes(length));
                        break;

                    case NumericFormat.LbsData:
                        // A list box data sub-record ends parsing with false and leaves the rest
                        // unread.
                        return false;

                    case NumericFormat.End:
                        // End reports whether a Cmo sub-record updated the current shape.
                        return parsedProperty;
                }
                rec.StreamPosition = offset + length;
            }
        }
        finally
        {
            // Runs on every exit, including the early returns. Buffered payloads go to the current
            // opaque shape only if it has none yet, so a shape keeps the first set it received.
            if (_subRecords.Count > 0 && _currentShape is XLOpaqueShape && ((XLOpaqueShape)_currentShape).SubRecords.Count == 0)
            {
                foreach (NumericFormat key in _subRecords.Keys)
                {
                    ((XLOpaqueShape)_currentShape).SubRecords.Add(key, _subRecords[key]);
                }
                _subRecords.Clear();
            }
        }
    }

    /// <summary>
    /// Parse Office Drawing
    /// </summary>
    /// <param name="rec">BiffReader object.</param>
    /// <param name="isPreview">Whether the images go to the header and footer pictures.</param>
    /// <returns>Whether parsed successfully.</returns>
    private bool ParseOfficeDrawing(BiffReader rec, bool isPreview)
    {
        // Walks the drawing records inside this record. Each pass reads an 8-byte header (tag, id,
        // size), handles the ids it knows, then skips the body of non-containers, so a container's
        // children are read in turn. recLen counts the bytes still available; sz counts what is
        // left of the current body. Collected shapes are added to the sheet only when the result
        // is true.
        if (rec.RecordSize < 8)
        {
            return false;
        }

        // The blip format defaults to PNG until a blip store entry sets it from its type byte.
        ImageFormat imgFmt = ImageFormat.Png;
        List<XLShape> shapes = new List<XLShape>();
        int recLen = rec.RecordSize;
        int lastPos = 0;
        bool parsedProperty = false;
        // Each drawing parse starts with no current shape; a ReadOpaqueRecord call afterwards sees
        // whatever this parse left behind.
        _currentShape = null;

        while (recLen > 0 && rec.StreamPosition < rec.RecordSize)
        {
            // If the position is earlier than the previous header start, recLen is recomputed from
            // what is left in the record.
            if (lastPos > rec.StreamPosition)
            {
                recLen = (int)(rec.RecordSize - rec.StreamPosition);
            }
            lastPos = (int)rec.StreamPosition;
            UInt16 tag = rec.ReadUInt16();
            UInt16 recId = rec.ReadUInt16();
            int sz = rec.ReadInt32();
            recLen -= 8;

            // Blip records
            if (recId >= 0xF018 && recId <= 0xF117)
            {
                bool compressed = false;
                rec.ReadBytes(16); // uid
                // dffSize starts as the body minus the 16-byte uid, then loses either the 34-byte
                // metafile header or the 1-byte tag, so exactly sz bytes are read in total. For
                // example, sz = 1017 for a PNG leaves 1000 image bytes.
                int dffSize = sz - 16;

                // Unknown is what ToImageFormat returns for metafile types. These carry a 34-byte
                // header: eight 32-bit fields, a compression byte and a filter byte. Any
                // compression byte other than 0xFE sends the payload through C1ZStreamReader.
                if (imgFmt == ImageFormat.Unknown)
                {
                    // metafile header
                    rec.ReadInt32(); // size
                    rec.ReadInt32(); // bounds
                    rec.ReadInt32();
                    rec.ReadInt32();
                    rec.ReadInt32();
                    rec.ReadInt32(); // size in EMU
                    rec.ReadInt32();
                    rec.ReadInt32(); // saved size
                    byte compression = rec.ReadByte();
                    rec.ReadByte(); // filter
                    if (compression != 0xFE)
                    {
                        compressed = true;
                    }
                    dffSize -= 34;
                }
                else
                {
                    rec.ReadByte(); // tag
                    dffSize -= 1;
                }

                // Clamping keeps a short sz from asking for a negative byte count.
                if (dffSize < 0)
                {
                    dffSize = 0;
                }

                GrapeCity.Documents.Drawing.Image img;
                using (MemoryStream stm = new MemoryStream())
                {
                    byte[] ba = rec.ReadBytes(dffSize);
                    // A 14-byte BITMAPFILEHEADER is built in front of the bitmap bytes: 'BM', the
                    // total size dffSize + 14, four reserved zero bytes, then the pixel offset.
                    if (imgFmt == ImageFormat.Bmp && ba.Length >= 36)
                    {
                        stm.WriteByte((byte)0x42); //'B'
                        stm.WriteByte((byte)0x4D); //'M'
                        int fileSize = dffSize + 14;
                        stm.WriteByte((byte)(fileSize & 0xFF));
                        stm.WriteByte((byte)((fileSize >> 8) & 0xFF));
                        stm.WriteByte((byte)((fileSize >> 16) & 0xFF));
                        stm.WriteByte((byte)((fileSize >> 24) & 0xFF));
                        stm.WriteByte((byte)(0));
                        stm.WriteByte((byte)(0));
                        stm.WriteByte((byte)(0));
                        stm.WriteByte((byte)(0));
                        // biSize and biClrUsed are read little-endian at offsets 0 and 32. The
                        // pixel offset is the header size, plus 4 bytes per palette entry, plus
                        // 14. For example, biSize 40 and biClrUsed 256 give 40 + 1024 + 14 = 1078.
                        int biSize = ba[0] + (ba[1] << 8) + (ba[2] << 16) + (ba[3] << 24);
                        int biClrUsed = ba[32] + (ba[33] << 8) + (ba[34] << 16) + (ba[35] << 24);
                        int offset = biSize + biClrUsed * 4 + 14;
                        stm.WriteByte((byte)(offset & 0xFF));
                        stm.WriteByte((byte)((offset >> 8) & 0xFF));
                        stm.WriteByte((byte)((offset >> 16) & 0xFF));
                        stm.WriteByte((byte)((offset >> 24) & 0xFF));
                    }
                    stm.Write(ba, 0, ba.Length);
                    stm.Position = 0;
                    // A payload that fails to decode or decompress yields no image instead of
                    // aborting the parse.
                    try
                    {
                        if (compressed)
                        {
                            C1ZStreamReader zip = new C1ZStreamReader(stm);
                            using (MemoryStream dest = new MemoryStream())
                            {
                                zip.CopyTo(dest);
                                img = GrapeCity.Documents.Drawing.Image.FromBytes(dest.ToArray(), 0);
                            }
                        }
                        else
                        {
                            img = GrapeCity.Documents.Drawing.Image.FromBytes(stm.ToArray(), 0);
                        }
                    }
                    catch
                    {
                        img = null;
                    }
                }

                if (img != null)
                {
                    parsedProperty = true;
                    // A header/footer image fills the trailing null placeholder left by a blip
                    // store entry, or is appended if there is none.
                    if (isPreview)
                    {
                        int idx = Book.previewImages.Count;
                        if (idx > 0 && Book.previewImages[idx - 1] == null)
                        {
                            Book.previewImages[idx - 1] = img;
                        }
                        else
                        {
                            Book.previewImages.Add(img);
                        }
                    }
                    else
                    {
                        // Every trailing null placeholder in the book's list, counted back from
                        // the end, gets this image; for example, [A, null, null] becomes [A, img,
                        // img]. With no trailing null, the image is appended.
                        int replaced = 0;
                        for (int i = Book.images.Count; i > 0; --i)
                        {
                            if (Book.images[i - 1] != null)
                            {
                                break;
                            }
                            Book.images[i - 1] = img;
                            ++replaced;
                        }
                        if (replaced == 0)
                        {
                            Book.images.Add(img);
                        }
                        if (_currentShape is XLPictureShape && ((XLPictureShape)_currentShape).Image == null)
                        {
                            ((XLPictureShape)_currentShape).image = img;
                        }
                    }
                }
                // sz is zeroed so the skip step below does not move the reader again.
                recLen -= sz; // the blip was read whole
                sz = 0;
            }
            else
            {
                // A blip store entry needs 36 bytes. Its fixed fields are read, its first type
                // byte sets the format for the blip that follows, and a null placeholder is added
                // to the matching list. sz is zeroed instead of skipping the body, so a blip
                // stored inside the entry is read as the next header.
                if (recId == 0xF007 && 36 <= recLen && 36 <= sz) // blip store entry
                {
                    long postPos = rec.StreamPosition;
                    ImageFormat typ = ToImageFormat(rec.ReadByte());
                    ToImageFormat(rec.ReadByte());
                    imgFmt = typ;
                    rec.ReadBytes(16); // uid
                    rec.ReadInt16(); // tag
                    rec.ReadInt32(); // size
                    rec.ReadInt32(); // references
                    rec.ReadInt32(); // delay offset
                    rec.ReadByte(); // usage
                    rec.ReadByte(); // name length
                    rec.ReadByte();
                    rec.ReadByte();

                    // a placeholder, replaced by the image that follows
                    if (isPreview)
                    {
                        Book.previewImages.Add(null);
                    }
                    else
                    {
                        Book.images.Add(null);
                    }
                    recLen -= (int)(rec.StreamPosition - postPos);
                    sz = 0;
                }
                else if (recId == 0xF010 && recLen >= sz && 18 <= sz) // client anchor
                {
                    // The anchor holds 2 flag bytes, whose low 3 bits become the anchor type, then
                    // the start and end column and row with their offsets: 18 bytes in all. The
                    // start point is the scaled offset inside the start cell. The end point adds
                    // the width and height differences between the end and start cells to the
                    // scaled end offsets.
                    long pos2 = rec.StreamPosition;
                    XLSheet sheet = this._parentObject as XLSheet;
                    short flags = rec.ReadInt16();
                    if (_currentShape != null)
                    {
                        _currentShape.Anchor = (AnchorType)(ushort)(flags & 7);
                    }
                    int col = rec.ReadInt16();
                    int col_off = rec.ReadInt16();
                    int row = rec.ReadInt16();
                    int row_off = rec.ReadInt16();
                    int col2 = rec.ReadInt16();
                    int col2_off = rec.ReadInt16();
                    int row2 = rec.ReadInt16();
                    int row2_off = rec.ReadInt16();

                    if (_currentShape != null)
                    {
                        _currentShape.columnIndex = col;
                        _currentShape.rowIndex = row;
                        int x = sheet.ScaleColumnWidth(col, col_off);
                        int y = sheet.ScaleRowHeight(row, row_off);
                        _currentShape.StartPoint = new System.Drawing.Point(x, y);

                        x = sheet.GetColumnWidth(col2) - sheet.GetColumnWidth(col);
                        y = sheet.GetRowHeight(row2) - sheet.GetRowHeight(row);
                        x += sheet.ScaleColumnWidth(col2, col2_off);
                        y += sheet.ScaleRowHeight(row2, row2_off);
                        _currentShape.EndPoint = new System.Drawing.Point(x, y);
                    }

                    // Only the bytes actually read come off both counters, so any remaining body
                    // is skipped below.
                    long parsed = rec.StreamPosition - pos2;
                    recLen -= (int)parsed;
                    sz -= (int)parsed;
                }
                else if (recId == 0xF010 && recLen >= sz && 8 == sz)
                {
                    // An 8-byte anchor holds a width and a height in pixels; the shape spans from
                    // the origin to that size, converted to twips.
                    long pos2 = rec.StreamPosition;

                    int x = rec.ReadInt32();
                    int y = rec.ReadInt32();
                    if (_currentShape != null)
                    {
                        _currentShape.StartPoint = new System.Drawing.Point(0, 0);
                        _currentShape.EndPoint = new System.Drawing.Point(C1XLBook.PixelsToTwips(x), C1XLBook.PixelsToTwips(y));
                    }

                    long parsed = rec.StreamPosition - pos2;
                    recLen -= (int)parsed;
                    sz -= (int)parsed;
                }
                else if (recId == 0xF00F && 24 <= recLen && 16 <= sz) // child anchor
                {
                    // A child anchor makes the whole record report failure, so none of its
                    // collected shapes reach the sheet.
                    return false;
                }
                else if (recId == 0xF00B || recId == 0xF122) // shape properties
                {
                    // Property entries are 6 bytes each, and all complex data follows the last
                    // entry. The loop stops once the bytes left only cover the complex sizes
                    // counted so far. For example, with two entries in sz = 24, one of them
                    // complex with 12 bytes of data, sz = 12 after both entries is less than 6 +
                    // 12, and the loop ends.
                    int nameSize = 0, cmpSize = 0, hyperlinkSize = 0;
                    Dictionary<ushort, int> props = new Dictionary<ushort, int>();
                    while (sz >= 6 + cmpSize && recLen >= 6 + cmpSize)
                    {
                        UInt16 propId = rec.ReadUInt16();
                        sz -= 6;
                        recLen -= 6;
                        // A simple property keeps only the first value seen per id. A complex one
                        // (bit 15 set) gives the size of its data; name, description and hyperlink
                        // sizes are tracked by the low 12 bits of the id.
                        if ((propId & 0x8000) == 0)
                        {
                            int propValue = rec.ReadInt32();
                            if (!props.ContainsKey(propId))
                            {
                                props.Add(propId, propValue);
                            }
                        }
                        else
                        {
                            int complexPropSize = rec.ReadInt32();
                            if ((propId & 0x0FFF) == 0x105 || (propId & 0x0FFF) == 0x380 || (propId & 0x0FFF) == 0x381) // name, description
                            {
                                nameSize += complexPropSize;
                            }
                            else if ((propId & 0x0FFF) == 0x382) // hyperlink
                            {
                                hyperlinkSize = complexPropSize;
                            }
                            cmpSize += complexPropSize;
                        }
                    }

                    if (_currentShape != null && recId == 0xF00B)
                    {
                        // For header/footer drawings, Book.images is swapped for the preview list
                        // while ParseProperties runs, then restored.
                        if (isPreview)
                        {
                            List<GrapeCity.Documents.Drawing.Image> savedImages = Book.images;
                            Book.images = Book.previewImages;
                            _currentShape.ParseProperties(props);
                            Book.images = savedImages;
                        }
                        else
                        {
                            _currentShape.ParseProperties(props);
                        }

                        // A visible comment shape is removed from the pending comments and from
                        // the collected shapes, and the shape it was built from becomes current
                        // again.
                        if (_currentShape is XLCommentShape)
                        {
                            XLCommentShape commentShape = (XLCommentShape)_currentShape;
                            if (commentShape.Visible)
                            {
                                if (_commentShapes.Contains(commentShape))
                                {
                                    _commentShapes.Remove(commentShape);
                                }
                                if (shapes.Contains(_currentShape))
                                {
                                    shapes.Remove(_currentShape);
                                }
                                _currentShape = commentShape.Parent;
                            }
                        }
                        else
                        {
                            // Properties count as a successful parse only on a shape that is not
                            // opaque.
                            parsedProperty = !(_currentShape is XLOpaqueShape);
                        }
                    }

                    // get complex properties
                    while (cmpSize > 0 && recLen > 0)
                    {
                        // Complex data is read in chunks no larger than the bytes left. After each
                        // chunk the reader is forced to the chunk's end, whatever the branches
                        // read.
                        int toRead = (cmpSize > recLen) ? recLen : cmpSize;
                        long pos3 = rec.StreamPosition + toRead;

                        if (toRead % 2 == 0)
                        {
                            if (nameSize > 0)
                            {
                                // Names are read as nameSize / 2 characters and split on NUL. A
                                // picture takes file name, name and alternate text in that order;
                                // other shapes take name, then alternate text. Odd-sized chunks
                                // are not read as text.
                                string[] names = rec.DecodeString(true, nameSize / 2).Split('\0');
                                if (_currentShape is XLPictureShape)
                                {
                                    ((XLPictureShape)_currentShape).FileName = names[0];
                                    _currentShape.Name = names.Length >= 2 ? names[1] : string.Empty;
                                    _currentShape.AlternateText = names.Length >= 3 ? names[2] : string.Empty;
                                }
                                else if (_currentShape != null)
                                {
                                    _currentShape.AlternateText = names.Length >= 2 ? names[1] : string.Empty;
                                    _currentShape.Name = names.Length >= 1 ? names[0] : string.Empty;
                                }
                            }
                            if (_currentShape != null && hyperlinkSize > 0)
                            {
                                _currentShape.Hyperlink = HyperlinkRecord.ReadAddress(rec);
                            }
                        }

                        if (_currentShape is XLOpaqueShape && recId == 0xF122)
                        {
                            ((XLOpaqueShape)_currentShape).ComplexData = rec.ReadBytes(toRead);
                        }

                        rec.StreamPosition = pos3;

                        cmpSize -= toRead;
                        sz -= toRead;
                        recLen -= toRead;
                    }

                    // In a header/footer drawing the shape goes to the print settings; otherwise
                    // any non-comment shape is collected once for the sheet.
                    if (_currentShape != null && isPreview)
                    {
                        Sheet.PrintSettings.AssignPicture(_currentShape as XLPictureShape);
                    }
                    else if (!(_currentShape is XLCommentShape) &&
                     _currentShape != null && !shapes.Contains(_currentShape))
                    {
                        shapes.Add(_currentShape);
                    }
                }
                else if (recId == 0xF00A) // shape
                {
                    // The shape type is the upper 12 bits of the tag. A host control makes the
                    // record report failure, and type None leaves no current shape.
                    ShapeType shapeType = (ShapeType)(ushort)(tag >> 4);

                    switch (shapeType)
                    {
                        case ShapeType.PictureFrame:
                            _currentShape = new XLPictureShape(this.Sheet);
                            break;

                        case ShapeType.HostControl:
                            return false;

                        case ShapeType.None:
                            _currentShape = null;
                            break;

                        // Other shapes
                        default:
                            _currentShape = new XLOpaqueShape(Sheet);
                            ((XLOpaqueShape)_currentShape).SetShapeType(shapeType);

                            // a shape with text may be a comment
                            if (_currentShape.HasText)
                            {
                                // For a shape that can hold text, the records after the current
                                // one are scanned for a TxO. An Obj is accepted only as the first
                                // non-continuation record and an MsoDrawing only as the second;
                                // otherwise the scan stops and no comment is made.
                                int msoDrawingCount = 0;
                                for (int idx = _records.Position + 1; idx < _records.Count; ++idx)
                                {
                                    if (_records[idx].RecordType == WorksheetFunction.TxO)
                                    {
                                        _currentShape.ObjectData = _records[idx];
                                    }
                                    if (_records[idx].RecordType != WorksheetFunction.Continue)
                                    {
                                        ++msoDrawingCount;
                                        if (_records[idx].RecordType == WorksheetFunction.TxO)
                                        {
                                            // It is a comment
                                            XLCommentShape commentShape = new XLCommentShape(Sheet, (string)null);
                                            // The comment's text comes from the TxO record joined
                                            // with its continuations. If reading it throws, no
                                            // comment is made and the shape stays opaque.
                                            commentShape.Parent = _currentShape;
                                            using (MemoryStream stm = new MemoryStream(_records.GetCombinedData(idx)))
                                            {
                                                BiffReader textReader = new BiffReader(stm, _records[idx].RecordType);
                                                try
                                                {
                                                    commentShape.ReadTextRecord(textReader);
                                                }
                                                catch (Exception)
                                                {
                                                    commentShape = null;
                                                }
                                            }

                                            if (commentShape == null)
                                            {
                                                break;
                                            }

                                            _commentShapes.Add(commentShape);
                                            _currentShape = commentShape;

                                            // Fragments run from the current record through the
                                            // TxO and on through its trailing continuations, so
                                            // the Note handler can later remove them all. The
                                            // record after them becomes the comment's object data.
                                            int i = _records.Position;
                                            while (i < _records.Count && (i <= idx || _records[i].RecordType == WorksheetFunction.Continue))
                                            {
                                                commentShape.Fragments.Add(_records[i]);
                                                i++;
                                            }

                                            if (i < _records.Count)
                                            {
                                                commentShape.ObjectData = _records[i];
                                            }

                                            break;
                                        }
                                        if ((msoDrawingCount != 1 && _records[idx].RecordType == WorksheetFunction.Obj) ||
                                            (msoDrawingCount != 2 && _records[idx].RecordType == WorksheetFunction.MsoDrawing))
                                            break;
                                    }
                                }
                            }
                            break;
                    }

                    // The shape body read here is 8 bytes. The first 2 give the id, masked to the
                    // low 10 bits, so 0x0401 becomes 1; the remaining 6 bytes are skipped.
                    UInt16 shapeId = rec.ReadUInt16();
                    if (_currentShape != null)
                    {
                        int id = 1023 & (int)shapeId;
                        if (id == Sheet.Shapes.Count + 1)
                        {
                            _currentShape.shapeId = 1 + Sheet.Shapes.Count;
                        }
                        else
                        {
                            _currentShape.shapeId = id;
                        }

                        // The shape is registered on the reader context's current record unless a
                        // shape with that id is already there.
                        if (rec.Context != null && !rec.Context.Current.Shapes.Contains(_currentShape.shapeId))
                        {
                            rec.Context.Current.Shapes.Add(_currentShape);
                        }
                    }
                    rec.ReadInt32();
                    rec.ReadUInt16();
                    sz -= 8;
                    recLen -= 8;
                }
                else if (recId == 0xF00D) // client text box
                {
                    // A client text box counts as parsed when the last shape on the sheet is a
                    // comment.
                    int cur = this.Sheet.Shapes.Count;
                    if (cur > 0 && this.Sheet.Shapes[cur - 1] is XLCommentShape)
                    {
                        parsedProperty = true;
                    }
                }
                else if (recId == 0xF012)
                {
                    sz -= 24;
                    recLen -= 24;
                }
                else if (recId == 0xF002 && sz > 0 && recLen == sz)
                {
                    // Reads the next header directly, bypassing the skip step, so this record's
                    // body is entered rather than skipped.
                    continue;
                }
            }

            // containers are walked into, other records are skipped
            if ((tag & 15) != 15 && recLen >= 0)
            {
                // A low nibble of 15 in the tag marks a container, whose children are read next.
                // Any other record's unread body is skipped, capped at recLen.
                int skip = (sz > recLen) ? recLen : sz;
                if (skip > 0)
                {
                    rec.StreamPosition += skip;
                    recLen -= skip;
                }
            }
        }

        // Collected shapes reach the sheet only when something was parsed, and never twice.
        if (parsedProperty)
        {
            foreach (XLShape shape in shapes)
            {
                if (!Sheet.Shapes.Contains(shape))
                {
                    this.Sheet.Shapes.Add(shape);
                }
            }
        }
        return parsedProperty;
    }

    /// <summary>
    /// Maps the blip type byte: 2 and 3 give Unknown (metafile), 5 gives JPEG, 6 PNG and 7 BMP;
    /// every other value, including 4, gives GIF.
    /// </summary>
    internal static ImageFormat ToImageFormat(byte type)
    {
        switch (type)
        {
            case 2:
            case 3: // EMF/WMF
                return ImageFormat.Unknown;
            case 5:
                return ImageFormat.Jpeg;
            case 6:
                return ImageFormat.Png;
            case 7:
                return ImageFormat.Bmp;
            default:
                return ImageFormat.Gif;
        }
    }
}
