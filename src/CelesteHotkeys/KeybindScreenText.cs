namespace Celeste.Mod.CelesteHotkeys;

/// <summary>The dialog keys the keybind screens speak in.</summary>
internal sealed class KeybindScreenText {
    /// <summary>The header line, also the label of the button that opens the screen.</summary>
    public required string HeaderId { get; init; }

    /// <summary>The hint for combo commit, clear, and back-out.</summary>
    public required string ComboHintId { get; init; }

    /// <summary>The combo hint shown in page mode.</summary>
    public required string PageComboHintId { get; init; }

    /// <summary>The clear hint.</summary>
    public required string ClearHintId { get; init; }

    /// <summary>Timeout progress, with a {0} placeholder for whole seconds.</summary>
    public required string TimeoutFormatId { get; init; }
}
