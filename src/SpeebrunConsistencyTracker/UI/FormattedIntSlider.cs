/*
 * A menu slider over a range of whole numbers that shows each number through a format function,
 * for example 0-100 shown as 0.00-1.00.
 */
using System;

namespace Celeste.Mod.SpeebrunConsistencyTracker.UI;

/// <summary>
/// A slider from <c>min</c> to <c>max</c> whose Change action gets the number itself and whose row shows
/// <c>format(number)</c>.
/// </summary>
public class FormattedIntSlider : TextMenu.Slider
{
    public FormattedIntSlider(string label, int min, int max, int value, Func<int, string> format)
        : base(label, format, min, max, value)
    {
    }
}
