/*
 * Shared types for ordering schedule revisions: a two-valued sort key and a direction, a record of
 * thirty (key, direction) slots, the tag set of schedule change kinds, and change events annotated
 * with floats. SyntheticEventKind is a field-free union built by hand, with a private constructor
 * and one static instance per tag, so two kinds can be compared by reference or by Tag.
 * AnnotatedSyntheticEvent gives each annotated change kind a nested sealed subclass carrying a
 * FloatChange, and ScheduleRevisionProps wraps one such event.
 */
namespace Da.Shared
{
    /// <summary>
    /// Its two values match the names of the two FloatChange fields, and each sort-key slot pairs
    /// one of them with a direction.
    /// </summary>
    internal enum RevisionKey
    {
        BeforeFloat,
        AfterFloat,
    }

    /// <summary>
    /// Paired with a RevisionKey in every RevisionSortKeys slot to say which way that key orders.
    /// </summary>
    internal enum RevisionKeyDirection
    {
        Ascending,
        Descending,
    }

    /// <summary>The thirty keys that revisions are sorted by, grouped in slots by kind of change.</summary>
    internal sealed record RevisionSortKeys(        (RevisionKey, RevisionKeyDirection) Key1,
        (RevisionKey, RevisionKeyDirection) Key2,
        (RevisionKey, RevisionKeyDirection) Key3,
        (RevisionKey, RevisionKeyDirection) Key4,
        (RevisionKey, RevisionKeyDirection) Key5,
        (RevisionKey, RevisionKeyDirection) Key6,
        (RevisionKey, RevisionKeyDirection) Key7,
        (RevisionKey, RevisionKeyDirection) Key8,
        (RevisionKey, RevisionKeyDirection) Key9,
        (RevisionKey, RevisionKeyDirection) Key10,
        (RevisionKey, RevisionKeyDirection) Key11,
        (RevisionKey, RevisionKeyDirection) Key12,
        (RevisionKey, RevisionKeyDirection) Key13,
        (RevisionKey, RevisionKeyDirection) Key14,
        (RevisionKey, RevisionKeyDirection) Key15,
        (RevisionKey, RevisionKeyDirection) Key16,
        (RevisionKey, RevisionKeyDirection) Key17,
        (RevisionKey, RevisionKeyDirection) Key18,
        (RevisionKey, RevisionKeyDirection) Key19,
        (RevisionKey, RevisionKeyDirection) Key20,
        (RevisionKey, RevisionKeyDirection) Key21,
        (RevisionKey, RevisionKeyDirection) Key22,
        (RevisionKey, RevisionKeyDirection) Key23,
        (RevisionKey, RevisionKeyDirection) Key24,
        (RevisionKey, RevisionKeyDirection) Key25,
        (RevisionKey, RevisionKeyDirection) Key26,
        (RevisionKey, RevisionKeyDirection) Key27,
        (RevisionKey, RevisionKeyDirection) Key28,
        (RevisionKey, RevisionKeyDirection) Key29,
        (RevisionKey, RevisionKeyDirection) Key30);

    /// <summary>The kinds of schedule change, a union without fields.</summary>
    internal sealed class SyntheticEventKind
    {
        /// <summary>
        /// The tags run consecutively from 0 to 17, so a tag can index an eighteen-element array or
        /// serve as a switch case.
        /// </summary>
        internal static class Tags
        {
            internal const int StructureChanged = 0;
            internal const int CalendarChanged = 1;
            internal const int ActivityCalendarReassigned = 2;
            internal const int ActivityTypeChanged = 3;
            internal const int ConstraintChanged = 4;
            internal const int ActualStartImproperlyChanged = 5;
            internal const int ActualFinishImproperlyChanged = 6;
            internal const int ForecastDurationChanged = 7;
            internal const int SuspendResumeChanged = 8;
            internal const int ActivityWbsNodeChanged = 9;
            internal const int ActivityNameChanged = 10;
            internal const int CalendarHoursPerDayChanged = 11;
            internal const int ActivityCodeChanged = 12;
            internal const int UserFieldChanged = 13;
            internal const int LagChanged = 14;
            internal const int RetainedLogicChanged = 15;
            internal const int OpenEndedChanged = 16;
            internal const int ActivityStepsChanged = 17;
        }

