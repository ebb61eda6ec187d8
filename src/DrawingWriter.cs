/*
 * Turns a workbook's or sheet's shapes, comments and pictures into binary drawing records inside a
 * RecordSequence. For a workbook owner, SaveDrawings replaces the drawing-group record that holds
 * the shared picture store. When print settings call for it, it also adds an HFPicture record for
 * header/footer pictures. For a sheet owner it emits, per shape, MsoDrawing and Obj records,
 * text-box, TxO and Continue records for comments, and Note records. Container lengths are written
 * as placeholders while bytes are produced and are patched once all sizes are known. The current
 * shape travels through m_shape, and m_maxShapeId carries the highest shape id from step to step.
 */
using C1.Excel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GrapeCity.Documents.Drawing;

namespace C1.Excel
{
  internal class DrawingWriter
  {
    #region fields

    private RecordSequence m_records;   // just a local reference
    private object m_owner;    // C1XLBook or XLSheet
    private C1.Excel.XLShape m_shape;   // shape being written
    /// <summary>
    /// Highest shape id seen or handed out so far. internalCreateObjectsRecords raises it while
    /// scanning the workbook. The sheet branch of SaveDrawings sets it past the comment ids, then
    /// bumps it for each shape whose Id is -1.
    /// </summary>
    private int m_maxShapeId;
    #endregion fields
    #region ctors

    /// <summary>
    /// If records is null, SaveDrawings returns without writing anything.
    /// </summary>
    internal DrawingWriter(RecordSequence records, object owner)
    {
      m_records = records;
      m_owner = owner;
    }

    #endregion ctors
    #region public

    /// <summary>
    /// Resolves the workbook from either kind of owner; returns null for any other owner object.
    /// </summary>
    internal C1XLBook Book
    {
      get
      {
        if (m_owner is C1XLBook)
          return (C1XLBook)m_owner;
        else if (m_owner is XLSheet)
          return (m_owner as XLSheet).Book;
        else
          return null;
      }
    }

    /// <summary>
    /// Null when the owner is the workbook.
    /// </summary>
    internal XLSheet Sheet
    {
      get
      {
        if (m_owner is XLSheet)
          return (XLSheet)m_owner;
        else
          return null;
      }
    }

    internal XLShape Shape
    {
      get { return m_shape; }
    }

