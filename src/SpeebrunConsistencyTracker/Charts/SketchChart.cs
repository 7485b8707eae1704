/*
 * Provides the shared drawing and input layer for charts that paint into Sketch layers.
 * EnsureBuilt lazily rebuilds the panel, title, subtitle, tool bar and zoom bar, then calls the
 * subclass's Build; rendering, control updates and footer queries all call it first. A rebuild
 * follows Invalidate, a LiveKey change or a new style object, and each one bumps a build counter
 * that feeds Revision and expires cached hovers. Saving a PNG reruns the same drawing with
 * DrawLayer redirected into the image.
 */
using System;
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.SpeebrunConsistencyTracker.Entities;
using Celeste.Mod.SpeebrunConsistencyTracker.Export;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

internal abstract class SketchChart : BaseChartOverlay
{
  private readonly BarButton _savePng;
  private readonly BarButton _resetZoom;

  private Sketch _scrollbar;

  private int _builds;
  private ChartPng _png;

  /// <summary>
  /// Changes whenever the chart is rebuilt or the columns scroll, so anything keyed on it redraws
  /// in both cases.
  /// </summary>
  internal override int Revision => HashCode.Combine(_builds, Shift);

  protected bool ForImage { get; private set; }
  protected ButtonBar Tools { get; } = new(CaptureIds.Tools);
  private readonly ButtonBar _zoomBar = new(CaptureIds.ResetZoom);
  /// <summary>
  /// Settable so TakeViewFrom can hand the same scroll view, and with it the scroll position, to
  /// the next chart.
  /// </summary>
  protected ScrollView Columns { get; private set; } = new(CaptureIds.ColumnScroll, horizontal: true);
  private float _footX;

  private HoverInfo _lastHover;
  private int _lastHoverBuild;
  /// <summary>
  /// Starts true so the first EnsureBuilt always builds.
  /// </summary>
  private bool _stale = true;
  private int _liveKey;

  protected SketchChart(string title) : base(title)
  {
    _savePng = Tools.Action(Dialog.Clean("SCT_CHART_SAVE_PNG"));
    _resetZoom = _zoomBar.Action(Dialog.Clean("SCT_CHART_RESET_ZOOM"));
  }

  protected virtual float PlaceCorner() => Panel.X + 6;

  protected virtual string TitleNote => null;

  protected virtual bool IsZoomed => false;
  internal bool ZoomedNow => IsZoomed;
  protected virtual void ResetZoom()
  {
  }

  protected abstract void Build(ChartStyle style);

  protected virtual void DrawLayers()
  {
  }

  protected virtual void DrawOver()
  {
  }

  protected void Invalidate() => _stale = true;

  // Gives back the last hover as long as the chart has not been rebuilt since and it is the same hover.
  protected bool LastHover(int mark, Vector2 anchor, out HoverInfo hover)
  {
    hover = _lastHover;
    return hover != null && _lastHoverBuild == _builds && hover.Mark == mark && hover.Anchor == anchor;
  }
  /// <summary>
  /// Stores the build count with the hover; any later rebuild makes LastHover reject it.
  /// </summary>
  protected HoverInfo KeepHover(HoverInfo hover)
  {
    _lastHover = hover;
    _lastHoverBuild = _builds;
    return hover;
  }

  protected virtual (float Left, float Right) SideMargins(ChartStyle style) => (marginH, marginH);

  protected Sketch Sketch { get; private set; }
  protected Sketch Hover { get; private set; }
  protected ChartStyle Style { get; private set; }
  protected Area Panel { get; private set; }
  protected Area Plot { get; private set; }
  protected Sketch Scrolled { get; private set; }
  protected Area ColumnsClip { get; set; }

  /// <summary>
  /// Zero when the columns fit, so non-scrolling charts draw the scrolled layer unshifted.
  /// </summary>
  protected float Shift => Columns.Scrolls ? Columns.DrawOffset : 0;

  protected virtual int LiveKey => 0;

  public override void Render()
  {
    EnsureBuilt();
    GameCanvas.Draw(Sketch);
    // The scrolled layer moves left by the scroll offset and is clipped to ColumnsClip, which is
    // the whole panel unless PlaceColumns narrowed it.
    DrawLayer(Scrolled, -Shift, 0, ColumnsClip);
    DrawLayers();
    if (Columns.Scrolls)
    {
      // Repainted every frame because scrolling changes the thumb without triggering a rebuild.
      _scrollbar.Clear();
      Paint.Scrollbar(_scrollbar, Columns, Style);
      GameCanvas.Draw(_scrollbar);
    }
    DrawOver();
  }

  protected void DrawLayer(Sketch sketch) => DrawLayer(sketch, 0, 0, Panel);

  protected void DrawLayer(Sketch sketch, float dx, float dy, Area window)
  {
    // While a PNG is being saved, layers go into the image instead, so subclass DrawLayers code
    // serves both outputs unchanged.
    if (_png != null)
    {
      _png.Draw(sketch, dx, dy, window);
      return;
    }
    GameCanvas.Draw(sketch, dx, dy, window);
  }

