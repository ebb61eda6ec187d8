/*
 * Reads and writes records of a binary spreadsheet stream, where each record is a 2-byte
 * little-endian type code, a 2-byte length and a body. BiffReader loads one record at a time into
 * a buffer, either from a raw stream or from an in-memory RecordSequence. Its typed reads pull in
 * the next record when the current body runs out. BiffWriter buffers each body between BeginRecord
 * and EndRecord, then emits the header followed by the body, and it splits long strings and byte
 * blocks into Continue records. FileHeader and IndexEntry use these two classes to read and write
 * a Bof record and a Style record, and both reader and writer report their position through
 * PositionEventArgs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using C1.Excel;

/// <summary>
/// Progress payload holding the current stream position and the limit it is measured against; both
/// are fixed at construction because the setters are private.
/// </summary>
internal class PositionEventArgs : EventArgs
{
  long _limit, _position;
  internal PositionEventArgs(long position, long limit)
  {
    _limit = limit;
    _position = position;
  }
  public long Limit
  {
    get { return _limit; }
    private set { _limit = value; }
  }
  public long Position
  {
    get { return _position; }
    private set { _position = value; }
  }
}

internal class BiffReader
{
  /// <summary>
  /// Source of raw records; it is null when the reader wraps a single record, and then
  /// LoadNextRecord reads nothing from it.
  /// </summary>
  internal Stream InputStream;
  /// <summary>
  /// Stream that the typed reads consume; it is replaced with a view over RecordBuffer each time a
  /// non-empty record is loaded.
  /// </summary>
  internal Stream RecordStream;
  internal ushort RecordTypeCode;
  internal short RecordLength;
  /// <summary>
  /// Reused across records and only reallocated when too small, so it can be longer than the
  /// current record; only the first RecordLength bytes are valid.
  /// </summary>
  internal byte[] RecordBuffer;
  internal RecordSequence Context;
  /// <summary>
  /// Total length used as the progress denominator; progress events are raised only when it is
  /// positive.
  /// </summary>
  internal long ProgressLimit;

  internal event TokenChangedHandler DeserializeProgress;

  internal BiffReader(Stream stream, long length = -1)
  {
    // At first the raw stream doubles as the record stream, so reads work on it until
    // LoadNextRecord swaps in a record buffer.
    InputStream = RecordStream = stream;
    ProgressLimit = length;
  }
  internal BiffReader(Stream stream, WorksheetFunction recordType)
  {
    // With no InputStream and no Context, LoadNextRecord returns without changes, so reads are
    // confined to this one record.
    RecordStream = stream;
    RecordTypeCode = (ushort)recordType;
    RecordLength = (short)stream.Length;
  }
  internal BiffReader(Stream stream, RecordSequence context)
  {
    RecordStream = stream;
    Context = context;
    RecordTypeCode = (ushort)context.Current.RecordType;
    RecordLength = (short)stream.Length;
  }
  internal void LoadNextRecord()
  {
    // In-memory path: the record comes from the sequence, and InputStream is not touched.
    if (Context != null) // from memory
    {
      var rec = Context.MoveNext();
      RecordTypeCode = (ushort)rec.RecordType;
      if (RecordTypeCode == (ushort)WorksheetFunction.HFPicture)
      {
        // For this record type, the first 14 bytes of the stored data are dropped and the rest
        // becomes the body; Math.Max keeps the length at zero for shorter data.
        RecordLength = (short)Math.Max(0, rec.Data.Length - 14);
        RecordBuffer = new byte[RecordLength];
        Array.Copy(rec.Data, 14, RecordBuffer, 0, RecordLength);
      }
      else
      {
        RecordBuffer = rec.Data;
        RecordLength = (short)RecordBuffer.Length;
      }
      RecordStream = new MemoryStream(RecordBuffer, 0, RecordLength);
      return;
    }
    if (InputStream == null)
      return;

    // The header is read low byte first; for example, bytes 0x34 0x12 0x10 0x00 give type 0x1234
    // and length 16.
    RecordTypeCode = (ushort)(InputStream.ReadByte() + (InputStream.ReadByte() << 8));
    RecordLength = (short)(InputStream.ReadByte() + (InputStream.ReadByte() << 8));
    // On a zero-length record, the buffer and RecordStream are left as they were and no progress
    // event fires.
    if (RecordLength > 0)
    {
      if (RecordBuffer == null || RecordBuffer.Length < RecordLength)
        RecordBuffer = new byte[RecordLength];
      InputStream.Read(RecordBuffer, 0, RecordLength);
      RecordStream = new MemoryStream(RecordBuffer, 0, RecordLength);
      if (DeserializeProgress != null && ProgressLimit > 0)
        DeserializeProgress(this, new PositionEventArgs(InputStream.Position, ProgressLimit));
    }
  }
  internal byte[] CopyRecordBytes()
  {
    var bytes = new byte[RecordLength];
    // Copies only RecordLength bytes, because RecordBuffer may be longer than the current record.
    Array.Copy(RecordBuffer, bytes, bytes.Length);
    return bytes;
  }
  /// <summary>
  /// Peeks the type of the next record.
  /// </summary>
  /// <returns>RecordType of the next record in the stream.</returns>
  /// <remarks>Use the method when reading the spreadsheet bytes to peek the next record type and change the behavior of reading the stream accordingly.</remarks>
  internal WorksheetFunction PeekRecordType()
  {
    if (Context != null)
    {
      // The sequence position is saved and restored so that peeking does not consume the record;
      // running past the end reports Bof.
      int pos = Context.Position;
      var rec = Context.MoveNext();
      Context.Position = pos;
      if (rec == null)
        return WorksheetFunction.Bof;
      return rec.RecordType;
    }
    ushort code = (ushort)(InputStream.ReadByte() + (InputStream.ReadByte() << 8));
    // Steps back over the two type bytes, which requires InputStream to be seekable.
    InputStream.Position -= 2; // move back
    return (WorksheetFunction)code;
  }
  internal WorksheetFunction RecordType
  {
    get
    {
      return (WorksheetFunction)RecordTypeCode;
    }
  }
  internal short RecordSize
  {
    get { return RecordLength; }
  }
  internal long StreamPosition
  {
    get { return RecordStream.Position; }
    set { RecordStream.Position = value; }
  }
  internal short RemainingBytes
  {
    get
    {
      // Floors at zero so that a position past the record end reports no bytes left instead of a
      // negative count.
      return (short)Math.Max(0L, (long)RecordLength - RecordStream.Position);
    }
  }
  internal byte ReadByte()
  {
    // Loads the next record when the current one is used up, so single-byte reads cross record
    // boundaries.
    if (RecordSize - StreamPosition < 1)
      LoadNextRecord();
    return (byte)RecordStream.ReadByte();
  }

  internal byte[] ReadBytes(int count)
  {
    return ReadBytesSpanning(count, true);
  }
  /// <summary>
  /// Collects count bytes starting from the current record. When nextRecord is true, it keeps
  /// loading records until count is met or a zero-length record appears; for example, 10 bytes with
  /// 4 remaining take 4 here and 6 from the next record. When nextRecord is false, it returns only
  /// what the current record holds.
  /// </summary>
  internal byte[] ReadBytesSpanning(int count, bool nextRecord)
  {
    if (count <= 0)
      return new byte[0];
    using (MemoryStream mem = new MemoryStream(Math.Min(count, C1XLBook.MaxRecordLength)))
    {
      byte[] buffer = new byte[Math.Min(count, (int)short.MaxValue)];
      while (true)
      {
        // RemainingBytes is at most short.MaxValue, which is why the scratch buffer never needs to
        // be larger than that.
        int c = Math.Min(count, RemainingBytes);
        RecordStream.Read(buffer, 0, c);
        mem.Write(buffer, 0, c);
        count -= c;
        if (count <= 0 || !nextRecord)
          break;
        LoadNextRecord();
        if (RecordLength <= 0)
          break;
      }
      return mem.ToArray();
    }
  }

  internal short ReadInt16()
  {
    // BinaryReader decodes little-endian, matching the byte order of the record data; the same
    // holds for the other fixed-size reads below.
    using (MemoryStream mem = new MemoryStream(ReadBytes(2)))
    {
      using (BinaryReader reader = new BinaryReader(mem))
      {
        return reader.ReadInt16();
      }
    }
  }

  internal int ReadInt32()
  {
    using (MemoryStream mem = new MemoryStream(ReadBytes(4)))
    {
      using (BinaryReader reader = new BinaryReader(mem))
      {
        return reader.ReadInt32();
      }
    }
  }

  internal ushort ReadUInt16()
  {
    using (MemoryStream mem = new MemoryStream(ReadBytes(2)))
    {
      using (BinaryReader reader = new BinaryReader(mem))
      {
        return reader.ReadUInt16();
      }
    }
  }
  internal uint ReadUInt32()
  {
    using (MemoryStream mem = new MemoryStream(ReadBytes(4)))
    {
      using (BinaryReader reader = new BinaryReader(mem))
      {
        return reader.ReadUInt32();
      }
    }
  }

  internal double ReadDouble()
  {
    using (MemoryStream mem = new MemoryStream(ReadBytes(8)))
    {
      using (BinaryReader reader = new BinaryReader(mem))
      {
        return reader.ReadDouble();
      }
    }
  }
  internal double ReadRk()
  {
    return DecodeRk(ReadInt32());
  }
  internal string ReadString()
  {
    return GetString(null, false);
  }
  internal string ReadFlaggedString(bool firstByteLen)
  {
    return GetString(null, firstByteLen);
  }
  internal string ReadStringOfLength(int len)
  {
    return GetString(null, false, len);
  }
  internal string ReadStringWithBook(C1XLBook book)
  {
    return GetString(book, false);
  }
  internal ushort ReadIndex()
  {
    return ReadUInt16();
  }

  string GetString(C1XLBook book, bool firstByteLen, int strLen = -1)
  {
    // An empty record yields an empty string without reading anything.
    if (RecordLength == 0)
      return string.Empty;
    if (strLen < 0)
    {
      // A length of zero at the very end of the record also means an empty string, and in that
      // case no option byte follows.
      strLen = firstByteLen ? ReadByte() : ReadUInt16();
      if (strLen == 0 && RecordSize == StreamPosition)
        return string.Empty;
    }
    // Bit 0x01 selects two bytes per character, 0x04 adds a 32-bit count of trailing phonetic
    // bytes, and 0x08 adds a 16-bit run count.
    byte optionFlag = ReadByte();
    bool isUCS2 = (optionFlag & 0x01) != 0;
    bool isFarEastOption = (optionFlag & 0x04) != 0;
    bool isRichTextOption = (optionFlag & 0x08) != 0;
    int runCount = isRichTextOption ? ReadUInt16() : 0;
    int extCount = isFarEastOption ? ReadInt32() : 0;

    string str = DecodeString(isUCS2, strLen);
    // DecodeString stops at the record end, so a short result means the text continues in the next
    // record. The recursive call receives the remaining character count, skips the length prefix,
    // and reads that record's own option byte.
    if (str.Length < strLen) // more after this current record, read next record
    {
      LoadNextRecord();
      if (RecordLength > 0)
        str += GetString(book, firstByteLen, strLen - str.Length);
    }
    if (runCount > 0 && book != null)
    {
      // Each run is a pair of 16-bit values added to FontIndexes, and the converter's Rtf output
      // replaces the plain text; this happens only when a book is supplied.
      var rstr = new RtfConverter(book);
      // formats data
      for (int i = 0; i < runCount; ++i)
        rstr.FontIndexes.Add(ReadUInt16(), ReadUInt16());

      // Update original string
      rstr.PlainText = str;
      str = rstr.Rtf;
    }
    // ignore the phonetic text ExtRst
    if (extCount > 0)
      ReadBytes(extCount);

    return str;
  }
  internal string DecodeString(bool isUCS2, int strLen)
  {
    // Two bytes per character in UCS-2, so for example 5 characters read 10 bytes.
    int len = isUCS2 ? (2 * strLen) : strLen;
    var strBytes = ReadBytesSpanning(len, false); // Spec: Cannot be continued on next record
    if (isUCS2)
      return System.Text.Encoding.Unicode.GetString(strBytes);
    else
    {
      // Compressed text stores one byte per character, and each byte becomes the char with that
      // same code (0 to 255).
      var sb = new System.Text.StringBuilder(strBytes.Length);
      for (int i = 0; i < strBytes.Length; i++)
        sb.Append((char)strBytes[i]);
      return sb.ToString();
    }
  }
  /// <summary>
  /// If bit 0x02 is set, the value is the integer in the upper 30 bits. Otherwise, those bits with
  /// the low two cleared form the upper half of a double whose lower half is zero. If bit 0x01 is
  /// set, the result is divided by 100. For example, 15 gives 15 &gt;&gt; 2 = 3, then 0.03.
  /// </summary>
  internal static double DecodeRk(int rkInt)
  {
    double result = 0;

    if ((rkInt & 0x02) != 0)
    {
      result = rkInt >> 2;
    }
    else
    {
      using (MemoryStream ms = new MemoryStream())
      {
        BinaryWriter w = new BinaryWriter(ms);
        // BinaryWriter writes little-endian, so the zero int fills the low 32 bits of the double
        // and the masked value fills the high 32 bits.
        w.Write(0);
        w.Write(rkInt & unchecked((int)0xfffffffc));
        ms.Position = 0;
        result = new BinaryReader(ms).ReadDouble();
      }
    }
    if ((rkInt & 0x01) != 0)
    {
      result /= 100;
    }
    return result;
  }
}

internal class BiffWriter
{
  internal Stream OutputStream;
  /// <summary>
  /// Buffer for the record being built; it is null outside a BeginRecord/EndRecord pair, so writes
  /// must happen between those two calls.
  /// </summary>
  internal BinaryWriter RecordWriter;
  internal ushort RecordTypeCode;
  internal long ProgressLimit;

  internal event TokenChangedHandler SerializeProgress;

  internal BiffWriter(Stream stream, long length = -1)
  {
    ProgressLimit = length;
    OutputStream = stream;
  }
  internal void BeginRecord(WorksheetFunction recType)
  {
    MemoryStream mem = new MemoryStream();
    this.RecordWriter = new BinaryWriter(mem);
    RecordTypeCode = (ushort)recType;
  }
  internal void EndRecord()
  {
    // Emits the type and then the body length, each low byte first, followed by the buffered body;
    // only the low 16 bits of the length are written.
    MemoryStream mem = RecordWriter.BaseStream as MemoryStream;
    var bytes = mem.ToArray();
    OutputStream.WriteByte((byte)(RecordTypeCode & 0xff));
    OutputStream.WriteByte((byte)(RecordTypeCode >> 8));
    OutputStream.WriteByte((byte)(bytes.Length & 0xff));
    OutputStream.WriteByte((byte)(bytes.Length >> 8));
    OutputStream.Write(bytes, 0, bytes.Length);

    RecordWriter = null;
    mem.Dispose();
    if (SerializeProgress != null)
    {
      var ep = ProgressLimit;
      // Without a known total, the limit is set 16384 bytes past the current position, so the
      // reported position stays below the limit.
      if (ep <= 0)
        ep = OutputStream.Position + 16384L;
      SerializeProgress(this, new PositionEventArgs(OutputStream.Position, ep));
    }
  }

  internal void WriteByte(byte value)
  {
    RecordWriter.Write(value);
  }
  internal void WriteBytes(byte[] value)
  {
    RecordWriter.Write(value);
  }
  internal void WriteByteRange(byte[] bytes, int offset, int count)
  {
    RecordWriter.Write(bytes, offset, count);
  }
  internal void WriteInt16(short value)
  {
    RecordWriter.Write(value);
  }
  internal void WriteInt32(int value)
  {
    RecordWriter.Write(value);
  }
  internal void WriteUInt16(ushort value)
  {
    RecordWriter.Write(value);
  }
  internal void WriteUInt32(uint value)
  {
    RecordWriter.Write(value);
  }
  internal void WriteDouble(double value)
  {
    RecordWriter.Write(value);
  }
  internal void WriteString(string value)
  {
    PutString(null/*book*/, value, false);
  }
  internal void WriteShortString(string value)
  {
    PutString(null/*book*/, value, true);
  }
  internal void WriteValue(C1XLBook book, object value)
  {
    PutString(book, value, false);
  }
  /// <summary>
  /// Writes bytes into the open record and then into Continue records. The first chunk is adjusted
  /// by 8 minus the bytes already buffered, and each later chunk holds up to MaxRecordLength minus
  /// offset bytes. The last record is left open for the caller's EndRecord.
  /// </summary>
  internal void WriteChunked(byte[] bytes, int offset)
  {
    var bufSize = C1XLBook.MaxRecordLength - offset;
    int startIdx = 0;
    while (startIdx < bytes.Length)
    {
      var chunk = Math.Min(bytes.Length - startIdx, bufSize);
      if (startIdx > 0)
      { // new record, no extra value
        EndRecord();
        BeginRecord(WorksheetFunction.Continue);
      }
      else
        chunk += 8 - (int)RecordWriter.BaseStream.Position; // fill full block if writing the first chunk
      RecordWriter.Write(bytes, startIdx, chunk);
      startIdx += chunk;
    }
  }
  /// <summary>
  /// Writes a length prefix, an option byte, an optional run count, the text bytes and then the run
  /// pairs. Rich text takes its plain text and font runs from RtfConverter, and an empty rich text
  /// becomes a single space. Text is cut to 32767 characters.
  /// </summary>
  void PutString(C1XLBook book, object value, bool firstByteLen)
  {
    string s;
    var dict = new Dictionary<int, int>();
    var xlstr = value as RtfConverter;
    if (xlstr != null)
    {
      s = xlstr.PlainText;
      dict = xlstr.FontIndexes;
      if (s.Length == 0)
        s = " ";
    }
    else
      s = value as string;

    if (s.Length > 32767)
      s = s.Substring(0, 32767);
    bool noUnicode;
    var strBytes = ConvertStringToExcelStringBytes(s, false, out noUnicode);
    int totalReqLen = strBytes.Length + 1 // Byte (string option byte)
      + (strBytes.Length == 0 ? 0 : firstByteLen ? 1 : 2);      // String length
    // If the length, option byte and body would push the buffered record past 8214 bytes, a
    // Continue record is started first, so the length prefix and at least the start of the text
    // are written together.
    if ((int)RecordWriter.BaseStream.Length + totalReqLen > 8214)
    {
      EndRecord();
      BeginRecord(WorksheetFunction.Continue);
    }
    // length
    if (firstByteLen)
      RecordWriter.Write((byte)s.Length);
    else
      RecordWriter.Write((short)s.Length);

    // record continue within strings
    int chunkSize = 8214;
    int startIdx = 0;
    // Bodies over 8214 bytes are split, and each later chunk goes into a new Continue record with
    // its own option byte; for example, 10000 bytes are written as 8214 and then 1786.
    while (startIdx < strBytes.Length || startIdx == 0) // an empty string still has its option byte
    {
      if (startIdx > 0)
      {
        EndRecord();
        BeginRecord(WorksheetFunction.Continue);
      }
      int length = Math.Min(chunkSize, strBytes.Length - startIdx);
      // flags
      byte option = (byte)(noUnicode ? 0x00 : 0x01);
      if (dict.Count > 0)
        option = (byte)(option | 0x08);
      RecordWriter.Write(option);
      // write rich text header
      if (dict.Count > 0)
        RecordWriter.Write((ushort)dict.Count); // formatting runs count
      // write string body
      RecordWriter.Write(strBytes, startIdx, length);
      startIdx += chunkSize;
    }
    // write format data
    if (dict.Count > 0)
    {
      // Each run is written as its key and value truncated to 16 bits, after the last text chunk.
      foreach (var key in dict.Keys)
      {
        RecordWriter.Write((ushort)key);
        RecordWriter.Write((ushort)dict[key]);
      }
    }
  }
  /// <summary>
  /// Uses one byte per character only when the string is not forced to UCS-2 and every UTF-16 unit
  /// has a zero high byte that matches its truncated byte. For example, "Aé" becomes 0x41 0xE9,
  /// while "A€" stays as 4 UTF-16 bytes.
  /// </summary>
  static byte[] ConvertStringToExcelStringBytes(string str, bool forceUCS2, out bool noUnicode)
  {
    var strBytesU = System.Text.Encoding.Unicode.GetBytes(str);
    var strBytesA = new byte[str.Length];
    for (int i = 0; i < str.Length; i++)
      strBytesA[i] = (byte)str[i];

    noUnicode = false;
    if (forceUCS2 == false && strBytesU.Length == (2 * strBytesA.Length))
    {
      noUnicode = true;
      for (int i = 0; i < strBytesA.Length; i++)
      {
        if (strBytesU[2 * i] != strBytesA[i] || strBytesU[2 * i + 1] != 0)
        {
          noUnicode = false;
          break;
        }
      }
    }
    return noUnicode ? strBytesA : strBytesU;
  }
  internal static bool CanCompress(string str)
  {
    bool noUnicode;
    ConvertStringToExcelStringBytes(str, false, out noUnicode);
    return noUnicode;
  }
  /// <summary>
  /// Writes only the encoded text bytes; the caller must supply any length prefix and option flag.
  /// </summary>
  internal void WriteEncodedString(string str, bool forceUCS2)
  {
    bool noUnicode;
    var realBytes = ConvertStringToExcelStringBytes(str, forceUCS2, out noUnicode);
    RecordWriter.Write(realBytes, 0, realBytes.Length);
  }
}

