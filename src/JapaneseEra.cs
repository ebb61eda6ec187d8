/*
 * Holds a fixed table of five Japanese eras, each with inclusive start and end instants and its
 * names, and tests which era contains a date. The static constructor runs after the Eras
 * initializer and builds a JapaneseCalendar and a ja-JP culture that uses it. It then fills
 * placeholder names in the table from that culture, taking the romanized initials from
 * EraNameExtensions.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

internal class JapaneseEra : ICloneable
{
    public static readonly DateTime FirstEraStart = new DateTime(1868, 9, 8);
    public static JapaneseCalendar Calendar { get; private set; }

    /// <summary>
    /// Each era ends one tick before the next one starts, so every covered instant falls in exactly
    /// one era.
    /// </summary>
    public static readonly JapaneseEra[] Eras = new JapaneseEra[]
    {
        new JapaneseEra(1, new DateTime(1868, 9, 8), new DateTime(1912, 7, 30).AddTicks(-1), "明治", "明", "Meiji", "M"),
        new JapaneseEra(2, new DateTime(1912, 7, 30), new DateTime(1926, 12, 25).AddTicks(-1), "大正", "大", "Taisho", "T"),
        new JapaneseEra(3, new DateTime(1926, 12, 25), new DateTime(1989, 1, 8).AddTicks(-1), "昭和", "昭", "Showa", "S"),
        new JapaneseEra(4, new DateTime(1989, 1, 8), new DateTime(2019, 5, 1).AddTicks(-1), "平成", "平", "Heisei", "H"),
        new JapaneseEra(5, new DateTime(2019, 5, 1), new DateTime(2088, 1, 1).AddTicks(-1), "令和", "令", "Reiwa", "R"),
    };

    static JapaneseEra()
    {
        // Initialize reads Eras; static field initializers run before this body, so the table is
        // already filled.
        if (Calendar == null)
        {
            Initialize();
        }
    }

    public JapaneseEra(int era, DateTime startDate, DateTime endDate, string name, string abbr, string yomi, string initial)
    {
        Id = era;
        StartDate = startDate;
        EndDate = endDate;
        JapaneseName = name;
        KanjiAbbreviation = abbr;
        RomanName = yomi;
        RomanAbbreviation = initial;
    }

    private static void Initialize()
    {
        Calendar = new JapaneseCalendar();
        var c = new CultureInfo("ja-JP") { DateTimeFormat = { Calendar = Calendar } };
        var dfi = c.DateTimeFormat;
        // Sorting the calendar's era ids in ascending order lines up position i in roman, abbr and
        // full with era id eraIds[i].
        var eraIds = Calendar.Eras.OrderBy(_ => _).ToArray();
        var roman = dfi.GetAbbreviatedEnglishEraNames(eraIds.Length);
        var abbr = eraIds.Select(_ => dfi.GetAbbreviatedEraName(_)).ToArray();
        var full = eraIds.Select(_ => dfi.GetEraName(_)).ToArray();
        //array index order and era id order are in the same order
        for (int i = 0; i < eraIds.Length; i++)
        {
            var eraId = eraIds[i];
            // First throws if the calendar reports an id with no entry in Eras, which makes the
            // type's static initialization fail.
            var currentEra = Eras.First(_ => _.Id == eraId);
            if (currentEra.JapaneseName == "??")
            {
                currentEra.JapaneseName = full[i];
            }
            if (currentEra.RomanAbbreviation == "?")
            {
                currentEra.RomanAbbreviation = roman[i];
            }
            if (currentEra.KanjiAbbreviation == "?")
            {
                currentEra.KanjiAbbreviation = abbr[i];
            }
        }
    }

    public int Id { get; private set; }
    public DateTime StartDate { get; private set; }
    public DateTime EndDate { get; private set; }
    public string JapaneseName { get; private set; }
    public string KanjiAbbreviation { get; private set; }
    public string RomanName { get; private set; }
    public string RomanAbbreviation { get; private set; }

    public bool Contains(DateTime date)
    {
        // Both ends are inclusive. For example, the first instant of the fifth era matches that
        // era and not the fourth, whose end is one tick earlier.
        return date >= StartDate && date <= EndDate;
    }

    public object Clone()
    {
        return MemberwiseClone();
    }

    public override string ToString()
    {
        return JapaneseName;
    }
}

internal static class EraNameExtensions
{
    /// <summary>
    /// Reads a non-public framework property by reflection. If the property is absent, it returns
    /// an array of "?" entries of length eras, with the first five set to M, T, S, H and R, so eras
    /// = 7 ends in two "?" entries.
    /// </summary>
    internal static string[] GetAbbreviatedEnglishEraNames(this DateTimeFormatInfo dfi, int eras)
    {
        var pi = dfi.GetType().GetProperty("AbbreviatedEnglishEraNames",
            BindingFlags.Instance | BindingFlags.NonPublic);
        if (pi != null)
        {
            return (string[])pi.GetValue(dfi, null);
        }
        var names = Enumerable.Repeat("?", eras).ToArray();
        if (eras > 0)
        {
            names[0] = "M";
        }
        if (eras > 1)
        {
            names[1] = "T";
        }
        if (eras > 2)
        {
            names[2] = "S";
        }
        if (eras > 3)
        {
            names[3] = "H";
        }
        if (eras > 4)
        {
            names[4] = "R";
        }
        return names;
    }
}
