/*
 * A HUD entity that, on each render while the mod is enabled and a session is running, draws the
 * charts at the trajectory widget's fade and then draws the widget on top; on each update it runs
 * the chart overlay's controls.
 */
using Celeste;
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.SpeebrunConsistencyTracker.SessionManagement;
using Monocle;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

/// <summary>The in-game mount of the charts: draws them and the trajectory widget on the HUD.</summary>
internal sealed class ChartSurface : Entity
{
    public ChartSurface()
    {
        // HUD renders it in the HUD layer, Global keeps it across scene changes, and PauseUpdate
        // and FrozenUpdate keep it updating while the game is paused or frozen.
        Tag = Tags.HUD | Tags.Global | Tags.PauseUpdate | Tags.FrozenUpdate;

        // A very low depth makes it render in front of other entities in the same layer.
        Depth = ChartDepth.Surface;
    }

    public override void Update()
    {
        base.Update();
        if (SpeebrunConsistencyTrackerModule.Settings.Enabled && SessionManager.CurrentSession is not null)
            GraphManager.Update();
    }

    public override void Render()
    {
        // Nothing is drawn while the mod is disabled or no session is running.
        if (!SpeebrunConsistencyTrackerModule.Settings.Enabled || SessionManager.CurrentSession is null)
        {
            return;
        }

        // The charts draw through the static GameCanvas, so its fade is set for them and restored afterwards.
        GameCanvas.Fade = TrajectoryWidget.ChartFade;
        GraphManager.Render();
        GameCanvas.Fade = 1f;

        // The widget is drawn after the charts.
        TrajectoryWidget.Render();
    }
}
