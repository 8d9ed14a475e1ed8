/*
 * Computes a critical-path schedule of an activity network measured in minutes. Activities carry
 * packed fields, and their predecessor links sit in one flat array grouped by successor. Each
 * calendar is turned into a per-week prefix count of working minutes, so adding, subtracting and
 * measuring working time is a lookup plus a binary search. schedule first orders the existing
 * activities so that predecessors come first, then walks that order forward for early dates and
 * backward for late finishes and criticality bits. The buffers and outputs are built from an
 * activity count, and each call overwrites their contents.
 */
using System;
using Primavera.Scheduling.Calendars;
using UtilFs.Collections;

namespace UtilFs.Collections
{
    /// <summary>An array indexed by one kind of index (activities, calendars, links).</summary>
    internal sealed class TypedIndexArray<T>
    {
        /// <summary>
        /// Holds the array passed in, not a copy, so writes through it reach every holder of that
        /// array; schedule fills its outputs this way.
        /// </summary>
        internal readonly T[] rawArrayUnsafe;

        internal TypedIndexArray(T[] rawArray)
        {
            rawArrayUnsafe = rawArray;
        }
    }
}

namespace Primavera
{
    /// <summary>
    /// The engine's switches name the first three types and treat any other value as StartToFinish.
    /// </summary>
    internal enum RelationshipType
    {
        FinishToStart,
        StartToStart,
        FinishToFinish,
        StartToFinish,
    }
}

namespace Primavera.Scheduling.Calendars
{
    internal static class Types
    {
        /// <summary>A calendar as defined: for each weekday, Monday first, its working periods as (start, finish) minutes from midnight.</summary>
        internal sealed class UnifiedCalendarVersion
        {
            /// <summary>
            /// Each period covers minutes from start up to but not including finish: (480, 1020) on
            /// Monday marks 540 minutes, 08:00 to 17:00.
            /// </summary>
            internal readonly (int, int)[][] weekdayPeriods;

            internal UnifiedCalendarVersion((int, int)[][] weekdayPeriods)
            {
                this.weekdayPeriods = weekdayPeriods;
            }
        }
    }

    /// <summary>
    /// A calendar turned into working-minute counts over one week. Minute 0 of the engine's time
    /// starts a week, so a minute's place in its week is the minute modulo a week.
    /// </summary>
    internal sealed class ProcessedCalendar
    {
        private const int WeekMin = 7 * 24 * 60;

        // workingMinBefore[m]: the working minutes of a week before its minute m (m up to WeekMin).
        private readonly int[] workingMinBefore = new int[WeekMin + 1];
        /// <summary>
        /// Working minutes in a whole week. The constructor ensures it is above 0, since the week
        /// arithmetic divides by it.
        /// </summary>
        private readonly int weekWorkingMin;

        internal ProcessedCalendar(Types.UnifiedCalendarVersion calendar)
        {
            // Marking one bool per minute lets overlapping periods count each minute once.
            var isWorking = new bool[WeekMin];
            for (int day = 0; day < 7; day++)
            {
                foreach (var (start, finish) in calendar.weekdayPeriods[day])
                {
                    Array.Fill(isWorking, true, day * 1440 + start, finish - start);
                }
            }

            for (int m = 0; m < WeekMin; m++)
            {
                // Prefix sum: with only Monday 08:00-17:00 working, workingMinBefore[480] is 0,
                // [1020] is 540, and every later entry stays 540.
                workingMinBefore[m + 1] = workingMinBefore[m] + (isWorking[m] ? 1 : 0);
            }

            weekWorkingMin = workingMinBefore[WeekMin];
            if (weekWorkingMin == 0)
            {
                throw new ArgumentException("a calendar needs working minutes in its week", nameof(calendar));
            }
        }

        // The working minutes from minute 0 to a minute (negative before minute 0).
        private long workingMinutesTo(int minute)
        {
            // Floor on a double, not integer division, so a negative minute falls into the
            // previous week. Minute -1 gives week -1 and index 10079, which keeps the array index
            // within 0 to WeekMin.
            long week = (long)Math.Floor(minute / (double)WeekMin);
            // Computed in long, since week times the weekly count can pass the int range.
            return week * weekWorkingMin + workingMinBefore[minute - week * WeekMin];
        }

