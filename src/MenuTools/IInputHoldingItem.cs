/*
 * Lets a menu item name its input holder and suspend input.
 */
using System;

namespace Celeste.Mod.MenuTools;

public interface IInputHoldingItem
{
    IInputHoldingItem InputHolder { get; }
    Action SuspendInput(bool stopAutoScroll);
}
