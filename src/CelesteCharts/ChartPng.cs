/*
 * Snapshots the bound targets and viewport, binds a new target sized to the rounded area, opens
 * the sprite batch and paints the background, so later Draw calls land in the image. End closes
 * the batch and restores the snapshot exactly once; Save, TrySave and Dispose all go through it,
 * and Draw does nothing afterwards. Dispose is still needed after saving to free the target.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.CelesteCharts;

/// Renders a sketch with the game's own sprite batch into a 2D target - the same draw
/// calls as the live overlay, so what's saved is the image that was on screen, not a
/// vector copy with different text metrics.
internal sealed class ChartPng : IDisposable {
    private readonly GraphicsDevice _device;
    private readonly RenderTarget2D _target;
    private readonly RenderTargetBinding[] _previous;
    private readonly Viewport _viewport;
    private readonly Area _area;
    private bool _open;

    public ChartPng(Area area, Rgba background) {
        // Example: an area of (10.4, 20.6, 0.3, 99.5) becomes (10, 21, 1, 100); the minimum of 1
        // avoids asking for a zero-sized target.
        _area = new(MathF.Round(area.X), MathF.Round(area.Y), Math.Max(1, MathF.Round(area.Width)), Math.Max(1, MathF.Round(area.Height)));
        _device = Engine.Graphics.GraphicsDevice;
        _previous = _device.GetRenderTargets();
        _viewport = _device.Viewport;
        _target = new(_device, (int)_area.Width, (int)_area.Height);
        bool drawing = false;
        try {
            _device.SetRenderTarget(_target);
            _device.Clear(Color.Black);
            Monocle.Draw.SpriteBatch.Begin();
            drawing = true;
            Monocle.Draw.Rect(0, 0, _area.Width, _area.Height, GameCanvas.ToColor(background));
        } catch {
            try {
                if (drawing) {
                    Monocle.Draw.SpriteBatch.End();
                }
            } finally {
                Rebind();
                _target.Dispose();
            }
            throw;
        }
        _open = true;
    }

    /// Draws into the offset given at the constructor - meant for one sketch.
    public void Draw(Sketch sketch) => Draw(sketch, 0, 0, _area);

    /// Draws a sketch placed at (dx, dy), clipped to the window - meant for several
    /// sketches in one image.
    public void Draw(Sketch sketch, float dx, float dy, Area window) {
        if (_open) {
            // Subtracting the area origin moves sketch coordinates into the image: with the area
            // at (100, 50), a mark at (120, 60) lands at (20, 10), and the window is shifted the
            // same way.
            GameCanvas.Draw(sketch, dx - _area.X, dy - _area.Y, window.Offset(-_area.X, -_area.Y));
        }
    }

    /// Writes out and reports why when it can't. The save button can fire at any time:
    /// throwing would break the game's update loop.
    /// <summary>Like <c>Save</c>, but reports instead of throwing.</summary>
    public bool TrySave(string path, out Exception error) {
        try {
            End();
        } catch (Exception e) {
            error = e;
            return false;
        }
        // Closing errors are returned here; errors from the write itself come back through
        // ExportFile.TryWrite's own error.
        return ExportFile.TryWrite(path, file => _target.SaveAsPng(file, _target.Width, _target.Height), out error);
    }

    public void Save(string path) {
        End();
        // Unlike TrySave this throws on any failure; a bare file name has an empty directory and
        // needs no folder created.
        string directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) {
            Directory.CreateDirectory(directory);
        }
        using Stream file = File.Create(path);
        _target.SaveAsPng(file, _target.Width, _target.Height);
    }

    public void Dispose() {
        End();
        _target.Dispose();
    }

    /// A further sketch written after Save would go into a sprite batch that has been
    /// ended, and into a render target that may have been disposed since.
    private void End() {
        if (!_open) {
            return;
        }
        _open = false;
        try {
            Monocle.Draw.SpriteBatch.End();
        } finally {
            Rebind();
        }
    }

    private void Rebind() {
        // SetRenderTargets resets the viewport, so the saved viewport is restored after it.
        _device.SetRenderTargets(_previous);
        _device.Viewport = _viewport;
    }
}