        // The first minute of the week whose count of working minutes before it exceeds count.
        private int firstMinuteAbove(int count)
        {
            // Binary search over the nondecreasing prefix array. The minute just before the
            // returned index is the (count+1)-th working minute of the week, so callers pass
            // counts from 0 to weekWorkingMin - 1 and get an index from 1 to WeekMin.
            int low = 0, high = WeekMin + 1;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (workingMinBefore[mid] > count) high = mid; else low = mid + 1;
            }

            return low;
        }

        /// <summary>The working minutes from start to finish, negative when finish is earlier.</summary>
        internal int GetWorkingMinutesBetweenUnsafe(int finish, int start)
        {
            // Takes finish first. The result is the difference of the two counts from minute 0, so
            // both minutes may lie in any week or outside working time.
            return (int)(workingMinutesTo(finish) - workingMinutesTo(start));
        }

        /// <summary>Adds working minutes: lands at the end of the last working minute counted.</summary>
        internal int AddWorkingMinutes(int start, int workingMin)
        {
            if (workingMin <= 0)
            {
                // A zero amount returns start unchanged, even in non-working time; a negative
                // amount goes to SubtractWorkingMinutes.
                return workingMin == 0 ? start : SubtractWorkingMinutes(start, -workingMin);
            }

            long target = workingMinutesTo(start) + workingMin;
            // Subtracting 1 keeps a target on a week boundary in the week where it ends. With only
            // Monday 08:00-17:00 working, adding 540 at Monday 17:00 gives target 1080, week 1,
            // count 539 and index 1020, so the result is the next Monday at 17:00, not a later
            // week's start.
            long week = (long)Math.Floor((target - 1) / (double)weekWorkingMin);
            return (int)(week * WeekMin + firstMinuteAbove((int)(target - week * weekWorkingMin) - 1));
        }

        /// <summary>Subtracts working minutes: lands at the start of the first working minute counted.</summary>
        internal int SubtractWorkingMinutes(int finish, int workingMin)
        {
            if (workingMin <= 0)
            {
                return workingMin == 0 ? finish : AddWorkingMinutes(finish, -workingMin);
            }

            long target = workingMinutesTo(finish) - workingMin;
            // With the same calendar, subtracting 60 from Monday 17:00 gives target 480 and week
            // 0. firstMinuteAbove(480) is 961, so the result is 960, Monday 16:00, the start of
            // the first counted minute.
            long week = (long)Math.Floor(target / (double)weekWorkingMin);
            return (int)(week * WeekMin + firstMinuteAbove((int)(target - week * weekWorkingMin)) - 1);
        }
    }
}

namespace Primavera.Scheduling
{
    /// <summary>One activity as the engine reads it; the packed fields are described in design.md.</summary>
    internal sealed class ActivityInput
    {
        /// <summary>
        /// rd is the count of working minutes the engine adds to an activity's start to get its
        /// finish.
        /// </summary>
        public int rd;
        public int calendarId;
        /// <summary>
        /// The engine reads the bits above the lowest three as the index of the activity's first
        /// predecessor link.
        /// </summary>
        public int predsOffset_activityType;
        /// <summary>
        /// A negative value means the activity exists. The lowest three bits pick a constraint kind
        /// (the engine acts on 3 and 4), and bits 3 to 30 hold its minute.
        /// </summary>
        public int exists_activityConstraint;
        public byte hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes;
        public int actualStart = int.MinValue;
    }

    internal readonly struct PredecessorLink
    {
        /// <summary>
        /// predecessor indexes the activities array, and lag counts working minutes on the
        /// calendars the passes apply it with.
        /// </summary>
        internal readonly int predecessor;
        internal readonly RelationshipType relType;
        internal readonly int lag;

        internal PredecessorLink(int predecessor, RelationshipType relType, int lag)
        {
            this.predecessor = predecessor;
            this.relType = relType;
            this.lag = lag;
        }
    }

