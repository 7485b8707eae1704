/*
 * Finds the menu label of an option enum's value in the dialog, under SCT_<TYPE>_<VALUE>.
 */
using System;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Utility;

public static class EnumLabels
{
    /// <summary>
    /// The dialog text under the type's and value's names in capitals, for example
    /// SCT_EXPORTCHOICE_CLIPBOARD for ExportChoice.Clipboard.
    /// </summary>
    public static string For(Enum value) =>
        Dialog.Clean($"SCT_{value.GetType().Name}_{value}".ToUpperInvariant());
}
