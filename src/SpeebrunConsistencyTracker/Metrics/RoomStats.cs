/*
 * Computes averages and bests per room over a practice session's attempts, returned as parallel
 * arrays indexed by room.
 */
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics {
    // Per-room aggregates over the attempts that have a time for the room.
    // `excluded` optionally leaves one attempt out.
    public sealed record RoomStats(long[] Averages, long[] Bests, bool[] HasTime) {
        /// <summary>
        /// Each room scans every attempt, skipping the excluded index and cells without a time. A
        /// room with no timed attempt gets 0 in both arrays and false in HasTime, so HasTime tells
        /// a missing room from a real zero.
        /// </summary>
        public static RoomStats Of(PracticeSession session, int totalRooms, int excluded = -1) {
            long[] averages = new long[totalRooms];
            long[] bests = new long[totalRooms];
            bool[] hasTime = new bool[totalRooms];

            for (int room = 0; room < totalRooms; room++) {
                long sum = 0;
                long best = long.MaxValue;
                int count = 0;
                for (int attempt = 0; attempt < session.AttemptCount; attempt++) {
                    if (attempt == excluded) continue;
                    var cell = session.GetCell(attempt, room);
                    if (!cell.HasTime) continue;
                    long ticks = cell.Time.Ticks;
                    sum += ticks;
                    count++;
                    if (ticks < best) best = ticks;
                }

                hasTime[room] = count > 0;
                // Integer division truncates, so times of 10 and 13 ticks average to 11.
                averages[room] = count == 0 ? 0 : sum / count;
                bests[room] = count == 0 ? 0 : best;
            }

            return new RoomStats(averages, bests, hasTime);
        }
    }
}