    /// <summary>
    /// Links are grouped by successor in activity order. Activity i owns the links from its
    /// first-link offset up to the next activity's offset, and the last activity owns those up to
    /// the array end, so offsets must not decrease.
    /// </summary>
    internal sealed class ScheduleInputs<TCalendar>
    {
        internal readonly TypedIndexArray<ActivityInput> activities;
        internal readonly TypedIndexArray<PredecessorLink> predecessors;
        internal readonly TypedIndexArray<ProcessedCalendar> calendars;
        internal int dataDate;

        internal ScheduleInputs(TypedIndexArray<ActivityInput> activities, TypedIndexArray<PredecessorLink> predecessors, TypedIndexArray<ProcessedCalendar> calendars, int dataDate)
        {
            this.activities = activities;
            this.predecessors = predecessors;
            this.calendars = calendars;
            this.dataDate = dataDate;
        }
    }

    internal sealed class EngineParameters
    {
        internal readonly int criticalFloatMin;

        internal EngineParameters(int criticalFloatMin)
        {
            this.criticalFloatMin = criticalFloatMin;
        }
    }

    /// <summary>Bit 1: critical from the remaining early finish; bit 2: from the logical early start.</summary>
    internal struct WeakCriticality
    {
        internal int data;
    }

    /// <summary>
    /// Scratch arrays indexed by activity and reused across calls; schedule rewrites their
    /// contents.
    /// </summary>
    internal sealed class ScheduleCalculationBuffers
    {
        internal readonly int[] order;
        internal readonly int[] stack;
        internal readonly int[] nextLink;
        internal readonly byte[] visitState;
        internal readonly int[] lateFinishes;

        internal ScheduleCalculationBuffers(int activityCount)
        {
            order = new int[activityCount];
            stack = new int[activityCount];
            nextLink = new int[activityCount];
            visitState = new byte[activityCount];
            lateFinishes = new int[activityCount];
        }
    }

    internal sealed class ForwardPassOutput
    {
        internal readonly TypedIndexArray<int> actLogicalEarlyStarts;
        internal readonly TypedIndexArray<int> actRemEarlyStarts;
        internal readonly TypedIndexArray<int> actRemEarlyFinishes;

        internal ForwardPassOutput(int activityCount)
        {
            actLogicalEarlyStarts = new TypedIndexArray<int>(new int[activityCount]);
            actRemEarlyStarts = new TypedIndexArray<int>(new int[activityCount]);
            actRemEarlyFinishes = new TypedIndexArray<int>(new int[activityCount]);
        }
    }

    internal sealed class BackwardPassOutput
    {
        internal readonly TypedIndexArray<WeakCriticality> actWeakCriticality;

        internal BackwardPassOutput(int activityCount)
        {
            actWeakCriticality = new TypedIndexArray<WeakCriticality>(new WeakCriticality[activityCount]);
        }
    }

    internal static class Engine
    {
        private static bool exists(ActivityInput activity)
        {
            return activity.exists_activityConstraint < 0;
        }

        private static int firstLink<TCalendar>(ScheduleInputs<TCalendar> inputs, int actIdx)
        {
            return inputs.activities.rawArrayUnsafe[actIdx].predsOffset_activityType >> 3;
        }

        private static int endLink<TCalendar>(ScheduleInputs<TCalendar> inputs, int actIdx)
        {
            var activities = inputs.activities.rawArrayUnsafe;
            // The last activity's links run to the end of the link array.
            return actIdx + 1 < activities.Length ? firstLink(inputs, actIdx + 1) : inputs.predecessors.rawArrayUnsafe.Length;
        }

