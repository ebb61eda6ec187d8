/*
 * Converts a hyperlink between its in-memory form, a cell rectangle plus address, location and
 * target frame, and the binary hyperlink record. Read pulls the four 16-bit cell bounds and then
 * hands the rest of the record to ReadLink, which walks a flags word to decide which optional
 * strings and which moniker block follow. Write mirrors that: it writes the bounds and appends the
 * bytes built by Serialize, which derives the same flags from the strings with GetHLinkFlags so
 * the reader's branches line up with what was written. Strings are UTF-16 code units counted by a
 * preceding length.
 */
using System;
using System.IO;

/// <summary>
/// Translation of struct HLink from Excel.
/// </summary>
internal class HyperlinkRecord
{

    internal int RowFirst;
    internal int RowLast;

    internal int ColumnFirst;
    internal int ColumnLast;

    internal string Address;
    internal string Location;
    internal string TargetFrame;


    internal HyperlinkRecord(int iRow, int iCol, string szUrl)
    {
        RowFirst = RowLast = iRow;
        ColumnFirst = ColumnLast = iCol;
        Address = szUrl;
    }

    internal HyperlinkRecord(int iRow1, int iCol1, int iRows, int iCols, string szUrl)
    {
        RowFirst = iRow1;
        // A count below 1 is treated as 1, so the range is never inverted; for example iRow1 = 4
        // and iRows = 3 gives rows 4 to 6, while iRows = 0 gives the single row 4.
        RowLast = iRow1 + Math.Max(1, iRows) - 1;
        ColumnFirst = iCol1;
        ColumnLast = iCol1 + Math.Max(1, iCols) - 1;
        Address = szUrl;
    }

    internal HyperlinkRecord(BiffReader xls)
    {
        Read(xls);
    }

    public string Target
    {
        get { return Address; }
    }


    internal void Read(BiffReader xls)
    {
        RowFirst = xls.ReadUInt16();
        RowLast = xls.ReadUInt16();
        ColumnFirst = xls.ReadUInt16();
        ColumnLast = xls.ReadUInt16();
        // The bounds must be read in exactly this order, since ReadLink expects the reader to sit
        // on the first byte after them.
        Address = ReadLink(xls, out Location, out TargetFrame);
    }

    internal static string ReadAddress(BiffReader xls)
    {
        string s, t;
        // Returns only the address; the location and frame still have to be parsed so the reader
        // ends past them, but their values are dropped.
        return ReadLink(xls, out s, out t);
    }

    private static string ReadLink(BiffReader xls, out string szLoc, out string szFrame)
    {
        string url = string.Empty;
        szLoc = szFrame = null;


        // type
        byte[] clsid = xls.ReadBytes(clsidHLink.Length);
        // The 16 class-id bytes and this 32-bit value are consumed without being checked;
        // Serialize writes 2 here.
        xls.ReadInt32();

        // Flags
        HyperlinkFlags flags = (HyperlinkFlags)xls.ReadInt32();

        // Location
        if ((flags & HyperlinkFlags.HasLocation) == HyperlinkFlags.HasLocation)
        {
            szLoc = ReadHyperlinkString(xls, xls.ReadInt32(), true);
        }

        // Target frame
        if ((flags & HyperlinkFlags.HasTargetFrame) == HyperlinkFlags.HasTargetFrame)
        {
            szFrame = ReadHyperlinkString(xls, xls.ReadInt32(), true);
        }

        // url
        if ((flags & HyperlinkFlags.IsUnc) == HyperlinkFlags.IsUnc)
        {
            url = ReadHyperlinkString(xls, xls.ReadInt32(), true);
        }
        else if ((flags & HyperlinkFlags.HasMoniker) == HyperlinkFlags.HasMoniker)
        {
            clsid = xls.ReadBytes(16);
            if (compareGuids(clsid, FileMonikerClsid))
            {
                xls.ReadInt16();
                int iLen1 = xls.ReadInt32();
                byte[] mk = readByteRun(xls, iLen1);
                xls.ReadBytes(24);
                if (xls.ReadInt32() > 0)
                {
                    int iLen2 = xls.ReadInt32();
                    xls.ReadInt16();
                    // iLen2 is a byte count, so halving it gives the UTF-16 character count; this
                    // string has no terminator. The ignored 16-bit value and the 24 skipped bytes
                    // above match the fixed fields Serialize writes after the ANSI path.
                    url = "file:///" + ReadHyperlinkString(xls, iLen2 / 2, false);
                }
                else
                {
                    // With no Unicode path present, the ANSI bytes read above are used instead,
                    // with trailing null bytes removed.
                    url = "file:///" + System.Text.Encoding.ASCII.GetString(mk).TrimEnd('\0');
                }
            }
            else if (compareGuids(clsid, URLMonikerClsid))
            {
                url = ReadHyperlinkString(xls, (xls.ReadInt32()) / 2, true);
                // The URL length is a byte count that includes a terminator; anything after the
                // first embedded null is cut off.
                url = url.Split(new char[] { '\0' })[0];
            }
        }

        // text mark
        if ((flags & HyperlinkFlags.HasTextMark) == HyperlinkFlags.HasTextMark)
        {
            // The text mark is stored separately but rejoined to the address with '#', so
            // Serialize can later split it again at the last '#'.
            url += "#" + ReadHyperlinkString(xls, xls.ReadInt32(), true);
        }

        return url;
    }

