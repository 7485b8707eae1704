/*
 * Builds the tracker's in-game settings pages: export, charts and colours, and the text overlay,
 * plus a typed target-time prompt. Each Open method starts a page through NewPage, adds rows whose
 * Change handlers write straight into the module settings, and calls Enter to show the page.
 * Handlers also push each change to the part that uses it: the metric engine's settings hash,
 * GraphManager's charts and slots, or TextOverlay. AddMetricGroups builds the shared metric rows
 * and returns a refresh callback. AddBulkButtons takes that callback so the rows match the
 * settings after a bulk change.
 */
using Celeste.Mod.SpeebrunConsistencyTracker.Charts;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Entities;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Celeste.Mod.SpeebrunConsistencyTracker.SessionManagement;
using Celeste.Mod.SpeebrunConsistencyTracker.UI;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Menu;

public static class ModMenuOptions
{
    /// <summary>
    /// Both properties read the module's statics on every access, so handlers that run later see
    /// the settings object current at that moment.
    /// </summary>
    private static SpeebrunConsistencyTrackerModuleSettings _settings => SpeebrunConsistencyTrackerModule.Settings;
    private static SpeebrunConsistencyTrackerModule _instance => SpeebrunConsistencyTrackerModule.Instance;

    /// <summary>
    /// Minutes are unpadded, seconds take two digits and milliseconds three; for example 1, 5 and
    /// 42 give "1:05.042". This text prefills the target time entry.
    /// </summary>
    private static string GetTargetTime() =>
        $"{_settings.Minutes}:{_settings.Seconds:D2}.{_settings.Milliseconds:D3}";

    /// <summary>
    /// Adds only the header row from a dialog key; callers add their own rows and then call Enter.
    /// </summary>
    private static Mod.MenuTools.TextMenuPage NewPage(TextMenu menu, string headerId)
    {
        Mod.MenuTools.TextMenuPage page = new(menu);
        page.Add(new TextMenu.Header(Dialog.Clean(headerId)));
        return page;
    }

    internal static void OpenExportPage(TextMenu menu)
    {
        Mod.MenuTools.TextMenuPage page = NewPage(menu, "SCT_EXPORT_SUBMENU");

        // This array fixes the order of the slider's positions: slider index i shows and saves
        // enumExportChoices[i].
        ExportChoice[] enumExportChoices = new[] { ExportChoice.Clipboard, ExportChoice.File };
        TextMenu.Slider exportMode = new(Dialog.Clean("SCT_EXPORT_MOD"),
            i => EnumLabels.For(enumExportChoices[i]), 0, enumExportChoices.Length - 1, Array.IndexOf(enumExportChoices, _settings.ExportMode));
        exportMode.Change(value => _settings.ExportMode = enumExportChoices[value]);

        TextMenu.OnOff exportWithSrt = new(Dialog.Clean("SCT_EXPORT_WITH_SRT"), _settings.ExportWithSRT);
        exportWithSrt.Change(value => _settings.ExportWithSRT = value);

        page.Add(exportMode);
        // The description is added right after its row so it appears under it.
        exportMode.AddDescription(page, Dialog.Clean("SCT_EXPORT_PATH"));
        page.Add(exportWithSrt);
        exportWithSrt.AddDescription(page, Dialog.Clean("SCT_EXPORT_WITH_SRT_DESC"));

        // Export offers the metric groups plus toggles for individual export-only sections.
        Action refreshMetrics = AddMetricGroups(page, MetricOutput.Export);

        page.Add(new TextMenu.SubHeader(Dialog.Clean("SCT_EXPORT_ONLY")));
        // The export-only toggles are kept with their sections so the bulk refresh below can set
        // them back from the settings.
        var sections = new List<(MetricToggles.Section section, TextMenu.OnOff toggle)>();
        foreach (MetricToggles.Section section in MetricToggles.ExportSections)
        {
            TextMenu.OnOff toggle = new(Dialog.Clean(section.LabelKey), section.Get(_settings));
            // Each toggle writes only its own section's flag.
            toggle.Change(on => section.Set(_settings, on));
            page.Add(toggle);
            sections.Add((section, toggle));
        }

        // The refresh first resyncs the shared metric rows, then each export-only toggle, where
        // Index 1 means on and 0 means off.
        AddBulkButtons(page, MetricOutput.Export, "SCT_INCLUDE_ALL", "SCT_INCLUDE_NONE", () =>
        {
            refreshMetrics();
            foreach (var (s, toggle) in sections)
                toggle.Index = s.Get(_settings) ? 1 : 0;
        });

        page.Enter();
    }

