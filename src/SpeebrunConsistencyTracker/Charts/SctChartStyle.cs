/*
 * Holds the one ChartStyle the tracker's charts share, the default with thicker axes and reference
 * lines and a faint white grid, plus a smaller label style.
 */
using Celeste.Mod.CelesteCharts;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

/// <summary>
/// The chart style shared by the tracker's charts.
/// </summary>
internal static class SctChartStyle {
	public static readonly ChartStyle Current = ChartStyle.Default with {
		AxisThickness = 2,
		Grid = Rgba.White.Times(0.16f),
		ReferenceThickness = 2,
	};

	/// <summary>The style for secondary labels: the chart's label style at three quarters of its scale.</summary>
	public static TextStyle Small(ChartStyle style) => style.Label with { Scale = style.Label.Scale * 0.75f };
}
