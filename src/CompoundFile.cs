/*
 * Reads and writes a sector-based compound file: a 512-byte header, then 512-byte sectors linked
 * through a FAT, with a directory of 128-byte entries and a mini stream of 64-byte segments for
 * streams under 4096 bytes. Loading parses the header, builds the whole FAT in memory from the
 * sectors the header and the DIFAT chain list, and reads the MiniFAT and directory chains. It then
 * has the entry collection number every entry. Entry contents are read lazily from the base stream
 * through _fatData and _miniFatData. Saving first runs CreateHeader, which lays out every sector
 * id and rebuilds both tables, and only then writes the parts in that same order. After that it
 * re-points entry views onto the saved stream.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Owns _baseStream and the FAT and MiniFAT buffers that every entry's lazy content loading reads
/// through. Disposing goes through Close, so _leaveStreamOpen decides whether the stream is closed.
/// </summary>
internal class CompoundFile : IDisposable
{
    #region fields and constants

    /// <summary>
    /// Sector size in bytes. The header takes the first 512-byte block, so sector n starts at byte
    /// 512 * (1 + n); for example sector 3 starts at byte 2048.
    /// </summary>
    private const int GeneralSegmentSize = 512;
    /// <summary>
    /// Segment size inside the mini stream. Streams below 4096 bytes (see IsLarge) are stored as
    /// chains of these segments.
    /// </summary>
    private const int MiniSegmentSize = 64;
    /// <summary>
    /// Directory slot size: four slots fit in one sector.
    /// </summary>
    private const int DIRECTORY_ENTRY_SIZE = 128;
    /// <summary>
    /// Growth step for the sector id array that TakeChain fills.
    /// </summary>
    private const int SectorArrayLengthStep = 20;
    /// <summary>
    /// Byte offsets of int32 fields in the 512-byte header. Load, LoadAsync and CreateHeader all
    /// use these same offsets, so reading and writing stay in step.
    /// </summary>
    private const int FATSectorCount_OFFSET = 44;
    private const int FirstMiniFATSector_OFFSET = 60;
    private const int FirstDirectorySector_OFFSET = 48;
    private const int FirstDIFATSector_OFFSET = 68;
    private const int DIFATSectorCount_OFFSET = 72;
    /// <summary>
    /// Start of the header's list of FAT sector ids. It holds 109 int32 slots that run to the end
    /// of the header (76 + 109 * 4 = 512).
    /// </summary>
    private const int DIFAT_FAT_ENTRIES_OFFSET = 76;
    /// <summary>
    /// Name that the Root property looks up first, compared without regard to case.
    /// </summary>
    internal const string RootEntryName = "Root Entry";

    /// <summary>
    /// When true, Close leaves _baseStream open because the caller owns it. It is set by the stream
    /// constructor, by LoadAsync(Stream) and after a save adopts a stream. It is cleared again for
    /// file streams this class opened itself.
    /// </summary>
    private bool _leaveStreamOpen;
    /// <summary>
    /// Source of lazily loaded entry content. It stays null until a load, and Content returns null
    /// for unloaded entries while it is null.
    /// </summary>
    private Stream _baseStream;
    private int _fatSectorCount; //total number of sectors allocated for File Allocation Table
    private int _DIFATSectorCount; //number of sectors comprising DIFAT
    private int _firstDIFATSector; //Contains Sector Sec ID of first sector of DIFAT chain
    private int _firstMiniFATSector; //SecID of first sector of the MiniFAT chain, -2 if no MiniFAT allocated
    private int _firstDirectorySector; //First SecID of directory chain
    /// <summary>
    /// On load this holds the first id in the header's FAT list. CreateHeader replaces it with the
    /// id just after the large stream data and the DIFAT sectors.
    /// </summary>
    private int _firstFATSector; //First SecID of the FAT
    /// <summary>
    /// Whole FAT as little-endian int32 entries; entry n sits at byte n * 4 and holds the sector
    /// that follows n, with -2 ending a chain. Lazy content loading follows it, so it must describe
    /// the file in _baseStream until CreateHeader rebuilds it.
    /// </summary>
    private byte[] _fatData; // FAT data
    /// <summary>
    /// MiniFAT in the same layout, indexed by 64-byte mini segment. It stays null when the loaded
    /// file has no MiniFAT chain.
    /// </summary>
    private byte[] _miniFatData; // MiniFAT data
    private DirectoryEntryCollection _entries;

    /// <summary>
    /// Eight bytes that every loaded header must begin with and every written header starts with.
    /// </summary>
    private static readonly byte[] HEADER_SIGNATURE =
    {
        0xD0,
        0xCF,
        0x11,
        0xE0,
        0xA1,
        0xB1,
        0x1A,
        0xE1
    }; //Magic Signature for document

    #endregion

    #region constructors

    /// <summary>
    /// Starts empty, with every first-sector field at -2, the value the chain code treats as no
    /// chain.
    /// </summary>
    public CompoundFile()
    {
        _entries = new DirectoryEntryCollection(this);

        _firstDIFATSector = _firstFATSector = _firstMiniFATSector = _firstDirectorySector = -2;
    }

    /// <summary>
    /// Sets the flag before loading so that Close never closes the caller's stream. A malformed
    /// file throws FormatException through Check.
    /// </summary>
    public CompoundFile(Stream stream) : this()
    {
        _leaveStreamOpen = true;
        Load(stream);
    }

    /// <summary>
    /// The flag stays false here, so the file stream that Load opens is closed by Close.
    /// </summary>
    public CompoundFile(string filePath) : this()
    {
        Load(filePath);
    }

    /// <summary>
    /// Explicit implementation, so disposal honours _leaveStreamOpen through Close.
    /// </summary>
    void System.IDisposable.Dispose()
    {
        Close();
    }
    #endregion

    #region object model

    public DirectoryEntryCollection Entries
    {
        get { return _entries; }
    }

    public virtual void OnOpened()
    {
    }

    /// <summary>
    /// Add only renumbers Sids while RefreshOrdering runs, so the new entry keeps Sid -1 until
    /// Refresh or RefreshOrdering is called. Adding a RootStorage entry to a non-empty collection
    /// throws.
    /// </summary>
    public DirectoryEntry AddEntry(string name, SelectionKind kind)
    {
        DirectoryEntry entry = new DirectoryEntry(this, name, kind);
        _entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// CreateHeader and Write fetch entries by Sid from 0 to Count - 1, so every entry needs a Sid
    /// from Refresh or RefreshOrdering before saving.
    /// </summary>
    public virtual void Save(Stream stream)
    {
        Write(stream);
    }

    public virtual void Save(string filePath)
    {
        Write(filePath);
    }

    /// <summary>
    /// _baseStream is nulled in both cases. Entries whose content was never loaded then report null
    /// Content, while SubStream views already handed out keep their stream reference.
    /// </summary>
    public virtual void Close()
    {
        if (_baseStream != null && !_leaveStreamOpen)
        {
            _baseStream.Close();
        }
        _baseStream = null;
    }

    /// <summary>
    /// Rounds bytes / segmentSize up in long arithmetic before narrowing to int. For example 1025
    /// bytes at 512 gives 1 + 1024 / 512 = 3, 512 gives 1 and 0 gives 0.
    /// </summary>
    public static int CeilingDivide(long bytes, int segmentSize)
    {
        if (bytes != 0L)
            return (int)(1L + (bytes - 1L) / segmentSize);
        return 0;
    }
    #endregion

    #region reading

    /// <summary>
    /// Opens the file read-only with shared read and write. The flag is cleared only after the
    /// load, because LoadAsync(Stream) sets it to true at its start.
    /// </summary>
    internal async Task LoadAsync(string filePath)
    {
        var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        await LoadAsync(stream);
        _leaveStreamOpen = false; // our own file stream is closed with the document
    }

    /// <summary>
    /// Async twin of Load(Stream) with the same header parsing and FAT assembly, using awaited
    /// reads. ReadEntries at the end, with its chain reads, still runs synchronously.
    /// </summary>
    internal async Task LoadAsync(Stream stream)
    {
        _leaveStreamOpen = true; // as the constructor taking a stream: the caller's stream stays open
        if (_baseStream != null)
            _baseStream.Close();

        _baseStream = stream;
        // A stream that cannot seek is read from its current position, but the sector reads below
        // assign Position.
        if (_baseStream.CanSeek)
            _baseStream.Seek(0L, SeekOrigin.Begin);

        byte[] dataArray = new byte[GeneralSegmentSize];
        // A short read of the 512-byte header fails Check and throws FormatException.
        Check(await _baseStream.ReadAsync(dataArray, 0, GeneralSegmentSize) == GeneralSegmentSize);

        for (int id = 0; id < HEADER_SIGNATURE.Length; id++)
        {
            Check(dataArray[id] == HEADER_SIGNATURE[id]);
        }

        // Write offset into _fatData. Each FAT sector read adds 512 bytes, so after n sectors it
        // equals n * 512.
        int read1 = 0;
        using (MemoryStream memoryStream = new MemoryStream(dataArray))
        using (BinaryReader memoryReader = new BinaryReader(memoryStream))
        {
            memoryStream.Position = FATSectorCount_OFFSET;
            _fatSectorCount = memoryReader.ReadInt32();

            memoryStream.Position = DIFATSectorCount_OFFSET;
            _DIFATSectorCount = memoryReader.ReadInt32();

            memoryStream.Position = FirstDIFATSector_OFFSET;
            _firstDIFATSector = memoryReader.ReadInt32();

            memoryStream.Position = FirstMiniFATSector_OFFSET;
            _firstMiniFATSector = memoryReader.ReadInt32();

            memoryStream.Position = FirstDirectorySector_OFFSET;
            _firstDirectorySector = memoryReader.ReadInt32();

            memoryStream.Position = DIFAT_FAT_ENTRIES_OFFSET;
            _firstFATSector = memoryReader.ReadInt32();

            // Sized from the header count. FAT sectors are copied in the order they are listed,
            // which joins them into one table indexed by sector id.
            _fatData = new byte[_fatSectorCount * GeneralSegmentSize];

            // The header lists at most 109 FAT sectors. For example, with 120 FAT sectors, 109 are
            // read here and 11 through the DIFAT chain below.
            int num = Math.Min(_fatSectorCount, 109);
            int fsId;
            for (int i = 0; i < num; i++)
            {
                memoryStream.Position = DIFAT_FAT_ENTRIES_OFFSET + i * 4;
                fsId = memoryReader.ReadInt32();
                _baseStream.Position = GeneralSegmentSize * (1 + fsId);
                Check(await _baseStream.ReadAsync(_fatData, read1, GeneralSegmentSize) == GeneralSegmentSize);
                read1 += GeneralSegmentSize;
            }

            // dataArray now holds each DIFAT sector in turn, and memoryReader reads through it.
            // That overwrites the header bytes, which is why every header field was read before
            // this point.
            fsId = _firstDIFATSector;
            for (int i = 0; i < _DIFATSectorCount; i++)
            {
                _baseStream.Position = GeneralSegmentSize * (1 + fsId);
                Check(await _baseStream.ReadAsync(dataArray, 0, GeneralSegmentSize) == GeneralSegmentSize);
                // A DIFAT sector carries up to 127 FAT sector ids in its first 508 bytes. A
                // negative id ends the list early.
                for (int j = 0; j < 127; j++)
                {
                    memoryStream.Position = j * 4;
                    int sectorId = memoryReader.ReadInt32();
                    if (sectorId < 0)
                    {
                        break;
                    }
                    _baseStream.Position = GeneralSegmentSize * (1 + sectorId);
                    Check(await _baseStream.ReadAsync(_fatData, read1, GeneralSegmentSize) == GeneralSegmentSize);
                    read1 += GeneralSegmentSize;
                }
                // The last int32 of the DIFAT sector is the id of the next DIFAT sector.
                memoryStream.Position = 508;
                fsId = memoryReader.ReadInt32();
            }
        }
        ReadEntries();
    }

    /// <summary>
    /// Opens the file read-only with shared read and write. Whether Close later closes it depends
    /// on _leaveStreamOpen, which this method does not change.
    /// </summary>
    private void Load(string filePath)
    {
        FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Load(stream);
    }

    /// <summary>
    /// Replaces any current base stream, closing it, and parses the header, then the FAT, then the
    /// directory. A Check failure throws FormatException part way through, with the fields read up
    /// to that point already replaced.
    /// </summary>
    private void Load(Stream stream)
    {
        if (_baseStream != null)
            _baseStream.Close();

        _baseStream = stream;
        // Rewinds seekable streams so the header is read from byte 0. Later sector reads set
        // Position directly, which a stream that cannot seek does not allow.
        if (_baseStream.CanSeek)
            _baseStream.Seek(0L, SeekOrigin.Begin);

        byte[] dataArray = new byte[GeneralSegmentSize];
        // The header must be read in full; a shorter read throws FormatException.
        Check(_baseStream.Read(dataArray, 0, GeneralSegmentSize) == GeneralSegmentSize);

        for (int id = 0; id < HEADER_SIGNATURE.Length; id++)
        {
            // Every signature byte must match, or FormatException is thrown.
            Check(dataArray[id] == HEADER_SIGNATURE[id]);
        }

        int read1 = 0;
        using (MemoryStream memoryStream = new MemoryStream(dataArray))
        using (BinaryReader memoryReader = new BinaryReader(memoryStream))
        {
            memoryStream.Position = FATSectorCount_OFFSET;
            _fatSectorCount = memoryReader.ReadInt32();

            memoryStream.Position = DIFATSectorCount_OFFSET;
            _DIFATSectorCount = memoryReader.ReadInt32();

            memoryStream.Position = FirstDIFATSector_OFFSET;
            _firstDIFATSector = memoryReader.ReadInt32();

            memoryStream.Position = FirstMiniFATSector_OFFSET;
            _firstMiniFATSector = memoryReader.ReadInt32();

            memoryStream.Position = FirstDirectorySector_OFFSET;
            _firstDirectorySector = memoryReader.ReadInt32();

            memoryStream.Position = DIFAT_FAT_ENTRIES_OFFSET;
            // Only the first FAT id listed in the header is kept in this field. The loop below
            // reads all listed ids.
            _firstFATSector = memoryReader.ReadInt32();

            _fatData = new byte[_fatSectorCount * GeneralSegmentSize];

            int num = Math.Min(_fatSectorCount, 109);
            int fsId;
            // Reads each FAT sector named in the header, at file offset 512 * (1 + id), and
            // appends it to _fatData.
            for (int i = 0; i < num; i++)
            {
                memoryStream.Position = DIFAT_FAT_ENTRIES_OFFSET + i * 4;
                fsId = memoryReader.ReadInt32();
                _baseStream.Position = GeneralSegmentSize * (1 + fsId);
                Check(_baseStream.Read(_fatData, read1, GeneralSegmentSize) == GeneralSegmentSize);
                read1 += GeneralSegmentSize;
            }

            // The DIFAT chain starts at the header's first DIFAT id and runs for _DIFATSectorCount
            // sectors. dataArray is reused as the buffer for each one.
            fsId = _firstDIFATSector;
            for (int i = 0; i < _DIFATSectorCount; i++)
            {
                _baseStream.Position = GeneralSegmentSize * (1 + fsId);
                Check(_baseStream.Read(dataArray, 0, GeneralSegmentSize) == GeneralSegmentSize);
                for (int j = 0; j < 127; j++)
                {
                    memoryStream.Position = j * 4;
                    int sectorId = memoryReader.ReadInt32();
                    if (sectorId < 0)
                    {
                        break;
                    }
                    _baseStream.Position = GeneralSegmentSize * (1 + sectorId);
                    // Each id listed in the DIFAT adds another 512 bytes of FAT after those
                    // already read.
                    Check(_baseStream.Read(_fatData, read1, GeneralSegmentSize) == GeneralSegmentSize);
                    read1 += GeneralSegmentSize;
                }
                memoryStream.Position = 508;
                // Moves to the next DIFAT sector through the link stored at byte 508.
                fsId = memoryReader.ReadInt32();
            }
        }
        // Must come after the FAT is complete, because ReadEntries follows FAT chains for the
        // MiniFAT and the directory.
        ReadEntries();
    }

    /// <summary>
    /// Reads the MiniFAT and directory chains through the FAT and makes one entry for each 128-byte
    /// slot, including unused slots with an empty name. Once all are added, Refresh numbers them.
    /// </summary>
    private void ReadEntries()
    {
        // A MiniFAT start of -2 leaves _miniFatData null.
        TakeChain(_firstMiniFATSector, out _, out _miniFatData);
        TakeChain(_firstDirectorySector, out _, out byte[] dataArray);

        // The directory chain is a whole number of sectors, so for example 2 sectors give 1024 /
        // 128 = 8 slots.
        int count = dataArray.Length / DIRECTORY_ENTRY_SIZE;
        for (int num = 0; num < count; num++)
        {
            DirectoryEntry entry = new DirectoryEntry(this, dataArray, num * DIRECTORY_ENTRY_SIZE);
            // Compute does nothing here because RefreshOrdering is not running, so Sids stay -1
            // until Refresh. A second RootStorage slot makes Add throw.
            _entries.Add(entry);
        }
        // Numbers every entry in one pass, now that the list matches the directory slots.
        _entries.Refresh();
    }

    // reads a chunk of sectors from the document given the start sector
    private void TakeChain(int start, out int[] sectorArray, out byte[] contents)
    {
        // Both outputs are null when start is -2, so callers receive no data for an absent chain.
        sectorArray = null;
        contents = null;
        if (start == -2)
            return;

        using (MemoryStream memory = new MemoryStream(_fatData))
        using (BinaryReader reader = new BinaryReader(memory))
        {
            // The id array starts at 20 slots and grows in steps of 20. For example, reaching
            // index 20 reallocates it to (1 + 1) * 20 = 40 slots.
            sectorArray = new int[SectorArrayLengthStep];
            sectorArray[0] = start;

            // do the actual reading of sector ids in the chain
            int num;
            // Runs until the last id read is -2. For example, the chain 3 → 4 → -2 fills [3, 4,
            // -2], leaves num at 3, and the decrement below gives 2 sectors.
            for (num = 1; sectorArray[num - 1] != -2; num++)
            {
                if (num % SectorArrayLengthStep == 0)
                {
                    int[] array = new int[(1 + num / SectorArrayLengthStep) * SectorArrayLengthStep];
                    Array.Copy(sectorArray, 0, array, 0, sectorArray.Length);
                    sectorArray = array;
                }

                // The FAT entry for sector s is the int32 at byte s * 4 of _fatData.
                memory.Position = sectorArray[num - 1] * 4;
                if (memory.Position > memory.Length + 4)
                {
                    break;
                }
                sectorArray[num] = reader.ReadInt32();
                if (sectorArray[num] != -2)
                {
                    // Any next id other than -2 must be positive and no larger than the FAT's byte
                    // length minus 4, or FormatException is thrown.
                    Check(sectorArray[num] > 0);
                    Check(sectorArray[num] <= _fatSectorCount * GeneralSegmentSize - 4);
                }
            }
            // Removes the -2 terminator from the count.
            num--;

            if (num != 0)
            {
                // Sectors are joined in chain order, 512 bytes each, so contents is always a whole
                // number of sectors whatever the data length.
                contents = new byte[GeneralSegmentSize * num];
                int read = 0;
                for (int j = 0; j < num; j++)
                {
                    _baseStream.Position = GeneralSegmentSize * (1 + sectorArray[j]);
                    Check(_baseStream.Read(contents, read, GeneralSegmentSize) == GeneralSegmentSize);
                    read += GeneralSegmentSize;
                }
            }
        }
    }

    /// <summary>
    /// Follows the FAT chain from startSegment and joins each 512-byte sector, copying into a
    /// larger buffer on every step. Called with the root's start sector, it returns the whole mini
    /// stream that GetMiniStream cuts segments from.
    /// </summary>
    private byte[] GetMiniStreams(int startSegment)
    {
        int sectorPosition = 0;
        byte[] result = new byte[0];
        for (; startSegment != -2; startSegment = FATItemValue(startSegment))
        {
            byte[] oldData = result;
            result = new byte[oldData.Length + GeneralSegmentSize];
            Array.Copy(oldData, 0, result, 0, oldData.Length);
            // Sector id s is read from file offset 512 * (1 + s).
            _baseStream.Position = GeneralSegmentSize * (1 + startSegment);
            Check(_baseStream.Read(result, sectorPosition, GeneralSegmentSize) == GeneralSegmentSize);
            sectorPosition += GeneralSegmentSize;
        }
        return result;
    }

    /// <summary>
    /// Every format check on reading ends here, so such failures all surface as FormatException
    /// with one message.
    /// </summary>
    private static void Check(bool condition)
    {
        if (!condition)
        {
            throw new FormatException(ExceptionMessages.FailedToCreateStream);
        }
    }
    #endregion

    #region writing

    /// <summary>
    /// Plans the output before anything is written. Sector ids run as large stream data, DIFAT,
    /// FAT, directory, MiniFAT, then the mini stream, the order that Write and SaveAsync emit. The
    /// method rebuilds _fatData and _miniFatData and sets StartSector on stream entries and the
    /// root. It returns the header, the first FAT id not listed in the header, and the mini stream
    /// length.
    /// </summary>
    private void CreateHeader(out byte[] header, out int difatSectorId, out int miniStreamLength)
    {
        int dataSegments = 0;
        int miniSegments = 0;
        // Entries are visited by Sid. UpdateSize pulls content in now, while _fatData and
        // _miniFatData still describe the loaded file; ClearArray below overwrites the FAT, and
        // lazy loads after that would follow the new layout.
        for (int i = 0; i < _entries.Count; i++)
        {
            DirectoryEntry entry = _entries.FindBySid(i);
            entry.UpdateSize();
            if (entry.EntryType == SelectionKind.Stream)
            {
                // Streams of 4096 bytes or more take whole sectors and smaller ones take 64-byte
                // mini segments. For example, 5000 bytes take 10 sectors and 100 bytes take 2 mini
                // segments.
                if (entry.IsLarge)
                    dataSegments += SegmentCount(entry.Size, GeneralSegmentSize);
                else
                    miniSegments += SegmentCount(entry.Size, MiniSegmentSize);
            }
        }

        // Each FAT or MiniFAT entry is 4 bytes, so one sector holds 128 entries.
        int fatCount = SegmentCount(dataSegments * 4, GeneralSegmentSize);
        int miniFatCount = SegmentCount(miniSegments * 4, GeneralSegmentSize);
        int directoryCount = SegmentCount(_entries.Count * DIRECTORY_ENTRY_SIZE, GeneralSegmentSize);
        miniStreamLength = miniSegments * MiniSegmentSize;
        int miniStreamCount = SegmentCount(miniStreamLength, GeneralSegmentSize);
        // Trace for a new document with two entries and one 5000-byte stream: data 10, first FAT
        // estimate 1, directory 1, no mini data. That gives a total of 12, so the FAT needs
        // SegmentCount(48, 512) = 1 sector and no DIFAT.
        int totalCount = dataSegments + fatCount + directoryCount + miniFatCount + miniStreamCount;
        fatCount = SegmentCount(totalCount * 4, GeneralSegmentSize);
        int difatCount = 0;
        int headerEntries = 109;
        // The header holds 109 FAT ids and DIFAT sectors take 127 ids each in 508 bytes. For
        // example, 300 FAT sectors need SegmentCount(191 * 4, 508) = 2 DIFAT sectors.
        if (fatCount > headerEntries)
        {
            difatCount = SegmentCount((fatCount - headerEntries) * 4, 508);
        }
        fatCount = SegmentCount((totalCount + _DIFATSectorCount) * 4, GeneralSegmentSize);

        _DIFATSectorCount = difatCount;
        // DIFAT sectors follow the large stream data directly; with none, -2 goes into the header.
        _firstDIFATSector = _DIFATSectorCount == 0 ? -2 : dataSegments;
        // The MiniFAT follows the DIFAT, FAT and directory sectors, or is -2 when no stream is
        // small.
        _firstMiniFATSector = miniSegments == 0 ? -2 : dataSegments + difatCount + fatCount + directoryCount;
        _firstFATSector = dataSegments + difatCount;

        // correct the FAT
        if (_fatData == null || _fatData.Length < (dataSegments + miniStreamCount + 1) * 4 + 2)
        {
            fatCount = SegmentCount((dataSegments + fatCount + difatCount + miniFatCount + directoryCount + miniStreamCount) * 4, GeneralSegmentSize);
            _fatData = new byte[fatCount * GeneralSegmentSize];
        }
        ClearArray(_fatData);
        // The directory follows the data, DIFAT and FAT sectors. In the trace above this is 10 + 0
        // + 1 = 11.
        _firstDirectorySector = dataSegments + difatCount + fatCount;
        _fatSectorCount = fatCount;

        // fill the FAT
        using (MemoryStream memoryStream = new MemoryStream(_fatData))
        using (BinaryWriter writer = new BinaryWriter(memoryStream))
        {
            // Sector ids are handed out in Sid order, the order in which Write emits large stream
            // content, so each StartSector matches where that content lands. Each chain links n to
            // n + 1 and its last entry is -2.
            int sector = 0;
            for (int i = 0; i < _entries.Count; i++)
            {
                DirectoryEntry entry = _entries.FindBySid(i);
                if (entry.IsLarge && entry.EntryType == SelectionKind.Stream)
                {
                    entry.StartSector = sector;
                    int count = SegmentCount(entry.Size, GeneralSegmentSize);
                    for (int j = 0; j < count; j++)
                    {
                        memoryStream.Position = sector * 4;
                        if (j + 1 == count)
                            writer.Write(-2);
                        else
                            writer.Write(sector + 1);
                        sector++;
                    }
                }
            }

            // DIFAT and FAT sectors are marked -3 rather than chained.
            for (int i = 0; i < difatCount; i++)
            {
                memoryStream.Position = sector * 4;
                writer.Write(-3);
                sector++;
            }

            for (int i = 0; i < fatCount; i++)
            {
                memoryStream.Position = sector * 4;
                writer.Write(-3);
                sector++;
            }

            // The directory is a single chain of consecutive sectors.
            for (int i = 0; i < directoryCount; i++)
            {
                memoryStream.Position = sector * 4;
                if (i + 1 == directoryCount)
                    writer.Write(-2);
                else
                    writer.Write(sector + 1);
                sector++;
            }

            // The MiniFAT chain starts at _firstMiniFATSector, and the mini stream chain follows
            // it directly. The root's StartSector and Size point at the mini stream, which is
            // where GetMiniStream looks after the next load.
            if (miniFatCount > 0)
            {
                sector = _firstMiniFATSector;
                for (int i = 0; i < miniFatCount; i++)
                {
                    memoryStream.Position = sector * 4;
                    if (i + 1 == miniFatCount)
                        writer.Write(-2);
                    else
                        writer.Write(sector + 1);
                    sector++;
                }

                DirectoryEntry rootEntry = _entries.Root;
                rootEntry.StartSector = sector;
                rootEntry.Size = miniStreamLength;
                for (int i = 0; i < miniStreamCount; i++)
                {
                    memoryStream.Position = sector * 4;
                    if (i + 1 == miniStreamCount)
                        writer.Write(-2);
                    else
                        writer.Write(sector + 1);
                    sector++;
                }
            }
        }

        // fill the MiniFAT
        if (miniSegments > 0)
        {
            // The old MiniFAT buffer is reused when large enough. When no stream is small it is
            // left untouched, and Write still emits it if it is non-null.
            if (_miniFatData == null || _miniFatData.Length < miniSegments * 4)
            {
                _miniFatData = new byte[miniSegments * 4];
            }
            ClearArray(_miniFatData);
            using (MemoryStream memoryStream = new MemoryStream(_miniFatData))
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                int miniSector = 0;
                for (int i = 0; i < _entries.Count; i++)
                {
                    DirectoryEntry entry = _entries.FindBySid(i);
                    if (!entry.IsLarge && entry.EntryType == SelectionKind.Stream)
                    {
                        entry.StartSector = miniSector;
                        int count = SegmentCount(entry.Size, MiniSegmentSize);
                        for (int j = 0; j < count; j++)
                        {
                            memoryStream.Position = miniSector * 4;
                            if (j + 1 == count)
                                writer.Write(-2);
                            else
                                writer.Write(miniSector + 1);
                            miniSector++;
                        }
                    }
                }
            }
        }

        // build the header
        header = new byte[GeneralSegmentSize];
        // Bytes from 80 onward start as 0xFF, so header FAT slots after the first that are not
        // written below read -1.
        FillArray(header, 0x0050, byte.MaxValue);

        // Counts up from the first FAT sector for each header slot written. The value left
        // afterwards is the first FAT id that the DIFAT sectors must list.
        difatSectorId = _firstFATSector;
        for (int i = 0; i < HEADER_SIGNATURE.Length; i++)
            header[i] = HEADER_SIGNATURE[i];

        using (MemoryStream stream = new MemoryStream(header))
        using (BinaryWriter writer = new BinaryWriter(stream))
        {
            stream.Position = FATSectorCount_OFFSET;
            writer.Write(_fatSectorCount);

            stream.Position = DIFATSectorCount_OFFSET;
            writer.Write(_DIFATSectorCount);

            stream.Position = FirstDIFATSector_OFFSET;
            writer.Write(_firstDIFATSector);

            stream.Position = FirstMiniFATSector_OFFSET;
            writer.Write(_firstMiniFATSector);

            stream.Position = FirstDirectorySector_OFFSET;
            writer.Write(_firstDirectorySector);

            // FAT sectors are consecutive, so the header lists consecutive ids starting at
            // _firstFATSector, at most 109 of them.
            for (int i = 0; i < Math.Min(_fatSectorCount, 109); i++)
            {
                stream.Position = DIFAT_FAT_ENTRIES_OFFSET + i * 4;
                writer.Write(difatSectorId);
                difatSectorId++;
            }

            // Offset 64 gets 1 when a MiniFAT exists and 0 otherwise.
            stream.Position = 64;
            if (_firstMiniFATSector == -2)
                writer.Write(0);
            else
                writer.Write(1);

            // Fixed header values, written the same on every save.
            stream.Position = 24;
            writer.Write(196670);

            stream.Position = 28;
            writer.Write(655358);

            stream.Position = 32;
            writer.Write(6);

            stream.Position = 56;
            writer.Write(4096);
        }
    }

    /// <summary>
    /// After a save, content that is a SubStream over the old base stream is pointed at its place
    /// in the saved stream, using the StartSector that CreateHeader assigned; for example
    /// StartSector 10 maps to byte 5632. Nothing happens when there is no base stream, as for a
    /// document that was never loaded.
    /// </summary>
    private void UpdateStreamAfterSaving(Stream newStream)
    {
        if (_baseStream != null)
        {
            foreach (DirectoryEntry entry in _entries)
            {
                if (entry.Content is SubStream)
                {
                    ((SubStream)entry.Content).Initialize(newStream, (1 + entry.StartSector) * GeneralSegmentSize, entry.Size);
                }
            }
            // The old stream is closed only if this object owned it. The saved stream is then
            // adopted as caller-owned, and the file-path overloads clear the flag again when they
            // created that stream.
            if (!_leaveStreamOpen)
                _baseStream.Close();
            _baseStream = newStream;
            _leaveStreamOpen = true; // the stream saved to stays open for its owner
        }
    }

    /// <summary>
    /// Creates or truncates the file. If the save adopted this stream as the base stream, it stays
    /// open and is closed along with the document; otherwise it is disposed here.
    /// </summary>
    internal async Task SaveAsync(string filePath)
    {
        Stream stream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
        try
        {
            await SaveAsync(stream);
        }
        finally
        {
            if (_baseStream == stream)
                _leaveStreamOpen = false; // the entries now read our own file stream, closed with the document
            else
                stream.Dispose();
        }
    }

    /// <summary>
    /// Writes sequentially in the order CreateHeader laid out: header, large stream data, DIFAT,
    /// FAT, directory, MiniFAT, mini stream. Sector offsets assume the header lands at the
    /// destination's current position.
    /// </summary>
    internal async Task SaveAsync(Stream stream)
    {
        // prepare data
        CreateHeader(out byte[] header, out int sid, out int miniStreamLength);

        // write header
        await stream.WriteAsync(header, 0, GeneralSegmentSize);

        // write all the contents
        for (int i = 0; i < _entries.Count; i++)
        {
            DirectoryEntry entry = _entries.FindBySid(i);
            // Stream entries of 4096 bytes or more with content are written in Sid order, matching
            // the sector ids CreateHeader assigned. Each one is padded with zeros to whole
            // sectors.
            if (entry.IsLarge && entry.Size > 0 && entry.EntryType == SelectionKind.Stream)
            {
                await SaveStreamToMemoryAsync(entry.Content, stream, false);
            }
        }

        // write the DIFAT
        if (_DIFATSectorCount > 0)
        {
            using (MemoryStream memoryStream = new MemoryStream(header))
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                // This equals _fatSectorCount - 109, the FAT ids not listed in the header. For
                // example, 300 FAT sectors leave 191: 127 go in the first DIFAT sector and 64 in
                // the second.
                int len = _fatSectorCount - 128 + 19;
                for (int i = 0; i < _DIFATSectorCount; i++)
                {
                    // clear sector data
                    ClearArray(header);

                    // write the sector data
                    for (int j = 0; j < Math.Min(len, 127); j++)
                    {
                        memoryStream.Position = j * 4;
                        // sid continues from where the header's FAT list stopped.
                        writer.Write(sid);
                        ++sid;
                    }

                    // link to next DIFAT sector (if needed)
                    if (_DIFATSectorCount > i + 1)
                    {
                        memoryStream.Position = 508;
                        // DIFAT sectors are consecutive, so the link is simply the next id. The
                        // last sector keeps 0xFF bytes at offset 508.
                        writer.Write(_firstDIFATSector + i + 1);
                        len -= 127;
                    }

                    // write the sector data to the stream
                    await stream.WriteAsync(header, 0, GeneralSegmentSize);
                }
            }
        }

        // write FAT
        using (MemoryStream ms = new MemoryStream(_fatData))
            await SaveStreamToMemoryAsync(ms, stream, true);

        // write directory entries
        byte[] contents = new byte[_entries.Count * DIRECTORY_ENTRY_SIZE];
        // Directory slots are written in list order, not Sid order. Child and sibling values are
        // list positions, so slot i must hold list entry i.
        for (int i = 0; i < _entries.Count; i++)
        {
            _entries[i].WriteTo(contents, i * DIRECTORY_ENTRY_SIZE);
        }
        // Directory bytes are padded with 0xFF up to a whole sector.
        using (MemoryStream ms = new MemoryStream(contents))
            await SaveStreamToMemoryAsync(ms, stream, true);

        // write MiniFAT
        if (_miniFatData != null)
        {
            // Written whenever a MiniFAT buffer exists, padded with 0xFF.
            using (MemoryStream memoryStream = new MemoryStream(_miniFatData))
                await SaveStreamToMemoryAsync(memoryStream, stream, true);
        }

        // write mini streams
        if (miniStreamLength > 0)
        {
            // Small streams are packed at 64-byte steps in Sid order, matching their MiniFAT
            // StartSector. For example, a 100-byte stream advances read by 128, so the next stream
            // starts at mini segment 2.
            contents = new byte[miniStreamLength];
            int read = 0;
            for (int i = 0; i < _entries.Count; i++)
            {
                DirectoryEntry entry = _entries.FindBySid(i);
                if (!entry.IsLarge && entry.EntryType == SelectionKind.Stream)
                {
                    Stream str = entry.Content;
                    if (str != null && str.Length > 0L)
                    {
                        str.Position = 0L;
                        // Copies the whole stream with one read call into its 64-aligned place.
                        await str.ReadAsync(contents, read, (int)str.Length);
                        read += SegmentCount((int)str.Length, MiniSegmentSize) * MiniSegmentSize;
                    }
                }
            }
            using (MemoryStream memoryStream2 = new MemoryStream(contents))
                await SaveStreamToMemoryAsync(memoryStream2, stream, false);
        }

        // close
        UpdateStreamAfterSaving(stream);
    }

    /// <summary>
    /// Copies source from its start in whole 512-byte sectors. When wasReset is true the last
    /// partial sector is padded with 0xFF, and with zeros when it is false. For example, 700 bytes
    /// give two sectors: 512 bytes, then 188 bytes plus 324 bytes of padding.
    /// </summary>
    private async Task SaveStreamToMemoryAsync(Stream source, Stream destination, bool wasReset)
    {
        int read = 0;
        source.Position = 0L;
        int len = (int)source.Length;
        byte[] array = new byte[GeneralSegmentSize];
        int sectors = SegmentCount(len, GeneralSegmentSize);
        for (int i = 0; i < sectors; i++)
        {
            if (wasReset)
            {
                ClearArray(array);
            }
            else
            {
                FillArray(array, 0, 0);
            }
            // The final read asks only for the bytes that remain, so the padding set above stays
            // in the tail of the buffer.
            await source.ReadAsync(array, 0, Math.Min(len - read, GeneralSegmentSize));
            await destination.WriteAsync(array, 0, GeneralSegmentSize);
            read += GeneralSegmentSize;
        }
    }

    /// <summary>
    /// Synchronous twin of SaveAsync(string), with the same rule for keeping or disposing the file
    /// stream.
    /// </summary>
    private void Write(string filePath)
    {
        Stream stream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
        try
        {
            Write(stream);
        }
        finally
        {
            if (_baseStream == stream)
                _leaveStreamOpen = false; // the entries now read our own file stream, closed with the document
            else
                stream.Dispose();
        }
    }

    /// <summary>
    /// Synchronous twin of SaveAsync(Stream), with the same layout and order. Changes to either one
    /// must be mirrored in the other and in CreateHeader.
    /// </summary>
    private void Write(Stream stream)
    {
        // prepare data
        CreateHeader(out byte[] header, out int sid, out int miniStreamLength);

        // write header
        stream.Write(header, 0, GeneralSegmentSize);

        // write all the contents
        for (int i = 0; i < _entries.Count; i++)
        {
            DirectoryEntry entry = _entries.FindBySid(i);
            if (entry.IsLarge && entry.Size > 0 && entry.EntryType == SelectionKind.Stream)
            {
                // Large stream content in Sid order, padded with zeros to whole sectors.
                SaveStreamToMemory(entry.Content, stream, false);
            }
        }

        // write the DIFAT
        if (_DIFATSectorCount > 0)
        {
            using (MemoryStream memoryStream = new MemoryStream(header))
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                // The FAT ids not listed in the header; every DIFAT sector takes up to 127 of
                // them.
                int len = _fatSectorCount - 128 + 19;
                for (int i = 0; i < _DIFATSectorCount; i++)
                {
                    // clear sector data
                    ClearArray(header);

                    // write the sector data
                    for (int j = 0; j < Math.Min(len, 127); j++)
                    {
                        memoryStream.Position = j * 4;
                        writer.Write(sid);
                        ++sid;
                    }

                    // link to next DIFAT sector (if needed)
                    if (_DIFATSectorCount > i + 1)
                    {
                        memoryStream.Position = 508;
                        // Link to the next DIFAT sector, which follows directly.
                        writer.Write(_firstDIFATSector + i + 1);
                        len -= 127;
                    }

                    // write the sector data to the stream
                    stream.Write(header, 0, GeneralSegmentSize);
                }
            }
        }

        // write FAT
        using (MemoryStream ms = new MemoryStream(_fatData))
            SaveStreamToMemory(ms, stream, true);

        // write directory entries
        byte[] contents = new byte[_entries.Count * DIRECTORY_ENTRY_SIZE];
        for (int i = 0; i < _entries.Count; i++)
        {
            // List order keeps the Child and sibling indexes valid as slot numbers.
            _entries[i].WriteTo(contents, i * DIRECTORY_ENTRY_SIZE);
        }
        using (MemoryStream ms = new MemoryStream(contents))
            SaveStreamToMemory(ms, stream, true);

        // write MiniFAT
        if (_miniFatData != null)
        {
            using (MemoryStream memoryStream = new MemoryStream(_miniFatData))
                SaveStreamToMemory(memoryStream, stream, true);
        }

        // write mini streams
        if (miniStreamLength > 0)
        {
            contents = new byte[miniStreamLength];
            int read = 0;
            for (int i = 0; i < _entries.Count; i++)
            {
                DirectoryEntry entry = _entries.FindBySid(i);
                if (!entry.IsLarge && entry.EntryType == SelectionKind.Stream)
                {
                    Stream str = entry.Content;
                    if (str != null && str.Length > 0L)
                    {
                        str.Position = 0L;
                        // Reads the whole small stream into its 64-aligned place in the mini
                        // stream buffer.
                        str.Read(contents, read, (int)str.Length);
                        read += SegmentCount((int)str.Length, MiniSegmentSize) * MiniSegmentSize;
                    }
                }
            }
            using (MemoryStream memoryStream2 = new MemoryStream(contents))
                SaveStreamToMemory(memoryStream2, stream, false);
        }

        // close
        UpdateStreamAfterSaving(stream);
    }

    /// <summary>
    /// Synchronous twin of SaveStreamToMemoryAsync: copies whole sectors, padding the last with
    /// 0xFF or zeros according to wasReset.
    /// </summary>
    private void SaveStreamToMemory(Stream source, Stream destination, bool wasReset)
    {
        int read = 0;
        source.Position = 0L;
        int len = (int)source.Length;
        byte[] array = new byte[GeneralSegmentSize];
        int sectors = SegmentCount(len, GeneralSegmentSize);
        for (int i = 0; i < sectors; i++)
        {
            if (wasReset)
            {
                ClearArray(array);
            }
            else
            {
                FillArray(array, 0, 0);
            }
            source.Read(array, 0, Math.Min(len - read, GeneralSegmentSize));
            destination.Write(array, 0, GeneralSegmentSize);
            read += GeneralSegmentSize;
        }
    }
    #endregion

    #region helper methods

    /// <summary>
    /// Fills with 255 rather than zero, so int32 entries in the FAT, MiniFAT and DIFAT buffers read
    /// -1.
    /// </summary>
    private static void ClearArray(byte[] dataArray)
    {
        FillArray(dataArray, 0, 255);
    }

    private static void FillArray(byte[] array, int fromIndex, byte value)
    {
        // Sets every byte from fromIndex to the end of the array.
        for (int i = fromIndex; i < array.Length; i++)
        {
            array[i] = value;
        }
    }

    // calculates the segment count based on the byte count to save
    private static int SegmentCount(int bytes, int segmentSize)
    {
        // Rounds up like CeilingDivide, but in int. For example, 513 bytes at 512 gives 1 + 512 /
        // 512 = 2.
        if (bytes != 0)
            return 1 + (bytes - 1) / segmentSize;
        return 0;
    }

    /// <summary>
    ///	 Find the value from the FAT table using the document item id.
    /// </summary>
    /// <param name="itemId">ID in the FAT table</param>
    /// <returns>The id of the item on the position requested</returns>
    private int FATItemValue(int itemId)
    {
        // Reads the little-endian int32 at itemId * 4 from a view over _fatData, the id of the
        // sector after itemId.
        using (var stream = new MemoryStream(_fatData))
        using (var reader = new BinaryReader(stream))
        {
            stream.Position = itemId * 4;
            return reader.ReadInt32();
        }
    }

    /// <summary>
    /// Get a MiniFAT table value for an sector specified
    /// </summary>
    private int MiniFATItemValue(int id)
    {
        // Same lookup on _miniFatData, indexed by 64-byte mini segment.
        using (var ms = new MemoryStream(_miniFatData))
        using (var br = new BinaryReader(ms))
        {
            ms.Position = id * 4;
            return br.ReadInt32();
        }
    }
    #endregion

    /// <summary>
    /// Keeps entries in directory slot order; Child and sibling values are positions in this list.
    /// Sids are separate numbers assigned by Compute, and the save code orders content by them.
    /// </summary>
    public class DirectoryEntryCollection : IEnumerable
    {
        #region private fields
        private CompoundFile _document;
        private List<DirectoryEntry> _entries;
        /// <summary>
        /// Gates Compute: true only while RefreshOrdering runs.
        /// </summary>
        private bool _autoRepair;
        /// <summary>
        /// Next Sid that Compute and CheckRelative hand out.
        /// </summary>
        private int _index;
        #endregion

        #region ctor

        internal DirectoryEntryCollection(CompoundFile doc)
        {
            _entries = new List<DirectoryEntry>();
            _document = doc;
        }
        #endregion

        #region IEnumerable
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _entries.GetEnumerator();
        }
        #endregion

        #region properties
        public int Count
        {
            get { return _entries.Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        /// <summary>
        /// Falls back to the first entry when no entry is named Root Entry, so Root is null only
        /// for an empty list. Through that fallback, Add and Insert reject any RootStorage entry
        /// once the list is non-empty.
        /// </summary>
        public DirectoryEntry Root
        {
            get
            {
                DirectoryEntry entry = null;
                try
                {
                    entry = this[RootEntryName];
                }
                catch
                {
                    entry = null;
                }
                if (entry == null && Count > 0)
                {
                    entry = this[0];
                }
                return entry;
            }
        }

        /// <summary>
        /// Replacing an entry with a different instance calls Compute, which renumbers only during
        /// RefreshOrdering.
        /// </summary>
        public virtual DirectoryEntry this[int index]
        {
            get { return _entries[index]; }
            set
            {
                if (!object.ReferenceEquals(_entries[index], value))
                {
                    _entries[index] = value;
                    Compute();
                }
            }
        }

        /// <summary>
        /// Matches names without regard to case through string.Compare. The first match wins, and
        /// null means no entry has that name.
        /// </summary>
        public virtual DirectoryEntry this[string name]
        {
            get
            {
                foreach (DirectoryEntry entry in _entries)
                {
                    if (string.Compare(entry.Name, name, true) == 0)
                    {
                        return entry;
                    }
                }
                return null;
            }
        }
        #endregion

        #region public methods
        public void Add(DirectoryEntry e)
        {
            // One RootStorage entry at most: any RootStorage entry is refused once Root returns
            // non-null.
            if (e.EntryType == SelectionKind.RootStorage && Root != null)
                throw new ArgumentException(ExceptionMessages.FailedToCreateStorageFile);

            _entries.Add(e);
            Compute();
        }

        /// <summary>
        /// Empties the list without calling Compute.
        /// </summary>
        public virtual void Clear()
        {
            _entries.Clear();
        }

        public bool Contains(DirectoryEntry value)
        {
            return _entries.Contains(value);
        }

        public bool ContainsName(string entryName)
        {
            foreach (DirectoryEntry entry in _entries)
            {
                if (string.Compare(entry.Name, entryName, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public int IndexOf(DirectoryEntry value)
        {
            return _entries.IndexOf(value);
        }

        /// <summary>
        /// Inserting shifts later positions, and Child and sibling values in other entries are not
        /// adjusted here, so any that pointed at or past index now name different entries.
        /// </summary>
        public void Insert(int index, DirectoryEntry value)
        {
            if (value.EntryType == SelectionKind.RootStorage && Root != null)
                throw new ArgumentException(ExceptionMessages.FailedToCreateStorageFile);

            _entries.Insert(index, value);
            Compute();
        }

        /// <summary>
        /// Compute runs whether or not the entry was found.
        /// </summary>
        public bool Remove(DirectoryEntry value)
        {
            bool ret = _entries.Remove(value);
            Compute();
            return ret;
        }

        public void RemoveAt(int value)
        {
            _entries.RemoveAt(value);
            Compute();
        }

        public void Refresh()
        {
            RefreshOrdering(false);
        }

        /// <summary>
        /// _autoRepair is set for the whole call so that Compute takes effect. It is reset in
        /// finally even if Compute throws.
        /// </summary>
        public void RefreshOrdering(bool detectIntegratingStorages)
        {
            try
            {
                _autoRepair = true;

                // reorganize entries
                if (detectIntegratingStorages)
                {
                    // Each named, non-root entry is set as the right sibling of the latest entry
                    // that had none. That links sibling-less entries together in list order.
                    DirectoryEntry lastStorage = null;
                    for (int i = 0; i < _entries.Count; i++)
                    {
                        DirectoryEntry entry = _entries[i];
                        if (entry.Name == "" || entry.EntryType == SelectionKind.RootStorage)
                            continue;

                        if (lastStorage != null)
                        {
                            // A name starting below a space, followed by one that does not, breaks
                            // the chain: the earlier entry's right sibling becomes -1.
                            if (lastStorage.Name[0] < ' ' && entry.Name[0] >= ' ')
                            {
                                lastStorage.RightSibling = -1;
                            }
                            else
                            {
                                lastStorage.RightSibling = i;
                            }
                        }

                        if (entry.RightSibling == -1)
                        {
                            lastStorage = entry;
                        }
                    }
                }

                // fill properties
                Compute();
            }
            finally
            {
                _autoRepair = false;
            }
        }

        //get entry by Sid
        public DirectoryEntry FindBySid(int sid)
        {
            // sid must lie in 0..Count-1 or ArgumentException is thrown. A sid in range that no
            // entry holds returns null.
            if (sid < 0 || sid >= Count)
                throw new ArgumentException(ExceptionMessages.FailedToCreateStorageStream);

            foreach (DirectoryEntry entry in _entries)
            {
                if (entry.Sid == sid)
                {
                    return entry;
                }
            }
            return null;
        }
        #endregion

        #region private implementation

        /// <summary>
        /// The RootStorage entry gets Sid 0. Entries reached from Root through Child and sibling
        /// links get 1, 2 and so on in visit order, and unreached entries are numbered after them
        /// in list order. Example with ordinary names: list [root, A, B], root Child 2, B's right
        /// sibling 1 gives B Sid 1 and A Sid 2.
        /// </summary>
        private void Compute()
        {
            if (!_autoRepair || Count == 0)
                return;

            foreach (DirectoryEntry entry in _entries)
            {
                if (entry.EntryType == SelectionKind.RootStorage)
                {
                    entry.Sid = 0;
                }
                else
                {
                    entry.Sid = -1;
                }
            }
            _index = 1;
            // Depth -1 for the root makes Math.Max give it 0 and its children 1.
            CheckRelative(this.Root, -1);
            foreach (DirectoryEntry entry in _entries)
            {
                if (entry.Sid == -1)
                {
                    entry.Sid = _index;
                    ++_index;
                }
            }
        }

        /// <summary>
        /// Visits the child, then the right sibling, then the left sibling. It records Depth and
        /// gives the next Sid to any unnumbered entry whose name is non-empty and does not start
        /// with '\x0005'. Returning false stops the walk when a link is out of range; a right link
        /// past the list is reset to -1, as is a left link past the list or to a name below a
        /// space.
        /// </summary>
        private bool CheckRelative(DirectoryEntry entry, int depth)
        {
            entry.Depth = Math.Max(0, depth);
            if (entry.Sid == -1 && entry.Name.Length > 0 && entry.Name[0] != '\x0005')
            {
                entry.Sid = _index;
                ++_index;
            }
            if (entry.Child != -1)
            {
                if (entry.Child > _entries.Count)
                {
                    return false;
                }
                // When the child's name starts below a space and the child has no left sibling,
                // its left sibling becomes the first childless entry at the next depth whose name
                // starts at or above a space, or -1 if none. Depth values of entries not yet
                // visited are from earlier walks.
                if (_entries[entry.Child].Name[0] < ' ' && _entries[entry.Child].LeftSibling == -1)
                {
                    int newLeft = -1;
                    for (int entryId = 0; entryId < _entries.Count; entryId++)
                    {
                        if (_entries[entryId].Child == -1 && _entries[entryId].Depth == depth + 1 && _entries[entryId].Name[0] >= ' ')
                        {
                            newLeft = entryId;
                            break;
                        }
                    }
                    _entries[entry.Child].LeftSibling = newLeft;
                }
                if (!CheckRelative(this[entry.Child], depth + 1))
                {
                    return false;
                }
            }
            if (entry.RightSibling != -1)
            {
                if (entry.RightSibling > _entries.Count)
                {
                    entry.RightSibling = -1;
                }
                else if (!CheckRelative(this[entry.RightSibling], depth))
                {
                    return false;
                }
            }
            if (entry.LeftSibling != -1)
            {
                if (entry.LeftSibling > _entries.Count || _entries[entry.LeftSibling].Name[0] < ' ')
                {
                    entry.LeftSibling = -1;
                    return false;
                }
                if (!CheckRelative(this[entry.LeftSibling], depth))
                {
                    return false;
                }
            }
            return true;
        }

        #endregion
    }

    /// <summary>
    /// One 128-byte directory slot. Large loaded entries get content through GetStream and small
    /// ones through GetMiniStream, both lazily from the document's base stream.
    /// </summary>
    public class DirectoryEntry
    {
        #region fields
        /// <summary>
        /// Offsets inside the slot. The name takes the first 64 bytes as 2-byte characters.
        /// </summary>
        private static readonly int DirNameLengthOffset = 64;
        private static readonly int DirEntryTypeOffset = 66;
        private static readonly int DirStartSectorOffset = 116;
        private static readonly int DirSizeOffset = 120;
        private static readonly int DirRightSiblingOffset = 72;
        private static readonly int DirLeftSiblingOffset = 68;
        private static readonly int DirChildOffset = 76;
        private static readonly int DirFirstTimestampOffset = 100;
        private static readonly int DirSecondTimestampOffset = 104;

        private CompoundFile _document;
        private string _name;
        private SelectionKind _type;
        /// <summary>
        /// A sector id for large entries and the root, a mini segment id for small streams, and -2
        /// when unset.
        /// </summary>
        private int _startSegment;
        private int _depth;
        private int _right;
        private int _left;
        private int _child;
        private int _timestamp1;
        private int _timestamp2;
        private int _timestamp3;
        private int _timestamp4;
        private int _size;
        /// <summary>
        /// Stays -1 until Compute numbers the entry.
        /// </summary>
        private int _sid;
        /// <summary>
        /// Cached content. Once it is set, Size reports its length instead of _size.
        /// </summary>
        private Stream _contents;
        #endregion

        #region ctor
        /// <summary>
        /// Clear sets every link to -1 and the start sector to -2. A root storage then starts with
        /// child 2.
        /// </summary>
        public DirectoryEntry(CompoundFile doc, string name, SelectionKind type)
        {
            _document = doc;
            this.Clear();
            if (type == SelectionKind.RootStorage)
            {
                _child = 2;
            }
            _name = name;
            _type = type;
        }

        /// <summary>
        /// Parses the slot at offset within the directory bytes. The MemoryStream covers exactly
        /// 128 bytes, so reads cannot run into the next slot.
        /// </summary>
        internal DirectoryEntry(CompoundFile doc, byte[] data, int offset)
        {
            _document = doc;
            this.Clear();
            using (MemoryStream memoryStream = new MemoryStream(data, offset, DIRECTORY_ENTRY_SIZE))
            using (BinaryReader reader = new BinaryReader(memoryStream))
            {
                memoryStream.Position = DirNameLengthOffset;
                // Name length in bytes, including the terminator, capped at 64. A length of 0
                // marks an unused slot, which keeps the defaults from Clear and a null name.
                int nameSize = Math.Min(DirNameLengthOffset, reader.ReadInt16());
                if (nameSize == 0)
                    return;

                var sb = new StringBuilder("");
                // Reads one character per 2-byte step and stops at a zero. For example, a stored
                // length of 22 allows i from 0 to 20, eleven steps, the last reaching the
                // terminator of a 10-character name.
                for (int i = 0; i < nameSize - 1; i += 2)
                {
                    memoryStream.Position = i;
                    char c = reader.ReadChar();
                    if (c == 0)
                        break;
                    sb.Append(c);
                }

                _name = sb.ToString();
                memoryStream.Position = DirEntryTypeOffset;
                _type = (SelectionKind)reader.ReadByte();
                memoryStream.Position = DirStartSectorOffset;
                _startSegment = reader.ReadInt32();
                memoryStream.Position = DirSizeOffset;
                _size = reader.ReadInt32();
                memoryStream.Position = DirLeftSiblingOffset;
                _left = reader.ReadInt32();
                memoryStream.Position = DirRightSiblingOffset;
                _right = reader.ReadInt32();
                memoryStream.Position = DirChildOffset;
                _child = reader.ReadInt32();
                memoryStream.Position = DirFirstTimestampOffset;
                // The timestamp fields are read only to be written back by WriteTo at the same
                // offsets.
                _timestamp1 = reader.ReadInt32();
                memoryStream.Position = DirFirstTimestampOffset + 4;
                _timestamp2 = reader.ReadInt32();
                memoryStream.Position = DirSecondTimestampOffset;
                _timestamp3 = reader.ReadInt32();
                memoryStream.Position = DirSecondTimestampOffset + 4;
                _timestamp4 = reader.ReadInt32();
            }
        }

        private void Clear()
        {
            _right = _left = _child = _sid = -1;
            _type = SelectionKind.Stream;
            _startSegment = -2;
        }
        #endregion

        #region object model

        public string Name
        {
            get { return _name ?? ""; }
            set
            {
                // Names of 32 or more characters are rejected (64 / 2). A 31-character name gives
                // a stored length of (31 + 1) * 2 = 64.
                if (value.Length >= DirNameLengthOffset / 2)
                {
                    throw new ArgumentException(ExceptionMessages.FailedToCreateStream);
                }
                _name = value;
            }
        }

        public bool IsLarge
        {
            // At 4096 bytes or more a stream uses regular sectors instead of the mini stream. The
            // root always counts as large, and its sectors hold the mini stream.
            get { return _size >= 4096 || _type == SelectionKind.RootStorage; }
        }

        /// <summary>
        /// Index of the child root node
        /// </summary>
        public int Child
        {
            get
            {
                // The root reports at least 1, even when a lower value is stored.
                if (_type == SelectionKind.RootStorage)
                    return Math.Max(_child, 1);
                return _child;
            }
            set
            {
                // Stream entries cannot have a child, and the value must lie in 0..Count.
                if (_type == SelectionKind.Stream)
                {
                    throw new ArgumentException(ExceptionMessages.FailedToCreateStream);
                }
                if (value < 0 || value > _document._entries.Count)
                {
                    throw new ArgumentException(ExceptionMessages.FailedToCreateStream);
                }
                _child = value;
            }
        }

        //index of the right node
        public int RightSibling
        {
            get { return _right; }
            set
            {
                // -1 means no sibling; anything from -1 to Count is accepted.
                if (value < -1 || value > _document._entries.Count)
                {
                    throw new ArgumentException(ExceptionMessages.FailedToCreateStream);
                }
                _right = value;
            }
        }

        public SelectionKind EntryType
        {
            get { return _type; }
            set { _type = value; }
        }

        public int Size
        {
            // Once content is loaded or set this is its length, which can differ from the stored
            // _size that WriteTo writes. Only the root's size can be set, as CreateHeader does
            // with the mini stream length.
            get
            {
                if (_contents != null)
                    return (int)_contents.Length;
                return _size;
            }
            set
            {
                if (_type != SelectionKind.RootStorage)
                {
                    throw new ArgumentException(ExceptionMessages.FailedToCreateStream);
                }
                _size = value;
            }
        }

        /// <summary>
        /// Data of the stream
        /// </summary>
        public Stream Content
        {
            get
            {
                if (_contents != null)
                    return _contents;

                // Returns null without caching when the stored size is 0 or the document has no
                // base stream, for example after Close.
                if (_size == 0 || _document._baseStream == null)
                    return null;

                if (IsLarge)
                {
                    _contents = GetStream;
                }
                else
                {
                    _contents = GetMiniStream;
                }
                return _contents;
            }
            set
            {
                // Assigning the same instance changes nothing. The root refuses content, and
                // UpdateSize takes the new length.
                if (!object.ReferenceEquals(_contents, value))
                {
                    if (_type == SelectionKind.RootStorage)
                        throw new ArgumentException(ExceptionMessages.FailedToOpenStream);

                    _contents = value;
                    UpdateSize();
                }
            }
        }
        #endregion

        #region private implementation

        internal int Depth
        {
            get { return _depth; }
            set { _depth = value; }
        }

        //index of the left node
        internal int LeftSibling
        {
            get { return _left; }
            set { _left = value; }
        }

        internal int Sid
        {
            get { return _sid; }
            set { _sid = value; }
        }

        //starting segment
        internal int StartSector
        {
            get { return _startSegment; }
            set { _startSegment = value; }
        }

        /// <summary>
        /// Update the size from the contents
        /// </summary>
        internal void UpdateSize()
        {
            // Can trigger a lazy load through Content.
            if (_contents == null)
                _contents = Content;

            // Only stream entries keep a size here. Storages, including the root, drop to 0, and
            // CreateHeader sets the root's size afterwards.
            if (_contents != null && _type == SelectionKind.Stream)
            {
                _size = (int)_contents.Length;
                return;
            }
            _size = 0;
        }

        /// <summary>
        /// Fills the 128-byte slot at offset. Bytes it does not write keep their earlier value, and
        /// the save code passes a freshly allocated zeroed array, so the name's terminator is zero.
        /// </summary>
        internal void WriteTo(byte[] data, int offset)
        {
            using (MemoryStream memoryStream = new MemoryStream(data, offset, DIRECTORY_ENTRY_SIZE))
            using (BinaryWriter memoryWriter = new BinaryWriter(memoryStream))
            {
                // A slot with a null name gets no name, length or type, only the fields below.
                if (_name != null)
                {
                    for (int i = 0; i < _name.Length; i++)
                    {
                        memoryStream.Position = i * 2;
                        memoryWriter.Write((ushort)_name[i]);
                    }
                    memoryStream.Position = DirNameLengthOffset;
                    // The stored length counts the terminator: a 10-character name gives 22.
                    memoryWriter.Write((short)((_name.Length + 1) * 2));

                    memoryStream.Position = DirEntryTypeOffset;
                    memoryWriter.Write((byte)_type);
                }

                memoryStream.Position = DirStartSectorOffset;
                memoryWriter.Write(_startSegment);

                memoryStream.Position = DirSizeOffset;
                memoryWriter.Write(_size);

                memoryStream.Position = DirLeftSiblingOffset;
                memoryWriter.Write(_left);

                memoryStream.Position = DirRightSiblingOffset;
                memoryWriter.Write(_right);

                memoryStream.Position = DirChildOffset;
                memoryWriter.Write(_child);

                memoryStream.Position = DirFirstTimestampOffset;
                memoryWriter.Write(_timestamp1);

                memoryStream.Position = DirFirstTimestampOffset + 4;
                memoryWriter.Write(_timestamp2);

                memoryStream.Position = DirSecondTimestampOffset;
                memoryWriter.Write(_timestamp3);

                memoryStream.Position = DirSecondTimestampOffset + 4;
                memoryWriter.Write(_timestamp4);
            }
        }

        /// <summary>
        /// Data stream of the large objects (e.g. excel spreadsheets)
        /// </summary>
        private Stream GetStream
        {
            // Checks whether the chain runs through consecutive sectors for the whole size. If it
            // ends there, the content is a SubStream view over the base stream; otherwise every
            // sector in the chain is copied into memory.
            get
            {
                int start = _startSegment;
                int segCount = SegmentCount(_size, GeneralSegmentSize);
                for (int i = 0; i < segCount; i++)
                {
                    // A chain that jumps to a non-consecutive id stops the check, and the copy
                    // path below is used.
                    if (start != _startSegment + i)
                        break;

                    start = _document.FATItemValue(start);
                }

                if (start == -2)
                {
                    // For example, start 10 and size 1500 give 3 sectors, viewed from byte (1 +
                    // 10) * 512 = 5632 for 1500 bytes.
                    return new SubStream(_document._baseStream,
                        (1 + _startSegment) * GeneralSegmentSize, _size);
                }

                // file was rearranged so best thing is just to merge all content to single memory file
                var data = new byte[segCount * GeneralSegmentSize];
                start = _startSegment;
                int dataPos = 0;
                while (start != -2)
                {
                    _document._baseStream.Position = GeneralSegmentSize * (1 + start);
                    // A short read is accepted only as far as the final partial sector allows. For
                    // example, 1500 bytes need just 476 from the third sector.
                    Check(_document._baseStream.Read(data, dataPos, GeneralSegmentSize)
                        >= Math.Min(_size - dataPos, GeneralSegmentSize)
                    );
                    dataPos += GeneralSegmentSize;
                    start = _document.FATItemValue(start);
                }

                // Covering only the first _size bytes drops the sector padding.
                return new MemoryStream(data, 0, _size);
            }
        }

        private Stream GetMiniStream
        {
            get
            {
                int start = _startSegment;
                var data = new byte[0];
                // Loads the whole mini stream on every call, following the FAT chain from the
                // root's start sector.
                byte[] miniStreams = _document.GetMiniStreams(_document._entries.Root.StartSector);

                while (start != -2)
                {
                    byte[] oldData = data;
                    data = new byte[oldData.Length + MiniSegmentSize];

                    Array.Copy(oldData, 0, data, 0, oldData.Length);

                    // Mini segment s starts at byte s * 64 of the mini stream; for example segment
                    // 3 starts at byte 192.
                    int srcPos = start * MiniSegmentSize;
                    Array.Copy(miniStreams, srcPos, data, oldData.Length, MiniSegmentSize);
                    // The next segment comes from the MiniFAT, and -2 ends the chain.
                    start = _document.MiniFATItemValue(start);
                }

                // Trims the padding of the last 64-byte segment to the stored size.
                return new MemoryStream(data, 0, _size > 0 ? _size : data.Length);
            }
        }
        #endregion
    }
}
