namespace C1.Excel
{
    /// <summary>
    /// Represents a type of a file format.
    /// </summary>
    public enum FileFormat
    {
        /// <summary>
        /// Binary format (.xls). Supports up to 256 columns and 65,536 rows.
        /// </summary>
        Biff8,
        /// <summary>
        /// Binary format (.xls). Supports up to 256 columns and 65,536 rows, but retains the unsupported features of BIFF8 file.
        /// </summary>
        OpaqueBiff8,
        /// <summary>
        /// Open XML Spreadsheet (.xlsx). This new format was introduced in Excel 2007 and used by default since
        /// then. Spreadsheets in Open XML format can have up to 1,048,576 rows, which
        /// is much more than in the prior (binary) Biff8 format.
        /// </summary>
        OpenXml,
        /// <summary>
        /// Open XML Spreadsheet Template (.xltx). This file format defines the contents of an Excel
        /// template, which can be used to create a new document with the same content, formatting, and styles.
        /// </summary>
        OpenXmlTemplate,
        /// <summary>
        /// Open XML Spreadsheet with macros (.xlsm). This file format defines the contents of an XLSM Excel file and is
        /// the file format for saving a Microsoft Office Excel macro-enabled file.
        /// </summary>
        OpenXmlMacro,
        /// <summary>
        /// Comma-delimited values format (.csv). Csv file saves the active worksheet only and loses all
        /// formatting.
        /// </summary>
        Csv,
    }

    /// <summary>
    /// Represents the format of an image.
    /// </summary>
    public enum ImageFormat : byte
    {
        /// <summary>
        /// Gif
        /// </summary>
        Gif = 0x00,
        /// <summary>
        /// Tiff
        /// </summary>
        Tiff = 0x01,
        /// <summary>
        /// Icon
        /// </summary>
        Icon = 0x02,
        /// <summary>
        /// Jpeg
        /// </summary>
        Jpeg = 0x05,
        /// <summary>
        /// Png
        /// </summary>
        Png = 0x06,
        /// <summary>
        /// Bmp
        /// </summary>
        Bmp = 0x07,
        /// <summary>
        /// Unknown format
        /// </summary>
        Unknown = 0xff,
    }
} // C1.Excel
