using System;
using System.IO;
using C1.Excel;

// Creates a workbook, fills a few cells, saves it as .xlsx and .xls, loads both back and prints a value.
// C1XLBook checks the application's licence key when it is created: without one it refuses.
try
{
    var book = new C1XLBook();
    var sheet = book.Sheets[0];
    sheet.Name = "Prices";
    sheet[0, 0].Value = "Apples";
    sheet[0, 1].Value = 1.25;
    sheet[1, 0].Value = "Pears";
    sheet[1, 1].Value = 2.5;
    sheet[2, 1].Formula = "SUM(B1:B2)";

    foreach (var ext in new[] { ".xlsx", ".xls" })
    {
        string path = Path.Combine(Path.GetTempPath(), "example" + ext);
        book.Save(path);
        var loaded = new C1XLBook();
        loaded.Load(path);
        var s = loaded.Sheets["Prices"];
        Console.WriteLine($"{ext}: {s[0, 0].Value} = {s[0, 1].Value}, total {s[2, 1].Formula}");
    }
}
catch (UnauthorizedAccessException ex)
{
    Console.WriteLine("C1XLBook refused: " + ex.Message);
}
