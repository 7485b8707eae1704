/*
 * Names one line of the trajectory chart: an attempt by its index among the model's attempts, the
 * sum of best or the reference. The two special lines take the slots after the attempts, so they
 * are built from the attempt count; a key is "line:" and the slot, read back against the count.
 */
namespace Celeste.Mod.SpeebrunConsistencyTracker.Entities;

/// <summary>
/// A trajectory line, with None (the default) for no line at all.
/// </summary>
public readonly record struct LineId(LineKind Kind, int Value)
{
    private const string Prefix = "line:";

    public static readonly LineId None = default;

    public static LineId Attempt(int index) => new(LineKind.Attempt, index);

    /// <summary>The slot after the last attempt.</summary>
    public static LineId Sob(int attempts) => new(LineKind.Sob, attempts);

    /// <summary>The slot after the sum of best.</summary>
    public static LineId Baseline(int attempts) => new(LineKind.Baseline, attempts + 1);

    public bool IsNone => Kind == LineKind.None;
    public bool IsAttempt => Kind == LineKind.Attempt;
    public bool IsSob => Kind == LineKind.Sob;
    public bool IsBaseline => Kind == LineKind.Baseline;

    public string ToKey() => $"{Prefix}{Value}";

    /// <summary>The line a key names among <c>attempts</c> attempts; None for a key that names no
    /// slot there.</summary>
    public static LineId FromKey(string key, int attempts)
    {
        if (key is null || !key.StartsWith(Prefix) || !int.TryParse(key[Prefix.Length..], out int slot) || slot < 0)
            return None;
        return slot < attempts ? Attempt(slot)
            : slot == attempts ? Sob(attempts)
            : slot == attempts + 1 ? Baseline(attempts)
            : None;
    }
}