        /// <summary>Orders the existing activities so that every predecessor comes first; returns their count.</summary>
        private static int orderActivities<TCalendar>(ScheduleInputs<TCalendar> inputs, ScheduleCalculationBuffers buffers)
        {
            var activities = inputs.activities.rawArrayUnsafe;
            var links = inputs.predecessors.rawArrayUnsafe;
            // visitState starts at 0 for every activity, so each call sorts from scratch.
            Array.Clear(buffers.visitState);
            int ordered = 0;
            // A loop with an explicit stack replaces recursion, so long chains can't overflow the
            // call stack. Each activity is pushed at most once, so a stack sized to the activity
            // count is enough.
            for (int root = 0; root < activities.Length; root++)
            {
                if (!exists(activities[root]) || buffers.visitState[root] != 0)
                {
                    continue;
                }

                // Depth first over predecessors: 1 marks an activity on the current path, 2 one ordered.
                int depth = 0;
                buffers.stack[depth++] = root;
                buffers.visitState[root] = 1;
                buffers.nextLink[root] = firstLink(inputs, root);
                while (depth > 0)
                {
                    int actIdx = buffers.stack[depth - 1];
                    if (buffers.nextLink[actIdx] < endLink(inputs, actIdx))
                    {
                        // nextLink advances before the predecessor is examined, so when the walk
                        // returns here it resumes after this link.
                        int pred = links[buffers.nextLink[actIdx]++].predecessor;
                        if (!exists(activities[pred]))
                        {
                            continue;
                        }

                        // A predecessor still on the current path means the links form a cycle,
                        // which has no valid order.
                        if (buffers.visitState[pred] == 1)
                        {
                            throw new InvalidOperationException($"the links loop through activity {pred}");
                        }

                        if (buffers.visitState[pred] == 0)
                        {
                            buffers.visitState[pred] = 1;
                            buffers.nextLink[pred] = firstLink(inputs, pred);
                            buffers.stack[depth++] = pred;
                        }
                    }
                    else
                    {
                        // An activity is ordered only after all its predecessors. With C before B
                        // before A, starting at A pushes B then C, and the order comes out C, B,
                        // A.
                        buffers.visitState[actIdx] = 2;
                        buffers.order[ordered++] = actIdx;
                        depth--;
                    }
                }
            }

            return ordered;
        }

