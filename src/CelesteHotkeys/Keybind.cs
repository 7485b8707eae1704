/*
 * Ties one command's dialog keys to a ButtonBinding property on the settings type. The constructor
 * finds that property by reflection once and keeps its getter as a typed delegate, so later
 * Binding calls are plain delegate invocations.
 */
using System;
using System.Reflection;

namespace Celeste.Mod.CelesteHotkeys;

/// <summary>
/// One remappable command: its dialog key and the settings-class property that holds its
/// binding.
/// </summary>
internal sealed class Keybind<TSettings> where TSettings : class {
    /// <summary>Dialog key of the command's label.</summary>
    public string LabelId { get; }

    /// <summary>Dialog key of the command's description, or null for commands without one.</summary>
    public string DescriptionId { get; }

    /// <summary>Name of the binding property on the settings class.</summary>
    public string Property { get; }

    private readonly Func<TSettings, ButtonBinding> getter;

    public Keybind(string labelId, string property, string descriptionId = null) {
        LabelId = labelId;
        DescriptionId = descriptionId;
        Property = property;
        PropertyInfo info = typeof(TSettings).GetProperty(property, BindingFlags.Public | BindingFlags.Instance);
        // The checks reject a missing property, an indexer, a property without a public getter and
        // a property of the wrong type, so a misnamed property fails at construction rather than
        // at the first lookup.
        if (info is null || info.GetIndexParameters().Length != 0 || info.GetGetMethod() is null || !typeof(ButtonBinding).IsAssignableFrom(info.PropertyType))
            throw new ArgumentException($"{typeof(TSettings).Name}.{property} is not a readable public {nameof(ButtonBinding)} property.", nameof(property));
        // A delegate bound to the getter avoids reflective invocation on every Binding call.
        getter = info.GetGetMethod().CreateDelegate<Func<TSettings, ButtonBinding>>();
    }

    /// <summary>The settings' live binding object, or null when there are no settings.</summary>
    public ButtonBinding Binding(TSettings settings) => settings is null ? null : getter(settings);
}