    /// <summary>
    /// Workbook owner: regenerates the group record and optionally adds an HFPicture record. Sheet
    /// owner: inserts one record set per shape in list order and then the Note records. Last, it
    /// fixes container lengths that stretch across several MsoDrawing records.
    /// </summary>
    internal void SaveDrawings()
    {
      if (m_records == null)
        return;

      // serialize records for each workbook or sheet...
      if (m_owner is C1XLBook)
      {
        // shapeCount sums comments and shapes over all sheets; imgObjs counts MsoDrawing records
        // already present in the sheets' object lists.
        int shapeCount = 0;
        int imgObjs = 0;
        bool hasPrintSettings = false;
        // books
        foreach (XLSheet sheet in ((C1XLBook)m_owner).Sheets)
        {
          if (sheet.SheetObjects != null)
          foreach (RecordEntry i in sheet.SheetObjects)
          {
            if (i.RecordType == WorksheetFunction.MsoDrawing)
              ++imgObjs;
          }

                    if (sheet.HasPrintSettingsFlags)
                        hasPrintSettings = true;

            shapeCount += sheet.Comments.Count;
          shapeCount += sheet.Shapes.Count;
        }

        // If only pre-existing drawing records exist and the book already has a group record,
        // imgObjs drops to zero so that record is kept rather than regenerated.
        if (shapeCount == 0 && imgObjs > 0)
        {
          // imgObjs will serve as OBJS count...
          foreach (RecordEntry i in m_records)
            if (i.RecordType == WorksheetFunction.MsoDrawingGroup)
              imgObjs = 0;
        }

        // OBJECTS
        if (shapeCount > 0 || imgObjs > 0)
        {
          // Only the first existing group record is removed, and the loop stops right after
          // removing it, so enumeration never continues over the changed sequence.
          foreach (RecordEntry i in m_records)
            if (i.RecordType == WorksheetFunction.MsoDrawingGroup)
            {
              m_records.Remove(i);
              break;
            }

          // generate the records...
          using (MemoryStream mem = new MemoryStream())
          {
            using (BinaryWriter bw = new BinaryWriter(mem))
            {
              // false selects regular mode: pictures of sheet shapes are collected into
              // Book.images and the OPT record is included.
              internalCreateObjectsRecords(bw, false);
              m_records.InsertData(WorksheetFunction.MsoDrawingGroup, mem.ToArray(), null);
            }
          }
        }

        // The HFPicture payload starts with 14 bytes: the record type, two zero ints, a zero
        // ushort, and a ushort that is 2 here and 1 in the sheet version. A header-mode drawing
        // group that fills Book.previewImages follows.
        if (hasPrintSettings)
        {
          using (MemoryStream mem = new MemoryStream())
          {
            using (BinaryWriter bw = new BinaryWriter(mem))
            {
              bw.Write((ushort)WorksheetFunction.HFPicture);
              bw.Write(0);
              bw.Write(0);
              bw.Write((ushort)0);
              bw.Write((ushort)2);
              internalCreateObjectsRecords(bw, true);
              m_records.InsertAfterType(WorksheetFunction.HFPicture, mem.ToArray(), WorksheetFunction.MsoDrawingGroup);
            }
          }
        }
      }
      else if (m_owner is XLSheet)
      {
        // Ends at one past the highest shape id, and never below 1.
        int lastId = 1;

        XLSheet sheet = (XLSheet)m_owner;
        List<XLShape> shapes = new List<XLShape>();
        foreach (XLShape shape in sheet.Shapes)
          lastId = Math.Max(lastId, shape.Id + 1); // comments take the ids after the shapes'

        // Ends as the byte total of MsoDrawing records that come after the last TxO record among
        // the sheet's existing objects. It is added to the size used for patching.
        int groupSkip = 0;
        foreach (RecordEntry r in sheet.SheetObjects)
        {
          if (r.RecordType == WorksheetFunction.TxO)
            groupSkip = 0;
          if (r.RecordType == WorksheetFunction.MsoDrawing)
            groupSkip += r.Data.Length;
        }

        // fix comments without text box ids
        if (sheet.Comments.Count > 0)
        {
          // Comment text boxes get increasing ids after the shapes' ids. Example: shapes 1 and 2
          // give lastId 3. A comment with id 0 becomes 3 and lastId becomes 4. A next comment
          // stored as 10 keeps 10 and lastId becomes 11. A stored id below lastId is raised to
          // lastId.
          for (int ii = 0; ii < sheet.Comments.Count; ++ii)
          {
            XLComment cmnt = sheet.Comments[ii];
            if (cmnt.TextBox.shapeId <= 0)
              cmnt.TextBox.shapeId = lastId;

            lastId = Math.Max(lastId, cmnt.TextBox.shapeId);

            cmnt.TextBox.shapeId = cmnt.ShapeId = lastId;
            ++lastId;
            shapes.Add(cmnt.TextBox);
          }
        }
        // With the example above this is 10, so the first shape with Id -1 later gets 11.
        m_maxShapeId = lastId - 1; // new shapes take the ids after the comments'

        // Comment text boxes precede the sheet's shapes in this list. The later check ii <
        // sheet.Comments.Count depends on this order to map a list index back to its comment.
        for (int ii = 0; ii < sheet.Shapes.Count; ++ii)
        {
          shapes.Add(sheet.Shapes[ii]);
        }

                // header/footer pictures...
                if (sheet.HasPrintSettingsFlags)
                {
                    // Collects up to six header/footer pictures that have an image, in the order
                    // header left, center, right, then footer left, center, right.
                    int totalSize = 0;
                    List<object> imgs = new List<object>();
                    Dictionary<RecordEntry, List<int>> cbPatches = new Dictionary<RecordEntry, List<int>>();

                    XLPrintSettings ps = sheet.PrintSettings;
                    if (ps != null)
                    {
                        if (ps.HeaderPictureLeft is XLPictureShape && ((XLPictureShape)ps.HeaderPictureLeft).Image != null)
                            imgs.Add(ps.HeaderPictureLeft);
                        if (ps.HeaderPictureCenter is XLPictureShape && ((XLPictureShape)ps.HeaderPictureCenter).Image != null)
                            imgs.Add(ps.HeaderPictureCenter);
                        if (ps.HeaderPictureRight is XLPictureShape && ((XLPictureShape)ps.HeaderPictureRight).Image != null)
                            imgs.Add(ps.HeaderPictureRight);
                        if (ps.FooterPictureLeft is XLPictureShape && ((XLPictureShape)ps.FooterPictureLeft).Image != null)
                            imgs.Add(ps.FooterPictureLeft);
                        if (ps.FooterPictureCenter is XLPictureShape && ((XLPictureShape)ps.FooterPictureCenter).Image != null)
                            imgs.Add(ps.FooterPictureCenter);
                        if (ps.FooterPictureRight is XLPictureShape && ((XLPictureShape)ps.FooterPictureRight).Image != null)
                            imgs.Add(ps.FooterPictureRight);
                    }

                    using (MemoryStream mem = new MemoryStream())
                    {
                        using (BinaryWriter bw = new BinaryWriter(mem))
                        {
                            bw.Write((ushort)WorksheetFunction.HFPicture);
                            bw.Write(0);
                            bw.Write(0);
                            bw.Write((ushort)0);
                            bw.Write((ushort)1);
                            List<int> patches = new List<int>();
                            for (int ii = 0; ii < imgs.Count; ++ii)
                            {
                                m_shape = (XLShape)imgs[ii];
                                // Pictures take ids from lastId onward, after the comment ids.
                                m_shape.shapeId = lastId + ii;

                                // Only the first picture opens the drawing and group containers,
                                // whose length offsets go into patches. isBackground makes the
                                // remaining lengths fixed and uses a width/height anchor.
                                internalCreateShapeRecords(bw, patches, ii == 0, true);
                            }

                            totalSize += (int)mem.Length;
                            // The record is inserted even when no picture qualified;
                            // m_records.Current, read right after the insert, is the entry to
                            // patch.
                            m_records.InsertData(WorksheetFunction.HFPicture, mem.ToArray(), null);
                            cbPatches.Add(m_records.Current, patches);
                        }
                    }
                    // With a single record, totalSize equals its length, so each zero placeholder
                    // becomes the bytes left in the record after that field.
                    internalApplyCbPatches(cbPatches, totalSize);
                }

                if (shapes.Count > 0)
        {
          // totalSize counts only MsoDrawing payload bytes. The containers opened in the first
          // shape's record span the later MsoDrawing records, but not the Obj, TxO, Continue or
          // Note records between them.
          int totalSize = 0;
          Dictionary<RecordEntry, List<int>> cbPatches = new Dictionary<RecordEntry, List<int>>();
          List<XLComment> cmnts = new List<XLComment>();
          for (int ii = 0; ii < shapes.Count; ++ii)
          {
            m_shape = shapes[ii];
            // Shapes without an id take the next id after m_maxShapeId, so new ids follow the
            // comment ids.
            if (m_shape.Id == -1)
            {
              m_maxShapeId++;
              m_shape.shapeId = m_maxShapeId;
            }

            using (MemoryStream mem = new MemoryStream())
            {
              using (BinaryWriter bw = new BinaryWriter(mem))
              {
                List<int> patches = new List<int>();
                // Only the shape at index 0 writes the drawing and group container headers.
                internalCreateShapeRecords(bw, patches, ii == 0, false);
                totalSize += (int)mem.Length;
                // The entry just inserted becomes the key for this record's length patches.
                m_records.InsertData(WorksheetFunction.MsoDrawing, mem.ToArray(), m_shape.ObjectData);
                cbPatches.Add(m_records.Current, patches);
              }
            }

            using (MemoryStream mem = new MemoryStream())
            {
              using (BinaryWriter bw = new BinaryWriter(mem))
              {
                // Each shape's Obj record directly follows its MsoDrawing record.
                WriteShapeHeader(bw);
                m_records.InsertData(WorksheetFunction.Obj, mem.ToArray(), m_shape.ObjectData);
              }
            }

            if (m_shape.HasText)
            {
              using (MemoryStream mem = new MemoryStream())
              {
                using (BinaryWriter bw = new BinaryWriter(mem))
                {
                  // An 8-byte header of type 0xF00D with zero length goes into its own MsoDrawing
                  // record. The -2 placeholder in the shape container accounts for these 8 bytes.
                  bw.Write((ushort)0x000);
                  bw.Write((ushort)0xF00D);
                  bw.Write(0);

                  totalSize += (int)mem.Length;
                  m_records.InsertData(WorksheetFunction.MsoDrawing, mem.ToArray(), m_shape.ObjectData);
                }
              }

              // Indexes below the comment count are comment text boxes, because comments were
              // added to the list first.
              if (ii < sheet.Comments.Count)
              {
                XLComment comment = sheet.Comments[ii];
                cmnts.Add(comment);
                // TxO and its Continue records follow the text-box record at once; Note records
                // are gathered and written after all shapes.
                internalCreateTxObj(comment);
              }
            }
          }

          foreach (XLComment comment in cmnts)
          {
            using (MemoryStream mem = new MemoryStream())
            {
              BiffWriter writer = new BiffWriter(mem, -1L);
              comment.WriteRecord(writer);

              // just skip the first 4 bytes.
              byte[] bytes = mem.ToArray();
              // The 4 bytes skipped are the record header BiffWriter emitted; InsertData receives
              // only the payload.
              byte[] buf = new byte[bytes.Length - 4];
              Array.Copy(bytes, 4, buf, 0, buf.Length);
              m_records.InsertData(WorksheetFunction.Note, buf, null);
            }
          }

          // groupSkip stretches the container lengths over the trailing existing MsoDrawing bytes.
          internalApplyCbPatches(cbPatches, totalSize + groupSkip);
        }
      }
    }

