using System;
using System.Reflection;

namespace C1.Excel.Tests
{
    /// <summary>
    /// Lets tests begin behind the licence check: marks LicenseValidator as passed by reflection.
    /// For tests only; nothing in the library, the stubs or the example does this.
    /// </summary>
    internal static class TestLicense
    {
        static readonly FieldInfo validated = typeof(C1XLBook).Assembly
            .GetType("LicenseValidator", true)
            .GetField("validated", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>Marks the validator passed.</summary>
        public static void Pass() => validated.SetValue(null, true);

        /// <summary>Marks the validator not yet passed, so the next workbook runs the real check.</summary>
        public static void Reset() => validated.SetValue(null, false);

        /// <summary>A new workbook, created behind the licence check.</summary>
        public static C1XLBook NewBook()
        {
            Pass();
            return new C1XLBook();
        }
    }
}
