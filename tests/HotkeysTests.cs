/*
 * Tests the CHARTS hotkey and the keybind screen against one settings object owned by the fixture.
 * The hotkey set reads the binding through a settings getter and increments a counter when it
 * fires. The chord test feeds one keyboard snapshot per Update call. The recording tests call
 * StartRecording, then feed snapshots to Record and check the returned step and the stored keys.
 */
using Celeste.Mod.CelesteHotkeys;
using Microsoft.Xna.Framework.Input;
using Xunit;
using static Microsoft.Xna.Framework.Input.Keys;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

public class HotkeysTests
{
    private readonly SpeebrunConsistencyTrackerModuleSettings settings = new();
    private readonly HotkeySet<SpeebrunConsistencyTrackerModuleSettings> hotkeys;
    /// <summary>
    /// Counts CHARTS activations. xUnit builds a new instance for each test, so each test starts at
    /// zero.
    /// </summary>
    private int fired;

    public HotkeysTests()
    {
        // The binding is reached through the settings lambda, not copied, so a later write to
        // ButtonToggleCharts.Keys takes effect without rebuilding the set.
        hotkeys = new(() => settings, (new("CHARTS", nameof(settings.ButtonToggleCharts)), () => fired++));
    }

    /// <summary>
    /// One frame of input with exactly the given keys held and the second input part left at its
    /// default.
    /// </summary>
    private static HotkeyInput Down(params Keys[] keys) => new(new KeyboardState(keys), default);

    [Fact]
    public void ChordFiresOnceWhenItBecomesCompleteAndReadsTheLiveBinding()
    {
        settings.ButtonToggleCharts.Keys = [LeftControl, E];
        // E alone and then Ctrl alone are each a partial chord, so neither fires.
        hotkeys.Update(Down(E));
        hotkeys.Update(Down(LeftControl));
        Assert.Equal(0, fired);
        // The chord fires on the frame it becomes complete, and holding it a second frame adds
        // nothing, so the count is 1.
        hotkeys.Update(Down(LeftControl, E));
        hotkeys.Update(Down(LeftControl, E));
        Assert.Equal(1, fired);

        // Rebinding to F8 fires on the very next frame because the binding is read live.
        settings.ButtonToggleCharts.Keys = [F8];
        hotkeys.Update(Down(F8));
        Assert.Equal(2, fired);
    }

    [Fact]
    public void RecordingTakesTheKeysPressedAfterItsStartAndStoresThemWhenAllAreReleased()
    {
        var screen = new KeybindScreen<SpeebrunConsistencyTrackerModuleSettings>(hotkeys, null, () => { });
        // Enter is already held when recording starts, so it stays out of the chord even while
        // still held on the next frame.
        screen.StartRecording(Down(Enter));
        Assert.Equal(ChordStep.Recording, screen.Record(Down(Enter), 1f));
        Assert.Equal(ChordStep.Recording, screen.Record(Down(LeftControl), 1f));
        Assert.Equal(ChordStep.Recording, screen.Record(Down(LeftControl, E), 1f));
        Assert.Equal(ChordStep.Recording, screen.Record(Down(E), 1f));
        // The step turns Done only on the frame with no keys held. The keys pressed since the
        // start, Ctrl and E, are then written to the setting.
        Assert.Equal(ChordStep.Done, screen.Record(Down(), 0.5f));
        Assert.Equal([LeftControl, E], settings.ButtonToggleCharts.Keys);
    }

    [Fact]
    public void ChordsOfOnlyModifiersOrScreenKeysAndTimeoutsAreRefusedAndKeepTheBinding()
    {
        var screen = new KeybindScreen<SpeebrunConsistencyTrackerModuleSettings>(hotkeys, null, () => { });
        foreach (Keys[] chord in new Keys[][] { [LeftShift, RightControl], [Escape], [LeftAlt, Delete] })
        {
            // Each chord is refused once released: only modifiers, Escape, and Alt with Delete.
            screen.StartRecording(Down());
            screen.Record(Down(chord), 0f);
            Assert.Equal(ChordStep.Refused, screen.Record(Down(), 0f));
        }
        screen.StartRecording(Down());
        // F8 is passed with 4 and then 1 as the second argument. It is still held, yet the second
        // frame is Refused, which is the timeout case.
        Assert.Equal(ChordStep.Recording, screen.Record(Down(F8), 4f));
        Assert.Equal(ChordStep.Refused, screen.Record(Down(F8), 1f));
        // None of the refusals wrote the setting, so it keeps F6, its starting value in fresh
        // settings.
        Assert.Equal([F6], settings.ButtonToggleCharts.Keys);
    }
}
