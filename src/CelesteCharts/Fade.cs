/*
 * Holds an opacity between 0 and 1. To stores a new value and hands back a scope that remembers
 * the old one. Disposing the scope writes the old value back through the same clamping setter.
 * Nested dips unwind correctly only if their scopes are disposed in reverse order of creation.
 */
using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// An opacity that can be dipped for a while and put back.
///
/// A caller that fades for the scope of its draw only takes a <see cref="FadeScope"/>;
/// the scope restores the value afterwards, so the caller cannot put it back wrong.
/// </summary>
internal sealed class FadeSetting
{
    private float _value = 1f;

    /// <summary>0 is gone, 1 is untouched. Values outside are clamped; NaN becomes 1.</summary>
    public float Value
    {
        get => _value;
        // For example, 1.4 becomes 1 and -0.2 becomes 0.
        set => _value = float.IsNaN(value) ? 1f : Math.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// Dip to <paramref name="opacity"/> for as long as the returned scope lives.
    ///
    /// Captures the current value rather than assuming it is 1, so a dip inside a dip
    /// still comes back out to what it found.
    /// </summary>
    public FadeScope To(float opacity)
    {
        var previous = _value;
        // The new value goes through the setter, so it is clamped or NaN-replaced.
        Value = opacity;
        return new FadeScope(this, previous);
    }
}

/// <summary>Restores the opacity the moment a fade ends, even with a throw in between.</summary>
internal readonly struct FadeScope : IDisposable
{
    private readonly FadeSetting _setting;
    private readonly float _previous;

    internal FadeScope(FadeSetting setting, float previous)
    {
        _setting = setting;
        _previous = previous;
    }

    public void Dispose()
    {
        // A default FadeScope has no setting, so disposing it changes nothing.
        if (_setting != null)
        {
            // Disposing the same scope again just writes the same earlier value once more.
            _setting.Value = _previous;
        }
    }
}
