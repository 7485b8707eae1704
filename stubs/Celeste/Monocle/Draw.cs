/*
 * Stand-in for Monocle's Draw (the shared sprite batch, filled rectangles and lines), its
 * VirtualContent render targets, and the FNA-only GetRenderTargetsNoAllocEXT, built on MonoGame's
 * own GetRenderTargets.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public static class Draw
{
    public static SpriteBatch SpriteBatch { get; private set; }
    private static Texture2D Pixel { get; set; }

    internal static void Initialize(GraphicsDevice device)
    {
        SpriteBatch = new SpriteBatch(device);
        Pixel = new Texture2D(device, 1, 1);
        Pixel.SetData([Color.White]);
    }

    public static void Rect(float x, float y, float width, float height, Color color) =>
        SpriteBatch.Draw(Pixel, new Vector2(x, y), null, color, 0f, Vector2.Zero, new Vector2(width, height), SpriteEffects.None, 0f);

    public static void Rect(Vector2 position, float width, float height, Color color) =>
        Rect(position.X, position.Y, width, height, color);

    public static void Line(Vector2 start, Vector2 end, Color color, float thickness = 1f)
    {
        var delta = end - start;
        SpriteBatch.Draw(Pixel, start, null, color, MathF.Atan2(delta.Y, delta.X), new Vector2(0f, 0.5f),
            new Vector2(delta.Length(), thickness), SpriteEffects.None, 0f);
    }
}

public sealed class VirtualRenderTarget : IDisposable
{
    public string Name { get; }
    public RenderTarget2D Target { get; private set; }
    public int Width => Target.Width;
    public int Height => Target.Height;

    internal VirtualRenderTarget(string name, int width, int height)
    {
        Name = name;
        Target = new RenderTarget2D(Engine.Graphics.GraphicsDevice, width, height, false, SurfaceFormat.Color,
            DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
    }

    public void Dispose()
    {
        Target?.Dispose();
        Target = null;
    }
}

public static class VirtualContent
{
    public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height) => new(name, width, height);
}

public static class GraphicsDeviceExtensions
{
    /// <summary>FNA's allocation-free GetRenderTargets: with null it only counts the bound targets,
    /// otherwise it fills the array and returns the count.</summary>
    public static int GetRenderTargetsNoAllocEXT(this GraphicsDevice device, RenderTargetBinding[] output)
    {
        // MonoGame's GetRenderTargets returns a newly allocated array on each call, so this stub
        // allocates despite the NoAlloc name, unlike FNA's method, which copies into the caller's
        // array.
        var bound = device.GetRenderTargets();
        if (output != null)
            Array.Copy(bound, output, Math.Min(bound.Length, output.Length));
        return bound.Length;
    }
}
