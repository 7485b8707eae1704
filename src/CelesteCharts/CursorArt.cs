/*
 * Draws custom cursor shapes out of filled rectangles and lines, and keeps a single per-process
 * claim of which shape, fill and outline the cursor should use on a given frame. Charts call
 * Request during a frame; the cursor drawer calls TryDraw once per frame and, on success, passes
 * the result to Paint. The claim lives in a long array stored in AppContext under one key, so
 * every user in the process reads and writes the same slots: slot 0 is the last frame drawn, slot
 * 1 the frame of the claim, slot 2 the shape, and slots 3 and 4 the packed colours.
 */
using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// Draws the cursor shapes a chart can ask for through <see cref="CursorClaim"/>.
/// </summary>
internal static class CursorArt
{
    /// <summary>Draws one shape at a rounded position: its outline, grown by one pixel, under its own
    /// fill. A transparent outline is not drawn.</summary>
    public static void Paint(Sketch sketch, CursorShape shape,
        float x, float y, Rgba colour, Rgba outline)
    {
        // Rounding first keeps every rectangle on whole pixels, so the outline and the fill line
        // up exactly.
        x = MathF.Round(x);
        y = MathF.Round(y);
        // The outline pass draws each piece grown by one pixel on all sides; the fill pass on top
        // leaves a one-pixel border.
        if (!outline.IsInvisible) Shape(sketch, shape, x, y, outline, grow: 1);
        Shape(sketch, shape, x, y, colour, grow: 0);
    }

    private static void Shape(Sketch sketch, CursorShape shape, float x, float y, Rgba c, float grow)
    {
        // A shape with no case here, Arrow among them, draws nothing.
        switch (shape)
        {
            case CursorShape.Crosshair:
                // The crosshair arms cover pixels x-15..x-8 and x+8..x+15 (and the same
                // vertically), symmetric about the 3-pixel centre dot at x-1..x+1, leaving a
                // 6-pixel gap each side.
                Rect(sketch, x - 7 - 8, y - 1, 8, 3, c, grow);
                Rect(sketch, x + 7 + 1, y - 1, 8, 3, c, grow);
                Rect(sketch, x - 1, y - 7 - 8, 3, 8, c, grow);
                Rect(sketch, x - 1, y + 7 + 1, 3, 8, c, grow);
                Rect(sketch, x - 1, y - 1, 3, 3, c, grow);
                break;

            case CursorShape.Move:
                // The bars cover x-17..x+17 and y-17..y+17; each end gets an arrowhead pointing
                // outward.
                Rect(sketch, x - 17, y - 1, 35, 3, c, grow);
                Rect(sketch, x - 1, y - 17, 3, 35, c, grow);
                Head(sketch, x - 17, y, dx: -1, dy: 0, c, grow);
                Head(sketch, x + 17, y, dx: 1, dy: 0, c, grow);
                Head(sketch, x, y - 17, dx: 0, dy: -1, c, grow);
                Head(sketch, x, y + 17, dx: 0, dy: 1, c, grow);
                break;

            case CursorShape.ResizeHorizontal:
                // The bar spans x-11..x+11 and the small heads widen inward from both ends.
                Rect(sketch, x - 11, y - 1, 23, 3, c, grow);
                SmallHead(sketch, x - 11, y, dx: -1, dy: 0, c, grow);
                SmallHead(sketch, x + 11, y, dx: 1, dy: 0, c, grow);
                break;

            case CursorShape.ResizeVertical:
                Rect(sketch, x - 1, y - 11, 3, 23, c, grow);
                SmallHead(sketch, x, y - 11, dx: 0, dy: -1, c, grow);
                SmallHead(sketch, x, y + 11, dx: 0, dy: 1, c, grow);
                break;

            case CursorShape.ResizeDiagonal:
                Diagonal(sketch, x, y, flip: 1, c, grow);
                break;

            case CursorShape.ResizeDiagonalUp:
                Diagonal(sketch, x, y, flip: -1, c, grow);
                break;
        }
    }

    private static void Diagonal(Sketch sketch, float x, float y, float flip, Rgba c, float grow)
    {
        const float halfLength = 9;
        const float arm = 7;
        // Lines take a thickness rather than a grown rectangle, so growing by one adds two: 3 for
        // the fill, 5 for the outline.
        float thickness = 3 + 2 * grow;
        // With flip 1 the line runs from top-left to bottom-right in screen coordinates; flip -1
        // mirrors it to run bottom-left to top-right.
        sketch.Line(x - halfLength, y - halfLength * flip, x + halfLength, y + halfLength * flip, c,
            thickness);
        // At each end, one pixel past the line, two 7-pixel arms run back toward the centre, one
        // horizontal and one vertical, forming a corner bracket.
        float tip = halfLength + 1;
        sketch.Line(x - tip, y - tip * flip, x - tip + arm, y - tip * flip, c, thickness);
        sketch.Line(x - tip, y - tip * flip, x - tip, y - tip * flip + arm * flip, c, thickness);
        sketch.Line(x + tip, y + tip * flip, x + tip - arm, y + tip * flip, c, thickness);
        sketch.Line(x + tip, y + tip * flip, x + tip, y + tip * flip - arm * flip, c, thickness);
    }