  private void SavePng()
  {
    DataExporter.SaveChartImage(title, path =>
    {
      try
      {
        // ForImage is set before the forced rebuild so Build can lay out for the image; the
        // finally block clears it and invalidates again so the next frame rebuilds for screen,
        // even if saving throws.
        ForImage = true;
        Invalidate();
        EnsureBuilt();
        using ChartPng png = new(Panel, Style.Panel);
        _png = png;
        png.Draw(Sketch);
        // Mirrors Render but leaves out the scrollbar and DrawOver.
        DrawLayer(Scrolled, -Shift, 0, ColumnsClip);
        DrawLayers();
        png.Save(path);
      }
      finally
      {
        _png = null;
        ForImage = false;
        Invalidate();
      }
    });
  }

  internal override bool UpdateControls(Pointer pointer)
  {
    // Built first so the bars have positions before they are hit-tested.
    EnsureBuilt();
    Tools.Update(pointer);
    if (_savePng.Clicked)
      SavePng();

    bool zoomerHot = false;
    // The zoom bar only takes input while zoomed; otherwise it is told to rest.
    if (IsZoomed)
    {
      _zoomBar.Update(pointer);
      if (_resetZoom.Clicked)
        ResetZoom();
      zoomerHot = _zoomBar.Contains(pointer.X, pointer.Y);
    }
    else
      _zoomBar.Rest();

    // UpdateOwnControls is first in the chain so it always runs; the result is true when the
    // pointer is over any control.
    return UpdateOwnControls(pointer) || zoomerHot || Tools.Contains(pointer.X, pointer.Y);
  }

  internal override void DrawControls()
  {
    GameCanvas.Draw(Tools.Sketch);
    if (IsZoomed)
      GameCanvas.Draw(_zoomBar.Sketch);
    DrawOwnControls();
  }

  internal override float FootLeft
  {
    get
    {
      EnsureBuilt();
      // While zoomed the footer starts 8 past the zoom bar's right edge; otherwise at the corner
      // from PlaceCorner.
      return IsZoomed ? _zoomBar.Bounds.Right + 8 : _footX;
    }
  }

  internal override float ToolsLeft
  {
    get
    {
      EnsureBuilt();
      return Tools.Bounds.X;
    }
  }

  protected virtual bool UpdateOwnControls(Pointer pointer) => false;

  protected virtual void DrawOwnControls()
  {
  }

  protected void EnsureBuilt()
  {
    ChartStyle style = SctChartStyle.Current;
    // A LiveKey change forces a rebuild without Invalidate, so subclasses can tie rebuilds to live
    // data.
    if (LiveKey != _liveKey)
    {
      _liveKey = LiveKey;
      _stale = true;
    }
    // Style is compared by reference, so only a new style object, not changes inside the same one,
    // triggers a rebuild.
    if (!_stale && ReferenceEquals(style, Style))
      return;
    _stale = false;
    _builds++;
    Style = style;
    // Sketches are created on the first build and only cleared afterwards; Hover and the scrollbar
    // are cleared where they are drawn.
    Sketch ??= new Sketch(GameCanvas.FontMetrics());
    Hover ??= new Sketch(Sketch.Metrics);
    Scrolled ??= new Sketch(Sketch.Metrics);
    _scrollbar ??= new Sketch(Sketch.Metrics);
    Sketch.Clear();
    Scrolled.Clear();

    Panel = new Area(position.X, position.Y, width, height);
    (float leftMargin, float rightMargin) = SideMargins(Style);
    // The first margin offsets the plot's left edge and the second its right, rounded to whole
    // pixels. Example: position.X 100, width 600, margins 50 and 30 give Plot.X 150 and width 670
    // - 150 = 520.
    float left = MathF.Round(position.X + leftMargin);
    float y = MathF.Round(position.Y + margin);
    Plot = new Area(left, y, MathF.Round(position.X + width - rightMargin) - left, MathF.Round(position.Y + height - margin) - y);
    // Reset each build; PlaceColumns narrows it only when the columns scroll.
    ColumnsClip = Panel;
    Sketch.Fill(Panel, Style.Panel);
    // The note joins the title only when it is non-empty.
    Sketch.Text(TitleNote is { Length: > 0 } note ? $"{title}  ·  {note}" : title, Panel.X + Panel.Width / 2, Panel.Y + 10, Style.Title, 0.5f, 0);
    Sketch.Text(Dialog.Clean(Help.Subtitle), Panel.X + Panel.Width / 2, Panel.Y + 42, Style.Label with { Colour = Rgba.White.Times(0.6f) }, 0.5f, 0);

    Tools.PlaceIn(Sketch.Metrics, Style, Panel, WidgetAnchor.TopRight, 6, 6);

    _footX = PlaceCorner();
    _zoomBar.Place(Sketch.Metrics, Style, _footX, Panel.Bottom - 6, 0, 1, Panel);

    // Runs last, after Plot, Style and ColumnsClip are set.
    Build(Style);
  }

