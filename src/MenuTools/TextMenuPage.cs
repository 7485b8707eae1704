/*
 * A menu page that takes over its parent menu until it returns. Enter hides the parent, blocks its
 * input, suspends the input of the item the page was opened from, runs SetUp and adds the page to
 * the parent's scene; Return (also Escape on the page) undoes all of it and gives the parent its
 * focus back. The page itself takes no input while something blocks it through MenuInputBlock.
 */
using System;

namespace Celeste.Mod.MenuTools;

/// <summary>
/// A <see cref="TextMenu"/> shown in place of its parent menu until <see cref="Return"/> is called.
/// </summary>
public class TextMenuPage : TextMenu {
    /// <summary>True from <see cref="Enter"/> until <see cref="Return"/>.</summary>
    public bool Entered { get; private set; }

    private readonly TextMenu parent;
    private readonly IInputHoldingItem? subMenuParent;
    private Action? unblockParent;
    private Action? resumeHolder;

    /// <param name="parent">The menu the page takes over.</param>
    /// <param name="subMenuParent">The item the page is opened from, if it holds input of its own;
    /// without one, the item hovering over the parent (<see cref="MenuInputBlock.HolderIn"/>) is suspended.</param>
    public TextMenuPage(TextMenu parent, IInputHoldingItem? subMenuParent = null) {
        this.parent = parent;
        this.subMenuParent = subMenuParent;
        OnESC = OnCancel = Return;
    }

    /// <summary>Shows the page in place of its parent.</summary>
    public void Enter() {
        Entered = true;
        unblockParent = MenuInputBlock.Block(parent);
        resumeHolder = (subMenuParent ?? MenuInputBlock.HolderIn(parent))?.SuspendInput(true);
        // The parent cannot see the block itself, so it also loses focus and is hidden under the page.
        parent.Focused = false;
        parent.Visible = false;

        SetUp();
        Focused = true;

        // Flushing the scene's entity list at the end of the frame shows the page on the frame the
        // parent is hidden.
        Monocle.Scene scene = parent.Scene;
        scene.Add(this);
        scene.OnEndOfFrame += () => scene.Entities.UpdateLists();
    }

    /// <summary>Leaves the page and gives the parent its input and focus back.</summary>
    public virtual void Return() {
        Entered = false;
        RemoveSelf();
        resumeHolder?.Invoke();
        unblockParent!();
        parent.Visible = true;
        parent.Focused = true;
    }

    /// <summary>Runs on every <see cref="Enter"/>, before the page shows.</summary>
    protected virtual void SetUp() {
    }

    public override void Update() {
        // While blocked (for example by an item that holds the input), the page leaves the keys to
        // that item but still updates its items.
        bool blocked = Focused && MenuInputBlock.IsBlocked(this);
        if (blocked)
            Focused = false;
        base.Update();
        if (blocked)
            Focused = true;
    }
}
