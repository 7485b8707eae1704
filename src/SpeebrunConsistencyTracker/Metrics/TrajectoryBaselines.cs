/*
 * Finds the fastest attempt that covers all target rooms and reads its per-room times, using the
 * per-attempt contiguous counts that Contiguous computes first.
 */
using System;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics {
    public static class TrajectoryBaselines {
        /// <summary>
        /// One count per attempt from session.ContiguousCount; this array is the contiguous
        /// argument BestRun takes.
        /// </summary>
        public static int[] Contiguous(PracticeSession session) {
            int[] contiguous = new int[session.AttemptCount];
            for (int attempt = 0; attempt < contiguous.Length; attempt++) {
                contiguous[attempt] = session.ContiguousCount(attempt);
            }
            return contiguous;
        }

        // Index of the fastest attempt that reached the target (contiguous from the start); -1 when none.
        // A non-sentinel `excluded` leaves that attempt out.
        public static int BestRun(PracticeSession session, int[] contiguous, int totalRooms, int excluded = -1) {
            // With no rooms every attempt would total 0, so no attempt is chosen.
            if (totalRooms == 0) return -1;

            int best = -1;
            long bestTotal = long.MaxValue;

            for (int attempt = 0; attempt < contiguous.Length; attempt++) {
                // An attempt whose contiguous count is below totalRooms is skipped, and
                // contiguous.Length, not session.AttemptCount, bounds this loop.
                if (attempt == excluded || contiguous[attempt] < totalRooms) continue;

                long total = 0;
                for (int room = 0; room < totalRooms; room++) {
                    total += session.GetCell(attempt, room).Time.Ticks;
                }

                // The strict comparison keeps the earliest attempt on ties: if attempts 2 and 5
                // both total 900 ticks, the result is 2.
                if (total < bestTotal) {
                    bestTotal = total;
                    best = attempt;
                }
            }

            return best;
        }

        // Per-room times of one attempt.
        public static long[] TimesOf(PracticeSession session, int attempt, int totalRooms) {
            long[] times = new long[totalRooms];
            for (int room = 0; room < totalRooms; room++) {
                times[room] = session.GetCell(attempt, room).Time.Ticks;
            }
            return times;
        }
    }
}
