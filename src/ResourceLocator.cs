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
    private static Dictionary<Type, Dictionary<string, ResourceSet>> entryAssemblyResourceSets;
    private static Dictionary<Type, Dictionary<string, ResourceSet>> manifestResourceSets;
    private static Dictionary<Type, Dictionary<string, ResourceSet>> embeddedResourceSets;
    private static bool ignoreResources;
    private static Type stringsType;
    
    private static readonly System.Reflection.PropertyInfo uiCultureProperty;
    private static readonly System.Reflection.PropertyInfo resourceManagerProperty;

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

    public static string GetString(Type type, string stringName, string defaultStr)
    {
        return ResourceLocator.GetStringForCulture(type, stringName, defaultStr, ResourceLocator.GetUICulture(type));
    }

    public static string GetStringForCulture(Type type, string stringName, string defaultStr, CultureInfo culture)
    {
        var result = null as string;
        var text = (culture == null) ? null : culture.Name;
        ResourceManager manager;
        ResourceLocator.GetResourceManager(type, out manager);
        if (!ResourceLocator.IgnoreResources)
        {
            if (manager != null)
            {
                try
                {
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
            for (var text2 = text; text2 != null; text2 = ResourceLocator.GetParentCultureName(text2))
            {
                var resourceSet = ResourceLocator.GetEntryAssemblyResourceSet(type, text2) as ResourceSet;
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
        for (var text3 = text; result == null && text3 != null; text3 = ResourceLocator.GetParentCultureName(text3))
        {
            var resourceSet2 = ResourceLocator.GetManifestResourceSet(type, text3) ?? ResourceLocator.GetEmbeddedResourceSet(type, text3);
            if (resourceSet2 != null)
            {
                result = resourceSet2.GetString(stringName);
            }
        }
        if (result != null)
        {
            return result;
        }
        return defaultStr;
    }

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

    private static CultureInfo GetUICulture(Type type)
    {
        var property = type.GetProperty("UICulture", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        if (property != null)
        {
            var propertyType = property.PropertyType;
            var type2 = typeof(CultureInfo);
            if (propertyType == type2 && property.CanRead)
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

    private static string FindResourceBaseName(Assembly assembly, string requiredEndings)
    {
        var manifestResourceNames = assembly.GetManifestResourceNames();
        requiredEndings += ".resources";
        for (var i = 0; i < manifestResourceNames.Length; i++)
        {
            var text = manifestResourceNames[i];
            if (text.EndsWith(requiredEndings))
            {
                return text.Substring(0, text.Length - 10);
            }
        }
        return null;
    }

    private static void GetResourceManager(Type type, out ResourceManager manager)
    {
        var property = type.GetProperty("ResourceManager", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        if (property != null)
        {
            var propertyType = property.PropertyType;
            var type2 = typeof(ResourceManager);
            if (propertyType == type2 && property.CanRead)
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
            ResourceSet result2;
            if (stream == null)
            {
                dictionary.Add(culture, null);
                result2 = null;
            }
            else
            {
                result2 = new ResourceSet(stream);
                dictionary.Add(culture, result2);
            }
            return result2;
        }
    }

    private static System.IO.Stream FindCultureFirstResource(string assemblyName, Assembly assembly, string culture)
    {
        var text = assemblyName;
        text = ((!string.IsNullOrEmpty(culture)) ? (culture + "." + text) : ("ja." + text));
        var text2 = ResourceLocator.FindResourceBaseName(assembly, text);
        if (text2 == null)
        {
            return null;
        }
        return assembly.GetManifestResourceStream(text2 + ".resources");
    }

    private static System.IO.Stream FindResource(string assemblyName, Assembly assembly, string culture, bool isManifestFullName)
    {
        var text = "." + assemblyName;
        text = ((!string.IsNullOrEmpty(culture)) ? (text + "." + culture) : (text + ".ja"));
        System.IO.Stream result = null;
        if (!isManifestFullName)
        {
            var text2 = ResourceLocator.FindResourceBaseName(assembly, text);
            if (text2 != null)
            {
                result = assembly.GetManifestResourceStream(text2 + ".resources");
            }
        }
        if (result == null)
        {
            var satelliteAssembly = ResourceLocator.GetSatelliteAssembly(assembly, culture);
            if (satelliteAssembly != null)
            {
                var text3 = ResourceLocator.FindResourceBaseName(satelliteAssembly, text);
                if (text3 != null)
                {
                    result = satelliteAssembly.GetManifestResourceStream(text3 + ".resources");
                }
            }
        }
        return result;
    }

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

            var text = type.FullName;
            var stream = ResourceLocator.FindCultureFirstResource(text, type.Assembly, culture);
            if (stream == null)
            {
                var text2 = ResourceLocator.ToggleC1Prefix(text);
                if (text2 != text)
                {
                    stream = ResourceLocator.FindCultureFirstResource(text2, type.Assembly, culture);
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

    internal static string ToggleC1Prefix(string name)
    {
        var text = name;
        var array = name.Split(new char[]
        {
            '.'
        }, 4);
        if (array.Length == 4 && array[0].StartsWith("C1"))
        {
            if (array[2].StartsWith("C1"))
            {
                array[2] = array[2].Substring(2);
            }
            else
            {
                array[2] = "C1" + array[2];
            }
            text = string.Join(".", array);
        }
        return text;
    }

    private static Assembly GetSatelliteAssembly(Assembly assembly, string culture)
    {
        var cultureInfo = ResourceLocator.TryCreateCulture(culture);
        if (cultureInfo == null)
        {
            return null;
        }
        Assembly result;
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
            var text = ResourceLocator.getSimpleNameMethod.Invoke(assembly, null) as string;
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            try
            {
                var value = Enum.GetValues(ResourceLocator.stackCrawlMarkType).GetValue(0);
                var parameters = new object[]
                {
                    text + ".resources",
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

    private static string GetParentCultureName(string culture)
    {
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
        if (cultureInfo.Equals(parent))
        {
            return null;
        }
        if (parent == CultureInfo.InvariantCulture && cultureInfo.Name.StartsWith("zh-"))
        {
            return "zh";
        }
        return parent.Name;
    }
}
