/*
 * Builds a menu page with an optional header, one subheader per message line, and Yes/No buttons.
 * Leaving the page fires exactly one callback: OnConfirmed after Yes, and OnDeclined for any other
 * exit.
 */
using Celeste.Mod;
using System;

namespace Celeste.Mod.MenuTools;

public class ConfirmationPage : TextMenuPage {
    public Action? OnConfirmed;
    public Action? OnDeclined;
    public TextMenu.Button YesButton { get; }
    public TextMenu.Button NoButton { get; }

    private readonly bool defaultYes;
    private bool confirmed;

    public ConfirmationPage(TextMenu parent, IInputHoldingItem? subMenuParent = null, string title = "", string message = "", string? yesLabel = null, string? noLabel = null, bool defaultYes = false) : base(parent, subMenuParent) {
        this.defaultYes = defaultYes;

        if (!string.IsNullOrEmpty(title))
            Add(new TextMenu.Header(title));

        if (!string.IsNullOrEmpty(message)) {
            // Carriage returns are stripped so CRLF text splits cleanly, and empty lines become a
            // space so blank lines still get a subheader.
            var lines = message.Replace("\r", "").Split('\n');
            foreach (string line in lines)
                Add(new TextMenu.SubHeader(line.Length > 0 ? line : " ", false));
        }

        YesButton = new TextMenu.Button(yesLabel ?? Dialog.Clean("ASSIST_YES"));
        YesButton.Pressed(Confirm);

        NoButton = new TextMenu.Button(noLabel ?? Dialog.Clean("ASSIST_NO")) { ConfirmSfx = "event:/ui/main/button_back" };
        NoButton.Pressed(Return);

        Add(YesButton);
        Add(NoButton);
    }

    protected override void SetUp() {
        confirmed = false;
        // On every setup the flag resets and focus starts on the default button, which is No
        // unless defaultYes is set.
        Selection = IndexOf(defaultYes ? YesButton : NoButton);
    }

    public override void Return() {
        // A page that is not entered returns without doing anything, so no callback fires for it.
        if (!Entered)
            return;

        // This is captured before leaving the page. Confirm sets confirmed first, so its own
        // Return call skips OnDeclined.
        bool notConfirmed = !confirmed;
        base.Return();

        if (notConfirmed)
            OnDeclined?.Invoke();
    }

    private void Confirm() {
        confirmed = true;
        Return();
        OnConfirmed?.Invoke();
    }
}
