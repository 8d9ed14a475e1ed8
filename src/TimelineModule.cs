/*
 * Maps each kind of synthetic schedule event to its own slice of the thirty ordered sort slots in
 * RevisionSortKeys, and compares two annotated revisions by the float recorded before or after the
 * change. getKeyArray copies a kind's slice into a new list of key-and-direction pairs.
 * setKeyArray writes such a list back into the same positions and builds a new RevisionSortKeys
 * that copies every other slot from the old one, so reading, editing and writing back changes only
 * that kind's keys. The slices are contiguous, never overlap and together cover Key1 through
 * Key30, while several kinds own no slice at all. CompareBeforeFloat and CompareAfterFloat return
 * a CompareTo result only when both revisions carry the same event case, and 0 otherwise.
 */
using System.Collections.Generic;
using Da.Shared;
using Microsoft.FSharp.Core;

namespace Da
{
    public static partial class TimelineModule
    {
        /// <summary>
        /// Returns the sort slots that belong to one event kind, in slot order, as
        /// key-and-direction pairs. The slot counts are 3, 1, 2, 2, 2, 2, 2, 3, 2, 2, 2, 2, 2 and 3
        /// for the kinds that own slots, which adds up to 30, so each of Key1 to Key30 is returned
        /// for exactly one kind. The list's length and order are the contract setKeyArray relies on
        /// when it writes the entries back.
        /// </summary>
        internal static List<(RevisionKey, RevisionKeyDirection)> getKeyArray(SyntheticEventKind kind, RevisionSortKeys sortKeys)
        {
            // A fresh list is built on every call, so adding, removing or reordering its entries
            // never changes sortKeys itself. Only setKeyArray carries edits back.
            var eventKeys = new List<(RevisionKey, RevisionKeyDirection)>();

            // There is no default branch, so a tag not listed below falls through and yields an
            // empty list, the same as the kinds that own no slots.
            switch (kind.Tag)
            {
                // StructureChanged owns the first three slots. The order of the adds matters:
                // setKeyArray reads index 0 into Key1, index 1 into Key2 and index 2 into Key3.
                case SyntheticEventKind.Tags.StructureChanged:
                    eventKeys.Add(sortKeys.Key1);
                    eventKeys.Add(sortKeys.Key2);
                    eventKeys.Add(sortKeys.Key3);
                    break;
                // CalendarChanged owns no slots and returns an empty list. setKeyArray returns
                // sortKeys unchanged for this kind, so the round trip stays consistent.
                case SyntheticEventKind.Tags.CalendarChanged:
                    break;
                // This is the only kind with a single slot, so the list has exactly one entry,
                // Key4, and setKeyArray reads only keyArray[0] for it.
                case SyntheticEventKind.Tags.ActivityCalendarReassigned:
                    eventKeys.Add(sortKeys.Key4);
                    break;
                // ActivityTypeChanged owns Key5 and Key6. For example, the result is [Key5, Key6],
                // and setKeyArray puts index 0 back at slot 5 and index 1 at slot 6.
                case SyntheticEventKind.Tags.ActivityTypeChanged:
                    eventKeys.Add(sortKeys.Key5);
                    eventKeys.Add(sortKeys.Key6);
                    break;
                // ConstraintChanged owns the pair that follows ActivityTypeChanged's, slots 7 and
                // 8.
                case SyntheticEventKind.Tags.ConstraintChanged:
                    eventKeys.Add(sortKeys.Key7);
                    eventKeys.Add(sortKeys.Key8);
                    break;
                // ActualStartImproperlyChanged owns slots 9 and 10.
                case SyntheticEventKind.Tags.ActualStartImproperlyChanged:
                    eventKeys.Add(sortKeys.Key9);
                    eventKeys.Add(sortKeys.Key10);
                    break;
                // ActualFinishImproperlyChanged owns slots 11 and 12, right after the actual-start
                // pair.
                case SyntheticEventKind.Tags.ActualFinishImproperlyChanged:
                    eventKeys.Add(sortKeys.Key11);
                    eventKeys.Add(sortKeys.Key12);
                    break;
                // ForecastDurationChanged owns slots 13 and 14.
                case SyntheticEventKind.Tags.ForecastDurationChanged:
                    eventKeys.Add(sortKeys.Key13);
                    eventKeys.Add(sortKeys.Key14);
                    break;
                // SuspendResumeChanged is one of three kinds with three slots, 15 to 17.
                // setKeyArray therefore needs at least three entries back for it.
                case SyntheticEventKind.Tags.SuspendResumeChanged:
                    eventKeys.Add(sortKeys.Key15);
                    eventKeys.Add(sortKeys.Key16);
                    eventKeys.Add(sortKeys.Key17);
                    break;
                // ActivityWbsNodeChanged owns slots 18 and 19.
                case SyntheticEventKind.Tags.ActivityWbsNodeChanged:
                    eventKeys.Add(sortKeys.Key18);
                    eventKeys.Add(sortKeys.Key19);
                    break;
                // ActivityNameChanged owns slots 20 and 21.
                case SyntheticEventKind.Tags.ActivityNameChanged:
                    eventKeys.Add(sortKeys.Key20);
                    eventKeys.Add(sortKeys.Key21);
                    break;
                // CalendarHoursPerDayChanged owns slots 22 and 23.
                case SyntheticEventKind.Tags.CalendarHoursPerDayChanged:
                    eventKeys.Add(sortKeys.Key22);
                    eventKeys.Add(sortKeys.Key23);
                    break;
                // ActivityCodeChanged owns slots 24 and 25.
                case SyntheticEventKind.Tags.ActivityCodeChanged:
                    eventKeys.Add(sortKeys.Key24);
                    eventKeys.Add(sortKeys.Key25);
                    break;
                // UserFieldChanged owns slots 26 and 27.
                case SyntheticEventKind.Tags.UserFieldChanged:
                    eventKeys.Add(sortKeys.Key26);
                    eventKeys.Add(sortKeys.Key27);
                    break;
                // LagChanged owns the last three slots, 28 to 30, so no slot is left over after
                // it.
                case SyntheticEventKind.Tags.LagChanged:
                    eventKeys.Add(sortKeys.Key28);
                    eventKeys.Add(sortKeys.Key29);
                    eventKeys.Add(sortKeys.Key30);
                    break;
                // RetainedLogicChanged owns no slots. The empty list matches setKeyArray, which
                // returns sortKeys unchanged for this kind.
                case SyntheticEventKind.Tags.RetainedLogicChanged:
                    break;
                // OpenEndedChanged owns no slots either, and setKeyArray has a matching branch
                // that leaves sortKeys as it is.
                case SyntheticEventKind.Tags.OpenEndedChanged:
                    break;
                // ActivityStepsChanged owns no slots. setKeyArray has no case for it and reaches
                // its default branch, which also returns sortKeys unchanged.
                case SyntheticEventKind.Tags.ActivityStepsChanged:
                    break;
            }

            // The length is 0, 1, 2 or 3 depending on the kind. For example, LagChanged gives
            // three entries and CalendarChanged gives none.
            return eventKeys;
        }

