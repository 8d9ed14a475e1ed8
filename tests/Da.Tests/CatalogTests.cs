/*
 * Parses the shared sample export into a catalog and checks its activity ids and names, its two
 * projects with their dates and activities, and the cross-project links that each project records
 * about the other. Minute turns a 2026 wall-clock hour into the minute count from midnight on
 * 2000-01-03 that the catalog uses, and the pool tests reuse it for their expected link dates.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Core;
using Primavera;
using Xunit;
using static Primavera.XerCatalogParser;

namespace Da.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// Counts whole minutes from midnight on 2000-01-03 to the given hour; 5 January 2026 is
        /// 9499 days later, so Minute(1, 5, 8) is 9499 × 1440 + 480.
        /// </summary>
        internal static int Minute(int month, int day, int hour)
        {
            return (int)(new DateTime(2026, month, day, hour, 0, 0) - new DateTime(2000, 1, 3)).TotalMinutes;
        }

        [Fact]
        public void SampleCatalogHoldsTheNormalProjectsAndTheirCrossProjectLinksFromBothSides()
        {
            // ResultValue is read without a check, so every assertion below depends on the sample
            // parsing.
            var catalog = parseCatalog(FSharpValueOption<System.Text.Encoding>.ValueNone, XerTests.Sample).ResultValue;

            Assert.Equal(new[] { "A1000", "A1010", "A1020", "B1000", "B1010" }, catalog.activityIds);
            Assert.Equal(new[] { "Design – phase 1", "Build", "Test", "Procure", "Install" }, catalog.names);
            Assert.Equal(new[] { "100", "200" }, catalog.projects.Select(p => p.XerId));
            var (alpha, bravo) = (catalog.projects[0], catalog.projects[1]);
            Assert.Equal(new DateTime(2026, 1, 5, 8, 0, 0), alpha.DataDate.DateTime);
            Assert.Equal(new DateTime(2025, 12, 1, 8, 0, 0), alpha.PlannedStart.DateTime);
            // The last two arguments are the activity's start and finish in catalog minutes;
            // A1000, for example, runs from Monday 08:00 to Friday 17:00.
            Assert.Equal(new[]
            {
                new CatalogActivity2(0, 0, Minute(1, 5, 8), Minute(1, 9, 17)),
                new CatalogActivity2(1, 1, Minute(1, 12, 8), Minute(1, 23, 17)),
                new CatalogActivity2(2, 2, Minute(1, 26, 8), Minute(1, 30, 17)),
            }, alpha.Activities);
            // Activity indexes run across the whole catalog, so BRAVO's two tasks point at entries
            // 3 and 4 of activityIds and names.
            Assert.Equal(new[] { 3, 4 }, bravo.Activities.Select(a => a.actIdIndex));

            // A1010 -SS-> B1010 and B1000 -FF-> A1020; the link from the missing task 9999 is skipped.
            var startToStart = (Minute(1, 12, 8), Minute(1, 19, 8));
            // Each tuple holds the predecessor's date and then the successor's: the SS pair starts
            // with A1010's start and the FF pair ends with A1020's finish.
            var finishToFinish = (Minute(1, 16, 17), Minute(1, 30, 17));
            var alphaWithBravo = Assert.Single(alpha.ExternalRelationshipProjects);
            Assert.Equal("200", alphaWithBravo.project);
            // The first index is always the listing project's own activity and the second the
            // other project's, so the same link appears as (2, 3) here and as (3, 2) on BRAVO,
            // with the same pair of minutes on both sides.
            Assert.Equal(new[] { new CatalogExternalRelationship(2, 3, RelationshipType.FinishToFinish, finishToFinish.Item1, finishToFinish.Item2) }, alphaWithBravo.predRelationships);
            Assert.Equal(new[] { new CatalogExternalRelationship(1, 4, RelationshipType.StartToStart, startToStart.Item1, startToStart.Item2) }, alphaWithBravo.succRelationships);
            var bravoWithAlpha = Assert.Single(bravo.ExternalRelationshipProjects);
            Assert.Equal("100", bravoWithAlpha.project);
            Assert.Equal(new[] { new CatalogExternalRelationship(4, 1, RelationshipType.StartToStart, startToStart.Item1, startToStart.Item2) }, bravoWithAlpha.predRelationships);
            Assert.Equal(new[] { new CatalogExternalRelationship(3, 2, RelationshipType.FinishToFinish, finishToFinish.Item1, finishToFinish.Item2) }, bravoWithAlpha.succRelationships);
        }
    }
}