    /// <summary>
    /// Writes the text object records of a comment.
    /// </summary>
    /// <param name="cmnt"></param>
    private void internalCreateTxObj(XLComment cmnt)
    {
      // All three records written here carry the text box's ObjectData as their state entry.
      RecordEntry shapeState = cmnt.TextBox.ObjectData;
      RtfConverter converter = new RtfConverter(Book);
      string txt = cmnt.TextBox.Text;
      // Text that starts with an RTF header is parsed for font runs; anything else is taken as
      // plain text.
      if (txt.StartsWith(@"{\rtf1"))
      {
        converter.Rtf = txt;
      }
      else
      {
        converter.PlainText = txt;
      }
      // Guarantees at least one run, at character 0 with font index 0, so the run table is never
      // empty.
      if (converter.FontIndexes.Count == 0)
        converter.FontIndexes.Add(0, 0);

            using (MemoryStream ms1 = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms1))
                {
                    short flags = 0;
                    // Horizontal alignment lands in bits 1–3 and vertical alignment in bits 4–6,
                    // each assuming a value that fits in three bits; bit 9 marks locked text.
                    flags |= (short)(((short)cmnt.TextBox.HorizAlign) << 1);
                    flags |= (short)(((short)cmnt.TextBox.VertAlign) << 4);
                    flags |= cmnt.TextBox.Locked == true ? (short)(1 << 9) : (short)0;

                    bw.Write((ushort)flags);
                    //The orientation of the object's text. MUST be a value from the following table:
                    // 0x0000	None (Text is horizontal, from left to right).
                    // 0x0001	Text is vertical, from top to bottom.
                    // 0x0002	Text is vertical, to top from left.
                    // 0x0003	Text is vertical, to bottom from right.
                    bw.Write((ushort)(short)cmnt.TextBox.Orientation);
                    bw.Write((ushort)0);
                    bw.Write((ushort)0);
                    bw.Write((ushort)0);
                    bw.Write((ushort)converter.PlainText.Length);
                    // Example: runs {0:0, 5:2} give (2+1)*8 = 24. A single run {3:1} also gives
                    // (1+2)*8 = 24, because a dummy run at 0 is added.
                    bw.Write((ushort)((converter.FontIndexes.Count + (converter.FontIndexes.ContainsKey(0) ? 1 : 2)) * 8)); // runs, a dummy first run if none starts at 0, and the last run
                    bw.Write(0);
                    m_records.InsertData(WorksheetFunction.TxO, ms1.ToArray(), shapeState);
                }
            }
      using (MemoryStream mem = new MemoryStream())
      {
        BiffWriter writer = new BiffWriter(mem, -1L);
        writer.BeginRecord(WorksheetFunction.Continue);
        writer.WriteValue(Book, converter.PlainText);
        writer.EndRecord();

        byte[] bytes = mem.ToArray();
        // Drops the first six bytes BiffWriter produced ahead of the string data, keeping the rest
        // as the Continue payload.
        byte[] buf2 = new byte[bytes.Length - 6];
        Array.Copy(bytes, 6, buf2, 0, buf2.Length);
        m_records.InsertData(WorksheetFunction.Continue, buf2, shapeState);
      }