    internal static void OpenChartsPage(TextMenu menu)
    {
        Mod.MenuTools.TextMenuPage page = NewPage(menu, "SCT_GRAPH_OVERLAY");
            var presetList = new List<(string, Microsoft.Xna.Framework.Color)>();
            // One preset for every ColorChoice value, pairing its label with its colour; every
            // colour wheel on this page is given the same array through AddColorWheel.
            presetList.AddRange(Enum.GetValues<ColorChoice>().Select(c => (EnumLabels.For(c), c.ToColor())));
            (string, Microsoft.Xna.Framework.Color)[] presets = presetList.ToArray();

            // The palette is read once, so every wheel opens at the colour in use when the page
            // was built.
            ChartPalette palette = ChartPalette.Current;

            page.Add(new TextMenu.SubHeader(Dialog.Clean("SCT_COLORS_HEADER")));

            // Each wheel saves its choice as a hex string into its own setting as soon as it
            // changes.
            AddColorWheel("SCT_ROOM_COLOR", palette.Room, hex => _settings.RoomColorHex = hex);
            AddColorWheel("SCT_SEGMENT_COLOR", palette.Segment, hex => _settings.SegmentColorHex = hex);
            AddColorWheel("SCT_PRIMARY_COLOR", palette.Primary, hex => _settings.PrimaryChartColorHex = hex);
            AddColorWheel("SCT_SECONDARY_COLOR", palette.Secondary, hex => _settings.SecondaryChartColorHex = hex);
            AddColorWheel("SCT_BEST_COLOR", palette.Best, hex => _settings.TrajectoryBestColorHex = hex);
            AddColorWheel("SCT_LAST_COLOR", palette.Last, hex => _settings.TrajectoryLastColorHex = hex);
            AddColorWheel("SCT_SOB_COLOR", palette.Sob, hex => _settings.TrajectorySobColorHex = hex);
            AddColorWheel("SCT_TARGET_COLOR", palette.Target, hex => _settings.TargetColorHex = hex);
            // Only Ahead and Behind get a pale swatch, made from the picked colour by the given
            // ChartPalette function; AddColorWheel returns the button so the description can be
            // chained on.
            AddColorWheel("SCT_AHEAD_COLOR", palette.Ahead, hex => _settings.AheadColorHex = hex, ChartPalette.AheadPaleOf)
                .AddDescription(page, Dialog.Clean("SCT_DELTA_COLOR_DESC"));
            AddColorWheel("SCT_BEHIND_COLOR", palette.Behind, hex => _settings.BehindColorHex = hex, ChartPalette.BehindPaleOf)
                .AddDescription(page, Dialog.Clean("SCT_DELTA_COLOR_DESC"));
            page.Add(new DeltaColourPreview(Dialog.Clean("SCT_DELTA_PREVIEW")));

            // 0-100 displayed as 0.00-1.00.
            FormattedIntSlider chartOpacity = new(Dialog.Clean("SCT_CHART_OPACITY"), 0, 100,
                _settings.ChartOpacity, v => (v / 100f).ToString("0.00", CultureInfo.InvariantCulture));
            chartOpacity.Change(v => _settings.ChartOpacity = v);
            page.Add(chartOpacity);
            chartOpacity.AddDescription(page, Dialog.Clean("SCT_FILL_OPACITY_DESC"));

            page.Add(new TextMenu.SubHeader(Dialog.Clean("SCT_CONTENT_HEADER")));

            // Reuses the existing TargetTime metric flag rather than getting a setting of its own.
            TextMenu.OnOff targetTimeToggle = new(Dialog.Clean("SCT_SHOW_TARGET_LINE"),
                MetricHelper.IsMetricEnabled(_settings.TargetTime, MetricOutput.Overlay));
            // On writes Overlay and off writes Off, replacing whatever output choice
            // TargetTime held before. The scatter chart is cleared each time.
            targetTimeToggle.Change(v =>
            {
                _settings.TargetTime = v ? MetricOutputChoice.Overlay : MetricOutputChoice.Off;
                GraphManager.ClearChart(GraphType.Scatter);
            });
            page.Add(targetTimeToggle);

            // The slider counts steps of 17 ms, so 1 to 118 covers 17 to 2006 ms. The stored value
            // is divided and rounded to find the start position; for example 100 ms gives 5.88,
            // which rounds to 6, and the next change saves 6 × 17 = 102.
            FormattedIntSlider timeLossThreshold = new(Dialog.Clean("SCT_TIME_LOSS_THRESHOLD"),
                BarsChart.MinThresholdFrames, BarsChart.MaxThresholdFrames,
                (int)Math.Round(_settings.TimeLossThresholdMs / (double)BarsChart.FrameMs), BarsChart.ThresholdText);
            timeLossThreshold.Change(v =>
            {
                _settings.TimeLossThresholdMs = v * BarsChart.FrameMs;
                // The ProblemRooms chart is cleared whenever the threshold changes.
                GraphManager.ClearChart(GraphType.ProblemRooms);
            });
            page.Add(timeLossThreshold);
            timeLossThreshold.AddDescription(page, Dialog.Clean("SCT_TIME_LOSS_THRESHOLD_DESC"));


            page.Add(new TextMenu.SubHeader(Dialog.Clean("SCT_TRAJECTORY_WIDGET_HEADER")));
            TextMenu.OnOff widgetToggle = new(Dialog.Clean("SCT_TRAJECTORY_WIDGET"), _settings.TrajectoryWidget);
            widgetToggle.Change(value => _settings.TrajectoryWidget = value);
            page.Add(widgetToggle);
            widgetToggle.AddDescription(page, Dialog.Clean("SCT_TRAJECTORY_WIDGET_DESC"));

            // A widget-only opacity, separate from the shared chart opacity above.
            FormattedIntSlider widgetOpacity = new(Dialog.Clean("SCT_TRAJECTORY_WIDGET_OPACITY"),
                20, 100,
                Math.Clamp(_settings.TrajectoryWidgetOpacity, 20, 100),
                v => (v / 100f).ToString("0.00", CultureInfo.InvariantCulture));
            widgetOpacity.Change(v => _settings.TrajectoryWidgetOpacity = v);
            page.Add(widgetOpacity);

            TextMenu.OnOff deltaToggle = new(Dialog.Clean("SCT_TRAJECTORY_WIDGET_DELTA"), _settings.TrajectoryWidgetDelta);
            deltaToggle.Change(value => _settings.TrajectoryWidgetDelta = value);
            page.Add(deltaToggle);
            deltaToggle.AddDescription(page, Dialog.Clean("SCT_TRAJECTORY_WIDGET_DELTA_DESC"));

            page.Add(new TextMenu.SubHeader(Dialog.Clean("SCT_GRAPH_ENABLED")));
            // One toggle for each chart definition. Turning a chart off also clears it, and either
            // change rebuilds the slots of a live session.
            foreach (ChartDefinition chart in GraphManager.ChartDefinitions)
            {
                TextMenu.OnOff toggle = new(Dialog.Clean(chart.LabelKey), chart.Get(_settings));
                page.Add(toggle.Change(v =>
                {
                    chart.Set(_settings, v);
                    if (!v)
                        GraphManager.ClearChart(chart.Type);
                    RebuildGraphSlots();
                }));
            }
            // AddColorWheel is a local function, so it can be defined after this line; every call to
            // it has already run above.
            page.Enter();

            // Adds a colour wheel row with the shared presets and, optionally, a pale swatch.
            Mod.MenuTools.ColorWheelButton AddColorWheel(string labelId, Microsoft.Xna.Framework.Color current, Action<string> save,
                Func<Microsoft.Xna.Framework.Color, Microsoft.Xna.Framework.Color> pale = null)
            {
                (string, Func<Microsoft.Xna.Framework.Color, Microsoft.Xna.Framework.Color>)[] paleSwatches =
                    pale == null ? null : new[] { (Dialog.Clean("SCT_PALE_SWATCH"), pale) };
                Mod.MenuTools.ColorWheelButton button = new Mod.MenuTools.ColorWheelButton(Dialog.Clean(labelId), current, null, presets, paleSwatches)
                    .Change(c => save(ColorHelper.ToHex(c)));
                page.Add(button);
                return button;
            }
    }

