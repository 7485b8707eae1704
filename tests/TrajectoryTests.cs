using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Entities;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Xunit;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

public class TrajectoryTests
{
    // Runs of 45, 48 and 48, a reset in the second room of the fourth; averages 11, 15, 21.
    private static PracticeSession Session() => new Recorder(Guid.NewGuid().ToString()).Play(
        [10, 15, 20], [12, 12, 24], [11, 18, 19], [11]);

    private static long S(double seconds) => Recorder.Seconds(seconds).Ticks;

    private static long[] T(params double[] seconds) => seconds.Select(S).ToArray();

    [Theory]
    [InlineData(TrajectoryBaseline.Average, new double[] { 11, 15, 21 }, new double[] { 1, -2, 1 }, new double[] { -1, -4, -6 })]
    [InlineData(TrajectoryBaseline.BestRun, new double[] { 10, 15, 20 }, new double[] { 2, -1, 3 }, new double[] { 0, -3, -4 })]
    [InlineData(TrajectoryBaseline.SumOfBest, new double[] { 10, 12, 19 }, new double[] { 2, 2, 7 }, new double[] { 0, 0, 0 })]
    public void ModelRunsEachAttemptAgainstTheBaseline(TrajectoryBaseline baseline, double[] reference, double[] second, double[] sob)
    {
        var model = TrajectoryModel.Build(Session(), 3, baseline);
        Assert.Equal(baseline, model.Baseline);
        Assert.Equal(T(reference), model.RoomReference);
        Assert.Equal(T(second), model.Attempts[1].CumulativeDeviations);
        Assert.Equal(T(sob), model.SobLine.CumulativeDeviations);
        // The attempt that has not reached a room yet has no line; run numbers count from 1.
        Assert.Equal([1, 2, 3, 4], model.Attempts.Select(a => a.ChronologicalIndex));
        Assert.Equal([3, 3, 3, 1], model.Attempts.Select(a => a.RoomsCompleted));
    }

    [Fact]
    public void BestRunFallsBackToTheAverageWithoutACompletedRun()
    {
        var model = TrajectoryModel.Build(new Recorder(Guid.NewGuid().ToString()).Play([10, 15], [12]), 3, TrajectoryBaseline.BestRun);
        Assert.Equal(TrajectoryBaseline.Average, model.Baseline);
        Assert.Equal(T(11, 15, 0), model.RoomReference);
        // The sum of best stops at the first room nobody finished.
        Assert.Equal(2, model.SobLine.RoomsCompleted);
    }

    [Fact]
    public void ScopeFollowsTheHiddenRooms()
    {
        var scope = new TrajectoryScope(TrajectoryModel.Build(Session(), 3, TrajectoryBaseline.Average));
        scope.Recompute([false, false, false]);
        Assert.Equal((2, 0, true, false, true), (scope.LastVisibleRoom, scope.BestIdx, scope.AnyCompleted, scope.LastReachesEnd, scope.SobReachesEnd));
        Assert.Equal((S(6), S(3), S(47)), (scope.MaxUpwardDeviation, scope.MaxDownwardDeviation, scope.RoomReferenceSum));

        // The last room hidden: the best is read at the second room, and its deviations leave the extents.
        scope.Recompute([false, false, true]);
        Assert.Equal((1, 1, true), (scope.LastVisibleRoom, scope.BestIdx, scope.AnyCompleted));
        Assert.Equal((S(4), S(3), S(26)), (scope.MaxUpwardDeviation, scope.MaxDownwardDeviation, scope.RoomReferenceSum));

        // A hidden middle room loses its point but keeps its time in the later ones.
        scope.Recompute([false, true, false]);
        Assert.Equal((2, 0), (scope.LastVisibleRoom, scope.BestIdx));
        Assert.Equal((S(6), S(1), S(47)), (scope.MaxUpwardDeviation, scope.MaxDownwardDeviation, scope.RoomReferenceSum));

        // The latest run is the best over three rooms; over two the first run is, and the sum of best runs on it.
        var coincide = new TrajectoryScope(TrajectoryModel.Build(
            new Recorder(Guid.NewGuid().ToString()).Play([10, 13, 25], [12, 15, 20]), 3, TrajectoryBaseline.Average));
        coincide.Recompute([false, false, false]);
        Assert.Equal((LineCoincidence.LastIsBest, false), (coincide.Coincidence, coincide.SobIsBest));
        coincide.Recompute([false, false, true]);
        Assert.Equal((LineCoincidence.SobIsBest, true), (coincide.Coincidence, coincide.SobIsBest));
        coincide = new TrajectoryScope(TrajectoryModel.Build(
            new Recorder(Guid.NewGuid().ToString()).Play([12, 15, 21], [10, 13, 20]), 3, TrajectoryBaseline.Average));
        coincide.Recompute([false, false, false]);
        Assert.Equal(LineCoincidence.AllThree, coincide.Coincidence);
    }

    [Fact]
    public void LineKeysReadBackAgainstTheAttemptCount()
    {
        foreach (var id in new[] { LineId.Attempt(0), LineId.Attempt(2), LineId.Sob(3), LineId.Baseline(3) })
            Assert.Equal(id, LineId.FromKey(id.ToKey(), 3));
        Assert.Equal(LineId.None, LineId.FromKey(LineId.Attempt(5).ToKey(), 3));
        Assert.Equal(LineId.None, LineId.FromKey("seg:1", 3));
    }

    [Fact]
    public void ComparisonAtARoom()
    {
        var model = TrajectoryModel.Build(Session(), 3, TrajectoryBaseline.Average);
        var (first, second, dnf) = (model.Attempts[0], model.Attempts[1], model.Attempts[3]);
        // Per room, the other attempt furthest ahead through it; the earliest of equals.
        Assert.Equal([2, 1, 1], model.BestAmongOthers(0));
        int[] best = model.BestAmongOthers(1);

        Assert.Equal(new TrajectoryComparison(S(12), S(24), true, S(-1), true, S(15), S(25), S(-1), true, S(-3)),
            TrajectoryComparison.At(model, second, first, best, 1));
        // Against the reference (null), its room times and a zero deviation.
        Assert.Equal(new TrajectoryComparison(S(24), S(48), true, S(3), true, S(21), S(47), S(1), true, S(3)),
            TrajectoryComparison.At(model, second, null, best, 2));
        // A comparison that reset before the room has nothing there.
        Assert.Equal(new TrajectoryComparison(S(12), S(24), true, S(-1), false, 0, 0, S(-2), false, S(12)),
            TrajectoryComparison.At(model, second, dnf, best, 1));
    }
}