        /// <summary>
        /// Writes a kind's slot list back into a copy of sortKeys. It uses the same slot ranges as
        /// getKeyArray, reading keyArray by position from index 0. Each branch that owns slots
        /// returns a new RevisionSortKeys with only those positions replaced. Every other slot is
        /// copied from sortKeys, and entries beyond the kind's slot count are ignored. keyArray
        /// must hold at least as many entries as the kind owns, or the List indexer throws
        /// ArgumentOutOfRangeException. For example, passing getKeyArray's own output back in gives
        /// slot values equal to sortKeys.
        /// </summary>
        internal static RevisionSortKeys setKeyArray(SyntheticEventKind kind, List<(RevisionKey, RevisionKeyDirection)> keyArray, RevisionSortKeys sortKeys)
        {
            // Kinds that own no slots return the sortKeys instance itself rather than a copy, and
            // they ignore keyArray whatever it holds.
            switch (kind.Tag)
            {
                // StructureChanged replaces slots 1 to 3 with keyArray[0] to keyArray[2] and
                // copies slots 4 to 30 from sortKeys. It needs at least three entries.
                case SyntheticEventKind.Tags.StructureChanged:
                    return new RevisionSortKeys(
                        keyArray[0],
                        keyArray[1],
                        keyArray[2],
                        sortKeys.Key4,
                        sortKeys.Key5,
                        sortKeys.Key6,
                        sortKeys.Key7,
                        sortKeys.Key8,
                        sortKeys.Key9,
                        sortKeys.Key10,
                        sortKeys.Key11,
                        sortKeys.Key12,
                        sortKeys.Key13,
                        sortKeys.Key14,
                        sortKeys.Key15,
                        sortKeys.Key16,
                        sortKeys.Key17,
                        sortKeys.Key18,
                        sortKeys.Key19,
                        sortKeys.Key20,
                        sortKeys.Key21,
                        sortKeys.Key22,
                        sortKeys.Key23,
                        sortKeys.Key24,
                        sortKeys.Key25,
                        sortKeys.Key26,
                        sortKeys.Key27,
                        sortKeys.Key28,
                        sortKeys.Key29,
                        sortKeys.Key30);
                // CalendarChanged owns no slots, so there is nothing to write, and even a
                // non-empty keyArray is ignored.
                case SyntheticEventKind.Tags.CalendarChanged:
                    return sortKeys;
                // This kind needs only one entry. keyArray[0] replaces Key4, and Key1 to Key3 and
                // Key5 to Key30 are copied.
                case SyntheticEventKind.Tags.ActivityCalendarReassigned:
                    return new RevisionSortKeys(
                        sortKeys.Key1,
                        sortKeys.Key2,
                        sortKeys.Key3,
                        keyArray[0],
                        sortKeys.Key5,
                        sortKeys.Key6,
                        sortKeys.Key7,
                        sortKeys.Key8,
                        sortKeys.Key9,
                        sortKeys.Key10,
                        sortKeys.Key11,
                        sortKeys.Key12,
                        sortKeys.Key13,
                        sortKeys.Key14,
                        sortKeys.Key15,
                        sortKeys.Key16,
                        sortKeys.Key17,
                        sortKeys.Key18,
                        sortKeys.Key19,
                        sortKeys.Key20,
                        sortKeys.Key21,
                        sortKeys.Key22,
                        sortKeys.Key23,
                        sortKeys.Key24,
                        sortKeys.Key25,
                        sortKeys.Key26,
                        sortKeys.Key27,
                        sortKeys.Key28,
                        sortKeys.Key29,
                        sortKeys.Key30);
                // keyArray[0] and keyArray[1] go to slots 5 and 6. For example, after the caller
                // swaps the two entries from getKeyArray, the old Key6 becomes Key5 and the old
                // Key5 becomes Key6.
                case SyntheticEventKind.Tags.ActivityTypeChanged:
                    return new RevisionSortKeys(
                        sortKeys.Key1,
                        sortKeys.Key2,
                        sortKeys.Key3,
                        sortKeys.Key4,
                        keyArray[0],
                        keyArray[1],
                        sortKeys.Key7,
                        sortKeys.Key8,
                        sortKeys.Key9,
                        sortKeys.Key10,
                        sortKeys.Key11,
                        sortKeys.Key12,
                        sortKeys.Key13,
                        sortKeys.Key14,
                        sortKeys.Key15,
                        sortKeys.Key16,
                        sortKeys.Key17,
                        sortKeys.Key18,
                        sortKeys.Key19,
                        sortKeys.Key20,
                        sortKeys.Key21,
                        sortKeys.Key22,
                        sortKeys.Key23,
                        sortKeys.Key24,
                        sortKeys.Key25,
                        sortKeys.Key26,
                        sortKeys.Key27,
                        sortKeys.Key28,
                        sortKeys.Key29,
                        sortKeys.Key30);
                // ConstraintChanged writes keyArray[0] and keyArray[1] into slots 7 and 8 and
                // needs at least two entries.
                case SyntheticEventKind.Tags.ConstraintChanged:
                    return new RevisionSortKeys(
                        sortKeys.Key1,
                        sortKeys.Key2,
                        sortKeys.Key3,
                        sortKeys.Key4,
                        sortKeys.Key5,
                        sortKeys.Key6,
                        keyArray[0],
                        keyArray[1],
                        sortKeys.Key9,
                        sortKeys.Key10,
                        sortKeys.Key11,
                        sortKeys.Key12,
                        sortKeys.Key13,
                        sortKeys.Key14,
                        sortKeys.Key15,
                        sortKeys.Key16,
                        sortKeys.Key17,
                        sortKeys.Key18,
                        sortKeys.Key19,
                        sortKeys.Key20,
                        sortKeys.Key21,
                        sortKeys.Key22,
                        sortKeys.Key23,
                        sortKeys.Key24,
                        sortKeys.Key25,
                        sortKeys.Key26,
                        sortKeys.Key27,
                        sortKeys.Key28,
                        sortKeys.Key29,
                        sortKeys.Key30);
                // ActualStartImproperlyChanged writes its two entries into slots 9 and 10.
                case SyntheticEventKind.Tags.ActualStartImproperlyChanged:
                    return new RevisionSortKeys(
                        sortKeys.Key1,
                        sortKeys.Key2,
                        sortKeys.Key3,
                        sortKeys.Key4,
                        sortKeys.Key5,
                        sortKeys.Key6,
                        sortKeys.Key7,
                        sortKeys.Key8,
                        keyArray[0],
                        keyArray[1],
                        sortKeys.Key11,
                        sortKeys.Key12,
                        sortKeys.Key13,
                        sortKeys.Key14,
                        sortKeys.Key15,
                        sortKeys.Key16,
                        sortKeys.Key17,
                        sortKeys.Key18,
                        sortKeys.Key19,
                        sortKeys.Key20,
                        sortKeys.Key21,
                        sortKeys.Key22,
                        sortKeys.Key23,
                        sortKeys.Key24,
                        sortKeys.Key25,
                        sortKeys.Key26,
                        sortKeys.Key27,
                        sortKeys.Key28,
                        sortKeys.Key29,
                        sortKeys.Key30);
                // ActualFinishImproperlyChanged writes its two entries into slots 11 and 12.
                case SyntheticEventKind.Tags.ActualFinishImproperlyChanged:
                    return new RevisionSortKeys(
                        sortKeys.Key1,
                        sortKeys.Key2,
                        sortKeys.Key3,
                        sortKeys.Key4,
                        sortKeys.Key5,
                        sortKeys.Key6,
                        sortKeys.Key7,
                        sortKeys.Key8,
                        sortKeys.Key9,
                        sortKeys.Key10,
                        keyArray[0],
                        keyArray[1],
                        sortKeys.Key13,
                        sortKeys.Key14,
                        sortKeys.Key15,
                        sortKeys.Key16,
                        sortKeys.Key17,
                        sortKeys.Key18,
                        sortKeys.Key19,
                        sortKeys.Key20,
                        sortKeys.Key21,
                        sortKeys.Key22,
                        sortKeys.Key23,
                        sortKeys.Key24,
                        sortKeys.Key25,
                        sortKeys.Key26,
                        sortKeys.Key27,
                        sortKeys.Key28,
                        sortKeys.Key29,
                        sortKeys.Key30);
                // ForecastDurationChanged writes its two entries into slots 13 and 14.
                case SyntheticEventKind.Tags.ForecastDurationChanged:
                    return new RevisionSortKeys(
                        sortKeys.Key1,
                        sortKeys.Key2,
                        sortKeys.Key3,
                        sortKeys.Key4,
                        sortKeys.Key5,
                        sortKeys.Key6,
                        sortKeys.Key7,
                        sortKeys.Key8,
                        sortKeys.Key9,
                        sortKeys.Key10,
                        sortKeys.Key11,
                        sortKeys.Key12,
                        keyArray[0],
                        keyArray[1],
                        sortKeys.Key15,
                        sortKeys.Key16,
                        sortKeys.Key17,
                        sortKeys.Key18,
                        sortKeys.Key19,
                        sortKeys.Key20,
                        sortKeys.Key21,
                        sortKeys.Key22,
                        sortKeys.Key23,
                        sortKeys.Key24,
                        sortKeys.Key25,
                        sortKeys.Key26,
                        sortKeys.Key27,
                        sortKeys.Key28,
                        sortKeys.Key29,
                        sortKeys.Key30);
                // SuspendResumeChanged writes three entries into slots 15 to 17. A list shortened
                // to two entries throws when keyArray[2] is read.
                case SyntheticEventKind.Tags.SuspendResumeChanged:
                    return new RevisionSortKeys(
                        sortKeys.Key1,
                        sortKeys.Key2,
                        sortKeys.Key3,
                        sortKeys.Key4,
                        sortKeys.Key5,
                        sortKeys.Key6,
                        sortKeys.Key7,
                        sortKeys.Key8,
                        sortKeys.Key9,
                        sortKeys.Key10,
                        sortKeys.Key11,
                        sortKeys.Key12,
                        sortKeys.Key13,
                        sortKeys.Key14,
                        keyArray[0],
                        keyArray[1],
                        keyArray[2],
                        sortKeys.Key18,
                        sortKeys.Key19,
                        sortKeys.Key20,
                        sortKeys.Key21,
                        sortKeys.Key22,
                        sortKeys.Key23,
                        sortKeys.Key24,
                        sortKeys.Key25,
                        sortKeys.Key26,
                        sortKeys.Key27,
                        sortKeys.Key28,
                        sortKeys.Key29,
                        sortKeys.Key30);
                // ActivityWbsNodeChanged writes its two entries into slots 18 and 19.
                case SyntheticEventKind.Tags.ActivityWbsNodeChanged:
                    return new RevisionSortKeys(
                        sortKeys.Key1,
                        sortKeys.Key2,
                        sortKeys.Key3,
                        sortKeys.Key4,
                        sortKeys.Key5,
                        sortKeys.Key6,
                        sortKeys.Key7,
                        sortKeys.Key8,
                        sortKeys.Key9,
                        sortKeys.Key10,
                        sortKeys.Key11,
                        sortKeys.Key12,
                        sortKeys.Key13,
                        sortKeys.Key14,
                        sortKeys.Key15,
                        sortKeys.Key16,
                        sortKeys.Key17,
                        keyArray[0],
                        keyArray[1],
                        sortKeys.Key20,
                        sortKeys.Key21,
                        sortKeys.Key22,
                        sortKeys.Key23,
                        sortKeys.Key24,
                        sortKeys.Key25,
                        sortKeys.Key26,
                        sortKeys.Key27,
                        sortKeys.Key28,
                        sortKeys.Key29,
                        sortKeys.Key30);
                // ActivityNameChanged writes its two entries into slots 20 and 21.
                case SyntheticEventKind.Tags.ActivityNameChanged:
                    return new RevisionSortKeys(
                        sortKeys.Key1,
                        sortKeys.Key2,
                        sortKeys.Key3,
                        sortKeys.Key4,
                        sortKeys.Key5,
                        sortKeys.Key6,
                        sortKeys.Key7,
                        sortKeys.Key8,
                        sortKeys.Key9,
                        sortKeys.Key10,
                        sortKeys.Key11,
                        sortKeys.Key12,
                        sortKeys.Key13,
                        sortKeys.Key14,
                        sortKeys.Key15,
                        sortKeys.Key16,
                        sortKeys.Key17,
                        sortKeys.Key18,
                        sortKeys.Key19,
                        keyArray[0],
                        keyArray[1],
                        sortKeys.Key22,
                        sortKeys.Key23,
                        sortKeys.Key24,
                        sortKeys.Key25,
                        sortKeys.Key26,
                        sortKeys.Key27,
                        sortKeys.Key28,
                        sortKeys.Key29,
                        sortKeys.Key30);
                // CalendarHoursPerDayChanged writes its two entries into slots 22 and 23.
                case SyntheticEventKind.Tags.CalendarHoursPerDayChanged:
                    return new RevisionSortKeys(
                        sortKeys.Key1,
                        sortKeys.Key2,
                        sortKeys.Key3,
                        sortKeys.Key4,
                        sortKeys.Key5,
                        sortKeys.Key6,
                        sortKeys.Key7,
                        sortKeys.Key8,
                        sortKeys.Key9,
                        sortKeys.Key10,
                        sortKeys.Key11,
                        sortKeys.Key12,
                        sortKeys.Key13,
                        sortKeys.Key14,
                        sortKeys.Key15,
                        sortKeys.Key16,
                        sortKeys.Key17,
                        sortKeys.Key18,
                        sortKeys.Key19,
                        sortKeys.Key20,
                        sortKeys.Key21,
                        keyArray[0],
                        keyArray[1],
                        sortKeys.Key24,
                        sortKeys.Key25,
                        sortKeys.Key26,
                        sortKeys.Key27,
                        sortKeys.Key28,
                        sortKeys.Key29,
                        sortKeys.Key30);
                // ActivityCodeChanged writes its two entries into slots 24 and 25.
                case SyntheticEventKind.Tags.ActivityCodeChanged:
                    return new RevisionSortKeys(
                        sortKeys.Key1,
                        sortKeys.Key2,
                        sortKeys.Key3,
                        sortKeys.Key4,
                        sortKeys.Key5,
                        sortKeys.Key6,
                        sortKeys.Key7,
                        sortKeys.Key8,
                        sortKeys.Key9,
                        sortKeys.Key10,
                        sortKeys.Key11,
                        sortKeys.Key12,
                        sortKeys.Key13,
                        sortKeys.Key14,
                        sortKeys.Key15,
                        sortKeys.Key16,
                        sortKeys.Key17,
                        sortKeys.Key18,
                        sortKeys.Key19,
                        sortKeys.Key20,
                        sortKeys.Key21,
                        sortKeys.Key22,
                        sortKeys.Key23,
                        keyArray[0],
                        keyArray[1],
                        sortKeys.Key26,
                        sortKeys.Key27,
                        sortKeys.Key28,
                        sortKeys.Key29,
                        sortKeys.Key30);
                // UserFieldChanged writes its two entries into slots 26 and 27.
                case SyntheticEventKind.Tags.UserFieldChanged:
                    return new RevisionSortKeys(
                        sortKeys.Key1,
                        sortKeys.Key2,
                        sortKeys.Key3,
                        sortKeys.Key4,
                        sortKeys.Key5,
                        sortKeys.Key6,
                        sortKeys.Key7,
                        sortKeys.Key8,
                        sortKeys.Key9,
                        sortKeys.Key10,
                        sortKeys.Key11,
                        sortKeys.Key12,
                        sortKeys.Key13,
                        sortKeys.Key14,
                        sortKeys.Key15,
                        sortKeys.Key16,
                        sortKeys.Key17,
                        sortKeys.Key18,
                        sortKeys.Key19,
                        sortKeys.Key20,
                        sortKeys.Key21,
                        sortKeys.Key22,
                        sortKeys.Key23,
                        sortKeys.Key24,
                        sortKeys.Key25,
                        keyArray[0],
                        keyArray[1],
                        sortKeys.Key28,
                        sortKeys.Key29,
                        sortKeys.Key30);
                // LagChanged fills the last three slots, 28 to 30, with keyArray[0] to
                // keyArray[2], and copies everything before them.
                case SyntheticEventKind.Tags.LagChanged:
                    return new RevisionSortKeys(
                        sortKeys.Key1,
                        sortKeys.Key2,
                        sortKeys.Key3,
                        sortKeys.Key4,
                        sortKeys.Key5,
                        sortKeys.Key6,
                        sortKeys.Key7,
                        sortKeys.Key8,
                        sortKeys.Key9,
                        sortKeys.Key10,
                        sortKeys.Key11,
                        sortKeys.Key12,
                        sortKeys.Key13,
                        sortKeys.Key14,
                        sortKeys.Key15,
                        sortKeys.Key16,
                        sortKeys.Key17,
                        sortKeys.Key18,
                        sortKeys.Key19,
                        sortKeys.Key20,
                        sortKeys.Key21,
                        sortKeys.Key22,
                        sortKeys.Key23,
                        sortKeys.Key24,
                        sortKeys.Key25,
                        sortKeys.Key26,
                        sortKeys.Key27,
                        keyArray[0],
                        keyArray[1],
                        keyArray[2]);
                // RetainedLogicChanged has no slots and returns the input unchanged.
                case SyntheticEventKind.Tags.RetainedLogicChanged:
                    return sortKeys;
                // OpenEndedChanged has no slots and returns the input unchanged.
                case SyntheticEventKind.Tags.OpenEndedChanged:
                    return sortKeys;
                // ActivityStepsChanged and any tag not handled above land here, and the input is
                // returned unchanged, just as when getKeyArray returns an empty list for them.
                default:
                    return sortKeys;
            }
        }