  public override void ToggleColumn(int columnIndex)
  {
    base.ToggleColumn(columnIndex);
    Invalidate();
  }

  internal override void TakeViewFrom(BaseChartOverlay previous)
  {
    base.TakeViewFrom(previous);
    // Sharing the previous chart's scroll view keeps the scroll position across chart switches.
    if (previous is SketchChart sketchChart)
      Columns = sketchChart.Columns;
    Invalidate();
  }

  public override void ClearHiddenColumns()
  {
    base.ClearHiddenColumns();
    Invalidate();
  }

  protected virtual bool[] HiddenFlags(int count)
  {
    bool[] flags = new bool[count];
    // Out-of-range indices are skipped, so stale hidden entries beyond count do no harm.
    foreach (int index in _hiddenRooms)
      if (index >= 0 && index < count)
        flags[index] = true;
    return flags;
  }

  protected void DrawAxisLines(bool rightAxis = false)
  {
    float line = Style.AxisThickness;
    // Overlapped back onto the corner so both lines keep a whole width and the right is no thinner;
    // the bottom also reaches across to the right one when there is one.
    float x = Plot.X - (line - 1);
    // With a thickness of 3, the vertical line covers the three pixels from Plot.X - 2 to Plot.X.
    Sketch.Fill(new Area(x, Plot.Y, line, Plot.Height), Style.Axis);
    Sketch.Fill(new Area(x, Plot.Bottom, Plot.Right - x + (rightAxis ? line : 0), line), Style.Axis);
  }
  protected void DrawHiddenStubs(HideableBands bands) => Paint.HiddenStubs(Scrolled, bands, Plot, -1, Style);

  protected float? StripHeight => Columns.Scrolls ? 32 : null;

  // Lets the columns extend past the plot so a scrolled chart can fit them all.
  protected void PlaceColumns(float left, float width, float contentLength, bool wholePlot)
  {
    float top = wholePlot ? Plot.Y : Plot.Bottom;
    // The area reaches below the plot by the strip and scrollbar heights, so both sit inside the
    // scroll view.
    Columns.Resize(new Area(left, top, width, Plot.Bottom + ScrollStrip + Columns.BarWidth - top), contentLength);
    if (Columns.Scrolls)
      ColumnsClip = new Area(left, Panel.Y, width, Panel.Height);
  }

  protected bool UpdateColumns(Pointer pointer)
  {
    if (!Columns.Scrolls)
      return false;
    Columns.Update(pointer);
    // Claims the pointer while dragging or over the track, so those clicks are not handled
    // elsewhere.
    return pointer.CapturedBy == Columns.Id || Columns.Track.Contains(pointer.X, pointer.Y);
  }

  // The strip scrolls with the columns, so a hot area is looked for in their space rather than the plot's.
  private int _hotStrip = -1;
  private const float ScrollStrip = 34;

  protected int? StripAt(HideableBands bands, Vector2 mouse, float shift, float left, float right, bool whole = false)
  {
    // The mouse X is moved into column space by adding shift, and with whole the bounds are
    // shifted too; the hit is kept in _hotStrip so DrawStrips highlights it.
    _hotStrip = mouse.Y >= Plot.Bottom && mouse.Y <= Plot.Bottom + StripsHeight && mouse.X >= left && mouse.X < right
      ? whole
        ? bands.StripAt(mouse.X + shift, StripMaxWidth, left + shift, right + shift)
        : bands.StripAt(mouse.X + shift, StripMaxWidth)
      : -1;
    return _hotStrip < 0 ? null : _hotStrip;
  }
  protected void NoStrip() => _hotStrip = -1;

  private const float StripMaxWidth = 60;
  /// <summary>
  /// 32 when the columns scroll, otherwise 40.
  /// </summary>
  private float StripsHeight => StripHeight ?? 40;
  private Sketch _strips;
  protected void DrawStrips(HideableBands bands, float shift, float left, float right, bool whole = false)
  {
    _strips ??= new Sketch(Sketch.Metrics);
    _strips.Clear();
    float height = StripsHeight;
    if (whole)
      Paint.HideStrips(_strips, bands, Plot.Bottom, height, _hotStrip, Style, StripMaxWidth, left + shift, right + shift);
    else
      Paint.HideStrips(_strips, bands, Plot.Bottom, height, _hotStrip, Style, StripMaxWidth);

    // Shifted like the scrolled layer and clipped to the strip row between left and right.
    GameCanvas.Draw(_strips, -shift, 0, new Area(left, Plot.Bottom, right - left, height));
  }

  protected void DrawOutline(Area area)
  {
    Hover.Clear();
    Hover.Outline(area, Rgba.White.Times(0.8f), 1);
    // The area is in column space, so the outline is shifted and clipped like the scrolled layer.
    GameCanvas.Draw(Hover, -Shift, 0, ColumnsClip);
  }
}