      using (MemoryStream ms2 = new MemoryStream())
      {
        using (BinaryWriter bw = new BinaryWriter(ms2))
        {
          // Runs are written in the enumeration order of FontIndexes keys, each as character
          // index, font index and four zero bytes.
          foreach (int key in converter.FontIndexes.Keys)
          {
            // An empty stream means this is the first run.
            if ((ms2.Length == 0) && (key != 0))
            {
              //0x3 first run not (idx=0). Need to write a dummy run of len=0.
              bw.Write((uint)0);
              bw.Write((uint)0);
            }
            bw.Write((ushort)key);
            bw.Write((ushort)converter.FontIndexes[key]);
            bw.Write((uint)0);
          }
          //apply fixup data to past the end of runs
          bw.Write((ushort)converter.PlainText.Length);
          bw.Write((ushort)0x7FFF);
          bw.Write((uint)0);

          m_records.InsertData(WorksheetFunction.Continue, ms2.ToArray(), shapeState);
        }
      }
    }

    /// <summary>
    /// Fills length placeholders in MsoDrawing records, rewriting each entry's Data array in place.
    /// curTotalSize starts as the combined size of the records plus any extra. It drops by each
    /// record's length after that record is done, so for the current record it counts from that
    /// record's start to the end of the drawing data. This relies on records being visited in the
    /// order they were added.
    /// </summary>
    private void internalApplyCbPatches(Dictionary<RecordEntry, List<int>> cbPatches, int curTotalSize)
    {
      // apply cbPatches
      foreach (RecordEntry st in cbPatches.Keys)
      {
        List<int> patchList = cbPatches[st];
        using (MemoryStream mem = new MemoryStream(st.Data))
        {
          using (BinaryReader br = new BinaryReader(mem))
          {
            using (BinaryWriter bw = new BinaryWriter(mem))
            {
              // patch...
              foreach (int i in patchList)
              {
                br.BaseStream.Position = i;
                int cbVal = br.ReadInt32();
                bw.BaseStream.Position = i;

                // -1 ends the container with this record. -2 adds the 8-byte text-box header in
                // the next record. Other values, normally 0, reach into later records. Example:
                // records of 100, 50 and 8 bytes give 158. A 0 at offset 4 of the first becomes
                // 158-4-4 = 150. In the 50-byte record, a -1 at offset 20 becomes 26 and a -2
                // becomes 34.
                if (cbVal == -1)
                  bw.Write((Int32)mem.Length - i - 4);
                else if (cbVal == -2)
                  bw.Write((Int32)mem.Length - i + 4);
                else
                  bw.Write(curTotalSize - i - 4 + cbVal);
              }
              curTotalSize -= (int)mem.Length;
            }
          }
        }
      }
    }

    /// <summary>
    /// Writes the Obj payload for m_shape: a common subrecord, then type-specific subrecords, then
    /// four zero bytes that end the list.
    /// </summary>
    internal void WriteShapeHeader(BinaryWriter bw)
    {
      // Subrecord 0x15 declares 0x12 = 18 bytes: object type, id and options (2 bytes each), plus
      // 12 bytes from ClassId and a zero int.
      bw.Write((ushort)0x15);
      bw.Write((ushort)0x12);
      ShapeType shapeType = m_shape.ShapeKind;
      // Rectangle-like shapes anchored as comments get object type 0x19 and other rectangle-like
      // shapes 6. Pictures get 8; every other kind gets 0x1E.
      if (shapeType == ShapeType.Rectangle || shapeType == ShapeType.RoundRectangle || shapeType == ShapeType.TextBox)
      {
        if (m_shape.Anchor == AnchorType.Comment)
          bw.Write((ushort)0x19);
        else
          bw.Write((ushort)6);
      }
      else if (shapeType == ShapeType.PictureFrame)
        bw.Write((ushort)8);
      else
        bw.Write((ushort)0x1E);

      bw.Write((ushort)m_shape.Id);
      bw.Write((ushort)(short)m_shape.Options);
      // Written high 32 bits first, then the low 32 bits.
      long classId = m_shape.ClassId;
      bw.Write((int)(classId >> 32));
      bw.Write((int)(classId & 0xFFFFFFFFL));
      bw.Write(0);

      // Pictures add subrecords 7 and 8 of two bytes each. The type-8 value is 1 only when the
      // picture's image sits at index 0 of Book.images.
      if (m_shape is XLPictureShape)
      {
        bw.Write((ushort)7);
        bw.Write((ushort)2);
        bw.Write((ushort)0xFFFF);
        int index = Book.images.IndexOf(((XLPictureShape)m_shape).Image);
        bw.Write((ushort)8);
        bw.Write((ushort)2);
        bw.Write((ushort)(index == 0 ? 1 : 0));
      }
      else if (m_shape is XLCommentShape)
      {
        // Subrecord 0x0D declares 0x16 = 22 bytes: four ints (16), a zero ushort (2) and an int
        // (4).
        bw.Write((ushort)0x0D);
        bw.Write((ushort)0x16);
        bw.Write(3994718396u);
        bw.Write(1143117574);
        bw.Write(1399022503);
        bw.Write(2401036528u);
        bw.Write((ushort)0);
        bw.Write(16);
      }
      else if (m_shape is XLOpaqueShape)
      {
        // Opaque shapes replay their stored subrecords, each as key-as-type, data length cut to 16
        // bits, then the raw bytes.
        Dictionary<NumericFormat, byte[]> subRecords = ((XLOpaqueShape)m_shape).SubRecords;
        foreach (NumericFormat key in subRecords.Keys)
        {
          byte[] data = subRecords[key];
          bw.Write((ushort)(short)key);
          bw.Write((ushort)data.Length);
          bw.Write(data);
        }
      }
      bw.Write(0);
    }

    /// <summary>
    /// Builds a drawing group: a container holding a group record, an optional picture store, an
    /// OPT record in regular mode, and a color record. Regular mode scans shapes, comments and
    /// existing drawing records of every sheet; header mode scans only header/footer pictures.
    /// Lengths are written as placeholders and fixed at the end. The collected images become
    /// Book.images or Book.previewImages.
    /// </summary>
    private void internalCreateObjectsRecords(BinaryWriter bw, bool header)
    {
      // Header mode starts the shape count at 1 and never increments it.
      int shapeCount = header ? 1 : 0;
      int sheetCount = 0;
      List<int> sizePatches = new List<int>();
      // Keyed by the running index of sheets that have drawings, not by sheet position. Each sheet
      // resets the current slot to 0 and claims it only if it adds something.
      Dictionary<int, int> shapesPerSheetAdj = new Dictionary<int, int>();

      // enumerate all the images...
      Dictionary<GrapeCity.Documents.Drawing.Image, int> dupes = new Dictionary<GrapeCity.Documents.Drawing.Image, int>();
      // dupes counts how many shapes use each distinct image, and imgs holds each distinct image
      // once, in first-seen order. The count becomes the entry's reference count.
      List<GrapeCity.Documents.Drawing.Image> imgs = new List<GrapeCity.Documents.Drawing.Image>();
      foreach (XLSheet sht in Book.Sheets)
      {
        shapesPerSheetAdj[sheetCount] = 0;
        if (!header)
        {
          // shapes
          foreach (XLShape shp in sht.Shapes)
          {
            // Shapes without an image still count toward the sheet and the total.
            m_maxShapeId = Math.Max(shp.Id, m_maxShapeId);
            XLPictureShape xlps = shp as XLPictureShape;
            if (xlps != null)
            {
              if (xlps.Image != null)
              {
                // reuse existing image...
                if (dupes.ContainsKey(xlps.Image))
                  ++dupes[xlps.Image];
                else
                {
                  imgs.Add(xlps.Image);
                  dupes.Add(xlps.Image, 1);
                }
              }
            }

            shapesPerSheetAdj[sheetCount] = shapesPerSheetAdj[sheetCount] + 1;
            ++shapeCount;
          }
          // comments
          foreach (XLComment cmt in sht.Comments)
          {
            m_maxShapeId = Math.Max(cmt.TextBox.Id, m_maxShapeId);
            shapesPerSheetAdj[sheetCount] = shapesPerSheetAdj[sheetCount] + 1;
            ++shapeCount;
          }

          if (sht.SheetObjects != null)
          {
            foreach (RecordEntry r in sht.SheetObjects)
            {
              if (r.RecordType == WorksheetFunction.MsoDrawing)
              {
                // Shapes parsed from existing drawing records also count and can raise the maximum
                // id.
                foreach (XLShape shape in r.Shapes)
                {
                  m_maxShapeId = Math.Max(shape.Id, m_maxShapeId);
                  shapesPerSheetAdj[sheetCount] = shapesPerSheetAdj[sheetCount] + 1;
                  ++shapeCount;
                }
              }
            }
          }
        }
        else
        {
          // Header mode raises m_maxShapeId to at least the number of pictures found on this sheet
          // so far. Each picture counts for the sheet, but not toward shapeCount.
          XLPrintSettings ps = sht.PrintSettings;
          if (ps != null)
          {
            List<GrapeCity.Documents.Drawing.Image> masterList = new List<GrapeCity.Documents.Drawing.Image>();
            if (ps.HeaderPictureLeft is XLPictureShape && ((XLPictureShape)ps.HeaderPictureLeft).Image != null)           
            { masterList.Add(((XLPictureShape)ps.HeaderPictureLeft).Image); m_maxShapeId = Math.Max(Math.Max(((XLPictureShape)ps.HeaderPictureLeft).Id, masterList.Count), m_maxShapeId); }
                        if (ps.HeaderPictureCenter is XLPictureShape && ((XLPictureShape)ps.HeaderPictureCenter).Image != null)   
            { masterList.Add(((XLPictureShape)ps.HeaderPictureCenter).Image); m_maxShapeId = Math.Max(Math.Max(((XLPictureShape)ps.HeaderPictureCenter).Id, masterList.Count), m_maxShapeId); }
                        if (ps.HeaderPictureRight is XLPictureShape && ((XLPictureShape)ps.HeaderPictureRight).Image != null)   
            { masterList.Add(((XLPictureShape)ps.HeaderPictureRight).Image); m_maxShapeId = Math.Max(Math.Max(((XLPictureShape)ps.HeaderPictureRight).Id, masterList.Count), m_maxShapeId); }
                        if (ps.FooterPictureLeft is XLPictureShape && ((XLPictureShape)ps.FooterPictureLeft).Image != null)     
            { masterList.Add(((XLPictureShape)ps.FooterPictureLeft).Image); m_maxShapeId = Math.Max(Math.Max(((XLPictureShape)ps.FooterPictureLeft).Id, masterList.Count), m_maxShapeId); }
                        if (ps.FooterPictureCenter is XLPictureShape && ((XLPictureShape)ps.FooterPictureCenter).Image != null) 
            { masterList.Add(((XLPictureShape)ps.FooterPictureCenter).Image); m_maxShapeId = Math.Max(Math.Max(((XLPictureShape)ps.FooterPictureCenter).Id, masterList.Count), m_maxShapeId); }
                        if (ps.FooterPictureRight is XLPictureShape && ((XLPictureShape)ps.FooterPictureRight).Image != null)   
            { masterList.Add(((XLPictureShape)ps.FooterPictureRight).Image); m_maxShapeId = Math.Max(Math.Max(((XLPictureShape)ps.FooterPictureRight).Id, masterList.Count), m_maxShapeId); }

            foreach (GrapeCity.Documents.Drawing.Image i in masterList)
            {
              if (dupes.ContainsKey(i))
                ++dupes[i];
              else
              {
                imgs.Add(i);
                dupes.Add(i, 1);
              }
              shapesPerSheetAdj[sheetCount] = shapesPerSheetAdj[sheetCount] + 1;
            }
          }
        }

        // Only sheets with at least one drawing object consume a drawing index.
        if (shapesPerSheetAdj[sheetCount] > 0)
          ++sheetCount;
      }

      // create Dgg...
      bw.Write((ushort)0x0F);
      bw.Write((ushort)0xF000);
      // Positive placeholders are fixed as end - i - 54 + value; 50 turns this one into the
      // container's whole remaining length.
      sizePatches.Add((int)bw.BaseStream.Position);
      bw.Write(50);   // patched below

      bw.Write((ushort)0);
      bw.Write((ushort)0xF006);
      using (MemoryStream mem = new MemoryStream())
      {
        using (BinaryWriter bw2 = new BinaryWriter(mem))
        {
          // Example: two sheets with 3 and 2 shapes and a highest id of 5 write 5, 3, 7 and 2. The
          // per-drawing pairs (number, shapes + 1) follow: (1,4) and (2,3).
          bw2.Write(Math.Max(m_maxShapeId, shapeCount));
          bw2.Write(1 + sheetCount);
          bw2.Write(shapeCount + sheetCount);
          bw2.Write(sheetCount);
          for (int i = 0; i < sheetCount; i++)
          {
            bw2.Write(i + 1);
            bw2.Write(1 + shapesPerSheetAdj[i]);
          }

          bw.Write((int)mem.Length);
          bw.Write(mem.ToArray());
        }
      }

      if (imgs.Count > 0)
      {
        // The instance bits hold the image count. The store's placeholder is 0, or 26 in header
        // mode to make up for the missing OPT record.
        bw.Write((ushort)((imgs.Count << 4) | 0xF)); //new style value is 15
        bw.Write((ushort)0xF001);
        sizePatches.Add((int)bw.BaseStream.Position);
        bw.Write(header ? 26 : 0);
        foreach (GrapeCity.Documents.Drawing.Image i in imgs)
        {
          // The entry's two length placeholders are stored as negatives built from this start, so
          // the final pass tells them apart from positive container placeholders.
          int start = (int)bw.BaseStream.Position;
          ImageFormat fmt = ImageEncoder.GetImageFormat(i);
          byte[] buf = ImageEncoder.GetImageBytes(i, fmt);
          int size = buf.Length;

          bw.Write((ushort)((GetBlipType(fmt) << 4) | 0x2));
          bw.Write((ushort)0xF007);
          sizePatches.Add((int)bw.BaseStream.Position);
          // The final pass turns -size - start into size + 61: a 36-byte entry body, the 25-byte
          // header, id and tag of the embedded picture record, and the image bytes.
          bw.Write(-size - start);
          bw.Write(GetBlipType(fmt));
          bw.Write(GetBlipType(fmt));
          // One fresh id is written in both the entry and the embedded picture record, so the two
          // match.
          Guid guid = Guid.NewGuid();
          bw.Write(guid.ToByteArray());
          bw.Write((ushort)0xFF);
          sizePatches.Add((int)bw.BaseStream.Position);
          // Becomes size + 25, the full length of the embedded picture record that follows.
          bw.Write(-size - start + 12);
          bw.Write(dupes[i]);
          bw.Write(0);
          bw.Write((byte)0);
          bw.Write((byte)0);              //all unused
          byte fileTypeFlags = 0;
          // Images used by more than one shape get flag 0x4.
          if (dupes[i] > 1)
            fileTypeFlags |= 0x4; //don't copy flag
          bw.Write(fileTypeFlags);
          bw.Write((byte)0);  // unused
          bw.Write(GetBlipInstance(GetBlipType(fmt)));
          bw.Write((ushort)(0xF018 | GetBlipType(fmt)));
          // 0x11 covers the 16-byte id and the one tag byte ahead of the image bytes.
          bw.Write(buf.Length + 0x11);
          bw.Write(guid.ToByteArray());
          bw.Write((byte)0xFF);
          bw.Write(buf);
        }
      }

      // Three properties of 6 bytes each make the 18-byte payload.
      if (!header)
      {
        // OPT
        bw.Write((ushort)0x33);
        bw.Write((ushort)0xF00B);
        bw.Write(18);
        bw.Write((ushort)0xBF);  // bool
        bw.Write(524296); // unsigned int
        bw.Write((ushort)0x181);  // RGB
        bw.Write(134217793);
        bw.Write((ushort)0x1C0);  // RGB
        bw.Write(134217792);
      }

      // Color record of four 4-byte values; header and regular mode differ in the first three.
      bw.Write((ushort)0x40);
      bw.Write((ushort)0xF11E);
      bw.Write(16);
      if (header)
      {
        bw.Write(0xFFFF);
        bw.Write(0);
        bw.Write(0x808080);
      }
      else
      {
        bw.Write(0x0800000D);
        bw.Write(0x0800000C);
        bw.Write(0x08000017);
      }
      bw.Write(0x100000F7);

      // WriteShapeHeader and the background branch of internalCreateShapeRecords look up image
      // indexes in these lists.
      if (header)
        Book.previewImages = imgs;
      else
        Book.images = imgs;

      // Regular-mode example: the container field at i = 4 holding 50 becomes end - 58 + 50 = end
      // - 8. The store field holding 0 becomes end - i - 54, excluding itself and the 50 bytes of
      // OPT and color records. In header mode, 26 leaves only the 24-byte color record. Negatives
      // become -cbv - i + 65.
      int end = (int)bw.BaseStream.Length;
      foreach (int i in sizePatches)
      {
        BinaryReader br = new BinaryReader(bw.BaseStream);
        br.BaseStream.Position = i;
        int cbv = br.ReadInt32();
        bw.BaseStream.Position = i;
        if (cbv < 0)
          bw.Write(-cbv - i + 0x41);
        else
          bw.Write(end - i - 42 - 12 + cbv);
      }
    }

    /// <summary>
    /// Writes one shape's drawing records into bw. With isFirst it first opens the drawing
    /// container, drawing record, group container and group shape. Lengths that depend on later
    /// records go into cbPatches as placeholders: 0 for containers, -1 or -2 for a shape container.
    /// Background shapes get fixed lengths and a width/height anchor instead of a cell anchor and
    /// client data. It reads the owner as a sheet, so only the sheet branch of SaveDrawings calls
    /// it.
    /// </summary>
    private void internalCreateShapeRecords(BinaryWriter bw, List<int> cbPatches, bool isFirst, bool isBackground)
    {
      XLSheet sheet = m_owner as XLSheet;

      //other sanity checking...
      int shapeCount = isBackground == true ? sheet.PrintSettingsFlagCount : sheet.Shapes.Count + sheet.Comments.Count;
      // The count stored in the drawing record also includes shapes parsed from existing drawing
      // records.
      int sheetCount = Book.Sheets.Count;
      if (sheet.SheetObjects != null)
      {
        foreach (RecordEntry i in sheet.SheetObjects)
        {
          if (i.RecordType == WorksheetFunction.MsoDrawing)
            shapeCount += i.Shapes.Count;
        }
      }

      // Written as the drawing's last shape id; a book with 3 sheets gives 1027.
      int possibleDrawingId = 1024 + sheetCount;

      // do the actual shape
      int sz = 0;
      byte[] hyperlinkBytes = null;
      // SortedList keeps property ids ascending, which is the order they are written in.
      SortedList spOpts = new SortedList();
      if (m_shape != null)
      {
        // Book.images is swapped for the preview list so CreateProperties resolves header/footer
        // images against it, then restored.
        if (isBackground)
        {
          List<GrapeCity.Documents.Drawing.Image> tmp = Book.images;
          Book.images = Book.previewImages;
          m_shape.CreateProperties(spOpts);
          Book.images = tmp;
          if (!spOpts.ContainsKey((ushort)0x7F))
            spOpts.Add((ushort)0x7F, 0x1000100);  //fNoFillHitTest, fFitTextToShape
        }
        else
          m_shape.CreateProperties(spOpts);

        if (m_shape.LineWidth > 0 && !(m_shape is XLOpaqueShape)) // add border defaults when it has one
        {
          int lineOp = m_shape.LineWidth > 0 ? 0x180018 : 0x180010;
          if (spOpts.ContainsKey((ushort)0x1FF))  // 0x01FF	lineColor
            spOpts[(ushort)0x1FF] = lineOp;
          else
            spOpts.Add((ushort)0x1FF, lineOp);
        }
        // Variable-length properties store their byte size as the value, and sz sums those sizes.
        // A file name "a.png" gives 2 * (5 + 1) = 12 bytes of UTF-16 text with a terminator.
        if (m_shape is XLPictureShape)
        {
          int picNameBytes = 2 * (((XLPictureShape)m_shape).FileName.Length + 1);
          spOpts.Add((ushort)0x105, picNameBytes);
          sz += picNameBytes;          
        }
        if (m_shape.Name != String.Empty)
        {
          int autoMacroBytes = 2 * (m_shape.Name.Length + 1);
          spOpts.Add((ushort)0x380, autoMacroBytes);
          sz += autoMacroBytes;
        }
        if ((!isBackground) && m_shape.AlternateText != String.Empty)
        {
          int alternativeTextBytes = 2 * (m_shape.AlternateText.Length + 1);
          spOpts.Add((ushort)0x381, alternativeTextBytes);  // Stores Alt Text
          sz += alternativeTextBytes;
        }
        // 0x3BF is added only when absent, so a value CreateProperties already chose is kept.
        if (m_shape.Hyperlink != String.Empty)
        {
          hyperlinkBytes = HyperlinkRecord.ToBytes(m_shape.Hyperlink);
          sz += hyperlinkBytes.Length;
          spOpts.Add((ushort)0x382, hyperlinkBytes.Length);  //0x0382	pihlShape
          if (!spOpts.ContainsKey((ushort)0x3BF))  // Bool properties
            spOpts.Add((ushort)0x3BF, 0x80008);   //fPrint, fTwoDInMind  
        }
      }

      // The drawing and group container lengths get zero placeholders; the drawing record stores 1
      // + shapeCount and possibleDrawingId.
      if (isFirst)
      {
        bw.Write((ushort)0x0F);
        bw.Write((ushort)0xF002);
        cbPatches.Add((int)bw.BaseStream.Position);
        bw.Write(0);          // patch

        bw.Write((ushort)0x10);
        bw.Write((ushort)0xF008);
        bw.Write(8);
        bw.Write(1 + shapeCount);
        bw.Write(possibleDrawingId);

        bw.Write((ushort)0x0F);
        bw.Write((ushort)0xF003);
        cbPatches.Add((int)bw.BaseStream.Position);
        bw.Write(0);          // patch
      }

      bw.Write((ushort)0x0F);
      bw.Write((ushort)0xF004);
      // The group shape's container always holds 40 bytes: a 24-byte group record and a 16-byte
      // shape record. The position here is 36 without a prefix, or 50 after the 14-byte HFPicture
      // prefix, so both branches write 40.
      if (isFirst)
      {
        if (isBackground)
          bw.Write((int)bw.BaseStream.Position - 10);
        else
          bw.Write((int)bw.BaseStream.Position + 4);
      }
      else if (isBackground)
        bw.Write(40 + sz + spOpts.Count * 6);
      else
      {
        // Patched later against this record's own length, with -2 adding the separate 8-byte
        // text-box header.
        cbPatches.Add((int)bw.BaseStream.Position);
        bw.Write(m_shape != null && m_shape.HasText ? -2 : -1);
      }

      if (isFirst)
      {
        bw.Write((ushort)1);
        bw.Write((ushort)0xF009);
        bw.Write(16);
        for (int i = 0; i < 16; i++)
          bw.Write((byte)0);
        bw.Write((ushort)2);
        bw.Write((ushort)0xF00A);
        bw.Write(8);
        // These writes lay out eight bytes read as the 32-bit id 0x400 followed by a 32-bit flags
        // value.
        bw.Write((ushort)0x400);
        bw.Write(0x50000);
        bw.Write((ushort)0);

        // With no shape, only the prologue and the group shape are written.
        if (m_shape != null)
        {
          bw.Write((ushort)0x0F);
          bw.Write((ushort)0xF004);
          // A background container holds 40 + sz + 6 per property: 16 for the shape record, 8 for
          // the OPT header, the property table and its data, and 16 for the size anchor.
          if (isBackground)
            bw.Write(40 + sz + spOpts.Count * 6);
          else
          {
            cbPatches.Add((int)bw.BaseStream.Position);
            bw.Write(m_shape.HasText ? -2 : -1);
          }
        }
      }

      if (m_shape != null)
      {
        // Version 2, with the shape kind in the instance bits.
        bw.Write((ushort)(((ushort)m_shape.ShapeKind << 4) | 0x002));  // add 2 for shbody bswBugInRec
        bw.Write((ushort)0xF00A);
        bw.Write(8);
        // OR-ing with 0x400 equals adding it only while Id stays below 0x400.
        bw.Write((ushort)(0x400 | m_shape.Id));
        bw.Write(0x0A000000);
        bw.Write((ushort)0);

        using (MemoryStream mem = new MemoryStream())
        {
          using (BinaryWriter bw2 = new BinaryWriter(mem))
          {
            // Bit 0x4000 marks 0x104 as a picture-store reference; 0xC000 marks the four
            // variable-length properties, whose data follows the table.
            foreach (ushort s in spOpts.Keys)
            {
              switch (s)  // indicates blip id
              {
                case 0x104:
                  bw2.Write((ushort)(s | 0x4000));
                  break;

                case 0x105:
                case 0x380:
                case 0x381:
                case 0x382:
                  bw2.Write((ushort)(s | 0xC000));
                  break;

                default:
                  bw2.Write(s);
                  break;
              }
              bw2.Write((int)spOpts[s]);
            }
            // Variable data is appended in the ascending key order of its table entries: 0x105,
            // 0x380, 0x381, 0x382.
            if (m_shape is XLPictureShape)
            {
              bw2.Write(System.Text.Encoding.Unicode.GetBytes(((XLPictureShape)m_shape).FileName));
              bw2.Write((ushort)0);
            }
            if (m_shape.Name != String.Empty)
            {
              bw2.Write(System.Text.Encoding.Unicode.GetBytes(m_shape.Name));
              bw2.Write((ushort)0);
            }
            if ((!isBackground) && m_shape.AlternateText != String.Empty)
            {
              bw2.Write(System.Text.Encoding.Unicode.GetBytes(m_shape.AlternateText));
              bw2.Write((ushort)0);
            }
            if (hyperlinkBytes != null && hyperlinkBytes.Length > 0)
            {
              bw2.Write(hyperlinkBytes);
            }

            long testLen = bw2.BaseStream.Length;
            // Removing the variable bytes leaves only 6-byte entries; 4 properties plus a 12-byte
            // file name give 36 bytes and numProps 4.
            Int32 numProps = (int)(testLen - sz) / 6;
            UInt16 val = (ushort)(((UInt16)(numProps) << 4) | 0x3);
            bw.Write(val);
            bw.Write((ushort)0xF00B);
            bw.Write((Int32)testLen);  // content size
            bw.Write(mem.ToArray());  // content..
          }
        }

        //client anchor/client data
        bw.Write((ushort)0x000);
        bw.Write((ushort)0xF010);
        // Background anchors are 8 bytes: width and height converted from twips to pixels.
        if (isBackground)
        {
          System.Drawing.RectangleF origRect = m_shape.Rectangle;
          const int SIZE_OF_SHAPE_ANCHOR = 8;

          bw.Write(SIZE_OF_SHAPE_ANCHOR);
          bw.Write(C1XLBook.TwipsToPixels(origRect.Width));
          bw.Write(C1XLBook.TwipsToPixels(origRect.Height));
        }
        else
        {
          // Limits come from the book, or from the CompatibilityMode.Excel2007 limits when the
          // sheet has no book.
          int maxColumn = sheet.Book == null ? C1XLBook.MaxColumnsFor(CompatibilityMode.Excel2007) - 1 : sheet.Book.MaxColumns - 1;
          int maxRow = sheet.Book == null ? C1XLBook.MaxRowsFor(CompatibilityMode.Excel2007) - 1 : sheet.Book.MaxRows - 1;

          // Start offsets add the shape's column width and row height and are searched from column
          // 0 and row 0. The out values are converted to in-cell offsets by
          // UnscaleColumnWidth/UnscaleRowHeight.
          int curColWidth = sheet.GetColumnWidth(m_shape.Column);
          int curRowHeight = sheet.GetRowHeight(m_shape.Row);
          int x2 = (int)((m_shape.EndPoint.X + curColWidth));
          int y2 = (int)((m_shape.EndPoint.Y + curRowHeight));
          ushort x1 = (ushort)Math.Min(sheet.FindColumnAtOffset(0, (int)(m_shape.StartPoint.X + curColWidth), out curColWidth), maxColumn);
          ushort y1 = (ushort)Math.Min(sheet.FindRowAtOffset(0, (int)(m_shape.StartPoint.Y + curRowHeight), out curRowHeight), maxRow);
          ushort dx1 = sheet.UnscaleColumnWidth(x1, curColWidth);
          ushort dy1 = sheet.UnscaleRowHeight(y1, curRowHeight);

          // The end search starts at the start cell, so that column's width and that row's height
          // come off the end offsets first.
          x2 -= sheet.GetColumnWidth(x1);
          y2 -= sheet.GetRowHeight(y1);

          ushort x3 = (ushort)Math.Min(sheet.FindColumnAtOffset(x1, x2, out curColWidth), maxColumn);
          ushort y3 = (ushort)Math.Min(sheet.FindRowAtOffset(y1, y2, out curRowHeight), maxRow);
          ushort dx2 = sheet.UnscaleColumnWidth(x3, curColWidth);
          ushort dy2 = sheet.UnscaleRowHeight(y3, curRowHeight);

          // 2-byte anchor flags plus four 2-byte column/offset and row/offset values give 18
          // bytes.
          const int SIZE_OF_FLAGS_AND_POSITION = 18;
          bw.Write(SIZE_OF_FLAGS_AND_POSITION);
          bw.Write((Int16)(ushort)m_shape.Anchor);
          bw.Write(x1);
          bw.Write(dx1);
          bw.Write(y1);
          bw.Write(dy1);
          bw.Write(x3);
          bw.Write(dx2);
          bw.Write(y3);
          bw.Write(dy2);
        }
        // Cell-anchored shapes end with an empty client-data record.
        if (!isBackground)
        {
          bw.Write((ushort)0x000);  // clientdata - rgb (all zeros)
          bw.Write((ushort)0xF011);
          bw.Write(0);
        }
      }
    }

    /// <summary>
    /// Maps a picture type to the instance value of the embedded picture header; type 1 and values
    /// above 7 throw ArgumentException. Within this class only 5 and 6 from GetBlipType reach it.
    /// </summary>
    internal static ushort GetBlipInstance(byte blipType)
    {
      switch (blipType)
      {
        case 0x00:
          return 0x0000;
        case 0x02:
          return 0x3d40;
        case 0x03:
          return 0x2160;
        case 0x04:
          return 0x5420;
        case 0x05:
          return 0x46a0;
        case 0x06:
          return 0x6e00;
        case 0x07:
          return 0x7a80;
        default:
          throw new System.ArgumentException();
      }
    }

    /// <summary>
    /// JPEG maps to 5; every other format maps to 6.
    /// </summary>
    internal static byte GetBlipType(ImageFormat fmt)
    {
      if (fmt == ImageFormat.Jpeg)
        return 5;
      else return 6;
    }

    /// <summary>
    /// Detects the image's format and encodes the image in that format.
    /// </summary>
    internal static byte[] GetImageBytes(GrapeCity.Documents.Drawing.Image img)
    {
      return EncodeImage(img, ImageEncoder.GetImageFormat(img));
    }

    internal static byte[] EncodeImage(GrapeCity.Documents.Drawing.Image img, ImageFormat fmt)
    {      
      return ImageEncoder.GetImageBytes(img, fmt);
    }

    #endregion
  }
}