internal class FileHeader
{
  short _version;
  short _kind;
  short _build;
  short _year;
  uint _historyFlags;
  uint _lowestVersion;

  /// <summary>
  /// Defaults for a new Bof record: version 0x600, the given kind, and fixed build, year, history
  /// and lowest-version values.
  /// </summary>
  internal FileHeader(ColumnFlags kind)
  {
    _version = 0x600;
    _kind = (short)kind;
    _build = 3515;
    _year = 1996;
    _historyFlags = 16577u;
    _lowestVersion = 262u;
  }
  internal FileHeader(BiffReader reader)
  {
    _version = reader.ReadInt16();
    _kind = reader.ReadInt16();
    // Build and year are read only when the record is at least 4 bytes long, and the two 32-bit
    // fields only when it is at least 16; fields that are not read stay zero.
    if (reader.RecordLength >= 4)
    {
      _build = reader.ReadInt16();
      _year = reader.ReadInt16();
    }
    if (reader.RecordLength >= 16)
    {
      _historyFlags = reader.ReadUInt32();
      _lowestVersion = reader.ReadUInt32();
    }
  }
  internal void WriteTo(BiffWriter writer)
  {
    // Always writes all six fields, which makes a 16-byte Bof body.
    writer.BeginRecord(WorksheetFunction.Bof);
    writer.WriteInt16(_version);
    writer.WriteInt16(_kind);
    writer.WriteInt16(_build);
    writer.WriteInt16(_year);
    writer.WriteUInt32(_historyFlags);
    writer.WriteUInt32(_lowestVersion);
    writer.EndRecord();
  }
  internal ColumnFlags Kind
  {
    get { return (ColumnFlags)_kind; }
  }
  internal bool IsBiff8
  {
    // True only when the version read or set equals 0x600.
    get { return _version == 0x600; }
  }
}

internal class IndexEntry
{
  internal ushort Index;
  internal byte Level;
  internal byte Flags;

  /// <summary>
  /// Reads a 16-bit index followed by one level byte and one flags byte, the same 4-byte layout
  /// that WriteTo emits as a Style record.
  /// </summary>
  internal IndexEntry(BiffReader reader)
  {
    Index = reader.ReadIndex();
    this.Level = reader.ReadByte();
    this.Flags = reader.ReadByte();
  }
  internal IndexEntry(uint index, int level, int flags)
  {
    // Casting to ushort keeps only the low 16 bits of the index.
    Index = (ushort)index;
    this.Level = (byte)level;
    this.Flags = (byte)flags;
  }
  internal void WriteTo(BiffWriter writer)
  {
    writer.BeginRecord(WorksheetFunction.Style);
    writer.WriteUInt16(this.Index);
    writer.WriteByte(this.Level);
    writer.WriteByte(this.Flags);
    writer.EndRecord();
  }
}