        /// <summary>
        /// Schedules the remaining work from the data date: the forward pass gives the early dates,
        /// the backward pass from the project finish the criticality bits.
        /// </summary>
        internal static void schedule<TCalendar>(EngineParameters parameters, ScheduleInputs<TCalendar> inputs, ScheduleCalculationBuffers buffers, ForwardPassOutput forwardPass, BackwardPassOutput backwardPass)
        {
            var activities = inputs.activities.rawArrayUnsafe;
            var links = inputs.predecessors.rawArrayUnsafe;
            var calendars = inputs.calendars.rawArrayUnsafe;
            var logicalStarts = forwardPass.actLogicalEarlyStarts.rawArrayUnsafe;
            var remStarts = forwardPass.actRemEarlyStarts.rawArrayUnsafe;
            var remFinishes = forwardPass.actRemEarlyFinishes.rawArrayUnsafe;
            var criticality = backwardPass.actWeakCriticality.rawArrayUnsafe;
            var lateFinishes = buffers.lateFinishes;

            int ordered = orderActivities(inputs, buffers);
            // int.MinValue stays on activities left out of the order, which the passes never
            // touch.
            Array.Fill(logicalStarts, int.MinValue);
            Array.Fill(remStarts, int.MinValue);
            Array.Fill(remFinishes, int.MinValue);
            Array.Clear(criticality);

            int projectFinish = int.MinValue;
            for (int k = 0; k < ordered; k++)
            {
                int actIdx = buffers.order[k];
                var activity = activities[actIdx];
                var calendar = calendars[activity.calendarId];
                // Logic can only push the start later than the data date.
                int logicalStart = inputs.dataDate;
                for (int l = firstLink(inputs, actIdx); l < endLink(inputs, actIdx); l++)
                {
                    var link = links[l];
                    if (!exists(activities[link.predecessor]))
                    {
                        continue;
                    }

                    // Each arm turns the link into a start for this activity on its own calendar.
                    // For the finish-based successor types the earliest finish is found first, and
                    // rd is subtracted to get the start.
                    int linkStart = link.relType switch
                    {
                        RelationshipType.FinishToStart => calendar.AddWorkingMinutes(remFinishes[link.predecessor], link.lag),
                        RelationshipType.StartToStart => calendar.AddWorkingMinutes(remStarts[link.predecessor], link.lag),
                        RelationshipType.FinishToFinish => calendar.SubtractWorkingMinutes(calendar.AddWorkingMinutes(remFinishes[link.predecessor], link.lag), activity.rd),
                        _ => calendar.SubtractWorkingMinutes(calendar.AddWorkingMinutes(remStarts[link.predecessor], link.lag), activity.rd),
                    };
                    logicalStart = Math.Max(logicalStart, linkStart);
                }

                int remStart = logicalStart;
                // Clears the sign bit and drops the three kind bits to get the constraint's
                // minute.
                int constraintMin = (activity.exists_activityConstraint & int.MaxValue) >> 3;
                // A started activity's remaining work begins at the data date whatever logic or
                // constraint say; logicalStart still keeps the logic's date for the criticality
                // check.
                if (activity.actualStart != int.MinValue)
                {
                    remStart = inputs.dataDate;
                }
                else if ((activity.exists_activityConstraint & 7) == 3)
                {
                    // Kind 3 raises the start to at least the constraint minute.
                    remStart = Math.Max(remStart, constraintMin);
                }
                else if ((activity.exists_activityConstraint & 7) == 4 && calendar.AddWorkingMinutes(remStart, activity.rd) < constraintMin)
                {
                    // Kind 4 acts only when the finish would fall before the constraint minute; it
                    // then counts rd working minutes back from that minute to get the start.
                    remStart = calendar.SubtractWorkingMinutes(constraintMin, activity.rd);
                }

                logicalStarts[actIdx] = logicalStart;
                remStarts[actIdx] = remStart;
                remFinishes[actIdx] = calendar.AddWorkingMinutes(remStart, activity.rd);
                // int.MaxValue lets the backward pass's Math.Min take the first real bound from a
                // successor.
                lateFinishes[actIdx] = int.MaxValue;
                // The latest remaining early finish becomes the cap on every late finish.
                projectFinish = Math.Max(projectFinish, remFinishes[actIdx]);
            }

            // Backward: successors come later in the order, so each activity's late finish is
            // final when it is reached, and is then pushed back onto its predecessors.
            for (int k = ordered - 1; k >= 0; k--)
            {
                int actIdx = buffers.order[k];
                var activity = activities[actIdx];
                var calendar = calendars[activity.calendarId];
                // Capping at projectFinish gives activities without successors the project finish
                // as their late finish.
                int lateFinish = Math.Min(lateFinishes[actIdx], projectFinish);
                int lateStart = calendar.SubtractWorkingMinutes(lateFinish, activity.rd);
                for (int l = firstLink(inputs, actIdx); l < endLink(inputs, actIdx); l++)
                {
                    var link = links[l];
                    var pred = activities[link.predecessor];
                    if (!exists(pred))
                    {
                        continue;
                    }

                    var predCalendar = calendars[pred.calendarId];
                    // FinishToStart and FinishToFinish subtract the lag on this activity's
                    // calendar to give the predecessor's late finish directly. The start-based
                    // types first get the predecessor's late start that way, then add its rd on
                    // the predecessor's calendar.
                    int predLateFinish = link.relType switch
                    {
                        RelationshipType.FinishToStart => calendar.SubtractWorkingMinutes(lateStart, link.lag),
                        RelationshipType.StartToStart => predCalendar.AddWorkingMinutes(calendar.SubtractWorkingMinutes(lateStart, link.lag), pred.rd),
                        RelationshipType.FinishToFinish => calendar.SubtractWorkingMinutes(lateFinish, link.lag),
                        _ => predCalendar.AddWorkingMinutes(calendar.SubtractWorkingMinutes(lateFinish, link.lag), pred.rd),
                    };
                    // A predecessor keeps the smallest bound among its successors.
                    lateFinishes[link.predecessor] = Math.Min(lateFinishes[link.predecessor], predLateFinish);
                }

                // Remaining float counts the working minutes from the remaining early finish to
                // the late finish; with criticalFloatMin 0, an activity with 0 or negative float
                // gets bit 1.
                int remainingFloat = calendar.GetWorkingMinutesBetweenUnsafe(lateFinish, remFinishes[actIdx]);
                // The logical float is measured from the logical start plus rd, so a started or
                // constrained activity can get one bit without the other.
                int logicalFloat = calendar.GetWorkingMinutesBetweenUnsafe(lateFinish, calendar.AddWorkingMinutes(logicalStarts[actIdx], activity.rd));
                criticality[actIdx].data = (remainingFloat <= parameters.criticalFloatMin ? 1 : 0) | (logicalFloat <= parameters.criticalFloatMin ? 2 : 0);
            }
        }
    }
}