    private static void SmallHead(Sketch sketch, float x, float y, int dx, int dy, Rgba c, float grow)
    {
        for (int arm = 0; arm < 3; arm++)
        {
            // Three 1-pixel strips 5, 9 and 13 wide, one, two and three pixels in from the tip, so
            // the head widens away from the bar's end.
            float reach = 2 + 2 * arm;
            float along = arm + 1;
            if (dx != 0) Rect(sketch, x - dx * along, y - reach, 1, 2 * reach + 1, c, grow);
            else Rect(sketch, x - reach, y - dy * along, 2 * reach + 1, 1, c, grow);
        }
    }

    private static void Head(Sketch sketch, float x, float y, int dx, int dy, Rgba c, float grow)
    {
        for (int arm = 0; arm < 4; arm++)
        {
            // Four 2-pixel strips 3, 7, 11 and 15 wide, stepping inward by 2 from the tip, so the
            // narrowest strip sits at the tip and the head points outward.
            float reach = 1 + 2 * arm;
            float along = 2 * arm;
            if (dx != 0)
                Rect(sketch, dx > 0 ? x - along - 1 : x + along, y - reach, 2, 2 * reach + 1,
                    c, grow);
            else
                Rect(sketch, x - reach, dy > 0 ? y - along - 1 : y + along, 2 * reach + 1, 2,
                    c, grow);
        }
    }

    /// <summary>
    /// Growing moves the corner out by grow and widens both sides, so a 3 by 3 rectangle grown by
    /// one becomes 5 by 5.
    /// </summary>
    private static void Rect(Sketch sketch, float x, float y, float w, float h, Rgba c, float grow) =>
        sketch.Fill(new Area(x - grow, y - grow, w + 2 * grow, h + 2 * grow), c);
}

/// <summary>
/// The one place a chart claims the mouse should change: a value under a process-wide name, so that
/// whichever chart has something to say this frame is the one that says it, whatever was drawn before
/// and whatever is drawn after.
/// </summary>
internal sealed class CursorClaim
{
    /// <summary>The one name this is looked up under.</summary>
    public const string Key = "CelesteCharts.Cursor";

    private readonly long[] _slots;

    /// <summary>A claim over the given storage, which needs at least <see cref="Slots"/> entries.</summary>
    public CursorClaim(long[] slots)
    {
        // Only the first five slots are read or written here; the length check guards the full
        // size.
        if (slots.Length < Slots) throw new ArgumentException($"a cursor claim needs {Slots} slots", nameof(slots));
        _slots = slots;
    }

    private static CursorClaim? _shared;

    /// <summary>The one claim every user in this process shares, reached by name through the
    /// AppContext's own storage.</summary>
    public static CursorClaim Shared
    {
        get
        {
            // A missing or too-short array under the key is replaced, and the new one becomes what
            // every later lookup finds.
            long[]? data = AppContext.GetData(Key) as long[];
            if (data == null || data.Length < Slots)
            {
                // long.MinValue is a frame no caller will ever pass, so nothing reads as drawn or claimed.
                data = new long[Slots];
                data[0] = data[1] = long.MinValue;
                AppContext.SetData(Key, data);
            }
            CursorClaim? claim = _shared;
            // The cached claim is reused only while it wraps the same array AppContext holds, so a
            // replaced array always gets a fresh claim.
            return claim != null && ReferenceEquals(claim._slots, data) ? claim : _shared = new CursorClaim(data);
        }
    }

    private const int Slots = 8;

    /// <summary>Claims a shape and its two colours for a frame. The shape and the two colours are
    /// stored together, so a claim is never half-used.</summary>
    public void Request(long frame, CursorShape shape, Rgba colour, Rgba outline)
    {
        // Asking for the plain arrow does not overwrite a shape another chart claimed this same frame.
        if (_slots[1] == frame && shape == CursorShape.Arrow && _slots[2] != 0) return;
        _slots[1] = frame;
        _slots[2] = (int)shape;
        _slots[3] = Pack(colour);
        _slots[4] = Pack(outline);
    }

    /// <summary>Reads the claimed shape, if one was raised this frame or the one before, and says so;
    /// otherwise false, and the game draws its own cursor as it always does. Only the first draw of a
    /// frame succeeds unless <paramref name="again"/> is set.</summary>
    public bool TryDraw(long frame, out CursorShape shape, out Rgba colour, out Rgba outline,
        bool again = false)
    {
        shape = CursorShape.Crosshair;
        outline = colour = default;
        // A second draw in the same frame fails unless again is set, so one claim is drawn at most
        // once per frame.
        if (_slots[0] == frame && !again) return false;
        // A claim older than the previous frame has lapsed.
        if (_slots[1] != frame && _slots[1] != frame - 1) return false;
        _slots[0] = frame;
        long wanted = _slots[2];
        // A stored value outside the enum range from Crosshair to ResizeDiagonalUp is read back as
        // Arrow.
        shape = wanted is >= (long)CursorShape.Crosshair and <= (long)CursorShape.ResizeDiagonalUp
            ? (CursorShape)_slots[2] : CursorShape.Arrow;
        colour = Unpack(_slots[3]);
        outline = Unpack(_slots[4]);
        return true;
    }

    /// <summary>
    /// Each channel takes eight bits: R 255, G 0, B 128, A 255 packs to 0xFF0080FF, and Unpack's
    /// byte casts recover each channel.
    /// </summary>
    private static long Pack(Rgba c) => (long)c.R << 24 | (long)c.G << 16 | (long)c.B << 8 | c.A;
    private static Rgba Unpack(long v) => new((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
}
