/*
 * Network packs activities into ActivityInput values, flattens their predecessor links into one
 * array and supplies a single five-day calendar; EngineTests runs Engine.schedule over these
 * inputs and reads the forward-pass early dates and the backward-pass criticality. Links are given
 * per activity, and Inputs writes each activity's offset into the flat link array before building
 * ScheduleInputs. A loop of links and a calendar without working time are both expected to throw.
 */
using System;
using System.Linq;
using Primavera;
using Primavera.Scheduling;
using Primavera.Scheduling.Calendars;
using UtilFs.Collections;
using Xunit;

namespace Da.Tests
{
    /// <summary>Builds schedule inputs on a five-day, eight-hour calendar for the engine and simulation tests.</summary>
    internal static class Network
    {
        /// <summary>
        /// Uses the same origin as CatalogTests.Minute, so At(0, 8) equals Minute(1, 5, 8).
        /// </summary>
        internal static readonly int Monday = (int)(new DateTime(2026, 1, 5) - new DateTime(2000, 1, 3)).TotalMinutes;

        /// <summary>
        /// Days 0 to 4 hold two working ranges in minutes of the day, 08:00–12:00 and 13:00–17:00,
        /// for 480 minutes a day; days 5 and 6 hold none.
        /// </summary>
        internal static readonly Types.UnifiedCalendarVersion FiveDays = new Types.UnifiedCalendarVersion(
            Enumerable.Range(0, 7).Select(day => day < 5 ? new[] { (480, 720), (780, 1020) } : new (int, int)[0]).ToArray());

        /// <summary>A minute of the test's week, days counted from Monday 2026-01-05.</summary>
        internal static int At(int day, int hour)
        {
            // Plain arithmetic with no calendar: negative days step back, so At(-1, 8) is Sunday
            // 08:00 and At(-3, 14) is Friday 14:00, whether or not that hour is working time.
            return Monday + day * 1440 + hour * 60;
        }

        internal static ActivityInput Task(int rd, int constraintKind = 0, int constraintMin = 0, bool exists = true)
        {
            // Bit 31 marks the activity as existing, the constraint minute sits above the three
            // low bits and the kind fills those bits, so the kind must be 0 to 7. A minute near
            // Monday, 13,678,560, shifts to 109,428,480, well below bit 31.
            return new ActivityInput { rd = rd, exists_activityConstraint = (exists ? int.MinValue : 0) | constraintMin << 3 | constraintKind };
        }

        internal static ScheduleInputs<Types.UnifiedCalendarVersion> Inputs(int dataDate, params (ActivityInput, PredecessorLink[])[] activities)
        {
            int offset = 0;
            foreach (var (activity, links) in activities)
            {
                // The running offset goes above the three low bits, which are kept; with link
                // counts 0, 1 and 1, the third activity's links start at offset 1. The write lands
                // on the activity object that the array below holds.
                activity.predsOffset_activityType = offset << 3 | (activity.predsOffset_activityType & 7);
                offset += links.Length;
            }

            return new ScheduleInputs<Types.UnifiedCalendarVersion>(
                new TypedIndexArray<ActivityInput>(activities.Select(a => a.Item1).ToArray()),
                new TypedIndexArray<PredecessorLink>(activities.SelectMany(a => a.Item2).ToArray()),
                new TypedIndexArray<ProcessedCalendar>(new[] { new ProcessedCalendar(FiveDays) }),
                dataDate);
        }

        /// <summary>
        /// Each tuple is (predecessor index, relationship type, lag in working minutes).
        /// </summary>
        internal static PredecessorLink[] Links(params (int, RelationshipType, int)[] links)
        {
            return links.Select(l => new PredecessorLink(l.Item1, l.Item2, l.Item3)).ToArray();
        }
    }

    public class EngineTests
    {
        [Fact]
        public void ScheduleHonoursLinksConstraintsProgressAndMarksCriticality()
        {
            var started = Network.Task(480);
            started.actualStart = Network.At(-1, 8);
            // Activity 2 starts 1440 working minutes after activity 0 (Wednesday 17:00) and
            // finishes on Friday; activity 3 must then finish 480 minutes later, on the next
            // Monday at 17:00. Activity 6's only link comes from activity 8, which does not exist.
            var inputs = Network.Inputs(Network.At(0, 8),
                (Network.Task(960), Network.Links()),
                (Network.Task(480), Network.Links((0, RelationshipType.FinishToStart, 480))),
                (Network.Task(960), Network.Links((0, RelationshipType.StartToStart, 1440))),
                (Network.Task(480), Network.Links((2, RelationshipType.FinishToFinish, 480))),
                (Network.Task(480), Network.Links((1, RelationshipType.StartToFinish, 960))),
                (started, Network.Links((3, RelationshipType.FinishToStart, 0))),
                (Network.Task(480, 3, Network.At(3, 8)), Network.Links((8, RelationshipType.FinishToStart, 0))),
                (Network.Task(480, 4, Network.At(3, 17)), Network.Links()),
                (Network.Task(10000, exists: false), Network.Links()));
            // Each output and the buffers are sized to the nine activities.
            var forward = new ForwardPassOutput(9);
            var backward = new BackwardPassOutput(9);

            Engine.schedule(new EngineParameters(0), inputs, new ScheduleCalculationBuffers(9), forward, backward);

            // Lags and durations cross the weekend; the activity that doesn't exist is left out with its link.
            Assert.Equal(
                new[] { Network.At(0, 8), Network.At(2, 17), Network.At(2, 17), Network.At(7, 8), Network.At(4, 8), Network.At(0, 8), Network.At(3, 8), Network.At(3, 8), int.MinValue },
                forward.actRemEarlyStarts.rawArrayUnsafe);
            Assert.Equal(
                new[] { Network.At(1, 17), Network.At(3, 17), Network.At(4, 17), Network.At(7, 17), Network.At(4, 17), Network.At(0, 17), Network.At(3, 17), Network.At(3, 17), int.MinValue },
                forward.actRemEarlyFinishes.rawArrayUnsafe);
            // The started activity runs from the data date, ahead of its logic after its predecessor.
            Assert.Equal(Network.At(7, 17), forward.actLogicalEarlyStarts.rawArrayUnsafe[5]);
            // Criticality is compared as the raw data value of each entry.
            Assert.Equal(new[] { 3, 0, 3, 3, 0, 2, 0, 0, 0 }, backward.actWeakCriticality.rawArrayUnsafe.Select(c => c.data));
        }

        [Fact]
        public void LoopOfLinksAndWeekWithoutWorkAreRefused()
        {
            var inputs = Network.Inputs(Network.At(0, 8),
                (Network.Task(480), Network.Links((1, RelationshipType.FinishToStart, 0))),
                (Network.Task(480), Network.Links((0, RelationshipType.FinishToStart, 0))));

            // Activities 0 and 1 each finish-to-start the other, which forms a loop.
            var e = Assert.Throws<InvalidOperationException>(() =>
                Engine.schedule(new EngineParameters(0), inputs, new ScheduleCalculationBuffers(2), new ForwardPassOutput(2), new BackwardPassOutput(2)));
            Assert.Contains("activity", e.Message);
            // new (int, int)[7][] holds seven nulls, and the Select replaces each with an empty
            // day, so no day has working time.
            Assert.Throws<ArgumentException>(() => new ProcessedCalendar(new Types.UnifiedCalendarVersion(new (int, int)[7][].Select(_ => new (int, int)[0]).ToArray())));
        }
    }
}
