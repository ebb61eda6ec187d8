/*
 * Finds localized strings for a type by trying sources in order: a static ResourceManager (the
 * type's own or one on a discovered Strings class), then .resources in the entry assembly, then
 * the type's satellite assembly, then resources embedded in the type's assembly, and finally the
 * caller's default. All file-based lookups walk the culture chain toward the invariant culture.
 * Found ResourceSets, and misses stored as null, are cached per type and culture name in three
 * dictionaries, each locked while used. The static constructor prepares the reflection handles
 * that the satellite lookup and the fallback properties depend on.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Globalization;
using System.Reflection;

internal static class ResourceLocator
{
    internal const string ResourceManagerName = "ResourceManager";
    internal const string UICultureName = "UICulture";
    public const string BaseResourceName = "C1LocalizedResources";
    internal const string StringsTypeName = "Strings";        
    private static bool useShortSatelliteSignature;
    private static MethodInfo internalGetSatelliteAssembly;
    private static Type stackCrawlMarkType;
    private static Type stackCrawlMarkByRefType;
    private static MethodInfo getSimpleNameMethod;
    /// <summary>
    /// Each of the three caches maps type to culture name to ResourceSet. A null entry records a
    /// miss so the search is not repeated.
    /// </summary>
    private static Dictionary<Type, Dictionary<string, ResourceSet>> entryAssemblyResourceSets;
    private static Dictionary<Type, Dictionary<string, ResourceSet>> manifestResourceSets;
    private static Dictionary<Type, Dictionary<string, ResourceSet>> embeddedResourceSets;
    private static bool ignoreResources;
    private static Type stringsType;
    
    private static readonly System.Reflection.PropertyInfo uiCultureProperty;
    private static readonly System.Reflection.PropertyInfo resourceManagerProperty;

    /// <summary>
    /// Picks the first class named Strings whose public static ResourceManager and UICulture
    /// properties have the expected types and can be read. Its properties are the fallbacks for
    /// types that lack their own.
    /// </summary>
    static ResourceLocator()
    {
        ResourceLocator.InitializeReflection();
        ResourceLocator.useShortSatelliteSignature = false;
        ResourceLocator.entryAssemblyResourceSets = new Dictionary<Type, Dictionary<string, ResourceSet>>();
        ResourceLocator.manifestResourceSets = new Dictionary<Type, Dictionary<string, ResourceSet>>();
        ResourceLocator.embeddedResourceSets = new Dictionary<Type, Dictionary<string, ResourceSet>>();
        var executingAssembly = Assembly.GetExecutingAssembly();
        ResourceLocator.stringsType = null;
        Type[] exportedTypes = null;
        try
        {
            exportedTypes = executingAssembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // When some types fail to load, the types that did load are used. Failed slots are
            // null, which the filter below skips.
            exportedTypes = ex.Types;
        }
        catch (Exception)
        {
            throw;
        }
        foreach (Type type in exportedTypes)
        {
            if (type != null && type.IsClass && type.Name == "Strings")
            {
                ResourceLocator.resourceManagerProperty = type.GetProperty("ResourceManager", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (!(ResourceLocator.resourceManagerProperty == null) && !(ResourceLocator.resourceManagerProperty.PropertyType != typeof(ResourceManager)) && ResourceLocator.resourceManagerProperty.CanRead)
                {
                    ResourceLocator.uiCultureProperty = type.GetProperty("UICulture", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    if (!(ResourceLocator.uiCultureProperty == null) && !(ResourceLocator.uiCultureProperty.PropertyType != typeof(CultureInfo)) && ResourceLocator.uiCultureProperty.CanRead)
                    {
                        ResourceLocator.stringsType = type;
                        return;
                    }
                }
            }
        }
    }

    public static bool IgnoreResources
    {
        get
        {
            return ResourceLocator.ignoreResources;
        }
        set
        {
            ResourceLocator.ignoreResources = value;
        }
    }

    /// <summary>
    /// Uses the culture given by the type's UICulture property or by the Strings fallback, which
    /// can be null.
    /// </summary>
    public static string GetString(Type type, string stringName, string defaultStr)
    {
        return ResourceLocator.GetStringForCulture(type, stringName, defaultStr, ResourceLocator.GetUICulture(type));
    }

    /// <summary>
    /// With a null culture, cultureName is null and both culture loops are skipped, leaving the
    /// ResourceManager as the only source. IgnoreResources skips the ResourceManager and the entry
    /// assembly but still searches the type's own assembly.
    /// </summary>
    public static string GetStringForCulture(Type type, string stringName, string defaultStr, CultureInfo culture)
    {
        var result = null as string;
        var cultureName = (culture == null) ? null : culture.Name;
        ResourceManager manager;
        ResourceLocator.GetResourceManager(type, out manager);
        if (!ResourceLocator.IgnoreResources)
        {
            if (manager != null)
            {
                try
                {
                    // Any exception from the manager counts as not found, so the lookup moves on
                    // to the next source.
                    result = manager.GetString(stringName, culture);
                }
                catch
                {
                    result = null;
                }
                if (result != null)
                {
                    return result;
                }
            }
            // Culture chain example: "ja-JP", then "ja", then "" (invariant). The invariant
            // culture is its own parent, so the walk stops after it.
            for (var name = cultureName; name != null; name = ResourceLocator.GetParentCultureName(name))
            {
                var resourceSet = ResourceLocator.GetEntryAssemblyResourceSet(type, name);
                if (resourceSet != null)
                {
                    result = resourceSet.GetString(stringName);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
        }
        for (var name = cultureName; result == null && name != null; name = ResourceLocator.GetParentCultureName(name))
        {
            // For each culture, the satellite resource comes before the embedded one. The loop
            // stops at the first culture whose set contains the string.
            var resourceSet = ResourceLocator.GetManifestResourceSet(type, name) ?? ResourceLocator.GetEmbeddedResourceSet(type, name);
            if (resourceSet != null)
            {
                result = resourceSet.GetString(stringName);
            }
        }
        if (result != null)
        {
            return result;
        }
        return defaultStr;
    }

    /// <summary>
    /// Builds the key from a member name and its nesting. For Outer.Inner.get_Title, Substring(4)
    /// gives "Title" and the key is "Inner.Title", looked up against Outer.
    /// </summary>
    public static string GetStringForMember(MethodBase mb, string defaultStr)
    {
        var stringBuilder = new System.Text.StringBuilder(mb.Name.Substring(4));
        var declaringType = mb.DeclaringType;
        while (declaringType.DeclaringType != null)
        {
            stringBuilder.Insert(0, ".");
            stringBuilder.Insert(0, declaringType.Name);
            declaringType = declaringType.DeclaringType;
        }
        return ResourceLocator.GetString(declaringType, stringBuilder.ToString(), defaultStr);
    }

    /// <summary>
    /// Looks up the runtime-internal satellite loader and its helpers. If any of them is missing,
    /// internalGetSatelliteAssembly stays null and GetSatelliteAssembly falls back to the public
    /// API.
    /// </summary>
    private static void InitializeReflection()
    {
        ResourceLocator.stackCrawlMarkType = typeof(Assembly).Assembly.GetType("System.Threading.StackCrawlMark", false, true);
        if (ResourceLocator.stackCrawlMarkType != null)
        {
            ResourceLocator.stackCrawlMarkByRefType = ResourceLocator.stackCrawlMarkType.MakeByRefType();
        }
        else
        {
            ResourceLocator.stackCrawlMarkByRefType = null;
        }
        var type = typeof(Assembly).Assembly.GetType("System.Reflection.RuntimeAssembly", false);
        if (type != null)
        {
            if (ResourceLocator.stackCrawlMarkType != null)
            {
                if (ResourceLocator.stackCrawlMarkByRefType != null)
                {
                    ResourceLocator.getSimpleNameMethod = type.GetMethod("GetSimpleName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[0], null);
                    // Marks the fifth parameter, the StackCrawlMark, as passed by reference so the
                    // signature matches.
                    var modifiers = new ParameterModifier(5);
                    modifiers[4] = true;
                    ResourceLocator.internalGetSatelliteAssembly = type.GetMethod("InternalGetSatelliteAssembly", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[]
                    {
                        typeof(string),
                        typeof(CultureInfo),
                        typeof(Version),
                        typeof(bool),
                        ResourceLocator.stackCrawlMarkByRefType
                    }, new[]
                    {
                        modifiers
                    });
                    return;
                }
            }
        }
        ResourceLocator.internalGetSatelliteAssembly = null;
    }

    /// <summary>
    /// Returns null for names that CultureInfo rejects, which ends the culture walk in
    /// GetParentCultureName.
    /// </summary>
    private static CultureInfo TryCreateCulture(string cultureName)
    {
        CultureInfo result;
        try
        {
            result = new CultureInfo(cultureName);
        }
        catch
        {
            result = null;
        }
        return result;
    }

    /// <summary>
    /// The type's own readable UICulture property wins. The Strings fallback is used only when the
    /// type has none.
    /// </summary>
    private static CultureInfo GetUICulture(Type type)
    {
        var property = type.GetProperty("UICulture", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        if (property != null)
        {
            if (property.PropertyType == typeof(CultureInfo) && property.CanRead)
            {
                return (CultureInfo)property.GetValue(null, null);
            }
        }
        if (ResourceLocator.uiCultureProperty != null)
        {
            return (CultureInfo)ResourceLocator.uiCultureProperty.GetValue(null, null);
        }
        return null;
    }

    /// <summary>
    /// Returns the name of the first manifest resource that ends with the given text followed by
    /// ".resources", with the 10-character ".resources" suffix removed. For example, ".Foo.ja"
    /// matches "X.Foo.ja.resources" and gives "X.Foo.ja".
    /// </summary>
    private static string FindResourceBaseName(Assembly assembly, string requiredEndings)
    {
        var manifestResourceNames = assembly.GetManifestResourceNames();
        requiredEndings += ".resources";
        for (var i = 0; i < manifestResourceNames.Length; i++)
        {
            var resourceName = manifestResourceNames[i];
            if (resourceName.EndsWith(requiredEndings))
            {
                return resourceName.Substring(0, resourceName.Length - 10);
            }
        }
        return null;
    }

    /// <summary>
    /// Same precedence as GetUICulture: the type's own property first, then the one on the Strings
    /// class, otherwise null.
    /// </summary>
    private static void GetResourceManager(Type type, out ResourceManager manager)
    {
        var property = type.GetProperty("ResourceManager", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        if (property != null)
        {
            if (property.PropertyType == typeof(ResourceManager) && property.CanRead)
            {
                manager = ((ResourceManager)property.GetValue(null, null));
                return;
            }
        }
        if (ResourceLocator.resourceManagerProperty != null)
        {
            manager = ((ResourceManager)ResourceLocator.resourceManagerProperty.GetValue(null, null));
            return;
        }
        manager = null;
    }

    /// <summary>
    /// Looks only in the satellite assembly of the type's assembly, because isManifestFullName is
    /// true. The result, found or not, is stored for this type and culture.
    /// </summary>
    private static ResourceSet GetManifestResourceSet(Type type, string culture)
    {
        lock (ResourceLocator.manifestResourceSets)
        {
            ResourceSet result;
            Dictionary<string, ResourceSet> dictionary;
            if (ResourceLocator.manifestResourceSets.TryGetValue(type, out dictionary))
            {
                if (dictionary.TryGetValue(culture, out result))
                {
                    return result;
                }
            }
            else
            {
                dictionary = new Dictionary<string, ResourceSet>();
                ResourceLocator.manifestResourceSets.Add(type, dictionary);
            }
            var manifestResourceStream = ResourceLocator.FindResource(type.FullName, type.Assembly, culture, true);
            ResourceSet resourceSet;
            if (manifestResourceStream == null)
            {
                dictionary.Add(culture, null);
                resourceSet = null;
            }
            else
            {
                resourceSet = new ResourceSet(manifestResourceStream);
                dictionary.Add(culture, resourceSet);
            }
            return resourceSet;
        }
    }

    /// <summary>
    /// Looks in the entry assembly, first by the type's assembly simple name and then by the type's
    /// full name.
    /// </summary>
    private static ResourceSet GetEntryAssemblyResourceSet(Type type, string culture)
    {
        lock (ResourceLocator.entryAssemblyResourceSets)
        {
            ResourceSet result;
            Dictionary<string, ResourceSet> dictionary;
            if (ResourceLocator.entryAssemblyResourceSets.TryGetValue(type, out dictionary))
            {
                if (dictionary.TryGetValue(culture, out result))
                {
                    return result;
                }
            }
            else
            {
                dictionary = new Dictionary<string, ResourceSet>();
                ResourceLocator.entryAssemblyResourceSets.Add(type, dictionary);
            }
            // Without an entry assembly it returns null and stores nothing, so the check runs
            // again on the next call.
            var entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly == null)
            {
                return null;
            }
            var stream = ResourceLocator.FindResource(type.Assembly.GetName().Name, entryAssembly, culture, false);
            if (stream == null)
            {
                stream = ResourceLocator.FindResource(type.FullName, entryAssembly, culture, false);
            }
            ResourceSet resourceSet;
            if (stream == null)
            {
                dictionary.Add(culture, null);
                resourceSet = null;
            }
            else
            {
                resourceSet = new ResourceSet(stream);
                dictionary.Add(culture, resourceSet);
            }
            return resourceSet;
        }
    }

    /// <summary>
    /// The culture comes before the name here, for example "ja-JP.My.Type", and an empty culture is
    /// treated as "ja".
    /// </summary>
    private static System.IO.Stream FindCultureFirstResource(string assemblyName, Assembly assembly, string culture)
    {
        var resourceName = assemblyName;
        resourceName = ((!string.IsNullOrEmpty(culture)) ? (culture + "." + resourceName) : ("ja." + resourceName));
        var baseName = ResourceLocator.FindResourceBaseName(assembly, resourceName);
        if (baseName == null)
        {
            return null;
        }
        return assembly.GetManifestResourceStream(baseName + ".resources");
    }

    /// <summary>
    /// The culture comes after the name here, for example ".My.Type.ja-JP", and an empty culture
    /// gives ".ja". The given assembly is searched only when isManifestFullName is false, and the
    /// satellite assembly for the culture is tried if nothing was found there.
    /// </summary>
    private static System.IO.Stream FindResource(string assemblyName, Assembly assembly, string culture, bool isManifestFullName)
    {
        var ending = "." + assemblyName;
        ending = ((!string.IsNullOrEmpty(culture)) ? (ending + "." + culture) : (ending + ".ja"));
        System.IO.Stream result = null;
        if (!isManifestFullName)
        {
            var baseName = ResourceLocator.FindResourceBaseName(assembly, ending);
            if (baseName != null)
            {
                result = assembly.GetManifestResourceStream(baseName + ".resources");
            }
        }
        if (result == null)
        {
            var satelliteAssembly = ResourceLocator.GetSatelliteAssembly(assembly, culture);
            if (satelliteAssembly != null)
            {
                var baseName = ResourceLocator.FindResourceBaseName(satelliteAssembly, ending);
                if (baseName != null)
                {
                    result = satelliteAssembly.GetManifestResourceStream(baseName + ".resources");
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Looks for resources embedded in the type's own assembly under the type's full name, then
    /// under the name with its C1 prefix toggled.
    /// </summary>
    private static ResourceSet GetEmbeddedResourceSet(Type type, string culture)
    {
        lock (ResourceLocator.embeddedResourceSets)
        {
            ResourceSet result;
            Dictionary<string, ResourceSet> dictionary;
            if (ResourceLocator.embeddedResourceSets.TryGetValue(type, out dictionary))
            {
                if (dictionary.TryGetValue(culture, out result))
                {
                    return result;
                }
            }
            else
            {
                dictionary = new Dictionary<string, ResourceSet>();
                ResourceLocator.embeddedResourceSets.Add(type, dictionary);
            }

            var typeName = type.FullName;
            var stream = ResourceLocator.FindCultureFirstResource(typeName, type.Assembly, culture);
            if (stream == null)
            {
                var toggledName = ResourceLocator.ToggleC1Prefix(typeName);
                if (toggledName != typeName)
                {
                    stream = ResourceLocator.FindCultureFirstResource(toggledName, type.Assembly, culture);
                }
            }
            ResourceSet resourceSet;
            if (stream == null)
            {
                dictionary.Add(culture, null);
                resourceSet = null;
            }
            else
            {
                resourceSet = new ResourceSet(stream);
                dictionary.Add(culture, resourceSet);
            }
            return resourceSet;
        }
    }

    /// <summary>
    /// Adds or removes "C1" at the start of the third dotted part, when the name has four parts and
    /// the first starts with "C1". "C1.Win.Grid.Strings" becomes "C1.Win.C1Grid.Strings", and the
    /// reverse also works. Splitting into at most 4 parts keeps any further dots inside the last
    /// part.
    /// </summary>
    internal static string ToggleC1Prefix(string name)
    {
        var result = name;
        var parts = name.Split(new char[]
        {
            '.'
        }, 4);
        if (parts.Length == 4 && parts[0].StartsWith("C1"))
        {
            if (parts[2].StartsWith("C1"))
            {
                parts[2] = parts[2].Substring(2);
            }
            else
            {
                parts[2] = "C1" + parts[2];
            }
            result = string.Join(".", parts);
        }
        return result;
    }

    /// <summary>
    /// An invalid culture name returns null before any loading is attempted. Every load failure
    /// also gives null instead of throwing.
    /// </summary>
    private static Assembly GetSatelliteAssembly(Assembly assembly, string culture)
    {
        var cultureInfo = ResourceLocator.TryCreateCulture(culture);
        if (cultureInfo == null)
        {
            return null;
        }
        Assembly result;
        // Without the internal method the public GetSatelliteAssembly is used.
        if (ResourceLocator.internalGetSatelliteAssembly == null)
        {
            try
            {
                result = assembly.GetSatelliteAssembly(cultureInfo);
            }
            catch
            {
                result = null;
            }
        }
        else if (ResourceLocator.useShortSatelliteSignature)
        {
            try
            {
                result = (Assembly)ResourceLocator.internalGetSatelliteAssembly.Invoke(assembly, new object[]
                {
                    cultureInfo,
                    null,
                    false
                });
                return result;
            }
            catch
            {
                result = null;
                return result;
            }
        }
        else
        {
            // The internal call needs the resource file name built from the assembly's simple
            // name, so it cannot go ahead without that name.
            var simpleName = ResourceLocator.getSimpleNameMethod.Invoke(assembly, null) as string;
            if (string.IsNullOrEmpty(simpleName))
            {
                return null;
            }
            try
            {
                // Uses the first declared StackCrawlMark value as the by-ref argument.
                var value = Enum.GetValues(ResourceLocator.stackCrawlMarkType).GetValue(0);
                var parameters = new object[]
                {
                    simpleName + ".resources",
                    cultureInfo,
                    null,
                    false,
                    value
                };
                result = (Assembly)ResourceLocator.internalGetSatelliteAssembly.Invoke(assembly, parameters);
            }
            catch
            {
                result = null;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the next culture name in the chain, or null when the chain ends.
    /// </summary>
    private static string GetParentCultureName(string culture)
    {
        // "zh" goes straight to the invariant name.
        if (culture == "zh")
        {
            return CultureInfo.InvariantCulture.Name;
        }
        var cultureInfo = ResourceLocator.TryCreateCulture(culture);
        if (cultureInfo == null)
        {
            return null;
        }
        var parent = cultureInfo.Parent;
        // The invariant culture is its own parent, which ends the walk.
        if (cultureInfo.Equals(parent))
        {
            return null;
        }
        // A "zh-" culture whose parent is the invariant culture goes through "zh" first, so shared
        // Chinese resources are still tried.
        if (parent == CultureInfo.InvariantCulture && cultureInfo.Name.StartsWith("zh-"))
        {
            return "zh";
        }
        return parent.Name;
    }
}
