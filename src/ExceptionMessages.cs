using System.Resources;
using System.Globalization;

/// <summary>
/// A strongly-typed resource class, for looking up localized strings, etc.
/// </summary>
internal static class ExceptionMessages
{

    /// <summary>
    /// Backing field for ResourceManager. Nothing in this class assigns it, so it stays null until
    /// a caller sets the property. The string properties below never read it; each one gets its
    /// text through ResourceLocator.GetStringForMember. Each property calls
    /// MethodBase.GetCurrentMethod() inside its getter, which yields that property's get accessor
    /// (for example get_NoVisibleSheets). The lookup key therefore follows the property name, and
    /// renaming a property changes the key its localized text is stored under. The verbatim literal
    /// passed alongside is the English text. Because it is verbatim, the backslash in
    /// InvalidSheetName is a literal character, not an escape. Nothing is cached here: every read
    /// repeats the reflection call and the lookup.
    /// </summary>
    static ResourceManager _resourceManager;
    /// <summary>
    /// The setter is public and the field is static, so a set from anywhere changes the value for
    /// every caller in the process. Null is accepted without a check.
    /// </summary>
    public static ResourceManager ResourceManager { get { return ExceptionMessages._resourceManager; } set { ExceptionMessages._resourceManager = value; } }

    /// <summary>
    /// Always reports the calling thread's current UI culture at the moment of the read. There is
    /// no setter and no backing field, so this class cannot pin a culture of its own. Changing
    /// CultureInfo.CurrentUICulture on a thread changes what that thread sees here at once. Several
    /// of the texts below are composite format strings ({0}, {0:N0}) that callers pass to
    /// string.Format with one argument. A translation that adds a {1} makes that call throw
    /// FormatException. One that drops {0} loses the value without an error. MaxSheetsExceeded
    /// carries 32767 as plain text rather than a placeholder, so any change to that limit has to be
    /// made in the text as well.
    /// </summary>
    public static CultureInfo UICulture
    {
        get
        {
            return CultureInfo.CurrentUICulture;
        }
    }

