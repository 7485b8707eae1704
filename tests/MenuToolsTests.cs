using Celeste.Mod.MenuTools;
using Monocle;
using Xunit;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

public class MenuToolsTests
{
    [Fact]
    public void MenuInputBlockCountsEachUndoOnce()
    {
        var menu = new TextMenu();
        Action first = MenuInputBlock.Block(menu), second = MenuInputBlock.Block(menu);
        first();
        first();
        Assert.True(MenuInputBlock.IsBlocked(menu));
        second();
        Assert.False(MenuInputBlock.IsBlocked(menu));
        MenuInputBlock.Block(null)();
        Assert.False(MenuInputBlock.IsBlocked(null));
    }

    [Fact]
    public void PageTakesOverItsParentUntilEscapeReturns()
    {
        var (scene, menu) = PauseMenu();
        var holder = new Holder();
        menu.Add(holder);
        menu.Selection = menu.IndexOf(holder);
        var page = new TextMenuPage(menu);
        page.Add(new TextMenu.Button("row"));

        page.Enter();
        scene.Entities.UpdateLists();
        Assert.True(page.Entered);
        Assert.Same(scene, page.Scene);
        Assert.False(menu.Focused);
        Assert.True(MenuInputBlock.IsBlocked(menu));
        Assert.Equal(1, holder.Suspended);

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
        public int Suspended;

        public Holder() => Selectable = true;

        public IInputHoldingItem InputHolder => this;

        public Action SuspendInput(bool stopAutoScroll)
        {
            Suspended++;
            return () => Suspended--;
        }
    }
}