        // Orders two revisions of the same kind by their float before the change; any other pair compares as equal.
        internal static int CompareBeforeFloat(ScheduleRevisionProps revisionProps1, ScheduleRevisionProps revisionProps2, Unit unitVar)
        {
            // Dispatch is on the first revision's event case. The second revision only has to
            // match that same case, and if it doesn't, the result is 0.
            switch (revisionProps1.Event)
            {
                // Within a matching pair, the result is the sign of the BeforeFloat comparison.
                // For example, BeforeFloat values of 3 and 5 give a negative result, so revision 1
                // sorts first in an ascending sort.
                case AnnotatedSyntheticEvent.AnnotatedStructureChanged properties:
                {
                    // The type test on the second revision guards against reading a field of a
                    // different case. Pairs of different kinds never reach CompareTo.
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedStructureChanged properties2)
                        return properties.Item.BeforeFloat.CompareTo(properties2.Item.BeforeFloat);
                    // A mismatched kind is treated as equal rather than ordered, so this comparer
                    // gives no order across kinds.
                    return 0;
                }
                // The remaining cases repeat the same pattern, each for its own annotated event
                // case.
                case AnnotatedSyntheticEvent.AnnotatedCalendarReassigned properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedCalendarReassigned properties2)
                        return properties.Item.BeforeFloat.CompareTo(properties2.Item.BeforeFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedActivityTypeChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedActivityTypeChanged properties2)
                        return properties.Item.BeforeFloat.CompareTo(properties2.Item.BeforeFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedConstraintChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedConstraintChanged properties2)
                        return properties.Item.BeforeFloat.CompareTo(properties2.Item.BeforeFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedActualStartImproperlyChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedActualStartImproperlyChanged properties2)
                        return properties.Item.BeforeFloat.CompareTo(properties2.Item.BeforeFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedActualFinishImproperlyChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedActualFinishImproperlyChanged properties2)
                        return properties.Item.BeforeFloat.CompareTo(properties2.Item.BeforeFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedForecastDurationChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedForecastDurationChanged properties2)
                        return properties.Item.BeforeFloat.CompareTo(properties2.Item.BeforeFloat);
                    return 0;
                }
                // SuspendResumeChanged is compared the same way, with only same-case pairs
                // compared by BeforeFloat.
                case AnnotatedSyntheticEvent.AnnotatedSuspendResumeChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedSuspendResumeChanged properties2)
                        return properties.Item.BeforeFloat.CompareTo(properties2.Item.BeforeFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedActivityWbsNodeChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedActivityWbsNodeChanged properties2)
                        return properties.Item.BeforeFloat.CompareTo(properties2.Item.BeforeFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedActivityNameChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedActivityNameChanged properties2)
                        return properties.Item.BeforeFloat.CompareTo(properties2.Item.BeforeFloat);
                    return 0;
                }
                // LagChanged is the last case with a float comparison. Event cases not listed here
                // fall to the default branch.
                case AnnotatedSyntheticEvent.AnnotatedLagChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedLagChanged properties2)
                        return properties.Item.BeforeFloat.CompareTo(properties2.Item.BeforeFloat);
                    return 0;
                }
                // Any event case not matched above compares as equal, whatever the second revision
                // holds.
                default:
                    return 0;
            }
        }

        // Orders two revisions of the same kind by their float after the change; any other pair compares as equal.
        internal static int CompareAfterFloat(ScheduleRevisionProps revisionProps1, ScheduleRevisionProps revisionProps2, Unit unitVar)
        {
            // This mirrors CompareBeforeFloat case for case, but reads AfterFloat, so the same
            // mismatched-kind pairs return 0 here too.
            switch (revisionProps1.Event)
            {
                // Within a matching pair, the result is the sign of the AfterFloat comparison. For
                // example, AfterFloat values of 10 and 2 give a positive result, so revision 1
                // sorts after revision 2 in an ascending sort.
                case AnnotatedSyntheticEvent.AnnotatedStructureChanged properties:
                {
                    // The second revision must carry the same case before its AfterFloat is read.
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedStructureChanged properties2)
                        return properties.Item.AfterFloat.CompareTo(properties2.Item.AfterFloat);
                    // Revisions of different kinds are not ordered against each other and compare
                    // as 0.
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedCalendarReassigned properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedCalendarReassigned properties2)
                        return properties.Item.AfterFloat.CompareTo(properties2.Item.AfterFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedActivityTypeChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedActivityTypeChanged properties2)
                        return properties.Item.AfterFloat.CompareTo(properties2.Item.AfterFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedConstraintChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedConstraintChanged properties2)
                        return properties.Item.AfterFloat.CompareTo(properties2.Item.AfterFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedActualStartImproperlyChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedActualStartImproperlyChanged properties2)
                        return properties.Item.AfterFloat.CompareTo(properties2.Item.AfterFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedActualFinishImproperlyChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedActualFinishImproperlyChanged properties2)
                        return properties.Item.AfterFloat.CompareTo(properties2.Item.AfterFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedForecastDurationChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedForecastDurationChanged properties2)
                        return properties.Item.AfterFloat.CompareTo(properties2.Item.AfterFloat);
                    return 0;
                }
                // SuspendResumeChanged follows the same same-case rule, here on AfterFloat.
                case AnnotatedSyntheticEvent.AnnotatedSuspendResumeChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedSuspendResumeChanged properties2)
                        return properties.Item.AfterFloat.CompareTo(properties2.Item.AfterFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedActivityWbsNodeChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedActivityWbsNodeChanged properties2)
                        return properties.Item.AfterFloat.CompareTo(properties2.Item.AfterFloat);
                    return 0;
                }
                case AnnotatedSyntheticEvent.AnnotatedActivityNameChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedActivityNameChanged properties2)
                        return properties.Item.AfterFloat.CompareTo(properties2.Item.AfterFloat);
                    return 0;
                }
                // LagChanged is the last case compared by AfterFloat, matching the case list in
                // CompareBeforeFloat.
                case AnnotatedSyntheticEvent.AnnotatedLagChanged properties:
                {
                    if (revisionProps2.Event is AnnotatedSyntheticEvent.AnnotatedLagChanged properties2)
                        return properties.Item.AfterFloat.CompareTo(properties2.Item.AfterFloat);
                    return 0;
                }
                // Event cases without a branch above compare as equal, so both float comparers
                // treat the same kinds alike.
                default:
                    return 0;
            }
        }
    }
}