        /// <summary>
        /// Each instance is created once during type initialization; since the constructor is
        /// private, these eighteen are the only instances, and reference equality matches tag
        /// equality.
        /// </summary>
        internal static readonly SyntheticEventKind StructureChanged = new SyntheticEventKind(Tags.StructureChanged);
        internal static readonly SyntheticEventKind CalendarChanged = new SyntheticEventKind(Tags.CalendarChanged);
        internal static readonly SyntheticEventKind ActivityCalendarReassigned = new SyntheticEventKind(Tags.ActivityCalendarReassigned);
        internal static readonly SyntheticEventKind ActivityTypeChanged = new SyntheticEventKind(Tags.ActivityTypeChanged);
        internal static readonly SyntheticEventKind ConstraintChanged = new SyntheticEventKind(Tags.ConstraintChanged);
        internal static readonly SyntheticEventKind ActualStartImproperlyChanged = new SyntheticEventKind(Tags.ActualStartImproperlyChanged);
        internal static readonly SyntheticEventKind ActualFinishImproperlyChanged = new SyntheticEventKind(Tags.ActualFinishImproperlyChanged);
        internal static readonly SyntheticEventKind ForecastDurationChanged = new SyntheticEventKind(Tags.ForecastDurationChanged);
        internal static readonly SyntheticEventKind SuspendResumeChanged = new SyntheticEventKind(Tags.SuspendResumeChanged);
        internal static readonly SyntheticEventKind ActivityWbsNodeChanged = new SyntheticEventKind(Tags.ActivityWbsNodeChanged);
        internal static readonly SyntheticEventKind ActivityNameChanged = new SyntheticEventKind(Tags.ActivityNameChanged);
        internal static readonly SyntheticEventKind CalendarHoursPerDayChanged = new SyntheticEventKind(Tags.CalendarHoursPerDayChanged);
        internal static readonly SyntheticEventKind ActivityCodeChanged = new SyntheticEventKind(Tags.ActivityCodeChanged);
        internal static readonly SyntheticEventKind UserFieldChanged = new SyntheticEventKind(Tags.UserFieldChanged);
        internal static readonly SyntheticEventKind LagChanged = new SyntheticEventKind(Tags.LagChanged);
        internal static readonly SyntheticEventKind RetainedLogicChanged = new SyntheticEventKind(Tags.RetainedLogicChanged);
        internal static readonly SyntheticEventKind OpenEndedChanged = new SyntheticEventKind(Tags.OpenEndedChanged);
        internal static readonly SyntheticEventKind ActivityStepsChanged = new SyntheticEventKind(Tags.ActivityStepsChanged);

        /// <summary>
        /// Equal to the matching constant in Tags; a switch on Tag is the way to branch over the
        /// kinds.
        /// </summary>
        internal readonly int Tag;

        /// <summary>
        /// Private, so code outside this class cannot add a kind or duplicate one.
        /// </summary>
        private SyntheticEventKind(int tag)
        {
            Tag = tag;
        }
    }

    /// <summary>Total float, in working minutes, of what a change touched before and after it.</summary>
    internal sealed record FloatChange(int BeforeFloat, int AfterFloat);

    /// <summary>A schedule change with the floats the revision comparers order by.</summary>
    internal abstract class AnnotatedSyntheticEvent
    {
        /// <summary>
        /// The floats before and after the change; every subclass passes one to the base
        /// constructor.
        /// </summary>
        internal readonly FloatChange Item;

        /// <summary>
        /// A private constructor can only be called from types nested here, so the nested classes
        /// below are the only subclasses and the set of cases stays closed.
        /// </summary>
        private AnnotatedSyntheticEvent(FloatChange item)
        {
            Item = item;
        }

        /// <summary>
        /// The subclasses add no members; they differ only by type, and callers tell them apart
        /// with type tests.
        /// </summary>
        internal sealed class AnnotatedStructureChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedStructureChanged(FloatChange item) : base(item) { }
        }

        internal sealed class AnnotatedCalendarReassigned : AnnotatedSyntheticEvent
        {
            internal AnnotatedCalendarReassigned(FloatChange item) : base(item) { }
        }

        internal sealed class AnnotatedActivityTypeChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedActivityTypeChanged(FloatChange item) : base(item) { }
        }

        internal sealed class AnnotatedConstraintChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedConstraintChanged(FloatChange item) : base(item) { }
        }

        internal sealed class AnnotatedActualStartImproperlyChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedActualStartImproperlyChanged(FloatChange item) : base(item) { }
        }

        internal sealed class AnnotatedActualFinishImproperlyChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedActualFinishImproperlyChanged(FloatChange item) : base(item) { }
        }

        internal sealed class AnnotatedForecastDurationChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedForecastDurationChanged(FloatChange item) : base(item) { }
        }

        internal sealed class AnnotatedSuspendResumeChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedSuspendResumeChanged(FloatChange item) : base(item) { }
        }

        internal sealed class AnnotatedActivityWbsNodeChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedActivityWbsNodeChanged(FloatChange item) : base(item) { }
        }

        internal sealed class AnnotatedActivityNameChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedActivityNameChanged(FloatChange item) : base(item) { }
        }

        internal sealed class AnnotatedLagChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedLagChanged(FloatChange item) : base(item) { }
        }
    }

    /// <summary>
    /// Holds one annotated event, whose Item supplies the before and after floats.
    /// </summary>
    internal sealed record ScheduleRevisionProps(AnnotatedSyntheticEvent Event);
}
