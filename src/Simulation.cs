/*
 * Advances the schedule simulation across one interval. Early starts and finishes are gathered
 * first. When it is out-of-band progress time, each activity's daily working minutes are turned
 * into a lower remaining duration (rd). If anything started, finished or changed, the engine
 * reschedules into the B backward-pass buffer, and a recovery event is recorded by comparing the
 * new schedule against the previous one held in A. A and B are then swapped and the current target
 * finish is updated. Last, started activities are registered and finishing ones are removed from
 * the stall-tracking map.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Core;
using Primavera.Scheduling;
using Primavera.Scheduling.Calendars;
using UtilFs.Collections;

namespace Da
{
    public static partial class Simulation
    {
        internal static void AdvanceSimulationInterval(
            SimulationParameters parameters,
            Customization.CustomizedDiff diff,
            List<SimulationEvent> events,
            int periodFinish,
            ScheduleInputs<Types.UnifiedCalendarVersion> scheduleInputs,
            ScheduleCalculationBuffers engineBuffers,
            ForwardPassOutput forwardPassOutput,
            Dictionary<int, int> normalFinishesByAct,
            Dictionary<int, int> actMinRemainingBeforeStall,
            TypedIndexArray<int> lastFinishMinInPeriodByCalId,
            Dictionary<int, ActProgressInfo> actProgressInfos,
            Dictionary<int, int> actDailyTotalWorkingMin,
            Dictionary<int, int> actDailyOutOfSequenceProgress,
            FSharpFunc<ForwardPassOutput, int> getTargetFinish,
            List<int> startingActivities,
            List<int> finishingActivities,
            HashSet<(int, int)> startingEarlyActivities,
            HashSet<(int, int)> finishingEarlyActivities,
            List<EarlyActual> earlyActuals,
            List<OutOfBandActivityProgress> outOfBandProgresses,
            List<OutOfBandDurationConsumptionInstant> outOfBandProgressInstants,
            List<int[]> drivingPaths,
            List<DrivingPathsInterval> drivingPathsSequence,
            List<(int, int, bool)> actOutOfBandProgressRecoveryBuffer,
            FSharpRef<BackwardPassOutput> backwardPassOutputA,
            FSharpRef<BackwardPassOutput> backwardPassOutputB,
            FSharpRef<int> maxProjectFinish,
            FSharpRef<int> currTargetFinish,
            FSharpRef<int> currDrivingPaths,
            FSharpRef<int> currDrivingPathsFirstEvtIdx,
            int intervalFinish,
            bool isOutOfBandProgressTime)
        {
            // These sets are per-interval scratch filled by getEarlyStartsAndFinishes, so entries
            // left from the previous interval must not survive into this one.
            startingEarlyActivities.Clear();
            finishingEarlyActivities.Clear();

            bool hasStartsOrFinishes = startingActivities.Count > 0 || finishingActivities.Count > 0;

            if (hasStartsOrFinishes)
            {
                // Passes only when something starts or finishes; otherwise both early sets stay
                // empty.
                getEarlyStartsAndFinishes(scheduleInputs, forwardPassOutput, actDailyOutOfSequenceProgress, startingActivities, finishingActivities, startingEarlyActivities, finishingEarlyActivities, intervalFinish, null);
            }

            // Apply regular out-of-band progress at the beginning of this interval.
            actOutOfBandProgressRecoveryBuffer.Clear();

            // Together with hasStartsOrFinishes, this decides whether the engine must reschedule
            // at all.
            bool hasAppliedOutOfBandProgress = false;

            // Daily minutes are consumed only at out-of-band progress time; at other times they
            // keep accumulating for a later call.
            if (isOutOfBandProgressTime && actDailyTotalWorkingMin.Count > 0)
            {
                foreach (var kvp in actDailyTotalWorkingMin)
                {
                    int dayMin = kvp.Value;

                    if (dayMin > 0)
                    {
                        // actInput is changed in place below (rd and the flag byte), so the next
                        // Engine.schedule call sees the reduced duration.
                        var actInput = scheduleInputs.activities.rawArrayUnsafe[kvp.Key];

                        int actOngoingProgressMin =
                            actDailyOutOfSequenceProgress.TryGetValue(kvp.Key, out var ongoingProgress) ? ongoingProgress : 0;

                        // True when the ongoing progress recorded for the activity equals its
                        // whole daily total; it also picks whether flag bit 32 is set or cleared
                        // below.
                        bool isEntireDur = actOngoingProgressMin == dayMin;

                        // A ref into the dictionary entry, so the write to cumulativeWorkingMin
                        // below updates the stored value without a second lookup; a null ref means
                        // the activity has no progress info.
                        ref ActProgressInfo actProgressInfo = ref CollectionsMarshal.GetValueRefOrNullRef(actProgressInfos, kvp.Key);

                        int newRD;
                        if (Unsafe.IsNullRef(ref actProgressInfo))
                        {
                            if (actOngoingProgressMin > 0)
                            {
                                // No progress info: rd is cut by the ongoing minutes but not below
                                // the activity's floor, e.g. rd 600, ongoing 120, floor 0 gives
                                // 480; with floor 500 it gives 500.
                                int reducedRD = actInput.rd - actOngoingProgressMin;
                                int minRD = diff.sim.actMinWorkingTimeFromFinish.rawArrayUnsafe[kvp.Key];
                                newRD = reducedRD < minRD ? minRD : reducedRD;
                            }
                            else
                            {
                                newRD = actInput.rd;
                            }
                        }
                        else
                        {
                            // With progress info, the day's minutes add to the running total,
                            // which is scaled by catchUpProductivity; e.g. 300 + 60 = 360 minutes
                            // at 1.5 gives 540 effective minutes.
                            int endNewAccumulatedProgress = actProgressInfo.cumulativeWorkingMin + dayMin;
                            double evtWorkingMin = actProgressInfo.catchUpProductivity * endNewAccumulatedProgress;
                            actProgressInfo.cumulativeWorkingMin = endNewAccumulatedProgress;
                            int minRD = diff.sim.actMinWorkingTimeFromFinish.rawArrayUnsafe[kvp.Key];

                            // Once the interval reaches startIntervalFinish, rd drops straight to
                            // the floor, whatever the catch-up figure would be.
                            if (intervalFinish >= actProgressInfo.startIntervalFinish)
                            {
                                newRD = minRD;
                            }
                            else
                            {
                                // Remaining rd is the boundary progress minus effective minutes,
                                // rounded and clamped to the floor; e.g. 1000 - 540 = 460.
                                int catchUpRD = (int)Math.Round(actProgressInfo.boundaryProgressInDurFloat - evtWorkingMin);
                                newRD = catchUpRD < minRD ? minRD : catchUpRD;
                            }
                        }

                        // Only a real change in rd is recorded, so an unchanged activity adds no
                        // recovery entry or instant.
                        if (actInput.rd != newRD)
                        {
                            // Positive when rd fell, e.g. 600 - 480 = 120 minutes recovered.
                            int recoveryAmountWorkingMin = actInput.rd - newRD;

                            actOutOfBandProgressRecoveryBuffer.Add((kvp.Key, recoveryAmountWorkingMin, isEntireDur));

                            actInput.rd = newRD;

                            // Bit 32 of the flag byte is set only when rd reaches zero and the
                            // whole day was ongoing progress; 223 clears that same bit otherwise.
                            bool hasZeroedDur = newRD == 0 && isEntireDur;

                            actInput.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes =
                                hasZeroedDur
                                    ? (byte)(actInput.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes | 32)
                                    : (byte)(actInput.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes & 223);

                            outOfBandProgressInstants.Add(new OutOfBandDurationConsumptionInstant(intervalFinish, kvp.Key, (short)recoveryAmountWorkingMin, isEntireDur));
                            hasAppliedOutOfBandProgress = true;
                        }
                    }
                }

                // Both daily accumulators restart empty after being consumed, even for activities
                // whose rd did not change.
                actDailyTotalWorkingMin.Clear();
                actDailyOutOfSequenceProgress.Clear();
            }

            if (hasStartsOrFinishes || hasAppliedOutOfBandProgress)
            {
                // Reschedules into backwardPassOutputB while A still holds the previous pass, so
                // the criticality reads and path comparison below see the old schedule.
                Engine.schedule(parameters.engineParameters, scheduleInputs, engineBuffers, forwardPassOutput, backwardPassOutputB.contents);

                updateMaxProjectFinish(maxProjectFinish, forwardPassOutput);
                // Compared with currTargetFinish below; a smaller value means the target finish
                // moved earlier.
                int targetFinish = getTargetFinish.Invoke(forwardPassOutput);

                // Saves early/total stalls of all the started early activities (whose predecessors haven't all finished when the activity started)
                // to effectively calculate the sum of the total float consumed by all these activities at their finish
                earlyActuals.Clear();
                outOfBandProgresses.Clear();

                foreach (var (actIdx, actualStart) in startingEarlyActivities)
                {
                    var activity = scheduleInputs.activities.rawArrayUnsafe[actIdx];
                    // Activities whose low three bits of predsOffset_activityType equal 2 are
                    // skipped for early starts.
                    if ((activity.predsOffset_activityType & 7) != 2)
                    {
                        bool actTotalStalled;
                        // If the target finish did not move earlier, no early start counts as
                        // total-stalled.
                        if (targetFinish >= currTargetFinish.contents)
                        {
                            actTotalStalled = false;
                        }
                        else
                        {
                            var criticality = backwardPassOutputA.contents.actWeakCriticality.rawArrayUnsafe[actIdx];
                            // Bit 1 of the previous weak criticality marks the activity as stalled
                            // outright; bit 2 sends it through the constraint checks below.
                            if ((criticality.data & 1) == 1)
                            {
                                actTotalStalled = true;
                            }
                            else if ((criticality.data & 2) == 2)
                            {
                                switch (activity.exists_activityConstraint & 7)
                                {
                                    case 3:
                                    {
                                        int logicalEarlyStart = forwardPassOutput.actLogicalEarlyStarts.rawArrayUnsafe[actIdx];
                                        // The constraint minute is held above the low three kind
                                        // bits, so masking the sign bit and shifting right by 3
                                        // recovers it.
                                        int constraintMin = (activity.exists_activityConstraint & int.MaxValue) >> 3;
                                        // Kind 3 is stalled when the remaining early start lies
                                        // before the later of the logical early start and the
                                        // constraint minute.
                                        actTotalStalled = forwardPassOutput.actRemEarlyStarts.rawArrayUnsafe[actIdx] < Math.Max(logicalEarlyStart, constraintMin);
                                        break;
                                    }
                                    case 4:
                                        // Kind 4 is stalled on an early start before the logical
                                        // one, or else on an early finish before the constraint
                                        // minute.
                                        if (forwardPassOutput.actRemEarlyStarts.rawArrayUnsafe[actIdx] < forwardPassOutput.actLogicalEarlyStarts.rawArrayUnsafe[actIdx])
                                            actTotalStalled = true;
                                        else
                                            actTotalStalled = forwardPassOutput.actRemEarlyFinishes.rawArrayUnsafe[actIdx] < (activity.exists_activityConstraint & int.MaxValue) >> 3;
                                        break;
                                    default:
                                        actTotalStalled = forwardPassOutput.actRemEarlyStarts.rawArrayUnsafe[actIdx] < forwardPassOutput.actLogicalEarlyStarts.rawArrayUnsafe[actIdx];
                                        break;
                                }
                            }
                            else
                            {
                                actTotalStalled = false;
                            }
                        }

                        ProcessedCalendar actCalendar = scheduleInputs.calendars.rawArrayUnsafe[activity.calendarId];
                        // Working minutes on the activity's own calendar between the interval
                        // finish and the actual start, so non-working time is left out of the
                        // stall.
                        int totalStall = actCalendar.GetWorkingMinutesBetweenUnsafe(intervalFinish, actualStart);

                        earlyActuals.Add(new EarlyActual(actIdx, actualStart, totalStall, true, false, actTotalStalled));
                    }
                }

                foreach (var (actIdx, actualFinish) in finishingEarlyActivities)
                {
                    var activity = scheduleInputs.activities.rawArrayUnsafe[actIdx];
                    // Activities whose low three type bits equal 1 are skipped for early finishes.
                    if ((activity.predsOffset_activityType & 7) != 1)
                    {
                        // Stalled only if the target finish moved earlier and bit 2 is set in the
                        // previous pass's weak criticality.
                        bool actTotalStalled =
                            targetFinish < currTargetFinish.contents
                            && (backwardPassOutputA.contents.actWeakCriticality.rawArrayUnsafe[actIdx].data & 2) == 2;

                        ProcessedCalendar actCalendar = scheduleInputs.calendars.rawArrayUnsafe[activity.calendarId];
                        int totalStall = actCalendar.GetWorkingMinutesBetweenUnsafe(intervalFinish, actualFinish);

                        // The fifth field is true when the activity is absent from
                        // actMinRemainingBeforeStall.
                        earlyActuals.Add(new EarlyActual(actIdx, actualFinish, totalStall, false, !actMinRemainingBeforeStall.ContainsKey(actIdx), actTotalStalled));
                    }
                }

                // Each rd change recorded above becomes a progress entry, using the same stall
                // rule as early finishes.
                foreach (var (actIdx, recoveryAmountWorkingMin, isEntireDur) in actOutOfBandProgressRecoveryBuffer)
                {
                    bool actTotalStalled =
                        targetFinish < currTargetFinish.contents
                        && (backwardPassOutputA.contents.actWeakCriticality.rawArrayUnsafe[actIdx].data & 2) == 2;

                    outOfBandProgresses.Add(new OutOfBandActivityProgress(actIdx, (short)recoveryAmountWorkingMin, actTotalStalled, isEntireDur));
                }

                if (earlyActuals.Count > 0 || outOfBandProgresses.Count > 0)
                {
                    // The event index equals events.Count, so it matches the event's position in
                    // the list once added.
                    var evt = new SimulationEvent(
                        events.Count,
                        intervalFinish,
                        normalDrivingPathsSpan: intervalFinish,
                        targetFinish - currTargetFinish.contents,
                        SimulationEventDetail.NewRecovery(new RecoveryDetails(
                            outOfBandProgresses.Count == 0 ? Array.Empty<OutOfBandActivityProgress>() : outOfBandProgresses.ToArray(),
                            earlyActuals.Count == 0 ? Array.Empty<EarlyActual>() : earlyActuals.ToArray()
                        ))
                    );

                    events.Add(evt);

                    // Compares the previous backward pass (A) with the new one (B); a new
                    // driving-paths interval is opened only when they differ.
                    bool drivingPathsUnchanged = areDrivingPathsEquivalent(backwardPassOutputA.contents, backwardPassOutputB.contents, scheduleInputs);

                    if (!drivingPathsUnchanged)
                    {
                        int[] newDrivingPaths = getDrivingPaths(scheduleInputs, backwardPassOutputB.contents);

                        int drivingPathsIdx;
                        // An equivalent path set already stored is reused by index; otherwise the
                        // new set is appended and gets the next index.
                        var cachedIdx = tryGetCachedDrivingPathsId(drivingPaths, newDrivingPaths, scheduleInputs);
                        if (cachedIdx.IsSome)
                        {
                            drivingPathsIdx = cachedIdx.Value;
                        }
                        else
                        {
                            drivingPathsIdx = drivingPaths.Count;
                            drivingPaths.Add(newDrivingPaths);
                        }

                        // Closes the running interval at the event just before this one, so the
                        // new path set starts at this event.
                        drivingPathsSequence.Add(
                            createDrivingPathsInterval(currDrivingPaths.contents, currDrivingPathsFirstEvtIdx.contents, evt.simEvtIdx - 1));

                        currDrivingPaths.contents = drivingPathsIdx;
                        currDrivingPathsFirstEvtIdx.contents = evt.simEvtIdx;
                    }
                }

                // The swap leaves A holding the newest pass and B free for the next schedule call;
                // it must come after every read of A as the previous pass above.
                BackwardPassOutput swapTmp = backwardPassOutputA.contents;
                backwardPassOutputA.contents = backwardPassOutputB.contents;
                backwardPassOutputB.contents = swapTmp;
                currTargetFinish.contents = targetFinish;

                // activities that have finished by this point shouldn't be in actMinRemainingBeforeStall

                if (startingActivities.Count > 0)
                {
                    foreach (int actIdx in startingActivities)
                    {
                        // Runs after the swap and target update, with the interval finish as the
                        // start time.
                        registerStartedActivity(parameters, diff, periodFinish, scheduleInputs, normalFinishesByAct, actMinRemainingBeforeStall, lastFinishMinInPeriodByCalId, actProgressInfos, intervalFinish, actIdx);
                    }
                }

                foreach (int actIdx in finishingActivities)
                {
                    // Any finishing activity must have been tracked unless it is listed as
                    // untracked; otherwise the stall bookkeeping is inconsistent and the call
                    // throws.
                    if (!actMinRemainingBeforeStall.Remove(actIdx) && !diff.untrackedActivities.Contains(actIdx))
                    {
                        throw new Exception("finishing act wasn't in actMinRemainingBeforeStall");
                    }
                }
            }
        }
    }
}
