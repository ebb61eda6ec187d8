/*
 * Lazily builds and caches a table that maps short ids to number format strings, and returns the
 * same dictionary on every call. Most entries are fixed strings. Only id 14 is taken from the
 * current UI culture's short date pattern, read at the moment of the first call.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

internal class BuiltinNumberFormats
{
    /// <summary>
    /// Null until the first call to GetBuiltinFormats; afterwards it holds the one shared table.
    /// </summary>
    private static IDictionary formats;

    internal static IDictionary GetBuiltinFormats()
    {
        if (formats == null)
        {
            // Neutral cultures take their date format from the parent culture, or from the
            // invariant culture when there is no parent; specific cultures use their own date
            // format.
            var dfi = CultureInfo.CurrentUICulture.IsNeutralCulture
                ? (CultureInfo.CurrentUICulture.Parent != null
                    ? CultureInfo.CurrentUICulture.Parent.DateTimeFormat
                    : CultureInfo.InvariantCulture.DateTimeFormat)
                : CultureInfo.CurrentUICulture.DateTimeFormat;
            // Keys are boxed shorts, so lookups through the non-generic IDictionary must pass
            // short values. Ids not listed here, such as 23 to 29, return null from the indexer.
            formats =
                new Dictionary<short, string>
                {
                    { 0, string.Empty },
                    { 1, "0" },
                    { 2, "0.00" },
                    { 3, "#,##0" },
                    { 4, "#,##0.00" },
                    { 5, "\"$\"#,##0_);(\"$\"#,##0)" },
                    { 6, "\"$\"#,##0_);[Red](\"$\"#,##0)" },
                    { 7, "\"$\"#,##0.00_);(\"$\"#,##0.00)" },
                    { 8, "\"$\"#,##0.00_);[Red](\"$\"#,##0.00)" },
                    { 9, "0%" },
                    { 10, "0.00%" },
                    { 11, "0.00E+00" },
                    { 12, "# ?/?" },
                    { 13, "# ??/??" },
                    { 14, dfi.ShortDatePattern },
                    { 15, "D-MMM-YY" },
                    { 16, "D-MMM" },
                    { 17, "MMM-YY" },
                    { 18, "h:mm AM/PM" },
                    { 19, "h:mm:ss AM/PM" },
                    { 20, "H:mm" },
                    { 21, "H:mm:ss" },
                    { 22, "M/D/YY H:mm" },
                    { 37, "_(#,##0_);(#,##0)" },
                    { 38, "_(#,##0_);[Red](#,##0)" },
                    { 39, "_(#,##0.00_);(#,##0.00)" },
                    { 40, "_(#,##0.00_);[Red](#,##0.00)" },
                    { 41, "_(\"$\"* #,##0_);_(\"$\"* (#,##0);_(\"$\"* \"-\"_);_(@_)" },
                    { 42, "_(* #,##0_);_(* (#,##0);_(* \"-\"_);_(@_)" },
                    { 43, "_(* #,##0.00_);_(* \\(#,##0.00\\);_(* \"-\"??_);_(@_)" },
                    { 44, "_(\"$\"* #,##0.00_);_(\"$\"* \\(#,##0.00\\);_(\"$\"* \"-\"??_);_(@_)" },
                    { 45, "mm:ss" },
                    { 46, "[h]:mm:ss" },
                    { 47, "mm:ss.0" },
                    { 48, "##0.0E+0" },
                    { 49, "@" },
                    { 30, "M/D/YY" },
                    { 31, "YYYY\"年\"M\"月\"D\"日\"" },
                    { 32, "hh\"時\"mm\"分\";@" },
                    { 33, "hh\"時\"mm\"分\"ss\"秒\";@" },
                    { 55, "YYYY\"年\"M\"月\"" },
                    { 56, "M\"月\"D\"日\";@" },
                    { 57, "ge.M.D;@" },
                    { 58, "ggge\"年\"M\"月\"D\"日\";@" },
                };
        }
        // Because the table is cached, later culture changes never alter entry 14. Any change a
        // caller makes to the returned dictionary is seen by every later caller.
        return formats;
    }
}
