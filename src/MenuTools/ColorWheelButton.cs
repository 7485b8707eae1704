/*
 * A menu row showing a label and a swatch of its colour. Confirming it opens a colour wheel over
 * the menu: Up/Down choose a row (hue, saturation, the presets, then the pale swatches when given)
 * and Left/Right change it, a held key repeating. Hue and saturation keep the brightness of the
 * wheel's colour, a preset replaces that colour, and a pale swatch is computed from it and is the
 * pick only while its row is chosen. Enter calls the Change action with the pick; Escape closes
 * without it. While open, the wheel blocks the menu's input (MenuInputBlock), suspends the input of
 * the sub-menu parent, and is the input holder MenuInputBlock.HolderIn finds.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.MenuTools;

/// <summary>
/// A menu item that picks a colour on a colour wheel, from presets, or from pale swatches of the wheel's colour.
/// </summary>
public class ColorWheelButton : TextMenu.Item, IInputHoldingItem {
    private const float SwatchWidth = 96f;
    private const float SwatchHeight = 40f;

    private readonly string label;
    private readonly IInputHoldingItem? subMenuParent;
    private readonly (string Name, Color Color)[] presets;
    private readonly (string Name, Func<Color, Color> Of)[]? paleSwatches;
    private Color current;
    private Action<Color>? onChange;
    private Wheel? wheel;
    private int suspended;

    /// <param name="subMenuParent">The item this button sits in, if it holds input of its own; its input is suspended while the wheel is open.</param>
    /// <param name="paleSwatches">Swatches computed from the wheel's colour, or null for none.</param>
    public ColorWheelButton(string label, Color current, IInputHoldingItem? subMenuParent, (string, Color)[] presets, (string, Func<Color, Color>)[]? paleSwatches) {
        this.label = label;
        this.current = current;
        this.subMenuParent = subMenuParent;
        this.presets = presets;
        this.paleSwatches = paleSwatches;
        Selectable = true;
    }

    /// <summary>Sets the action called with each colour picked.</summary>
    public ColorWheelButton Change(Action<Color> action) {
        onChange = action;
        return this;
    }

    /// <summary>The button while its wheel is open over the menu, otherwise null.</summary>
    public IInputHoldingItem? InputHolder => wheel is null ? null : this;

    /// <summary>
    /// The open wheel ignores the keys until the returned action is invoked; with
    /// <paramref name="stopAutoScroll"/>, a key still held then waits out the repeat delay again.
    /// </summary>
    public Action SuspendInput(bool stopAutoScroll) {
        suspended++;
        if (stopAutoScroll)
            wheel?.StopRepeat();
        return () => suspended--;
    }

    public override void ConfirmPressed() {
        Audio.Play(ConfirmSfx);
        wheel = new Wheel(this);
        Scene scene = Container.Scene;
        scene.Add(wheel);
        // As with a page, the flush shows the wheel on the frame it opens.
        scene.OnEndOfFrame += () => scene.Entities.UpdateLists();
    }

    public override float LeftWidth() => ActiveFont.Measure(label).X + 32f;

    public override float RightWidth() => SwatchWidth + 80f;

    public override void Render(Vector2 position, bool highlighted) {
        float alpha = Container.Alpha;
        ActiveFont.DrawOutline(label, position, new Vector2(0f, 0.5f), Vector2.One, TextColor(highlighted), 2f, Shadow(alpha));

        // The swatch ends where an option's value ends, 40 units short of the menu's right edge.
        Vector2 swatch = position + new Vector2(Container.Width - 40f - SwatchWidth, -SwatchHeight / 2f);
        Draw.Rect(swatch - Vector2.One * 3f, SwatchWidth + 6f, SwatchHeight + 6f, (highlighted ? TextMenu.HighlightColor : Color.Black) * alpha);
        Draw.Rect(swatch, SwatchWidth, SwatchHeight, current * alpha);
    }

    /// <summary>The colour for a hue in degrees, a saturation and a value, each of the last two in [0, 1].</summary>
    private static Color FromHsv(float hue, float saturation, float value) {
        float chroma = value * saturation;
        float sector = hue / 60f;
        float second = chroma * (1f - Math.Abs(sector % 2f - 1f));
        (float r, float g, float b) = (int)sector switch {
            0 => (chroma, second, 0f),
            1 => (second, chroma, 0f),
            2 => (0f, chroma, second),
            3 => (0f, second, chroma),
            4 => (second, 0f, chroma),
            _ => (chroma, 0f, second),
        };
        float m = value - chroma;
        return new Color(r + m, g + m, b + m);
    }

    private static (float Hue, float Saturation, float Value) ToHsv(Color color) {
        float r = color.R / 255f, g = color.G / 255f, b = color.B / 255f;
        float max = Math.Max(r, Math.Max(g, b));
        float range = max - Math.Min(r, Math.Min(g, b));
        float hue = range == 0f ? 0f
            : max == r ? 60f * ((g - b) / range + 6f) % 360f
            : max == g ? 60f * ((b - r) / range + 2f)
            : 60f * ((r - g) / range + 4f);
        return (hue, max == 0f ? 0f : range / max, max);
    }

    /// <summary>The open wheel: a HUD entity drawn over the button's menu.</summary>
    private sealed class Wheel : Entity {
        private const float Radius = 220f;
        private const float RepeatDelay = 0.4f;
        private const float RepeatInterval = 0.03f;
        private const int Hue = 0, Saturation = 1, Presets = 2, Pale = 3;
        private const float PanelX = 360f, PanelY = 170f, PanelWidth = 1200f, PanelHeight = 740f;
        private const float ColumnX = 940f, ColumnRight = 1500f;
        private const float Swatch = 64f, Gap = 12f;
        private const int SwatchesPerLine = 7;

        // Made on the first draw and shared by every wheel.
        private static Texture2D? disc;

        private readonly ColorWheelButton button;
        private readonly Color before;
        private readonly int rows;
        private readonly Action unblockMenu;
        private readonly Action? resumeParent;
        private Color colour;
        private float hue, saturation, value;
        private int row, preset, pale;
        private float repeat;

        public Wheel(ColorWheelButton button) {
            this.button = button;
            Tag = Tags.HUD | Tags.PauseUpdate;
            Depth = button.Container.Depth - 1;
            before = button.current;
            rows = button.paleSwatches is null ? Presets + 1 : Pale + 1;
            // The preset row starts on the preset the colour matches, or before the first one.
            preset = Array.FindIndex(button.presets, p => p.Color == button.current);
            SetColour(button.current);
            unblockMenu = MenuInputBlock.Block(button.Container);
            resumeParent = button.subMenuParent?.SuspendInput(true);
        }

        private Color Pick => row == Pale ? button.paleSwatches![pale].Of(colour) : colour;

        internal void StopRepeat() => repeat = RepeatDelay;

        private void SetColour(Color colour) {
            this.colour = colour;
            (hue, saturation, value) = ToHsv(colour);
        }

        public override void Update() {
            base.Update();
            if (button.suspended > 0)
                return;

            var keys = MInput.Keyboard;
            if (keys.Pressed(Keys.Enter)) {
                Audio.Play(button.ConfirmSfx);
                Close(Pick);
            } else if (keys.Pressed(Keys.Escape)) {
                Audio.Play("event:/ui/main/button_back");
                Close(null);
            } else if (keys.Pressed(Keys.Down)) {
                row = Math.Min(row + 1, rows - 1);
            } else if (keys.Pressed(Keys.Up)) {
                row = Math.Max(row - 1, 0);
            } else if (Step() is var step and not 0) {
                Move(step);
            }
        }

        /// <summary>-1 or 1 on a Left or Right press and then, while the key is held, every repeat interval after the delay; otherwise 0.</summary>
        private int Step() {
            var keys = MInput.Keyboard;
            int direction = (keys.Check(Keys.Right) ? 1 : 0) - (keys.Check(Keys.Left) ? 1 : 0);
            if (keys.Pressed(Keys.Left) || keys.Pressed(Keys.Right)) {
                repeat = RepeatDelay;
                return direction;
            }
            if (direction == 0)
                return 0;
            repeat -= Engine.RawDeltaTime;
            if (repeat > 0f)
                return 0;
            repeat = RepeatInterval;
            return direction;
        }

        private void Move(int step) {
            switch (row) {
                case Hue:
                    // Hue wraps around the wheel, 2 degrees a step.
                    hue = (hue + step * 2f + 360f) % 360f;
                    colour = FromHsv(hue, saturation, value);
                    break;
                case Saturation:
                    saturation = Math.Clamp(saturation + step * 0.02f, 0f, 1f);
                    colour = FromHsv(hue, saturation, value);
                    break;
                case Presets:
                    // From before the first preset, Right goes to the first and Left to the last.
                    int count = button.presets.Length;
                    preset = preset < 0 ? (step > 0 ? 0 : count - 1) : (preset + step + count) % count;
                    SetColour(button.presets[preset].Color);
                    break;
                default:
                    pale = (pale + step + button.paleSwatches!.Length) % button.paleSwatches.Length;
                    break;
            }
        }

        private void Close(Color? picked) {
            RemoveSelf();
            button.wheel = null;
            unblockMenu();
            resumeParent?.Invoke();
            if (picked is Color pick) {
                button.current = pick;
                button.onChange?.Invoke(pick);
            }
        }

        public override void Render() {
            disc ??= MakeDisc(Draw.SpriteBatch.GraphicsDevice);

            Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.5f);
            Draw.Rect(PanelX, PanelY, PanelWidth, PanelHeight, new Color(20, 20, 30));
            ActiveFont.DrawOutline(button.label, new Vector2(PanelX + PanelWidth / 2f, PanelY + 55f), new Vector2(0.5f, 0.5f), Vector2.One, Color.White, 2f, Color.Black);

            // The disc is drawn at full brightness and tinted down to the colour's value.
            Vector2 centre = new(PanelX + 60f + Radius, PanelY + 120f + Radius);
            Draw.SpriteBatch.Draw(disc, centre, null, new Color(value, value, value), 0f, new Vector2(disc.Width / 2f, disc.Height / 2f),
                Radius * 2f / disc.Width, SpriteEffects.None, 0f);
            float angle = MathHelper.ToRadians(hue);
            Vector2 cursor = centre + new Vector2(MathF.Cos(angle), -MathF.Sin(angle)) * saturation * Radius;
            Draw.Rect(cursor - Vector2.One * 10f, 20f, 20f, Color.Black);
            Draw.Rect(cursor - Vector2.One * 8f, 16f, 16f, Color.White);
            Draw.Rect(cursor - Vector2.One * 6f, 12f, 12f, colour);

            float y = PanelY + 140f;
            RowText(Hue, MenuToolsDialog.Get("COLOR_WHEEL_HUE", "Hue"), $"{hue:0}°", y);
            RowText(Saturation, MenuToolsDialog.Get("COLOR_WHEEL_SATURATION", "Saturation"), $"{saturation * 100f:0}%", y += 60f);
            RowText(Presets, MenuToolsDialog.Get("COLOR_WHEEL_PRESETS", "Presets"), preset < 0 ? "" : button.presets[preset].Name, y += 60f);
            y += 40f;
            for (int i = 0; i < button.presets.Length; i++)
                SwatchAt(ColumnX + i % SwatchesPerLine * (Swatch + Gap), y + i / SwatchesPerLine * (Swatch * 0.6f + Gap),
                    button.presets[i].Color, row == Presets && i == preset);
            y += (button.presets.Length + SwatchesPerLine - 1) / SwatchesPerLine * (Swatch * 0.6f + Gap);

            if (button.paleSwatches is { } paleSwatches) {
                RowText(Pale, paleSwatches[pale].Name, "", y += 30f);
                y += 40f;
                for (int i = 0; i < paleSwatches.Length; i++)
                    SwatchAt(ColumnX + i * (Swatch + Gap), y, paleSwatches[i].Of(colour), row == Pale && i == pale);
            }

            // The colour the wheel opened with, then the colour Enter would pick.
            float previewY = PanelY + PanelHeight - 150f;
            Draw.Rect(ColumnX, previewY, 160f, 70f, before);
            ActiveFont.DrawOutline("→", new Vector2(ColumnX + 200f, previewY + 35f), new Vector2(0.5f, 0.5f), Vector2.One * 0.8f, Color.White, 2f, Color.Black);
            Draw.Rect(ColumnX + 240f, previewY, 160f, 70f, Pick);

            ActiveFont.DrawOutline(MenuToolsDialog.Get("COLOR_WHEEL_HINT", "Up/Down: row   Left/Right: change   Enter: pick   Esc: cancel"),
                new Vector2(PanelX + PanelWidth / 2f, PanelY + PanelHeight - 35f), new Vector2(0.5f, 0.5f), Vector2.One * 0.5f, Color.Gray, 2f, Color.Black);
        }

        private void RowText(int index, string name, string shown, float y) {
            Color color = index == row ? TextMenu.HighlightColor : Color.White;
            ActiveFont.DrawOutline(name, new Vector2(ColumnX, y), new Vector2(0f, 0.5f), Vector2.One * 0.7f, color, 2f, Color.Black);
            ActiveFont.DrawOutline(shown, new Vector2(ColumnRight, y), new Vector2(1f, 0.5f), Vector2.One * 0.7f, color, 2f, Color.Black);
        }

        private static void SwatchAt(float x, float y, Color color, bool chosen) {
            Draw.Rect(x - 4f, y - 4f, Swatch + 8f, Swatch * 0.6f + 8f, chosen ? TextMenu.HighlightColor : Color.Black);
            Draw.Rect(x, y, Swatch, Swatch * 0.6f, color);
        }

        /// <summary>A disc with the hue around it (0 degrees to the right, counter-clockwise) and the saturation outwards.</summary>
        private static Texture2D MakeDisc(GraphicsDevice device) {
            const int size = 256;
            const float half = size / 2f;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    float dx = x + 0.5f - half, dy = y + 0.5f - half;
                    float distance = MathF.Sqrt(dx * dx + dy * dy) / half;
                    float hue = (MathHelper.ToDegrees(MathF.Atan2(-dy, dx)) + 360f) % 360f;
                    // The outermost pixel fades out, so the rim is smooth; colours are premultiplied.
                    float edge = Math.Clamp((1f - distance) * half, 0f, 1f);
                    pixels[y * size + x] = FromHsv(hue, Math.Min(distance, 1f), 1f) * edge;
                }
            }
            var texture = new Texture2D(device, size, size);
            texture.SetData(pixels);
            return texture;
        }
    }
}