    internal void Write(BiffWriter xls)
    {
        xls.WriteUInt16((ushort)RowFirst);
        // Values outside 0 to 65535 wrap when cast to ushort.
        xls.WriteUInt16((ushort)RowLast);
        xls.WriteUInt16((ushort)ColumnFirst);
        xls.WriteUInt16((ushort)ColumnLast);
        xls.WriteBytes(Serialize(Address, Location, TargetFrame));
    }

    internal static byte[] ToBytes(string url)
    {
        return Serialize(url, null, null);
    }

    internal static byte[] Serialize(string url, string szLoc, string szFrame)
    {
        BiffWriter xls = new BiffWriter(null, -1L);
        // The record is built in a writer that is not given a stream; the bytes are taken from its
        // MemoryStream at the end.
        xls.BeginRecord(WorksheetFunction.Hyperlink);

        xls.WriteBytes(clsidHLink);

        //version
        xls.WriteInt32(2);

        // Flags are computed on the full address, including any '#' part, so HasTextMark is set
        // exactly when the mark branch at the end writes something.
        HyperlinkFlags flags = GetHLinkFlags(url, szLoc, szFrame);
        xls.WriteInt32((int)flags);

        if ((flags & HyperlinkFlags.HasLocation) == HyperlinkFlags.HasLocation)
        {
            // Lengths written before terminated strings count characters plus one for the
            // terminator.
            xls.WriteInt32(szLoc.Length + 1);
            WriteHyperlinkString(xls, szLoc, true);
        }
        if ((flags & HyperlinkFlags.HasTargetFrame) == HyperlinkFlags.HasTargetFrame)
        {
            xls.WriteInt32(szFrame.Length + 1);
            WriteHyperlinkString(xls, szFrame, true);
        }

        if (url == null)
        {
            url = string.Empty;
        }

        string szTextMark = string.Empty;
        int iMark = url.LastIndexOf('#');
        if (iMark > -1)
        {
            szTextMark = url.Substring(iMark + 1);
            url = url.Substring(0, iMark);
        }

        if ((flags & HyperlinkFlags.IsUnc) == HyperlinkFlags.IsUnc)
        {
            xls.WriteInt32(url.Length + 1);
            WriteHyperlinkString(xls, url, true);
        }
        else if ((flags & HyperlinkFlags.HasMoniker) == HyperlinkFlags.HasMoniker)
        {
            if (isValidUrl(url))
            {
                xls.WriteBytes(URLMonikerClsid);
                // The URL moniker length is in bytes, two per character plus the terminator, which
                // is what ReadLink halves.
                xls.WriteInt32(2 * (url.Length + 1));
                WriteHyperlinkString(xls, url, true);
            }
            else if (url.Length > 0)
            {
                // File Moniker
                xls.WriteBytes(FileMonikerClsid);
                url = url.Replace('/', '\\');
                int iLevel = 0;
                string szTemp = url;
                while (szTemp.StartsWith("..\\"))
                {
                    szTemp = szTemp.Substring(3);
                    // Leading parent-directory steps are counted and stripped; "../../x.xls"
                    // becomes "..\..\x.xls", giving level 2 and path "x.xls".
                    iLevel++;
                }
                xls.WriteInt16((short)iLevel);


                // The path is stored twice: first as bytes in the system default code page with a
                // trailing null, later as UTF-16 without a terminator.
                byte[] ad = System.Text.Encoding.Default.GetBytes(szTemp);
                xls.WriteInt32(ad.Length + 1);
                xls.WriteBytes(ad);
                xls.WriteByte(0);
                xls.WriteBytes(new byte[] { 255, 255, 173, 222 });

                for (int i = 0; i < 20; i++)
                {
                    xls.WriteByte(0);
                }

                // These two lengths are in bytes: the first covers the Unicode path plus the six
                // bytes of the following int32 and int16, the second covers the path alone;
                // ReadLink checks the first for a positive value and uses the second.
                xls.WriteInt32(6 + 2 * szTemp.Length);
                xls.WriteInt32(2 * szTemp.Length);
                xls.WriteInt16(3);
                WriteHyperlinkString(xls, szTemp, false);
            }
        }
        if (iMark > -1)
        {
            xls.WriteInt32(szTextMark.Length + 1);
            WriteHyperlinkString(xls, szTextMark, true);
        }

        MemoryStream stream = xls.RecordWriter.BaseStream as MemoryStream;
        byte[] bytes = stream.ToArray();
        stream.Dispose();
        return bytes;
    }

    private static bool compareGuids(byte[] a, byte[] b)
    {
        // Both arrays must be exactly 16 bytes long and equal byte for byte.
        if (a.Length != 16 || b.Length != 16)
        {
            return false;
        }
        for (int i = 0; i < 16; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }
        return true;
    }

