/*
 * SimulationRun keeps one network together with every dictionary, list and ref that
 * AdvanceSimulationInterval reads and updates. Its constructor schedules the network once and
 * records the first driving-path set; Advance then moves the data date to an interval's finish,
 * applies starts and finishes to the inputs and runs one simulation step. Tests seed DailyTotal
 * and DailyOutOfSequence before an Advance and afterwards read remaining durations, events,
 * recovery details, progress infos and driving-path intervals. State carries over between Advance
 * calls on the same run, so each test's call order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Primavera;
using Primavera.Scheduling;
using Primavera.Scheduling.Calendars;
using UtilFs.Collections;
using Xunit;

namespace Da.Tests
{
    /// <summary>The period loop's state around AdvanceSimulationInterval, as its caller keeps it.</summary>
    internal sealed class SimulationRun
    {
        internal readonly SimulationParameters Parameters = new SimulationParameters(new EngineParameters(0));
        internal readonly Customization.CustomizedDiff Diff;
        internal readonly ScheduleInputs<Types.UnifiedCalendarVersion> Inputs;
        internal readonly ScheduleCalculationBuffers Buffers;
        internal readonly ForwardPassOutput Forward;
        /// <summary>
        /// Refs let the simulation step replace the output each one holds; the idle-interval test
        /// checks that BackwardA keeps its object when nothing happens.
        /// </summary>
        internal readonly FSharpRef<BackwardPassOutput> BackwardA, BackwardB;
        internal readonly List<SimulationEvent> Events = new();
        /// <summary>
        /// Keyed by activity index. The tests put a day's progress minutes in DailyTotal and
        /// DailyOutOfSequence; an out-of-band interval empties DailyTotal, while an idle one leaves
        /// it as it was.
        /// </summary>
        internal readonly Dictionary<int, int> NormalFinishes = new(), MinRemaining = new(), DailyTotal = new(), DailyOutOfSequence = new();
        internal readonly Dictionary<int, ActProgressInfo> ProgressInfos = new();
        internal readonly List<OutOfBandDurationConsumptionInstant> Instants = new();
        internal readonly List<int[]> DrivingPaths = new();
        internal readonly List<DrivingPathsInterval> DrivingPathsSequence = new();
        /// <summary>
        /// CurrDrivingPaths indexes DrivingPaths, and CurrDrivingPathsFirstEvtIdx is the event
        /// where that set took over; both start at 0 for the set the constructor adds.
        /// </summary>
        internal readonly FSharpRef<int> MaxProjectFinish, TargetFinish, CurrDrivingPaths = new(0), CurrDrivingPathsFirstEvtIdx = new(0);
        /// <summary>
        /// One entry, matching the single calendar in the inputs.
        /// </summary>
        internal readonly TypedIndexArray<int> LastFinishByCalendar;

        /// <summary>
        /// minFromFinish gives, per activity, the minutes kept before finish (600 in the first test
        /// floors the successor's remaining duration), and untracked lists activity indexes that
        /// may finish without being registered.
        /// </summary>
        internal SimulationRun(ScheduleInputs<Types.UnifiedCalendarVersion> inputs, int[] minFromFinish, int lastFinishInPeriod, params int[] untracked)
        {
            int count = inputs.activities.rawArrayUnsafe.Length;
            Inputs = inputs;
            Diff = new Customization.CustomizedDiff(new Customization.SimulationCustomization(new TypedIndexArray<int>(minFromFinish)), new HashSet<int>(untracked));
            Buffers = new ScheduleCalculationBuffers(count);
            Forward = new ForwardPassOutput(count);
            BackwardA = new FSharpRef<BackwardPassOutput>(new BackwardPassOutput(count));
            BackwardB = new FSharpRef<BackwardPassOutput>(new BackwardPassOutput(count));
            LastFinishByCalendar = new TypedIndexArray<int>(new[] { lastFinishInPeriod });
            // Must run before the next line, which reads Forward's finishes; TargetFinish starts
            // equal to that maximum.
            Engine.schedule(Parameters.engineParameters, inputs, Buffers, Forward, BackwardA.contents);
            MaxProjectFinish = new FSharpRef<int>(Forward.actRemEarlyFinishes.rawArrayUnsafe.Max());
            TargetFinish = new FSharpRef<int>(MaxProjectFinish.contents);
            // This first set becomes index 0 of DrivingPaths, which later intervals refer to.
            DrivingPaths.Add(Simulation.getDrivingPaths(inputs, BackwardA.contents));
        }

        /// <summary>
        /// A null array stands for no activities.
        /// </summary>
        internal void Advance(int intervalFinish, bool isOutOfBandProgressTime, int[] starting = null, int[] finishing = null)
        {
            starting ??= Array.Empty<int>();
            finishing ??= Array.Empty<int>();
            Inputs.dataDate = intervalFinish;
            // The inputs are changed before the step runs, so it sees the new actual starts and a
            // remaining duration of 0 for each finishing activity.
            foreach (int actIdx in starting) Inputs.activities.rawArrayUnsafe[actIdx].actualStart = intervalFinish;
            foreach (int actIdx in finishing) Inputs.activities.rawArrayUnsafe[actIdx].rd = 0;
            // The project finish passed in is the latest remaining early finish, as in the
            // constructor. The collections created here are fresh on each call, so their contents
            // are not kept between intervals.
            Simulation.AdvanceSimulationInterval(Parameters, Diff, Events, intervalFinish, Inputs, Buffers, Forward, NormalFinishes, MinRemaining,
                LastFinishByCalendar, ProgressInfos, DailyTotal, DailyOutOfSequence,
                FSharpFunc<ForwardPassOutput, int>.FromConverter(forward => forward.actRemEarlyFinishes.rawArrayUnsafe.Max()),
                new List<int>(starting), new List<int>(finishing), new HashSet<(int, int)>(), new HashSet<(int, int)>(),
                new List<EarlyActual>(), new List<OutOfBandActivityProgress>(), Instants, DrivingPaths, DrivingPathsSequence, new List<(int, int, bool)>(),
                BackwardA, BackwardB, MaxProjectFinish, TargetFinish, CurrDrivingPaths, CurrDrivingPathsFirstEvtIdx, intervalFinish, isOutOfBandProgressTime);
        }

        internal int Rd(int actIdx) => Inputs.activities.rawArrayUnsafe[actIdx].rd;

        /// <summary>
        /// The cast throws if the event at that index is not a recovery.
        /// </summary>
        internal RecoveryDetails Recovery(int evtIdx) => ((SimulationEventDetail.Recovery)Events[evtIdx].detail).Item;
    }

    public class SimulationTests
    {
        [Fact]
        public void EarlyStartAfterOutOfBandProgressGivesARecoveryWithItsStall()
        {
            // A predecessor, its successor that starts early, and an activity whose day of progress finishes it.
            var successor = Network.Task(960);
            successor.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes = 32 | 4;
            // The successor keeps 600 minutes before finish, and the period's last finish is
            // Friday 17:00.
            var run = new SimulationRun(Network.Inputs(Network.At(0, 8),
                    (Network.Task(960), Network.Links()),
                    (successor, Network.Links((0, RelationshipType.FinishToStart, 0))),
                    (Network.Task(240), Network.Links())),
                new[] { 0, 600, 0 }, Network.At(4, 17));
            // Read before the Advance, so the event's delta is measured from the plan made in the
            // constructor.
            int targetBefore = run.TargetFinish.contents;
            // The successor gets 400 minutes of out-of-sequence progress and activity 2 gets 240,
            // exactly its remaining duration.
            run.DailyTotal[1] = 400;
            run.DailyOutOfSequence[1] = 400;
            run.DailyTotal[2] = 240;
            run.DailyOutOfSequence[2] = 240;

            // Activities 0 and 1 start at Monday 12:00 in an out-of-band progress interval.
            run.Advance(Network.At(0, 12), true, starting: new[] { 0, 1 });

            // 960 less 400 is floored at the 600 kept before finish; bit 32 is cleared, the others kept.
            Assert.Equal(600, run.Rd(1));
            Assert.Equal(4, successor.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes);
            Assert.Equal(0, run.Rd(2));
            Assert.Equal(32, run.Inputs.activities.rawArrayUnsafe[2].hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes);
            // The successor consumes 360, which is 960 less the 600 floor rather than the 400
            // given; activity 2 consumes all 240.
            Assert.Equal(new[] { new OutOfBandDurationConsumptionInstant(Network.At(0, 12), 1, 360, true), new OutOfBandDurationConsumptionInstant(Network.At(0, 12), 2, 240, true) }, run.Instants);

            var evt = Assert.Single(run.Events);
            Assert.Equal((0, Network.At(0, 12), Network.At(2, 12) - targetBefore), (evt.simEvtIdx, evt.simMin, evt.targetFinishDelta));
            // The successor's 400 out-of-sequence minutes put its start back to Friday 14:20.
            Assert.Equal(new[] { new EarlyActual(1, Network.At(-3, 14) + 20, 400, true, false, true) }, run.Recovery(0).earlyActuals);
            // The Friday 14:20 above is 400 working minutes back from Monday 12:00: 240 from
            // Monday morning and 160 from Friday afternoon.
            Assert.Equal(new[] { new OutOfBandActivityProgress(1, 360, true, true), new OutOfBandActivityProgress(2, 240, false, true) }, run.Recovery(0).outOfBandProgresses);
            // Both started activities are registered with their minutes kept before finish;
            // activity 2 never started and has no entry.
            Assert.Equal(new Dictionary<int, int> { [0] = 0, [1] = 600 }, run.MinRemaining);
            // The out-of-band interval consumed the day's totals.
            Assert.Empty(run.DailyTotal);
        }

        [Fact]
        public void RegisteredActivityProgressesAtItsCatchUpProductivityThenDropsToItsMinimum()
        {
            // One 960-minute task that keeps 120 minutes before finish.
            var run = new SimulationRun(Network.Inputs(Network.At(0, 8), (Network.Task(960), Network.Links())), new[] { 120 }, Network.At(4, 17));
            run.NormalFinishes[0] = Network.At(2, 17);
            // Starting it at the data date, with no out-of-band progress, registers it and fills
            // its progress info.
            run.Advance(Network.At(0, 8), false, starting: new[] { 0 });
            // 840 minutes to consume over the 1440 working minutes up to Wednesday's finish.
            Assert.Equal(840.0 / 1440, run.ProgressInfos[0].catchUpProductivity, 10);

            var rds = new List<int>();
            // Each day's 480 minutes at the catch-up rate of 840/1440 consume 280: 960 to 680, to
            // 400, to 120, which is the minimum.
            foreach (int day in new[] { 0, 1, 2 })
            {
                run.DailyTotal[0] = 480;
                run.Advance(Network.At(day, 17), true);
                rds.Add(run.Rd(0));
            }

            Assert.Equal(new[] { 680, 400, 120 }, rds);
            // Three days of 480 working minutes.
            Assert.Equal(1440, run.ProgressInfos[0].cumulativeWorkingMin);
            // Each of the three progress intervals adds one event.
            Assert.Equal(3, run.Events.Count);
        }

        [Fact]
        public void ChangeOfDrivingPathsClosesAnIntervalAndReusesAKnownSet()
        {
            // Two parallel 960-minute activities with no links and no floor, so they start tied
            // and both drive.
            var run = new SimulationRun(Network.Inputs(Network.At(0, 8), (Network.Task(960), Network.Links()), (Network.Task(960), Network.Links())), new[] { 0, 0 }, Network.At(4, 17));
            // Both count as started at the data date, so progress only shortens them.
            run.Inputs.activities.rawArrayUnsafe[0].actualStart = run.Inputs.activities.rawArrayUnsafe[1].actualStart = Network.At(0, 8);

            // Each day of progress shortens one of two parallel activities: the longer one drives.
            foreach (var (actIdx, progress, hour) in new[] { (0, 240, 9), (1, 480, 10), (0, 240, 11) })
            {
                run.DailyTotal[actIdx] = run.DailyOutOfSequence[actIdx] = progress;
                run.Advance(Network.At(0, hour), true);
            }

            // 720 against 960 makes activity 1 drive, 480 against 720 makes activity 0 drive, and
            // the final 480 each is a tie, so DrivingPaths gains only the two new sets.
            Assert.Equal(new[] { new[] { 0, 1 }, new[] { 1 }, new[] { 0 } }, run.DrivingPaths);
            // Each change of driving set closes one interval, so three changes give three entries.
            Assert.Equal(new[] { new DrivingPathsInterval(0, 0, -1), new DrivingPathsInterval(1, 0, 0), new DrivingPathsInterval(2, 1, 1) }, run.DrivingPathsSequence);
            // The third day ties them again: the first set is known, and its index is reused.
            Assert.Equal((0, 2), (run.CurrDrivingPaths.contents, run.CurrDrivingPathsFirstEvtIdx.contents));
        }

        [Fact]
        public void IntervalWithNothingToDoLeavesEverythingAsItWas()
        {
            var run = new SimulationRun(Network.Inputs(Network.At(0, 8), (Network.Task(960), Network.Links())), new[] { 0 }, Network.At(4, 17));
            var backwardA = run.BackwardA.contents;
            // Copied, since the output arrays may be rewritten in place.
            var finishes = run.Forward.actRemEarlyFinishes.rawArrayUnsafe.ToArray();
            run.DailyTotal[0] = 240;

            // With no starts, no finishes and no out-of-band progress, the step has nothing to
            // apply.
            run.Advance(Network.At(0, 12), false);

            Assert.Equal(960, run.Rd(0));
            Assert.Equal(240, run.DailyTotal[0]);
            Assert.Same(backwardA, run.BackwardA.contents);
            Assert.Equal(finishes, run.Forward.actRemEarlyFinishes.rawArrayUnsafe);
            Assert.Empty(run.Events);
        }

        [Fact]
        public void FinishingActivityThatWasNeverRegisteredThrowsUnlessUntracked()
        {
            var inputs = Network.Inputs(Network.At(0, 8), (Network.Task(480), Network.Links()), (Network.Task(480), Network.Links()));
            // Activity 1 is untracked, so finishing it without a registered start is accepted.
            var run = new SimulationRun(inputs, new[] { 0, 0 }, Network.At(4, 17), 1);

            run.Advance(Network.At(0, 17), false, finishing: new[] { 1 });
            // Activity 0 never started, so it has no entry in the minimum-remaining map and its
            // finish throws.
            var e = Assert.Throws<Exception>(() => run.Advance(Network.At(1, 17), false, finishing: new[] { 0 }));
            Assert.Equal("finishing act wasn't in actMinRemainingBeforeStall", e.Message);
        }
    }
}
