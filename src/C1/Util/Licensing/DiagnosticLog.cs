using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

#pragma warning disable 1591

namespace C1.Util.Licensing
{
    internal static class DiagnosticLog
    {
        public static string BasePath;

        private static bool? logDirectoryExists;
        public static bool LogDirectoryExists()
        {
            if (!logDirectoryExists.HasValue)
            {
                var p = Path.Combine(BasePath, "gclm", "log");
                logDirectoryExists = Directory.Exists(p);
            }

            return logDirectoryExists.Value;
        }

        public static void WriteLog(LicensedProduct product)
        {
            var p = Path.Combine(BasePath, "gclm", "log");

            var s = File.CreateText(Path.Combine(p, string.Format("{0:yyMMddHHmmss}.log", DateTime.Now)));
            s.WriteLine(string.Format("Product: {0}, {1}, {2}", product.ProductName, product.Version, product.ProductId));
            s.WriteLine(string.Format("Entry Assembly: {0}", GetAssemblyName(Assembly.GetEntryAssembly())));
            s.WriteLine(string.Format("Calling Assembly: {0}", GetAssemblyName(Assembly.GetCallingAssembly())));
            s.WriteLine(string.Format("Executing Assembly: {0}", GetAssemblyName(Assembly.GetExecutingAssembly())));
            s.WriteLine(new string('-', 80));
            foreach (var i in AppDomain.CurrentDomain.GetAssemblies())
            {
                WriteAssembly(s, i);
            }
            s.Close();
        }

        private static void WriteAssembly(StreamWriter writer, Assembly assembly)
        {
            try
            {
                writer.WriteLine("- " + assembly.GetName());
                if (assembly.IsDynamic)
                {
                    writer.WriteLine("  - [Dynamic]");
                    return;
                }

                writer.WriteLine("  - Modules");
                foreach (var i in assembly.Modules)
                {
                    writer.WriteLine(string.Format("    - {0}({1})", i.Name, i.ScopeName));
                }

                writer.WriteLine("  - Resources");
                foreach (var i in assembly.GetManifestResourceNames())
                {
                    if (i.EndsWith(".gclicx", StringComparison.OrdinalIgnoreCase)
                        || i.EndsWith(".licenses", StringComparison.OrdinalIgnoreCase)
                    )
                    {
                        writer.WriteLine(string.Format("    - {0}= {1}", i, ReadResource(assembly, i)));
                    }
                }
            }
            catch (Exception error)
            {
                writer.WriteLine("- Exception:" + error.GetType());
                writer.WriteLine(error.Message);
                writer.WriteLine(error.StackTrace);
            }
        }

        private static string GetAssemblyName(Assembly assembly)
        {
            if(assembly == null)
            {
                return "[null]";
            }
            return assembly.GetName().ToString();
        }

        private static string ReadResource(Assembly assembly, string name)
        {
            using (var p = assembly.GetManifestResourceStream(name))
            using (var reader = new BinaryReader(p))
            {
                return Convert.ToBase64String(reader.ReadBytes((int)p.Length));
            }
        }
    }
}

#pragma warning restore 1591
