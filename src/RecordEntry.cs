/*
 * Holds one BIFF record as its type and raw bytes, plus a shape collection. Entries built from a
 * type and bytes are marked synthetic, and RecordSequence.WriteTo removes those after writing.
 */
using C1.Excel;

internal class RecordEntry
{
    public readonly WorksheetFunction RecordType;
    public readonly byte[] Data;
    public readonly bool IsSynthetic;
    public readonly ShapeCollection Shapes;

    internal RecordEntry(WorksheetFunction recId, byte[] data)
    {
        this.IsSynthetic = true;
        this.RecordType = recId;
        this.Data = data;
        Shapes = new ShapeCollection(null);
    }

    public RecordEntry(BiffReader rec)
    {
        this.IsSynthetic = false;
        this.RecordType = rec.RecordType;
        this.Data = rec.CopyRecordBytes();
        Shapes = new ShapeCollection(null);
    }
}