    // Graph enable toggles are Settings-level: rebuild the live session's slots immediately rather than
    // waiting for the next session start.
    private static void RebuildGraphSlots()
    {
        // With no session there are no slots to rebuild, so a change waits until the next session
        // builds its slots.
        if (!GraphManager.HasSession)
            return;
        GraphManager.RebuildEnabledSlots();
    }

    // Renders MetricToggles.Groups as rows, with the shared Percentile Value slider under the Percentile
    // row. Returns a refresh callback for the enclosing page's bulk buttons.
    private static Action AddMetricGroups(TextMenu page, MetricOutput bit)
    {
        // Slider position i stands for percentiles[i], in the enum's declared order.
        PercentileChoice[] percentiles = Enum.GetValues<PercentileChoice>();
        var rows = new List<(MetricDefinition metric, TextMenu.OnOff toggle)>();
        // Both stay null until the row labelled SCT_PERCENTILE is reached. Toggle handlers read
        // them only when they fire, after the whole page is built.
        TextMenu.Slider percentileValue = null;
        MetricDefinition percentile = null;

        foreach (MetricToggles.Group group in MetricToggles.Groups)
        {
            page.Add(new TextMenu.SubHeader(Dialog.Clean(group.HeaderKey)));
            foreach (MetricDefinition metric in group.Metrics)
            {
                // Each row shows and sets only the bit for the given output, so the Export and
                // Overlay pages keep separate choices for the same metric.
                TextMenu.OnOff toggle = new(Dialog.Clean(metric.LabelKey), MetricToggles.Get(_settings, metric, bit));
                toggle.Change(on =>
                {
                    MetricToggles.Set(_settings, metric, bit, on);
                    // The Percentile row's own toggle turns its value slider on and off.
                    if (metric == percentile)
                        percentileValue.Disabled = !on;
                    // Any toggle change invalidates the engine's settings hash.
                    MetricEngine.InvalidateSettingsHash();
                });
                page.Add(toggle);
                rows.Add((metric, toggle));

                // Success rate is measured against the configured target time.
                if (metric.LabelKey == "SCT_SUCCESS_RATE")
                    toggle.AddDescription(page, Dialog.Clean("SCT_SUCCESS_RATE_SUBTEXT"));

                // Percentile's value isn't a per-output toggle - the Export/Overlay sections share this
                // same PercentileValue setting, so one slider serves both.
                if (metric.LabelKey == "SCT_PERCENTILE")
                {
                    percentile = metric;
                    percentileValue = new TextMenu.Slider(Dialog.Clean("SCT_PERCENTILE_VALUE"),
                        i => EnumLabels.For(percentiles[i]), 0, percentiles.Length - 1, Array.IndexOf(percentiles, _settings.PercentileValue));
                    // The slider starts disabled when Percentile is off for this output.
                    percentileValue.Disabled = !MetricToggles.Get(_settings, metric, bit);
                    percentileValue.Change(v =>
                    {
                        _settings.PercentileValue = percentiles[v];
                        MetricEngine.InvalidateSettingsHash();
                    });
                    page.Add(percentileValue);
                }
            }
        }

        // Sets every row and the percentile slider back from the current settings, for use after a
        // bulk change has rewritten them.
        return () =>
        {
            foreach (var (metric, toggle) in rows)
                toggle.Index = MetricToggles.Get(_settings, metric, bit) ? 1 : 0;
            percentileValue.Index = Array.IndexOf(percentiles, _settings.PercentileValue);
            percentileValue.Disabled = !MetricToggles.Get(_settings, percentile, bit);
        };
    }

