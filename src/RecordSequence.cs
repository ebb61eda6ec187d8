/*
 * Keeps an ordered list of BIFF records with a Position cursor, used both to read drawing data and
 * to write it back. ReadRecords appends a record with its continuations. LoadShapes walks the list
 * through Current, MoveNext and the removal methods. InsertData splits oversized data into several
 * records, and WriteTo writes every entry before dropping the synthetic ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using C1.Excel;

/// <summary>
/// Represents list data when parsing Microsoft Office drawing.
/// </summary>
internal class RecordSequence : Collection<RecordEntry>
{
    private List<RecordEntry> listData;
    internal int Position;

    internal RecordSequence()
    {
        listData = new List<RecordEntry>();
    }

    public new RecordEntry this[int index]
    {
        get { return base[index]; }
        set { base[index] = value; }
    }

    internal void ReadRecord(BiffReader rec)
    {
        ReadRecords(rec, Int32.MaxValue);
    }

    internal void ReadRecords(BiffReader rec, int maxDataCount)
    {
        // The record is stored before looking ahead. If a BOF follows, this record and the one
        // before it are dropped and the reader runs to EOF, skipping the embedded substream. For
        // example, with 5 entries, indices 3 and 4 are removed.
        Add(new RecordEntry(rec));

        if (rec.PeekRecordType() == WorksheetFunction.Bof)
        {
            int cur = System.Math.Max(0, this.Count - 2);
            RemoveAt(cur);
            if (cur < this.Count)
                RemoveAt(cur);
            while (rec.RecordType != WorksheetFunction.Eof)
            {
                rec.LoadNextRecord();
            }
            return;
        }

        // Otherwise up to maxDataCount following Continue records are added as separate entries;
        // ReadRecord passes Int32.MaxValue and so takes all of them.
        int dataCount = 0;
        while (rec.PeekRecordType() == WorksheetFunction.Continue)
        {
            rec.LoadNextRecord();
            Add(new RecordEntry(rec));
            dataCount++;
            if (dataCount >= maxDataCount)
            {
                break;
            }
        }
    }

    internal void WriteTo(BiffWriter writer)
    {
        foreach (RecordEntry entry in this)
        {
            writer.BeginRecord(entry.RecordType);
            writer.WriteBytes(entry.Data);
            writer.EndRecord();
        }

        // remove records that were added for writing
        int i = 0;
        // Synthetic entries are removed after writing, so the sequence holds only records read
        // from the file. i advances only when nothing was removed at it.
        while (i < this.Count)
        {
            if (this[i].IsSynthetic)
            {
                RemoveAt(i);
            }
            else
            {
                i++;
            }
        }
    }

    internal RecordEntry Current
    {
        get
        {
            // MoveNext never checks bounds, so Position may run past the end. It then reads as
            // null, which ends walks such as LoadShapes.
            if (Position < 0 || Position >= Count)
            {
                return null;
            }
            return this[Position];
        }
    }

    internal RecordEntry Next
    {
        get
        {
            if (Position + 1 >= this.Count)
            {
                return null;
            }
            return this[this.Position + 1];
        }
    }

    internal RecordEntry MoveNext()
    {
        Position++;
        return Current;
    }

    internal void RemoveRecord(int index)
    {
        // Removes the record and every Continue right after it. Position stays where it was unless
        // it now lies past the end; then it moves to the last entry, or to -1 when the list is
        // empty.
        RemoveAt(index);

        while (index < Count)
        {
            if (this[index].RecordType != WorksheetFunction.Continue)
            {
                break;
            }
            RemoveAt(index);
        }

        if (Position >= Count)
        {
            Position = Count - 1;
        }
    }

    internal RecordEntry RemoveFromPosition()
    {
        // Walks back from Position, removing the later of two adjacent MsoDrawingGroup or
        // HFPicture entries and any Continue records. A Continue is kept only if its first four
        // bytes hold the header matching a following Obj or TxO. The first other record stops the
        // walk and is removed too. For example, [A, MsoDrawing, Continue, Continue] with Position
        // 3 leaves [A] with Position 1.
        int startIndex = Position;

        for (; startIndex > 0; --startIndex)
        {
            if (this[startIndex].RecordType == WorksheetFunction.MsoDrawingGroup && this[startIndex - 1].RecordType == WorksheetFunction.MsoDrawingGroup)
            {
                RemoveAt(startIndex);
                continue;
            }

            if (this[startIndex].RecordType == WorksheetFunction.HFPicture && this[startIndex - 1].RecordType == WorksheetFunction.HFPicture)
            {
                RemoveAt(startIndex);
                continue;
            }

            if (this[startIndex].RecordType == WorksheetFunction.Continue && startIndex + 1 < Count)
            {
                byte[] b = this[startIndex].Data;
                UInt32 recType = (((UInt32)(b[3]) << 24) + ((UInt32)(b[2]) << 16) + ((UInt32)(b[1]) << 8) + b[0]);
                if (this[startIndex + 1].RecordType == WorksheetFunction.Obj && recType == 0xF004000F)
                {
                    break;
                }
                if (this[startIndex + 1].RecordType == WorksheetFunction.TxO && recType == 0xF00D0000)
                {
                    break;
                }
            }
            else if (this[startIndex].RecordType != WorksheetFunction.Continue)
            {
                break;
            }

            RemoveAt(startIndex);
        }

        Position = startIndex;
        RemoveAt(Position);
        // Returns the record that moved into Position, or null at the end.
        return Current;
    }

    internal int FindInsertIndex(RecordEntry data)
    {
        // Finds data by reference. A null or missing entry gives Count, so the insertion appends.
        int end = this.Count;

        if (data == null)
        {
            return end;
        }

        for (int i = 0; i < end; ++i)
        {
            RecordEntry checkData = this[i];
            if ((object)checkData != (object)data)
            {
                continue;
            }
            if (!this.listData.Contains(checkData))
            {
                this.listData.Add(checkData);
            }
            end = i;
            break;
        }
        return end;
    }

    internal void InsertAfterType(WorksheetFunction recId, byte[] data, WorksheetFunction afterType)
    {
        RecordEntry before = null;

        // Locates the first record of afterType, then any run of that type and Continue records
        // after it. The new data goes before the record that follows, or at the end when there is
        // none or no match.
        for (int i = 0; i < this.Count; ++i)
        {
            RecordEntry entry = this[i];
            if (entry.RecordType == afterType)
            {
                // insert before the first record past the match and its continuations
                while (i + 1 < this.Count && (this[i + 1].RecordType == afterType || this[i + 1].RecordType == WorksheetFunction.Continue))
                    i++;
                before = i + 1 < this.Count ? this[i + 1] : null;
                break;
            }
        }

        InsertData(recId, data, before);
    }

    internal void InsertData(WorksheetFunction recId, byte[] data, RecordEntry before)
    {
        int idx = FindInsertIndex(before);
        // The cursor is left on the first inserted entry.
        Position = idx;

        int dataLength;
        // Data within MaxRecordLength becomes one synthetic entry; longer data is split into
        // consecutive chunks inserted in order.
        if (data.Length <= C1XLBook.MaxRecordLength)
        {
            Insert(idx, new RecordEntry(recId, data));
            return;
        }

        dataLength = data.Length;
        while (dataLength > 0)
        {
            using (MemoryStream stm = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(stm))
                {
                    int blockSize = System.Math.Min(C1XLBook.MaxRecordLength, dataLength);
                    if (dataLength != data.Length && recId == WorksheetFunction.HFPicture)
                    {
                        // future record header of a continued header/footer picture
                        bw.Write((UInt16)WorksheetFunction.HFPicture);
                        // Each HFPicture chunk after the first gets this 14-byte header in front
                        // of it and carries at most 8210 payload bytes.
                        bw.Write(0);
                        bw.Write(0);
                        bw.Write((UInt16)0);
                        bw.Write((UInt16)6);
                        blockSize = System.Math.Min(8210, dataLength);
                    }
                    byte[] buffer = new byte[blockSize];
                    Array.Copy(data, data.Length - dataLength, buffer, 0, buffer.Length);
                    bw.Write(buffer);
                    Insert(idx, new RecordEntry(recId, stm.ToArray()));

                    idx++;

                    // Types change after each chunk is inserted. For most types, every later chunk
                    // is a Continue. MsoDrawingGroup keeps its type for the second chunk too,
                    // because the test sees no consumed bytes on the first pass. HFPicture never
                    // changes. For example, MsoDrawingGroup data of 2.5 × MaxRecordLength gives
                    // MsoDrawingGroup, MsoDrawingGroup, Continue.
                    if (data.Length - dataLength > 0 || recId != WorksheetFunction.MsoDrawingGroup)
                    {
                        recId = (recId != WorksheetFunction.HFPicture) ? WorksheetFunction.Continue : recId;
                    }

                    dataLength -= blockSize;
                }
            }
        }
    }

    public object Clone()
    {
        // The copy shares the same entry objects and starts at Position 0.
        RecordSequence copy = new RecordSequence();
        foreach (RecordEntry data in this)
        {
            copy.Add(data);
        }

        return copy;
    }

    public byte[] GetCombinedData(int index)
    {
        // Joins the entry at index with every Continue entry right after it, such as a TxO and its
        // continuations; index must be in range.
        using (MemoryStream ms = new MemoryStream())
        {
            do
            {
                byte[] data = this[index].Data;
                ms.Write(data, 0, data.Length);

                index++;
            }
            while (index < Count && this[index].RecordType == WorksheetFunction.Continue);

            return ms.ToArray();
        }
    }
}
