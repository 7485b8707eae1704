/*
 * Stand-in for the game's TextMenu and its items (Item, Header, SubHeader, Button, Option, OnOff,
 * Slider) with Everest's AddDescription. A HUD entity: while Focused it takes Up/Down (move),
 * Left/Right (change), Enter (confirm) and Escape (back: OnESC, else OnCancel); the items are
 * drawn with ActiveFont, centred, and the list scrolls to keep the selection on screen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste;

public class TextMenu : Entity
{
    public static readonly Color HighlightColor = Color.Lerp(Color.Yellow, Color.LightGreen, 0.5f);

    public List<Item> Items { get; } = new();
    public int Selection { get; set; } = -1;
    public bool Focused { get; set; } = true;
    public float Alpha { get; set; } = 1f;
    private const float ItemSpacing = 4f;
    public Vector2 Position { get; set; } = new(960f, 540f);
    public Action OnESC;
    public Action OnCancel;
    public Action OnClose;

    private float _scroll;

    public TextMenu()
    {
        Tag = Tags.HUD | Tags.PauseUpdate;
        Depth = -1_000_000 + 100;
    }

    public Item Current => Selection >= 0 && Selection < Items.Count ? Items[Selection] : null;

    public float Width => Items.Where(i => i.Visible).Select(i => i.LeftWidth() + i.RightWidth()).DefaultIfEmpty(0f).Max();

    public float Height => Items.Where(i => i.Visible).Sum(i => i.Height() + ItemSpacing);

    public TextMenu Add(Item item)
    {
        Items.Add(item);
        item.Container = this;
        if (Selection < 0 && item.Hoverable)
            Selection = Items.Count - 1;
        return this;
    }

    /// <summary>
    /// Private in this stub, so only AddDescription can insert an item mid-list. The game's
    /// TextMenu exposes Insert publicly.
    /// </summary>
    private void Insert(int index, Item item)
    {
        Items.Insert(index, item);
        item.Container = this;
        if (Selection >= index)
            Selection++;
    }

    public void Remove(Item item)
    {
        var index = Items.IndexOf(item);
        if (index < 0)
            return;
        Items.RemoveAt(index);
        if (Selection > index)
            Selection--;
        item.Container = null;
    }

    public void Clear()
    {
        Items.Clear();
        Selection = -1;
    }

    public int IndexOf(Item item) => Items.IndexOf(item);

    private void MoveSelection(int direction)
    {
        for (var i = Selection + direction; i >= 0 && i < Items.Count; i += direction)
        {
            if (Items[i].Hoverable)
            {
                Selection = i;
                Audio.Play("event:/ui/main/rollover_" + (direction < 0 ? "up" : "down"));
                return;
            }
        }
    }

    public void Close()
    {
        OnClose?.Invoke();
        RemoveSelf();
    }

    /// <summary>
    /// Reads raw keyboard keys. The game's TextMenu reads its bound menu inputs (MenuUp, MenuDown,
    /// MenuConfirm and so on), so game pads and rebinds work there. Here, Escape runs OnESC, or
    /// OnCancel when OnESC is null. The game instead runs OnCancel for its cancel input and OnESC
    /// for its escape input, separately.
    /// </summary>
    public override void Update()
    {
        base.Update();
        if (Focused && Scene != null)
        {
            var keys = MInput.Keyboard;
            if (keys.Pressed(Keys.Down))
                MoveSelection(1);
            else if (keys.Pressed(Keys.Up))
                MoveSelection(-1);
            else if (Current is { Hoverable: true } current && keys.Pressed(Keys.Left))
                current.LeftPressed();
            else if (Current is { Hoverable: true } right && keys.Pressed(Keys.Right))
                right.RightPressed();
            else if (Current is { Hoverable: true } confirm && keys.Pressed(Keys.Enter))
                confirm.ConfirmPressed();
            else if (keys.Pressed(Keys.Escape))
                (OnESC ?? OnCancel)?.Invoke();
        }
        foreach (var item in Items.ToArray())
            item.Update();
    }

    public override void Render()
    {
        Draw.Rect(0, 0, 1920, 1080, Color.Black * (0.6f * Alpha));
        var width = Width;
        var height = Height;
        var top = Position.Y - height / 2f;
        if (height > 1000f)
        {
            // Keeps the selected row near the middle of the screen.
            var selected = Items.Take(Math.Max(Selection, 0)).Where(i => i.Visible).Sum(i => i.Height() + ItemSpacing);
            var target = Math.Clamp(540f - (top + selected), 1040f - (top + height), 40f - top);
            _scroll += (target - _scroll) * 0.3f;
            top += _scroll;
        }
        var y = top;
        for (var i = 0; i < Items.Count; i++)
        {
            var item = Items[i];
            if (!item.Visible)
                continue;
            var h = item.Height();
            if (y + h > 0 && y < 1080)
                item.Render(new Vector2(Position.X - width / 2f, y + h / 2f), Focused && i == Selection);
            y += h + ItemSpacing;
        }
    }

    public abstract class Item
    {
        public TextMenu Container;
        public bool Selectable;
        public bool Visible = true;
        public bool Disabled;
        public string ConfirmSfx = "event:/ui/main/button_select";

        public bool Hoverable => Selectable && Visible && !Disabled;

        public virtual void ConfirmPressed()
        {
        }

        public virtual void LeftPressed()
        {
        }

        public virtual void RightPressed()
        {
        }

        public virtual void Update()
        {
        }

        public virtual float LeftWidth() => 0f;
        public virtual float RightWidth() => 0f;
        public virtual float Height() => ActiveFont.LineHeight;

        public virtual void Render(Vector2 position, bool highlighted)
        {
        }

        /// <summary>Everest's description line: shown under this item while it is highlighted.</summary>
        public Item AddDescription(TextMenu containingMenu, string description)
        {
            // Everest inserts the description right after its item too. This stub adds it at the
            // end when the item is not yet in the menu.
            var line = new Description(this, description);
            var index = containingMenu.IndexOf(this);
            if (index < 0)
                containingMenu.Add(line);
            else
                containingMenu.Insert(index + 1, line);
            return this;
        }

        protected Color TextColor(bool highlighted) =>
            (Disabled ? Color.DarkSlateGray : highlighted ? HighlightColor : Color.White) * (Container?.Alpha ?? 1f);

        protected static Color Shadow(float alpha) => Color.Black * (alpha * alpha * alpha);
    }

    private sealed class Description(Item owner, string text) : Item
    {
        public override float LeftWidth() => ActiveFont.Measure(text).X * 0.6f;

        /// <summary>
        /// The line takes no room unless its owner is the current item. Everest's description
        /// instead eases in and out as its owner gains and loses the selection.
        /// </summary>
        public override float Height() => owner.Container?.Current == owner && owner.Visible ? ActiveFont.LineHeight * 0.6f : 0f;

        public override void Render(Vector2 position, bool highlighted)
        {
            if (Height() > 0f)
                ActiveFont.DrawOutline(text, position + new Vector2(40f, 0f), new Vector2(0f, 0.5f), Vector2.One * 0.6f,
                    Color.Gray * Container.Alpha, 2f, Shadow(Container.Alpha));
        }
    }

    public class Header(string title) : Item
    {
        public override float LeftWidth() => ActiveFont.Measure(title).X * 2f;
        public override float Height() => ActiveFont.LineHeight * 2f;

        public override void Render(Vector2 position, bool highlighted) =>
            ActiveFont.DrawOutline(title, position + new Vector2(Container.Width / 2f, 0f), new Vector2(0.5f, 0.5f),
                Vector2.One * 2f, Color.Gray * Container.Alpha, 2f, Shadow(Container.Alpha));
    }

    public class SubHeader(string title, bool topPadding = true) : Item
    {
        public override float LeftWidth() => ActiveFont.Measure(title).X * 0.6f;
        public override float Height() => ActiveFont.LineHeight * 0.6f + (topPadding ? 48f : 0f);

        public override void Render(Vector2 position, bool highlighted)
        {
            var top = position - new Vector2(0f, Height() / 2f);
            ActiveFont.DrawOutline(title, top + new Vector2(0f, Height() - ActiveFont.LineHeight * 0.3f),
                new Vector2(0f, 0.5f), Vector2.One * 0.6f, Color.Gray * Container.Alpha, 2f, Shadow(Container.Alpha));
        }
    }

    public class Button : Item
    {
        public string Label;
        private Action _pressed;

        public Button(string label)
        {
            Label = label;
            Selectable = true;
        }

        public Button Pressed(Action action)
        {
            _pressed = action;
            return this;
        }

        public override void ConfirmPressed()
        {
            Audio.Play(ConfirmSfx);
            _pressed?.Invoke();
        }

        public override float LeftWidth() => ActiveFont.Measure(Label).X;

        public override void Render(Vector2 position, bool highlighted) =>
            ActiveFont.DrawOutline(Label, position, new Vector2(0f, 0.5f), Vector2.One, TextColor(highlighted), 2f,
                Shadow(Container.Alpha));
    }

    public class Option<T> : Item
    {
        public string Label;
        public int Index;
        private Action<T> _change;
        public List<Tuple<string, T>> Values = new();

        public Option(string label)
        {
            Label = label;
            Selectable = true;
        }

        public Option<T> Add(string label, T value, bool selected = false)
        {
            Values.Add(Tuple.Create(label, value));
            if (selected)
                Index = Values.Count - 1;
            return this;
        }

        public Option<T> Change(Action<T> action)
        {
            _change = action;
            return this;
        }

        public override void LeftPressed() => Move(-1);

        public override void RightPressed() => Move(1);

        public override void ConfirmPressed()
        {
            // A two-value option (on/off) flips on confirm.
            if (Values.Count == 2)
                Move(Index == 0 ? 1 : -1);
        }

        private void Move(int step)
        {
            var next = Index + step;
            if (next < 0 || next >= Values.Count)
                return;
            Index = next;
            Audio.Play(step < 0 ? "event:/ui/main/button_toggle_off" : "event:/ui/main/button_toggle_on");
            _change?.Invoke(Values[Index].Item2);
        }

        public override float LeftWidth() => ActiveFont.Measure(Label).X + 32f;

        public override float RightWidth() =>
            Values.Select(v => ActiveFont.Measure(v.Item1).X).DefaultIfEmpty(0f).Max() * 0.8f + 120f;

        public override void Render(Vector2 position, bool highlighted)
        {
            var alpha = Container.Alpha;
            var color = TextColor(highlighted);
            ActiveFont.DrawOutline(Label, position, new Vector2(0f, 0.5f), Vector2.One, color, 2f, Shadow(alpha));
            if (Values.Count == 0)
                return;
            var right = position + new Vector2(Container.Width - 40f, 0f);
            var value = Values[Math.Clamp(Index, 0, Values.Count - 1)].Item1;
            var valueWidth = ActiveFont.Measure(value).X * 0.8f;
            ActiveFont.DrawOutline(value, right, new Vector2(1f, 0.5f), Vector2.One * 0.8f, color, 2f, Shadow(alpha));
            var left = Index > 0 ? Color.White * alpha : Color.DarkSlateGray * alpha;
            var more = Index < Values.Count - 1 ? Color.White * alpha : Color.DarkSlateGray * alpha;
            ActiveFont.DrawOutline("<", right - new Vector2(valueWidth + 24f, 0f), new Vector2(0.5f, 0.5f), Vector2.One * 0.8f, left, 2f, Shadow(alpha));
            ActiveFont.DrawOutline(">", right + new Vector2(24f, 0f), new Vector2(0.5f, 0.5f), Vector2.One * 0.8f, more, 2f, Shadow(alpha));
        }
    }

    public class OnOff : Option<bool>
    {
        public OnOff(string label, bool on) : base(label)
        {
            Add(Dialog.Has("options_off") ? Dialog.Clean("options_off") : "OFF", false, !on);
            Add(Dialog.Has("options_on") ? Dialog.Clean("options_on") : "ON", true, on);
        }
    }

    public class Slider : Option<int>
    {
        public Slider(string label, Func<int, string> values, int min, int max, int value = -1) : base(label)
        {
            for (var i = min; i <= max; i++)
                Add(values(i), i, value == i);
        }
    }
}
