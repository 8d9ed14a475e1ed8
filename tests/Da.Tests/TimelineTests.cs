/*
 * Uses reflection to reach the thirty key properties of RevisionSortKeys, the eighteen
 * SyntheticEventKind values and the eleven non-public AnnotatedSyntheticEvent cases. It checks
 * that getKeyArray and setKeyArray map each kind onto its own run of slots and leave every other
 * slot alone, and that the float comparers order revisions of one kind while pairs of different
 * kinds tie.
 */
using System;
using System.Linq;
using System.Reflection;
using Da.Shared;
using Xunit;

namespace Da.Tests
{
    public class TimelineTests
    {
        // The slots of each kind in tag order: (first key, count).
        private static readonly (int, int)[] Slots =
        {
            (1, 3), (0, 0), (4, 1), (5, 2), (7, 2), (9, 2), (11, 2), (13, 2), (15, 3),
            (18, 2), (20, 2), (22, 2), (24, 2), (26, 2), (28, 3), (0, 0), (0, 0), (0, 0),
        };

        /// <summary>
        /// Slots lists, by kind tag, the first key slot and the count; the runs cover slots 1 to 30
        /// without gaps, and a count of 0 marks a kind with no slots.
        /// </summary>
        private static (RevisionKey, RevisionKeyDirection) Key(RevisionSortKeys keys, int slot)
        {
            // Reads property Key1 to Key30 by name and unboxes its tuple.
            return ((RevisionKey, RevisionKeyDirection))typeof(RevisionSortKeys).GetProperty("Key" + slot).GetValue(keys);
        }

        [Fact]
        public void EditedKeysGoBackIntoTheirKindsSlotsOnly()
        {
            // Every slot holds its own number, so a key taken from or written to a wrong slot shows.
            var args = Enumerable.Range(1, 30).Select(i => (object)((RevisionKey)i, RevisionKeyDirection.Ascending)).ToArray();
            // The thirty values go to the constructor in order, so slot i starts with key i,
            // ascending.
            var sortKeys = (RevisionSortKeys)Activator.CreateInstance(typeof(RevisionSortKeys), args);
            // Each non-public static field holds one kind; ordering by Tag makes an array index
            // equal to its tag.
            var kinds = typeof(SyntheticEventKind).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Select(f => (SyntheticEventKind)f.GetValue(null)).OrderBy(k => k.Tag).ToArray();
            Assert.Equal(18, kinds.Length);

            for (int tag = 0; tag < kinds.Length; tag++)
            {
                var (first, count) = Slots[tag];
                var keyArray = Da.TimelineModule.getKeyArray(kinds[tag], sortKeys);
                Assert.Equal(Enumerable.Range(first, count).Select(slot => ((RevisionKey)slot, RevisionKeyDirection.Ascending)), keyArray);

                // Edited keys are 100 plus their position and descending, so a wrong slot shows in
                // both the key and the direction.
                var edited = keyArray.Select((_, k) => ((RevisionKey)(100 + k), RevisionKeyDirection.Descending)).ToList();
                var result = Da.TimelineModule.setKeyArray(kinds[tag], edited, sortKeys);
                for (int slot = 1; slot <= 30; slot++)
                {
                    // For kind tag 2 with run (4, 1), only slot 4 becomes key 100 descending;
                    // every other slot keeps its own number.
                    var expected = slot >= first && slot < first + count
                        ? ((RevisionKey)(100 + slot - first), RevisionKeyDirection.Descending)
                        : ((RevisionKey)slot, RevisionKeyDirection.Ascending);
                    Assert.Equal(expected, Key(result, slot));
                }

                if (count == 0)
                {
                    // A kind without slots returns a value equal to the input.
                    Assert.Equal(sortKeys, result);
                }
            }
        }

        [Fact]
        public void SameKindRevisionsOrderByTheirFloatAndMixedPairsTie()
        {
            var cases = typeof(AnnotatedSyntheticEvent).GetNestedTypes(BindingFlags.NonPublic);
            Assert.Equal(11, cases.Length);
            ScheduleRevisionProps Revision(Type kind, int before, int after)
            {
                // Each case is built through its non-public constructor with a single FloatChange
                // of before and after.
                var evt = (AnnotatedSyntheticEvent)Activator.CreateInstance(kind, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { new FloatChange(before, after) }, null);
                return new ScheduleRevisionProps(evt);
            }

            foreach (var kind in cases)
            {
                var first = Revision(kind, 5, 2);
                var second = Revision(kind, 3, 7);
                // Float before, 5 against 3, compares positive, while float after, 2 against 7,
                // compares negative.
                Assert.True(Da.TimelineModule.CompareBeforeFloat(first, second, null) > 0, kind.Name);
                Assert.True(Da.TimelineModule.CompareAfterFloat(first, second, null) < 0, kind.Name);
                // Equal before floats tie whatever the after float is.
                Assert.Equal(0, Da.TimelineModule.CompareBeforeFloat(first, Revision(kind, 5, 0), null));
            }

            // cases[0] and cases[1] are different kinds, so even 1 against 9 compares as 0.
            var mixed = Revision(cases[1], 9, 9);
            Assert.Equal(0, Da.TimelineModule.CompareBeforeFloat(Revision(cases[0], 1, 1), mixed, null));
            Assert.Equal(0, Da.TimelineModule.CompareAfterFloat(Revision(cases[0], 1, 1), mixed, null));
        }
    }
}