    /// <summary>
    /// Adds a subheader and three buttons, all on, all off and defaults, for one output bit. The
    /// caller chooses the labels of the first two.
    /// </summary>
    private static void AddBulkButtons(TextMenu page, MetricOutput bit, string allOnId, string allOffId, Action refresh)
    {
        page.Add(new TextMenu.SubHeader(Dialog.Clean("SCT_BULK_HEADER")));
        page.Add(new TextMenu.Button(Dialog.Clean(allOnId)).Pressed(() =>
            Change(s => MetricToggles.SetAll(s, bit, true))));
        page.Add(new TextMenu.Button(Dialog.Clean(allOffId)).Pressed(() =>
            Change(s => MetricToggles.SetAll(s, bit, false))));
        page.Add(new TextMenu.Button(Dialog.Clean("SCT_DEFAULTS")).Pressed(() =>
            Change(s => MetricToggles.ApplyDefaults(s, bit))));
        return;

        // The order matters: the change is applied first, then refresh shows the new values in the
        // rows, then the settings are saved and the metric hash is invalidated.
        void Change(Action<SpeebrunConsistencyTrackerModuleSettings> change)
        {
            change(_settings);
            refresh();
            _instance.SaveSettings();
            MetricEngine.InvalidateSettingsHash();
        }
    }