    /// <summary>
    /// Looks up a localized string similar to Cannot save book without any visible sheets..
    /// </summary>
    public static string NoVisibleSheets { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Cannot save book without any visible sheets."); } }

    /// <summary>
    /// Looks up a localized string similar to Cannot save empty book (need at least one sheet)..
    /// </summary>
    public static string EmptyBook { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Cannot save empty book (need at least one sheet)."); } }

    /// <summary>
    /// Looks up a localized string similar to Cannot seek to end of stream..
    /// </summary>
    public static string CannotSeekToEnd { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Cannot seek to end of stream."); } }

    /// <summary>
    /// Looks up a localized string similar to Cannot set stream length..
    /// </summary>
    public static string CannotSetStreamLength { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Cannot set stream length."); } }

    /// <summary>
    /// Looks up a localized string similar to Column belongs to another sheet..
    /// </summary>
    public static string ColumnBelongsToOtherSheet { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Column belongs to another sheet."); } }

    /// <summary>
    /// Looks up a localized string similar to Column is already a member of this sheet..
    /// </summary>
    public static string ColumnAlreadyInSheet { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Column is already a member of this sheet."); } }

    /// <summary>
    /// Looks up a localized string similar to Row belongs to another sheet..
    /// </summary>
    public static string RowBelongsToOtherSheet { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Row belongs to another sheet."); } }

    /// <summary>
    /// Looks up a localized string similar to Row is already a member of this sheet..
    /// </summary>
    public static string RowAlreadyInSheet { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Row is already a member of this sheet."); } }

    /// <summary>
    /// Looks up a localized string similar to Sheet belongs to another book..
    /// </summary>
    public static string SheetBelongsToOtherBook { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Sheet belongs to another book."); } }

    /// <summary>
    /// Looks up a localized string similar to Sheet is already a member of this book..
    /// </summary>
    public static string SheetAlreadyInBook { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Sheet is already a member of this book."); } }

    /// <summary>
    /// Looks up a localized string similar to Sheet names must be unique..
    /// </summary>
    public static string SheetNamesMustBeUnique { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Sheet names must be unique."); } }

    /// <summary>
    /// Looks up a localized string similar to This sheet name is already in use..
    /// </summary>
    public static string SheetNameInUse { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"This sheet name is already in use."); } }

    /// <summary>
    /// Looks up a localized string similar to Failed to create storage file..
    /// </summary>
    public static string FailedToCreateStorageFile { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Failed to create storage file."); } }

    /// <summary>
    /// Looks up a localized string similar to Failed to create stream..
    /// </summary>
    public static string FailedToCreateStream { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Failed to create stream."); } }

    /// <summary>
    /// Looks up a localized string similar to Failed to open storage file..
    /// </summary>
    public static string FailedToOpenStorageFile { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Failed to open storage file."); } }

    /// <summary>
    /// Looks up a localized string similar to Failed to create storage stream..
    /// </summary>
    public static string FailedToCreateStorageStream { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Failed to create storage stream."); } }

    /// <summary>
    /// Looks up a localized string similar to Failed to open stream..
    /// </summary>
    public static string FailedToOpenStream { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Failed to open stream."); } }

    /// <summary>
    /// Looks up a localized string similar to Invalid file format..
    /// </summary>
    public static string InvalidFileFormat { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Invalid file format."); } }

    /// <summary>
    /// Looks up a localized string similar to Invalid parameter in XLSheet ctor ('book' must be non-null)..
    /// </summary>
    public static string InvalidSheetCtorParameter { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Invalid parameter in XLSheet ctor ('book' must be non-null)."); } }

    /// <summary>
    /// Looks up a localized string similar to Invalid parameter in XLStyle ctor ('book' must be non-null)..
    /// </summary>
    public static string InvalidStyleCtorParameter { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Invalid parameter in XLStyle ctor ('book' must be non-null)."); } }

    /// <summary>
    /// Looks up a localized string similar to This sheet name is invalid (must be between 1 and 31 characters and not contain any of the following characters: : * [ ] / \ or ?..
    /// </summary>
    public static string InvalidSheetName { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"This sheet name is invalid (must be between 1 and 31 characters and not contain any of the following characters: : * [ ] / \ or ?."); } }

    /// <summary>
    /// Looks up a localized string similar to Maximum number of columns exceeded ({0:N0})..
    /// </summary>
    public static string MaxColumnsExceeded { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Maximum number of columns exceeded ({0:N0})."); } }

    /// <summary>
    /// Looks up a localized string similar to Maximum number of rows exceeded ({0:N0})..
    /// </summary>
    public static string MaxRowsExceeded { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Maximum number of rows exceeded ({0:N0})."); } }

    /// <summary>
    /// Looks up a localized string similar to This file cannot be read because it is password-protected..
    /// </summary>
    public static string PasswordProtected { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"This file cannot be read because it is password-protected."); } }

    /// <summary>
    /// Looks up a localized string similar to Sheet '{0}' not found..
    /// </summary>
    public static string SheetNotFound { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Sheet '{0}' not found."); } }

    /// <summary>
    /// Looks up a localized string similar to Graphic canvas shape is already a member of this sheet..
    /// </summary>
    public static string CanvasShapeAlreadyInSheet { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Graphic canvas shape is already a member of this sheet."); } }

    /// <summary>
    /// Looks up a localized string similar to Invalid Excel OpenXml file (*.xlsx)..
    /// </summary>
    public static string InvalidOpenXmlFile { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Invalid Excel OpenXml file (*.xlsx)."); } }

    /// <summary>
    /// Looks up a localized string similar to Cannot save this book using this format, it has too many styles..
    /// </summary>
    public static string TooManyStyles { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Cannot save this book using this format, it has too many styles."); } }

    /// <summary>
    /// Looks up a localized string similar to Cannot save this book using this format, at least one sheet has too many rows..
    /// </summary>
    public static string TooManyRowsForFormat { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Cannot save this book using this format, at least one sheet has too many rows."); } }

    /// <summary>
    /// Looks up a localized string similar to Cannot save this book using this format, at least one sheet has too many columns..
    /// </summary>
    public static string TooManyColumnsForFormat { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Cannot save this book using this format, at least one sheet has too many columns."); } }

    /// <summary>
    /// Looks up a localized string similar to Negative starting index of cell range..
    /// </summary>
    public static string NegativeCellRangeIndex { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Negative starting index of cell range."); } }

    /// <summary>
    /// Looks up a localized string similar to Maximum number of sheets exceeded (32767)..
    /// </summary>
    public static string MaxSheetsExceeded { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Maximum number of sheets exceeded (32767)."); } }

    /// <summary>
    /// Looks up a localized string similar to This named range is already a member of this workbook..
    /// </summary>
    public static string NamedRangeAlreadyInBook { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"This named range is already a member of this workbook."); } }

    /// <summary>
    /// Looks up a localized string similar to The workbook must be loaded prior to loading the workseets using the C1XLBook.Load() method..
    /// </summary>
    public static string WorkbookNotLoaded { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"The workbook must be loaded prior to loading the workseets using the C1XLBook.Load() method."); } }

    /// <summary>
    /// Looks up a localized string similar to Bad format run data length ({0})..
    /// </summary>
    public static string BadFormatRunLength { get { return global::ResourceLocator.GetStringForMember(System.Reflection.MethodBase.GetCurrentMethod(), @"Bad format run data length ({0})."); } }
}
