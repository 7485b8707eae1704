/*
 * Checks a SpeedrunTool assembly against every type, field, property, method and enum value the
 * adapter uses, and returns a readable list of mismatches. FindMissing walks each type and checks
 * its members only when the type was found, so a missing type adds one entry rather than a cascade
 * of lookups on null. Every check appends to the shared list instead of throwing, so a single call
 * reports all mismatches at once. The name constants are also used by the adapter's binding code,
 * which keeps the checked names and the bound names the same.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Integration;

/// <summary>
/// The SpeedrunTool surface the adapter binds to, checked by name first: a SpeedrunTool whose members we do not
/// recognise degrades to <see cref="UnavailableSpeedrunTool"/> with a reason, instead of failing at a later read.
/// </summary>
internal static class SpeedrunToolMembers
{
    internal const string SettingsType = "Celeste.Mod.SpeedrunTool.SpeedrunToolSettings";
    internal const string TimerTypeEnum = "Celeste.Mod.SpeedrunTool.RoomTimer.RoomTimerType";
    internal const string ManagerType = "Celeste.Mod.SpeedrunTool.RoomTimer.RoomTimerManager";
    internal const string PopupType = "Celeste.Mod.SpeedrunTool.Message.PopupMessageUtils";
    internal const string EndPointType = "Celeste.Mod.SpeedrunTool.RoomTimer.EndPoint";

    internal const string CurrentRoomTimerData = "CurrentRoomTimerData";
    internal const string Time = "Time";
    internal const string ThisRunTimes = "ThisRunTimes";
    internal const string UpdateTimerState = "UpdateTimerState";

    /// <summary>
    /// These are the binding combinations shared by the checks. The adapter's own lookups pass
    /// matching flags, so a member found here is also found there.
    /// </summary>
    internal const BindingFlags PublicStatic = BindingFlags.Static | BindingFlags.Public;
    internal const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;
    internal const BindingFlags NonPublicStatic = BindingFlags.Static | BindingFlags.NonPublic;

    /// <summary>What is missing from the SpeedrunTool in this assembly, empty when we can bind to it.</summary>
    internal static List<string> FindMissing(Assembly speedrunTool)
    {
        var missing = new List<string>();

        var settings = RequireType(speedrunTool, SettingsType, missing);
        var timerType = RequireType(speedrunTool, TimerTypeEnum, missing);
        if (settings != null)
        {
            // Instance must return the settings type itself, matching how the adapter reads
            // SrtSettings.Instance.
            RequireProperty(settings, "Instance", PublicStatic, settings, missing);
            // RoomTimerType is checked against the enum only when the enum exists, so a missing
            // enum is reported once, as a type.
            if (timerType != null)
            {
                RequireProperty(settings, "RoomTimerType", PublicInstance, timerType, missing);
            }
            RequireProperty(settings, "NumberOfRooms", PublicInstance, typeof(int), missing);
        }
        if (timerType != null)
        {
            RequireSameEnum(timerType, typeof(RoomTimerMode), missing);
        }

        var manager = RequireType(speedrunTool, ManagerType, missing);
        if (manager != null)
        {
            // Looked up directly rather than through a Require helper because it is a field, and
            // its type is needed to check Time and ThisRunTimes.
            var data = manager.GetField(CurrentRoomTimerData, NonPublicStatic);
            if (data == null)
            {
                missing.Add($"{Short(ManagerType)}.{CurrentRoomTimerData} (non-public static field)");
            }
            else
            {
                RequireProperty(data.FieldType, Time, PublicInstance, typeof(long), missing);
                // Requires exactly Dictionary<string, long>, although the adapter reads only its
                // Count, through ICollection.
                RequireProperty(data.FieldType, ThisRunTimes, PublicInstance, typeof(Dictionary<string, long>), missing);
            }
            // Requires the bool overload exactly, because the adapter hooks that overload using
            // the same parameter list.
            RequireMethod(manager, UpdateTimerState, new[] { typeof(bool) }, missing);
            RequireMethod(manager, "CmdExportRoomTimes", Array.Empty<Type>(), missing);
        }

        var endPoint = RequireType(speedrunTool, EndPointType, missing);
        if (endPoint != null)
        {
            RequireProperty(endPoint, "IsExist", PublicStatic, typeof(bool), missing);
            RequireProperty(endPoint, "IsReachedRoomIdEndPoint", PublicStatic, typeof(bool), missing);
        }

        var popup = RequireType(speedrunTool, PopupType, missing);
        if (popup != null)
        {
            RequireMethod(popup, "Show", new[] { typeof(string), typeof(string) }, missing);
        }

        return missing;
    }

    private static Type? RequireType(Assembly assembly, string fullName, List<string> missing)
    {
        // With throwOnError false, an absent type comes back as null, so it can be listed instead
        // of ending the scan.
        var type = assembly.GetType(fullName, throwOnError: false);
        if (type == null)
        {
            missing.Add($"type {fullName}");
        }
        return type;
    }

    private static void RequireProperty(Type owner, string name, BindingFlags flags, Type propertyType, List<string> missing)
    {
        var property = owner.GetProperty(name, flags);
        var where = flags.HasFlag(BindingFlags.Static) ? "static" : "instance";
        // A property with no getter counts as missing, since every use reads it. The type must
        // match exactly: a derived or convertible type is listed as a mismatch.
        if (property == null || property.GetMethod == null)
        {
            missing.Add($"{owner.Name}.{name} (public {where} property)");
        }
        else if (property.PropertyType != propertyType)
        {
            missing.Add($"{owner.Name}.{name} is {property.PropertyType.Name}, expected {propertyType.Name}");
        }
    }

    private static void RequireMethod(Type owner, string name, Type[] parameters, List<string> missing)
    {
        var method = owner.GetMethod(name, PublicStatic, null, parameters, null);
        // Only public static methods that return void and take exactly these parameter types pass.
        // A failure adds an entry such as RoomTimerManager.UpdateTimerState(Boolean) (public
        // static void method).
        if (method == null || method.ReturnType != typeof(void))
        {
            missing.Add($"{owner.Name}.{name}({string.Join(", ", Array.ConvertAll(parameters, p => p.Name))}) (public static void method)");
        }
    }

    private static void RequireSameEnum(Type theirs, Type ours, List<string> missing)
    {
        if (!theirs.IsEnum)
        {
            missing.Add($"{theirs.Name} is not an enum");
            // Returns early because the per-value field lookups below assume an enum.
            return;
        }

        foreach (var value in Enum.GetValues(ours))
        {
            var name = Enum.GetName(ours, value)!;
            var field = theirs.GetField(name, PublicStatic);
            // GetRawConstantValue returns the constant in the enum's underlying type, so
            // Convert.ToInt32 compares values even when that enum is not backed by int.
            if (field == null || Convert.ToInt32(field.GetRawConstantValue()) != (int)value)
            {
                missing.Add($"{theirs.Name}.{name} = {(int)value}");
            }
        }

        // The values of ours are a subset; an extra value of theirs would be read back as an unknown mode.
        if (Enum.GetNames(theirs).Length != Enum.GetNames(ours).Length)
        {
            // Once every value of ours is present, equal counts mean theirs has no extra names; 4
            // of theirs against 3 of ours adds an entry saying so.
            missing.Add($"{theirs.Name} has {Enum.GetNames(theirs).Length} values, {ours.Name} has {Enum.GetNames(ours).Length}");
        }
    }

    /// <summary>
    /// Keeps the text after the last dot, so Celeste.Mod.SpeedrunTool.RoomTimer.RoomTimerManager
    /// becomes RoomTimerManager. A name with no dot is returned whole, because LastIndexOf gives -1
    /// and the slice starts at 0.
    /// </summary>
    private static string Short(string fullName) => fullName[(fullName.LastIndexOf('.') + 1)..];
}
