/*
 * Builds a pool from the sample and a later update export, then checks that each project finds its
 * successor through shared activity ids, the pool's probe counters, and the external links with
 * their dates under pool-wide ids. A file that fails to parse turns the whole build into an error
 * carrying the parser's message.
 */
using System.IO;
using System.Linq;
using Microsoft.FSharp.Core;
using Primavera;
using Xunit;
using static Da.ExternalsProject;

namespace Da.Tests
{
    public class PoolTests
    {
        /// <summary>
        /// The update export is expected next to the sample, in the same data directory.
        /// </summary>
        private static readonly string Update = Path.Combine(Path.GetDirectoryName(XerTests.Sample), "sample-update.xer");

        [Fact]
        public void EachProjectFindsItsLaterUpdateAndKeepsItsLinkDates()
        {
            var pool = buildPool(FSharpValueOption<System.Text.Encoding>.ValueNone, new[] { XerTests.Sample, Update }).ResultValue;

            // ALPHA lost A1000 and gained A1030 (2 of 4 shared); BRAVO is unchanged. The update, listing
            // BRAVO first, lets BRAVO's match prune ALPHA; ALPHA passes BRAVO's own bucket first.
            Assert.Equal(new[] { 0, 1, 2, 3 }, pool.Projects.Select(p => p.PoolId));
            var (alpha, bravo) = (pool.Projects[0], pool.Projects[1]);
            Assert.Equal((3, 0.5, 2), (alpha.Successor.Value.Item.PoolId, alpha.SuccessorSimilarity, alpha.SuccessorBucketIndex));
            Assert.Equal((2, 1.0, 2), (bravo.Successor.Value.Item.PoolId, bravo.SuccessorSimilarity, bravo.SuccessorBucketIndex));
            Assert.All(pool.Projects, p => Assert.True(p.IsProbed));
            // Only the update's projects have a predecessor, since nothing follows them.
            Assert.Equal(new[] { false, false, true, true }, pool.Projects.Select(p => p.HasPredecessor));
            Assert.Equal((1, 2, 1), (pool.TotalSkippedBuckets, pool.ProbeSuccesses, pool.Prunes));

            // Pool-wide ids: A1000 0, A1010 1, A1020 2, B1000 3, B1010 4.
            var external = Assert.Single(alpha.Externals);
            // PoolId 1 is the sample's BRAVO, so the links point at the project from the same
            // file.
            Assert.Equal(("200", 1), (external.Project.XerId, external.PoolId.Value));
            // Here the indexes are in predecessor-then-successor order, (B1000, A1020) and (A1010,
            // B1010), and the flag is true where the other project holds the predecessor; both
            // pairs of minutes equal the catalog's.
            Assert.Equal(new ExternalRelationshipInfo(3, 2, CatalogTests.Minute(1, 16, 17), CatalogTests.Minute(1, 30, 17), CatalogTests.Minute(1, 16, 17), CatalogTests.Minute(1, 30, 17)),
                external.Relationships[new RelationshipIdentity(3, 2, RelationshipType.FinishToFinish, true)]);
            Assert.Equal(new ExternalRelationshipInfo(1, 4, CatalogTests.Minute(1, 12, 8), CatalogTests.Minute(1, 19, 8), CatalogTests.Minute(1, 12, 8), CatalogTests.Minute(1, 19, 8)),
                external.Relationships[new RelationshipIdentity(1, 4, RelationshipType.StartToStart, false)]);
            // Exactly the two cross-project links are kept, with nothing added from the update.
            Assert.Equal(2, external.Relationships.Count);
        }

        [Fact]
        public void FileThatDoesNotParseGivesItsError()
        {
            // The second file holds text without an ERMHDR header, so it fails to parse.
            var result = buildPool(FSharpValueOption<System.Text.Encoding>.ValueNone, new[] { XerTests.Sample, XerTests.TempXer("not an export") });
            Assert.True(result.IsError);
            Assert.Contains("ERMHDR", result.ErrorValue);
        }
    }
}
