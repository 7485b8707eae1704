/*
 * Keeps a block count per menu, which IsBlocked reports while it is above zero, and gives out undo
 * actions that each lower the count once. HolderIn finds the input-holding item behind the menu's
 * current selection, first moving an out-of-range selection back into the item list.
 */
using System;
using System.Runtime.CompilerServices;

namespace Celeste.Mod.MenuTools;

/// <summary>
/// Blocking of menu input. Without menu input, the menu does not receive controls at all and it's as if it wasn't focused.
/// Be very careful with using this as it makes it harder for users to exit your menu if your code crashes.
/// </summary>
public static class MenuInputBlock {
    // Keyed by the menu, in order to drop the count automatically once the menu dies.
    private static readonly ConditionalWeakTable<TextMenu, StrongBox<int>> blocks = new();

    /// <summary>
    /// Block input of the specified <see cref="TextMenu"/>.
    /// Will unblock once the action it returns is invoked or the specified menu is not alive anymore.
    /// Calling this multiple times on the same menu stacks them (so you have to invoke as many actions as you blocked to start receiving inputs again).
    /// </summary>
    public static Action Block(TextMenu menu) {
        // A null menu gets a no-op undo, so callers can always invoke the result.
        if (menu is null)
            return () => {};

        // Every handle for this menu shares this box. Two Block calls bring it to 2, and each undo
        // lowers it by one.
        var count = blocks.GetOrCreateValue(menu);
        count.Value++;

        // Each handle has its own flag, so invoking the same undo twice lowers the count only
        // once.
        bool released = false;
        return () => {
            if (!released) {
                released = true;
                count.Value--;
            }
        };
    }

    /// <summary>
    /// Gets the <see cref="IInputHoldingItem"/> which hovers over this menu,
    /// or null if it doesn't exist (or the specified menu is null).
    /// </summary>
    public static IInputHoldingItem? HolderIn(TextMenu? menu) {
        if (menu is null)
            return null;

        // Force-recalculate the menu's selection in case the menu did a weird thing
        // If the menu does implement a proper selection recalculation then this should be a no-op
        if (menu.Selection >= menu.Items.Count) {
            // For example, with 3 items and Selection 5, the loop picks index 2 if it is
            // hoverable, otherwise 1, then 0. If none is hoverable, Selection stays -1.
            menu.Selection = -1;
            for (int i = menu.Items.Count-1; i >= 0; i--)
                if (menu.Items[i].Hoverable) {
                    menu.Selection = i;
                    break;
                }
        }

        return (menu.Current as IInputHoldingItem)?.InputHolder;
    }

    public static bool IsBlocked(TextMenu? menu) => menu is not null && blocks.TryGetValue(menu, out var count) && count.Value > 0;
}
