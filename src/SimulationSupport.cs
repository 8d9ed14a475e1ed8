/*
 * Supporting steps for a schedule simulation: records for simulation events and recovery detail,
 * and static helpers of the partial Simulation class that read the outputs of a forward and a
 * backward pass. getEarlyStartsAndFinishes compares each starting or finishing activity's
 * forward-pass date with the interval finish and sends early ones through addEarlyActual, which
 * moves the minute back by that day's out-of-sequence working minutes on the activity's calendar.
 * The driving-path helpers read the lowest bit of each activity's weak criticality to build,
 * compare and look up sorted arrays of activity indices. registerStartedActivity fills
 * caller-owned dictionaries with each tracked started activity's remaining-duration floor and
 * catch-up rate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.FSharp.Core;
using Primavera.Scheduling;
using Primavera.Scheduling.Calendars;
using UtilFs.Collections;

namespace Da
{
    internal sealed record SimulationParameters(EngineParameters engineParameters);

    internal static class Customization
    {
        /// <summary>actMinWorkingTimeFromFinish: the working minutes an activity keeps before its finish, below which progress can't take it.</summary>
        internal sealed record SimulationCustomization(TypedIndexArray<int> actMinWorkingTimeFromFinish);

        /// <summary>
        /// untrackedActivities holds activity indices that registerStartedActivity skips entirely,
        /// leaving them out of both of its dictionaries.
        /// </summary>
        internal sealed record CustomizedDiff(SimulationCustomization sim, HashSet<int> untrackedActivities);
    }

    internal sealed record SimulationEvent(int simEvtIdx, int simMin, int normalDrivingPathsSpan, int targetFinishDelta, SimulationEventDetail detail);

    /// <summary>
    /// A union with one case, Recovery, built through NewRecovery; callers test for the Recovery
    /// type and read its Item.
    /// </summary>
    internal abstract class SimulationEventDetail
    {
        internal static SimulationEventDetail NewRecovery(RecoveryDetails item)
        {
            return new Recovery(item);
        }

        internal sealed class Recovery : SimulationEventDetail
        {
            internal readonly RecoveryDetails Item;

            internal Recovery(RecoveryDetails item)
            {
                Item = item;
            }
        }
    }

    internal sealed record RecoveryDetails(OutOfBandActivityProgress[] outOfBandProgresses, EarlyActual[] earlyActuals);

    internal sealed record EarlyActual(int actIdx, int minute, int totalStall, bool isStart, bool isFinishUntracked, bool isTotalStalled);

    internal sealed record OutOfBandActivityProgress(int actIdx, short amount, bool isTotalStalled, bool isEntireDur);

    internal sealed record OutOfBandDurationConsumptionInstant(int minute, int actIdx, short amount, bool isEntireDur);

    internal sealed record DrivingPathsInterval(int drivingPathsIdx, int firstEvtIdx, int lastEvtIdx);

    /// <summary>How a started activity with a finish in the normal run consumes its duration.</summary>
    internal struct ActProgressInfo
    {
        /// <summary>
        /// Duration consumed per working minute so that the activity reaches its floor by the
        /// interval finish; see registerStartedActivity for how it is derived.
        /// </summary>
        public double catchUpProductivity;
        /// <summary>
        /// Starts at 0 when the activity is registered.
        /// </summary>
        public int cumulativeWorkingMin;
        /// <summary>
        /// The earlier of the activity's normal finish and the last finish minute in the period on
        /// its calendar.
        /// </summary>
        public int startIntervalFinish;
        /// <summary>
        /// Set to the activity's rd when registered.
        /// </summary>
        public double boundaryProgressInDurFloat;
    }

    public static partial class Simulation
    {
        /// <summary>
        /// Reads the previous schedule's forward pass: a starting activity whose logical early start
        /// is past the interval finish started early, and a finishing one whose remaining early
        /// finish is past it finished early.
        /// </summary>
        internal static void getEarlyStartsAndFinishes(
            ScheduleInputs<Types.UnifiedCalendarVersion> inputs,
            ForwardPassOutput forwardPass,
            Dictionary<int, int> actDailyOutOfSequenceProgress,
            List<int> startingActivities,
            List<int> finishingActivities,
            HashSet<(int, int)> startingEarlyActivities,
            HashSet<(int, int)> finishingEarlyActivities,
            int intervalFinish,
            TextWriter trace)
        {
            // Example: with an interval finish of 600, an activity whose logical early start is
            // 720 is recorded as started early, at 600 or earlier.
            foreach (int actIdx in startingActivities)
            {
                if (forwardPass.actLogicalEarlyStarts.rawArrayUnsafe[actIdx] > intervalFinish)
                {
                    // Starts and finishes go into separate sets, so an activity in both lists can
                    // be recorded in both.
                    addEarlyActual(inputs, actDailyOutOfSequenceProgress, startingEarlyActivities, intervalFinish, trace, actIdx, "started");
                }
            }

            foreach (int actIdx in finishingActivities)
            {
                if (forwardPass.actRemEarlyFinishes.rawArrayUnsafe[actIdx] > intervalFinish)
                {
                    addEarlyActual(inputs, actDailyOutOfSequenceProgress, finishingEarlyActivities, intervalFinish, trace, actIdx, "finished");
                }
            }
        }

        // The day's out-of-sequence working minutes happened before the interval finish, so the
        // early actual is that many minutes earlier on the activity's calendar.
        private static void addEarlyActual(
            ScheduleInputs<Types.UnifiedCalendarVersion> inputs,
            Dictionary<int, int> actDailyOutOfSequenceProgress,
            HashSet<(int, int)> earlyActivities,
            int intervalFinish,
            TextWriter trace,
            int actIdx,
            string what)
        {
            // With no out-of-sequence progress recorded for the activity that day, the early
            // actual sits exactly at the interval finish.
            int minute = intervalFinish;
            if (actDailyOutOfSequenceProgress.TryGetValue(actIdx, out int outOfSequenceMin))
            {
                var calendar = inputs.calendars.rawArrayUnsafe[inputs.activities.rawArrayUnsafe[actIdx].calendarId];
                // Example: interval finish 1000 and 120 out-of-sequence minutes give 880 when all
                // of those minutes are working time, and an earlier minute when non-working time
                // falls between them.
                minute = calendar.SubtractWorkingMinutes(intervalFinish, outOfSequenceMin);
            }

            // Entries are (activity, minute) pairs, so the same activity with a different minute
            // becomes a second entry rather than replacing the first.
            earlyActivities.Add((actIdx, minute));
            // A null trace writer turns the trace off.
            trace?.WriteLine($"activity {actIdx} {what} early at minute {minute}");
        }

        /// <summary>
        /// Raises the shared ref cell to the largest remaining early finish in this pass; it is
        /// never lowered, so across calls it keeps the maximum over every pass, and an empty array
        /// leaves it unchanged.
        /// </summary>
        internal static void updateMaxProjectFinish(FSharpRef<int> maxProjectFinish, ForwardPassOutput forwardPass)
        {
            foreach (int finish in forwardPass.actRemEarlyFinishes.rawArrayUnsafe)
            {
                if (finish > maxProjectFinish.contents)
                {
                    maxProjectFinish.contents = finish;
                }
            }
        }

        /// <summary>The activities on the driving paths: those whose criticality has bit 1, ascending.</summary>
        internal static int[] getDrivingPaths(ScheduleInputs<Types.UnifiedCalendarVersion> inputs, BackwardPassOutput backwardPass)
        {
            var drivingPaths = new List<int>();
            // The upward loop leaves the indices ascending, which lets tryGetCachedDrivingPathsId
            // match sets by plain sequence equality.
            for (int actIdx = 0; actIdx < inputs.activities.rawArrayUnsafe.Length; actIdx++)
            {
                if ((backwardPass.actWeakCriticality.rawArrayUnsafe[actIdx].data & 1) == 1)
                {
                    drivingPaths.Add(actIdx);
                }
            }

            return drivingPaths.ToArray();
        }

        internal static bool areDrivingPathsEquivalent(BackwardPassOutput a, BackwardPassOutput b, ScheduleInputs<Types.UnifiedCalendarVersion> inputs)
        {
            for (int actIdx = 0; actIdx < inputs.activities.rawArrayUnsafe.Length; actIdx++)
            {
                // XOR then mask with 1 looks only at the lowest bit: data 3 against 1 counts as
                // equivalent, while 2 against 1 does not.
                if (((a.actWeakCriticality.rawArrayUnsafe[actIdx].data ^ b.actWeakCriticality.rawArrayUnsafe[actIdx].data) & 1) != 0)
                {
                    return false;
                }
            }

            return true;
        }

        internal static FSharpValueOption<int> tryGetCachedDrivingPathsId(List<int[]> drivingPaths, int[] paths, ScheduleInputs<Types.UnifiedCalendarVersion> inputs)
        {
            // Linear search for an element-by-element equal array; the first match's position is
            // returned, ValueNone when there is none.
            int index = drivingPaths.FindIndex(stored => stored.AsSpan().SequenceEqual(paths));
            return index >= 0 ? FSharpValueOption<int>.NewValueSome(index) : FSharpValueOption<int>.ValueNone;
        }

        internal static DrivingPathsInterval createDrivingPathsInterval(int drivingPathsIdx, int firstEvtIdx, int lastEvtIdx)
        {
            return new DrivingPathsInterval(drivingPathsIdx, firstEvtIdx, lastEvtIdx);
        }

        /// <summary>
        /// Tracks a started activity: its minimum remaining duration, and where it has a finish in
        /// the normal run, the productivity at which it must consume its duration to get there.
        /// </summary>
        internal static void registerStartedActivity(
            SimulationParameters parameters,
            Customization.CustomizedDiff diff,
            int periodFinish,
            ScheduleInputs<Types.UnifiedCalendarVersion> inputs,
            Dictionary<int, int> normalFinishesByAct,
            Dictionary<int, int> actMinRemainingBeforeStall,
            TypedIndexArray<int> lastFinishMinInPeriodByCalId,
            Dictionary<int, ActProgressInfo> actProgressInfos,
            int intervalFinish,
            int actIdx)
        {
            if (diff.untrackedActivities.Contains(actIdx))
            {
                return;
            }

            // The floor is written even for activities without a normal finish, and it overwrites
            // any earlier value for the same activity.
            int minRemaining = diff.sim.actMinWorkingTimeFromFinish.rawArrayUnsafe[actIdx];
            actMinRemainingBeforeStall[actIdx] = minRemaining;
            if (normalFinishesByAct.TryGetValue(actIdx, out int normalFinish))
            {
                var activity = inputs.activities.rawArrayUnsafe[actIdx];
                // Example: a normal finish of 900 and a calendar's last period finish of 840 give
                // 840.
                int startIntervalFinish = Math.Min(normalFinish, lastFinishMinInPeriodByCalId.rawArrayUnsafe[activity.calendarId]);
                int workingMin = inputs.calendars.rawArrayUnsafe[activity.calendarId].GetWorkingMinutesBetweenUnsafe(startIntervalFinish, intervalFinish);
                // catchUpProductivity example: rd 480, floor 60 and 840 working minutes give (480
                // - 60) / 840 = 0.5; zero working minutes yields 0 instead of dividing by zero.
                actProgressInfos[actIdx] = new ActProgressInfo
                {
                    catchUpProductivity = workingMin > 0 ? (double)(activity.rd - minRemaining) / workingMin : 0,
                    cumulativeWorkingMin = 0,
                    startIntervalFinish = startIntervalFinish,
                    boundaryProgressInDurFloat = activity.rd,
                };
            }
        }
    }
}