    /// <summary>
    /// Opens the typed target time entry over the menu; the menu regains focus when the entry closes.
    /// </summary>
    internal static void OpenTargetTimeEntry(TextMenu menu)
    {
        // The menu loses focus so keys go to the entry, and the close callback gives focus back.
        Celeste.Audio.Play("event:/ui/main/savefile_rename_start");
        menu.Focused = false;

        Monocle.Scene scene = menu.Scene;
        scene.Add(new TargetTimeEntry(GetTargetTime(), typed =>
        {
            // Only text that TimeParser accepts changes the target; text it rejects only shows a
            // popup and leaves the settings as they were.
            if (TimeParser.TryParseTime(typed, out TimeSpan parsed))
            {
                _settings.SetTargetTime(parsed);
                MetricEngine.InvalidateSettingsHash();
                // The popup uses the mm:ss.fff format, so 1 min 5.042 s shows as "01:05.042".
                SpeebrunConsistencyTrackerModule.PopupMessage($"{Dialog.Clean("SCT_POPUP_TARGET_TIME_SET")} {parsed:mm\\:ss\\.fff}");
                _instance.SaveSettings();
            }
            else
            {
                SpeebrunConsistencyTrackerModule.PopupMessage(Dialog.Clean("SCT_INVALID_TIME_INPUT"));
            }
        }, () => menu.Focused = true));

        // Flush the scene's pending entity list at the end of the frame so the entry is added right away.
        scene.OnEndOfFrame += () => scene.Entities.UpdateLists();
    }

    internal static void OpenOverlayPage(TextMenu menu)
    {
        Mod.MenuTools.TextMenuPage page = NewPage(menu, "SCT_TEXT_OVERLAY");

        // As on the export page, each array's index is the slider position for the matching enum
        // value.
        StatTextPosition[] enumPositions = Enum.GetValues<StatTextPosition>();
        StatTextOrientation[] enumOrientations = Enum.GetValues<StatTextOrientation>();

        TextMenu.Slider sPosition = new(Dialog.Clean("SCT_TEXT_POSITION"),
            i => EnumLabels.For(enumPositions[i]), 0, enumPositions.Length - 1, Array.IndexOf(enumPositions, _settings.TextPosition));
        TextMenu.Slider sOrientation = new(Dialog.Clean("SCT_TEXT_ORIENTATION"),
            i => EnumLabels.For(enumOrientations[i]), 0, enumOrientations.Length - 1, Array.IndexOf(enumOrientations, _settings.TextOrientation));
        // Text size is a plain 0–100 number, shown as is.
        TextMenu.Slider size = new(Dialog.Clean("SCT_TEXT_SIZE"), i => i.ToString(),
            0, 100, _settings.TextSize);
        FormattedIntSlider alpha = new(Dialog.Clean("SCT_TEXT_ALPHA"), 0, 100, _settings.TextAlpha,
            v => (v / 100f).ToString("0.00", CultureInfo.InvariantCulture));

        // Each look slider saves its value and passes it to TextOverlay straight away, so the
        // overlay changes while the menu is still open.
        sPosition.Change(v =>
        {
            _settings.TextPosition = enumPositions[v];
            TextOverlay.SetTextPosition(enumPositions[v]);
        });

        sOrientation.Change(v =>
        {
            _settings.TextOrientation = enumOrientations[v];
            TextOverlay.SetTextOrientation(enumOrientations[v]);
        });

        size.Change(v =>
        {
            _settings.TextSize = v;
            TextOverlay.SetTextSize(v);
        });

        alpha.Change(v =>
        {
            _settings.TextAlpha = v;
            TextOverlay.SetTextAlpha(_settings.TextAlpha);
        }); // 0-100%

        // These rows are grouped so the overlay toggle can show or hide them together.
        TextMenu.Item[] lookRows = { sPosition, sOrientation, size, alpha };

        TextMenu.OnOff overlayToggle = new(Dialog.Clean("SCT_OVERLAY_ENABLED"), _settings.OverlayEnabled);
        overlayToggle.Change(value =>
        {
            _settings.OverlayEnabled = value;
            foreach (TextMenu.Item row in lookRows)
                row.Visible = value;
        });
        page.Add(overlayToggle);

        // Their starting visibility follows the saved overlay setting, so they are hidden when the
        // overlay is off.
        foreach (TextMenu.Item row in lookRows)
        {
            row.Visible = _settings.OverlayEnabled;
            page.Add(row);
        }

        // The overlay page uses the same metric rows and bulk buttons as export, but on the
        // Overlay bit and with show and hide labels.
        Action refresh = AddMetricGroups(page, MetricOutput.Overlay);
        AddBulkButtons(page, MetricOutput.Overlay, "SCT_SHOW_ALL", "SCT_HIDE_ALL", refresh);

        page.Enter();
    }
}
