using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

#pragma warning disable 1591 // documentation

namespace C1.Util.Licensing
{
    internal static class LicenseResolver
    {
        private static string productCodes;
        internal static string ProductCodes
        {
            get { return productCodes; }
            set { productCodes = value; }
        }

        private static bool IsValidLicense(IProductCatalog<DefaultProduct> license, out Tier status)
        {
            bool valid = false;

            status = license.Status;
            string customer = license.Customer;
            if (status == Tier.Two || status == Tier.Four)
            {
                if (!string.IsNullOrEmpty(customer))
                {
                    if (!ProductCodes.ToUpperInvariant().Split(",;".ToCharArray()).Any(code => license.Product.ProductCodes.Split(',').Contains(code)))
                    {
                        return false;
                    }

                    if (license.IsTrial || customer.IndexOf("Trial", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        valid = true;
                    }
                    else if (customer.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                    {
                        int year, release;
                        if (int.TryParse(customer.Substring(1, 4), out year) && int.TryParse(customer.Substring(6, 1), out release))
                        {
                            valid = license.Product.Version.Build <= (year + 1) * 10 + release;
                        }
                    }
                }
            }

            return valid;
        }

        internal static void Refresh(string key = null)
        {
        }

        internal static IProductCatalog<DefaultProduct> CreateNoLicense(DefaultProduct product, bool isRunTime)
        {
            return new NoLicense<DefaultProduct>(product, isRunTime);
        }

        internal static IProductCatalog<DefaultProduct> CreateTrialLicense(DefaultProduct product)
        {
            return new TrialLicense<DefaultProduct>(product);
        }

        private static Type[] KnownProductTypes = new Type[] {
            typeof(WpfProduct), typeof(WinFormsProduct), typeof(StudioForXamarinProduct), typeof(XamariniOSProduct), typeof(XamarinAndroidProduct), typeof(UwpProduct), typeof(BlazorProduct), typeof(AspNetMvcProduct), typeof(AspNetWebFormsProduct)
            , typeof(WinUiProduct), typeof(DataServicesProduct), typeof(StudioEnterpriseProduct)
        };

        private static List<Type> productTypes = null;

        private static MemberInfo[] GetLicenseMembers(string name)
        {
            if (productTypes == null)
            {
                Assembly assembly = null;
                {
                    assembly = Assembly.GetExecutingAssembly();
                }
                Type[] types = null;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(type => type != null).ToArray();
                }
                productTypes = new List<Type>(types.Where(type => type.IsSubclassOf(typeof(DefaultProduct)) && !KnownProductTypes.Contains(type)));
                productTypes.AddRange(KnownProductTypes);

                string[] codes = LicenseResolver.ProductCodes.Split(",;".ToCharArray());
                productTypes
                    = productTypes
                    .Where
                    (
                        type => codes.Any(code => ((DefaultProduct)type.GetConstructor(new Type[0]).Invoke(null)).ProductCodes.Split(',').Contains(code))
                    )
                    .ToList();
            }

            Type resolverType = typeof(LicenseResolver2<>);
            MemberInfo[] members = new MemberInfo[productTypes.Count];
            for (int index = 0; index < productTypes.Count; index++)
            {
                MemberInfo[] found = resolverType.MakeGenericType(productTypes[index]).GetMember(name, BindingFlags.Static | BindingFlags.Public);
                members[index] = found[0];
            }
            return members;
        }

        private static IProductCatalog<DefaultProduct> FindLicense(string name)
        {
            IProductCatalog<DefaultProduct> result = null;

            foreach (PropertyInfo property in GetLicenseMembers(name))
            {
                var license = property.GetValue(null) as IProductCatalog<DefaultProduct>;
                Tier status;
                if (IsValidLicense(license, out status))
                {
                    result = license;
                    break;
                }
                if
                (
                    (status == Tier.Two || status == Tier.Three) &&
                        (result == null || string.CompareOrdinal(result.Message, license.Message) < 0)
                )
                {
                    result = status == Tier.Two ? new ExpiredLicense<DefaultProduct>(license) : license;
                    continue;
                }
                if
                (
                    status == Tier.Five ||
                        status == Tier.One && license.Product is StudioEnterpriseProduct
                )
                {
                    result = license;
                    break;
                }
            }

            return result;
        }

        internal static IProductCatalog<DefaultProduct> GetDesignTimeLicense()
        {
            return FindLicense("DesignTimeLicense");
        }

        internal static IProductCatalog<DefaultProduct> GetRunTimeLicense()
        {
            return FindLicense("RunTimeLicense");
        }

        internal static IProductCatalog<DefaultProduct> GetRunTimeLicenseFor(DefaultProduct product)
        {
            IProductCatalog<DefaultProduct> result = null;

            foreach (PropertyInfo property in GetLicenseMembers("RunTimeLicense"))
            {
                var license = property.GetValue(null) as IProductCatalog<DefaultProduct>;
                if (result == null && license.Product.Equals(product))
                {
                    result = license;
                }
                Tier status;
                if (IsValidLicense(license, out status) || status == Tier.Five)
                {
                    if (status == Tier.Two)
                    {
                        return license;
                    }

                    result = license;
                }
                else if (status == Tier.Two)
                {
                    result = license;
                }
            }

            if (result == null)
            {
                result = LicenseResolver.CreateNoLicense(product, true);
            }
            else if (result.Status == Tier.Two)
            {
                result = new ExpiredLicense<DefaultProduct>(result);
            }

            return result;
        }
    }
}

#pragma warning restore 1591 // documentation