    private static string ReadHyperlinkString(BiffReader xls, int cch, bool hasTerminator)
    {
        // With a terminator the count must be at least 1 so the final code unit can be dropped;
        // any negative count is rejected as a bad file.
        if (cch < (hasTerminator ? 1 : 0))
        {
            throw new InvalidDataException(ExceptionMessages.InvalidFileFormat);
        }
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (int i = 0; i < cch; i++)
        {
            sb.Append((char)xls.ReadUInt16());
        }
        if (hasTerminator)
        {
            // Drops the terminator character read as the last of the cch units.
            sb.Length--;
        }
        return sb.ToString();
    }

    private static byte[] readByteRun(BiffReader xls, int count)
    {
        if (count < 0)
        {
            throw new InvalidDataException(ExceptionMessages.InvalidFileFormat);
        }
        using (MemoryStream ms = new MemoryStream())
        {
            while (count > 0)
            {
                // Reads in chunks of at most 4096 bytes; for count 5000 this asks for 4096 and
                // then 904, and stops early if the reader returns fewer bytes than requested.
                int request = Math.Min(count, 4096);
                byte[] chunk = xls.ReadBytes(request);
                ms.Write(chunk, 0, chunk.Length);
                if (chunk.Length < request)
                {
                    break;
                }
                count -= request;
            }
            return ms.ToArray();
        }
    }

    private static void WriteHyperlinkString(BiffWriter xls, string s, bool hasTerminator)
    {
        char[] cs = s.ToCharArray();
        for (int i = 0; i < cs.Length; i++)
        {
            xls.WriteUInt16(cs[i]);
        }
        if (hasTerminator)
        {
            xls.WriteUInt16(0);
        }
    }

    private static bool isValidUrl(string url)
    {
        if (url == null || url.Length == 0)
        {
            return false;
        }
        string lowerUrl = url.ToLower();
        // Case-insensitive; a scheme prefix or a trailing "/" or web-page extension counts as a
        // URL, so "docs/" is true while "C:\a.xls" is false.
        if (lowerUrl.StartsWith(@"http:") || lowerUrl.StartsWith(@"https:") || lowerUrl.StartsWith(@"mailto:") || lowerUrl.StartsWith(@"ftp:") || lowerUrl.StartsWith(@"file:"))
        {
            return true;
        }
        if (lowerUrl.EndsWith(@"/") || lowerUrl.EndsWith(@".htm") || lowerUrl.EndsWith(@".html") || lowerUrl.EndsWith(@".asp") || lowerUrl.EndsWith(@".aspx"))
        {
            return true;
        }
        return false;
    }

    private static HyperlinkFlags GetHLinkFlags(string url, string szLoc, string szFrame)
    {
        if (url == null)
        {
            url = string.Empty;
        }
        HyperlinkFlags flags = 0;
        // Any address not starting with '#', including an empty one, is marked as carrying a
        // moniker.
        if (!url.StartsWith("#"))
        {
            flags |= HyperlinkFlags.HasMoniker;
        }
        if (url.StartsWith("\\\\"))
        {
            flags |= HyperlinkFlags.IsAbsolute | HyperlinkFlags.IsUnc;
        }
        if (url.IndexOf("#") > -1)
        {
            flags |= HyperlinkFlags.HasTextMark;
        }
        if (isValidUrl(url))
        {
            flags |= HyperlinkFlags.IsAbsolute;
        }
        // A drive-letter path such as "C:\f.xls" is flagged absolute; a relative-parent path such
        // as "..\f.xls" gets the same flag below.
        if (url.Length >= 3 && url[1] == ':')
        {
            if (url[2] == '\\' || url[2] == '/')
            {
                flags |= HyperlinkFlags.IsAbsolute;
            }
        }
        if (url.Length >= 3 && url[0] == '.' && url[1] == '.')
        {
            if (url[2] == '\\' || url[2] == '/')
            {
                flags |= HyperlinkFlags.IsAbsolute;
            }
        }
        if (!string.IsNullOrEmpty(szLoc))
        {
            flags |= HyperlinkFlags.HasLocation;
        }
        if (!string.IsNullOrEmpty(szFrame))
        {
            flags |= HyperlinkFlags.HasTargetFrame;
        }
        return flags;
    }

    private static byte[] clsidHLink = { 0xD0, 0xC9, 0xEA, 0x79, 0xF9, 0xBA, 0xCE, 0x11, 0x8C, 0x82, 0x00, 0xAA, 0x00, 0x4B, 0xA9, 0x0B };
    private static byte[] URLMonikerClsid = { 0xE0, 0xC9, 0xEA, 0x79, 0xF9, 0xBA, 0xCE, 0x11, 0x8C, 0x82, 0x00, 0xAA, 0x00, 0x4B, 0xA9, 0x0B };
    private static byte[] FileMonikerClsid = { 0x03, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 };

    [System.Flags]
    private enum HyperlinkFlags
    {
        /// <summary>
        /// These values are the bits written to and tested in the record's flags word, so they must
        /// not be renumbered.
        /// </summary>
        HasMoniker = 1,
        IsAbsolute = 2,
        HasLocation = 0x14,
        HasTextMark = 0x08,
        HasTargetFrame = 128,
        IsUnc = 256
    }

}
