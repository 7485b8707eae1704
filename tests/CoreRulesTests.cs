/*
 * Checks small core rules that the charts and export rely on: how times print, how CSV fields are
 * quoted, how pin keys are written and parsed, and how a chart's pins survive toggling and
 * relocation. Pins are keyed by text, so relabelling a pin never duplicates it. Relocation treats
 * the first lookup against a new chart id differently from every later one.
 */
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using Celeste.Mod.SpeebrunConsistencyTracker.Entities;
using Celeste.Mod.SpeebrunConsistencyTracker.Export;
using Microsoft.Xna.Framework;
using Xunit;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

public class CoreRulesTests
{
    [Fact]
    public void TimeTicksShowsSecondsMinutesAndWholeHours()
    {
        Assert.Equal("1.500", new TimeTicks(15_000_000).ToString());
        Assert.Equal("0.000", TimeTicks.Zero.ToString());
        // Times of a minute or more gain a minutes field; 25 hours prints as 25:00:00, not as
        // days.
        Assert.Equal("1:05.042", new TimeTicks(650_420_000).ToString());
        Assert.Equal("25:00:00.000", new TimeTicks(TimeSpan.FromHours(25).Ticks).ToString());
        Assert.Equal("-1:05.042", new TimeTicks(-650_420_000).ToString());
    }

    [Fact]
    public void CsvFieldQuotesOnlyWhatTheSeparatorNeeds()
    {
        Assert.Equal("", Csv.Field(null));
        Assert.Equal("1.500", Csv.Field("1.500"));
        Assert.Equal("\"a,b\"", Csv.Field("a,b"));
        // Only the active separator triggers quoting: a comma is left bare when the clipboard
        // separator is a tab.
        Assert.Equal("a,b", Csv.Field("a,b", Csv.ClipboardSeparator));
        Assert.Equal("\"a\tb\"", Csv.Field("a\tb", Csv.ClipboardSeparator));
        // Embedded quotes are doubled inside a quoted field.
        Assert.Equal("\"say \"\"hi\"\"\"", Csv.Field("say \"hi\""));
        Assert.Equal("\"two\nlines\"", Csv.Field("two\nlines"));
    }

    [Fact]
    public void PinKeysRoundTripAndRefuseOtherText()
    {
        Assert.True(PinKey.TryParseSegment(PinKey.ForSegment(12), out var attempt));
        Assert.Equal(12, attempt);
        Assert.True(PinKey.TryParseRoom(PinKey.ForRoom(4, 2), out attempt, out var room));
        Assert.Equal((4, 2), (attempt, room));

        Assert.False(PinKey.TryParseSegment(null, out _));
        Assert.False(PinKey.TryParseSegment("seg:", out _));
        Assert.False(PinKey.TryParseSegment("seg:x", out _));
        // A room key does not parse as a segment key, nor a segment key as a room key, and a room
        // key with an extra part is refused.
        Assert.False(PinKey.TryParseSegment(PinKey.ForRoom(1, 1), out _));
        Assert.False(PinKey.TryParseRoom("room:1:2:3", out _, out _));
        Assert.False(PinKey.TryParseRoom(PinKey.ForSegment(1), out _, out _));
    }

    [Fact]
    public void PinsToggleByKeyAndAreDroppedOnlyWhenFirstLocatedAgainstANewChart()
    {
        var pins = new ChartPins();
        pins.Toggle(new HoverInfo("run 1", Vector2.Zero, "seg:1", 3));
        pins.Toggle(new HoverInfo("run 2", Vector2.Zero, "seg:2", 4));
        // Same key with another label: the pin is removed, not added twice.
        pins.Toggle(new HoverInfo("renamed", Vector2.One, "seg:1", 3));
        Assert.Equal(["seg:2"], pins.Items.Select(p => p.Key));

        pins.Toggle(new HoverInfo("run 1", Vector2.Zero, "seg:1", 3));
        // Locate takes a chart id and a lookup from key to fresh hover info, or null when the
        // chart lacks the key.
        Assert.True(pins.Locate(1, key => key == "seg:1" ? new HoverInfo("moved", Vector2.One, key, 7) : null));
        // First location: a pin the chart cannot find is dropped.
        Assert.Equal(["moved"], pins.Items.Select(p => p.Label));
        // Locating again with the same id returns false.
        Assert.False(pins.Locate(1, _ => null));

        // Later locations keep a lost pin and only clear its marker.
        Assert.True(pins.Locate(2, _ => null));
        // A Mark of -1 means the pin is kept but not shown.
        Assert.Equal(-1, Assert.Single(pins.Items).Mark);

        var next = new ChartPins();
        next.TakeFrom(pins);
        Assert.True(next.Locate(2, _ => null));
        // TakeFrom moves the pins to a new holder that has located no chart yet, so locating
        // against id 2 counts as a first location and drops the missing pin.
        Assert.Empty(next.Items);
    }
}
