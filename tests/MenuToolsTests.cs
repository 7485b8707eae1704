/*
 * Tests the menu helpers without a running game. The time parser and the hex colour helper are
 * checked on plain values. MenuInputBlock, TextMenuPage and ConfirmationPage are checked on a bare
 * Scene that holds a one-button TextMenu. Page tests call Enter or a leaving action, then
 * UpdateLists, so the scene's entity list takes in the added or removed page before the asserts.
 */
using Celeste.Mod.MenuTools;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

public class MenuToolsTests
{
    [Fact]
    public void TimeParserReadsTheTypedFormsAndRefusesTheRest()
    {
        // 1 minute, 5 seconds and 42 milliseconds is 65.042 s. It must parse both as
        // minutes:seconds.fraction and as plain seconds.
        var expected = new TimeSpan(0, 0, 1, 5, 42);
        foreach (var text in new[] { "1:05.042", "65.042" })
        {
            Assert.True(TimeParser.TryParseTime(text, out var time), text);
            Assert.Equal(expected, time);
        }
        Assert.True(TimeParser.TryParseTime("1:05", out var whole));
        Assert.Equal(TimeSpan.FromSeconds(65), whole);
        // 12 minutes is 720 s, and a one-digit fraction ".5" means half a second, so the total is
        // 720,500 ms.
        Assert.True(TimeParser.TryParseTime("12:00.5", out var tenths));
        Assert.Equal(TimeSpan.FromMilliseconds(720_500), tenths);

        // The refused inputs are: null, letters, a sign, seconds of 60, one-digit seconds, an
        // empty or leading fraction, four fraction digits, an hours field, and an eleven-digit
        // number.
        foreach (var text in new[] { null, "abc", "-1:05", "1:60", "1:5", "1:05.", ".5", "1:05.0421", "1:02:03", "99999999999" })
            Assert.False(TimeParser.TryParseTime(text, out _), text);
    }

    [Fact]
    public void HexRoundTripsAndFallsBackOnOtherText()
    {
        var colour = new Color(0x12, 0xAB, 0xEF);
        // Two upper-case hex digits per channel, in red, green, blue order, with no alpha.
        Assert.Equal("12ABEF", ColorHelper.ToHex(colour));
        Assert.Equal(colour, ColorHelper.FromHex(ColorHelper.ToHex(colour), Color.Transparent));
        // Text that does not parse returns the caller's fallback instead of throwing.
        Assert.Equal(Color.Red, ColorHelper.FromHex("not a colour", Color.Red));
    }

    [Fact]
    public void MenuInputBlockCountsEachUndoOnce()
    {
        var menu = new TextMenu();
        // Two blocks on the same menu are counted separately. Calling the first undo twice still
        // leaves the second block in force.
        Action first = MenuInputBlock.Block(menu), second = MenuInputBlock.Block(menu);
        first();
        first();
        Assert.True(MenuInputBlock.IsBlocked(menu));
        second();
        Assert.False(MenuInputBlock.IsBlocked(menu));
        // A null menu still returns a callable undo and is never reported blocked.
        MenuInputBlock.Block(null)();
        Assert.False(MenuInputBlock.IsBlocked(null));
    }

    [Fact]
    public void PageTakesOverItsParentUntilEscapeReturns()
    {
        var (scene, menu) = PauseMenu();
        // Holder records suspensions, so the test can see the page suspend the selected item's
        // input.
        var holder = new Holder();
        menu.Add(holder);
        // The page acts on the selected item, so the holder must be the selection.
        menu.Selection = menu.IndexOf(holder);
        var page = new TextMenuPage(menu);
        page.Add(new TextMenu.Button("row"));

        page.Enter();
        scene.Entities.UpdateLists();
        Assert.True(page.Entered);
        Assert.Same(scene, page.Scene);
        // While the page is entered, the parent loses focus, its input is blocked, and the
        // selected holder is suspended once.
        Assert.False(menu.Focused);
        Assert.True(MenuInputBlock.IsBlocked(menu));
        Assert.Equal(1, holder.Suspended);

        // Escape reverses every one of these effects and removes the page from the scene.
        page.OnESC();
        scene.Entities.UpdateLists();
        Assert.False(page.Entered);
        Assert.Null(page.Scene);
        Assert.True(menu.Focused);
        Assert.False(MenuInputBlock.IsBlocked(menu));
        Assert.Equal(0, holder.Suspended);
    }

    [Fact]
    public void ConfirmationPageCallsOnConfirmedOnlyAfterYes()
    {
        var (scene, menu) = PauseMenu();
        var page = new ConfirmationPage(menu, title: "Delete?", message: "one\n\ntwo");
        int confirmed = 0, declined = 0;
        page.OnConfirmed = () => confirmed++;
        page.OnDeclined = () => declined++;

        // Each pass enters the page and checks that No is preselected, so a stray confirm
        // declines. It then leaves through the given action.
        void Leave(Action exit)
        {
            page.Enter();
            scene.Entities.UpdateLists();
            Assert.Equal(page.IndexOf(page.NoButton), page.Selection);
            exit();
            scene.Entities.UpdateLists();
        }

        Leave(page.YesButton.ConfirmPressed);
        Assert.Equal((1, 0), (confirmed, declined));
        // Choosing No and pressing Escape both count as declining, which brings declined to 2.
        Leave(page.NoButton.ConfirmPressed);
        Leave(page.OnESC);
        Assert.Equal((1, 2), (confirmed, declined));
        // A page that is not entered fires nothing.
        page.Return();
        Assert.Equal((1, 2), (confirmed, declined));
    }

    private static (Scene, TextMenu) PauseMenu()
    {
        var scene = new Scene();
        var menu = new TextMenu();
        menu.Add(new TextMenu.Button("resume"));
        scene.Add(menu);
        scene.Entities.UpdateLists();
        return (scene, menu);
    }

    private sealed class Holder : TextMenu.Item, IInputHoldingItem
    {
        /// <summary>
        /// The number of suspensions not yet undone. Each returned undo lowers it by one.
        /// </summary>
        public int Suspended;

        public Holder() => Selectable = true;

        /// <summary>
        /// Returning itself makes the holder the item that receives SuspendInput.
        /// </summary>
        public IInputHoldingItem InputHolder => this;

        public Action SuspendInput(bool stopAutoScroll)
        {
            Suspended++;
            return () => Suspended--;
        }
    }
}
