using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

#pragma warning disable 1591 // documentation

namespace C1.Util.Licensing
{
    /// <summary>
    /// Licences of product <typeparamref name="T"/>, read from the keys the application embeds.
    /// </summary>
    internal static class LicenseResolver2<T> where T : LicensedProduct, new()
    {
        // eleven base64 fields, ';', a base64 signature (see LicenseBase.ParseNativeData)
        private const string KeyPattern = "(?:[A-Za-z0-9+/=]*,){10}[A-Za-z0-9+/=]*;(?:[A-Za-z0-9+/]{4})*[A-Za-z0-9+/]{2,4}(?![A-Za-z0-9+/])";

        /// <summary>
        /// Gets the run-time licence of the product.
        /// </summary>
        public static IProductCatalog<T> RunTimeLicense
        {
            get { return FindLicense(true); }
        }

        /// <summary>
        /// Gets the design-time licence of the product.
        /// </summary>
        public static IProductCatalog<T> DesignTimeLicense
        {
            get { return FindLicense(false); }
        }

        /// <summary>
        /// Returns the licence from the first embedded key whose status is not Tier.One. If no key
        /// qualifies, it returns a licence built from a null key. Every property read scans the
        /// resources again.
        /// </summary>
        private static IProductCatalog<T> FindLicense(bool isActive)
        {
            Assembly entry = Assembly.GetEntryAssembly();
            Assembly own = Assembly.GetExecutingAssembly();
            // The run-time licence takes its base date from the application's file, and the
            // design-time licence from this library's file.
            DateTime baseDate = GetBuildDate(isActive ? entry : own);

            // Without an entry assembly there are no resources to scan, so the null-key licence is
            // returned.
            if (entry != null)
            {
                foreach (string name in entry.GetManifestResourceNames())
                {
                    // Only resources ending in .gclicx or .licenses, in any letter case, are read
                    // as text.
                    if (!name.EndsWith(".gclicx", StringComparison.OrdinalIgnoreCase)
                        && !name.EndsWith(".licenses", StringComparison.OrdinalIgnoreCase)
                    )
                    {
                        continue;
                    }
                    // One resource may hold several keys, and each match is tried in order.
                    foreach (Match key in Regex.Matches(ReadResource(entry, name), KeyPattern))
                    {
                        var license = new LicenseBase<T>(key.Value, isActive, baseDate);
                        if (license.Status != Tier.One)
                        {
                            return license;
                        }
                    }
                }
            }

            return new LicenseBase<T>(null, isActive, baseDate);
        }

        private static string ReadResource(Assembly assembly, string name)
        {
            using (var stream = assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static DateTime GetBuildDate(Assembly assembly)
        {
            // An assembly loaded from memory or bundled into a single file has an empty Location,
            // so today's date is used instead.
            if (assembly == null || string.IsNullOrEmpty(assembly.Location))
            {
                return DateTime.Today;
            }
            // The time of day is dropped; the date is in local time.
            return File.GetLastWriteTime(assembly.Location).Date;
        }
    }
}

#pragma warning restore 1591 // documentation
