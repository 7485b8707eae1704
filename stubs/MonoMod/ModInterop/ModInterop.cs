/*
 * Stand-in for MonoMod's ModInterop: a type marked [ModImportName("X")] has its static delegate
 * fields filled, by ModInterop(), from the public static methods that a loaded assembly's types
 * marked [ModExportName("X")] export, matched by name and signature. A field with no matching
 * export is left as it is.
 */
using System.Reflection;

namespace MonoMod.ModInterop;

[AttributeUsage(AttributeTargets.Class)]
public sealed class ModImportNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ModExportNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

public static class ModInteropManager
{
    public static void ModInterop(this Type type)
    {
        var name = type.GetCustomAttribute<ModImportNameAttribute>()?.Name ?? type.FullName;
        var exports = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(ExportedTypes)
            .Where(t => t.GetCustomAttribute<ModExportNameAttribute>()?.Name == name)
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .ToList();
        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            if (!typeof(Delegate).IsAssignableFrom(field.FieldType))
                continue;
            var invoke = field.FieldType.GetMethod("Invoke")!;
            var wanted = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
            var export = exports.FirstOrDefault(m => m.Name == field.Name && m.ReturnType == invoke.ReturnType &&
                m.GetParameters().Select(p => p.ParameterType).SequenceEqual(wanted));
            if (export != null)
                field.SetValue(null, export.CreateDelegate(field.FieldType));
        }
    }

    private static Type[] ExportedTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null).ToArray()!;
        }
    }
}
