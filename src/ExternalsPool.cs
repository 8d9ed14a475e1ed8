/*
 * Gathers the projects of several XER files into one pool and links each to a later, similar
 * project. Every file's catalog is parsed first, stopping at the first error. Each distinct
 * activity id string gets one pool-wide id, so projects from different files can be compared by
 * id. Pool projects are grouped into buckets by the DataDateSelector key in ascending order, and
 * the buckets are processed one after another, each spreading its projects over Parallel.For.
 * probeBucket scans later buckets for the most similar project by Jaccard similarity of sorted id
 * arrays, and records the result on the mutable PoolProject fields and the shared counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;
using Primavera;

namespace Da
{
    public static partial class ExternalsProject
    {
        /// <summary>
        /// Pairs an item with its score; a project's Successor holds the chosen project with its
        /// Jaccard similarity.
        /// </summary>
        internal sealed record ScoredItem<T, TScore>(T Item, TScore Score);

        /// <summary>A cross-project link by pool-wide activity ids; a dictionary key.</summary>
        internal readonly record struct RelationshipIdentity(int Predecessor, int Successor, RelationshipType RelType, bool IsPredecessorExternal);

        /// <summary>Dates are minutes: the ones each side's remaining dates give for the link's type, and the link's own.</summary>
        internal sealed record ExternalRelationshipInfo(int PredecessorNameIdx, int SuccessorNameIdx, int PredecessorDate, int SuccessorDate, int RelEarlyFinish, int RelLateStart);

        internal sealed record ExternalProjectRelationships(
            Dictionary<RelationshipIdentity, ExternalRelationshipInfo> Relationships,
            XerCatalogParser.CatalogProject2 Project,
            FSharpValueOption<int> PoolId,
            List<(int, double)> SimilarityCandidates);

        internal sealed record DataDateBucket(DateTime DataDate, PoolProject[] Projects);

        /// <summary>actIdMapping: a catalog's actIdIndex to its pool-wide activity id.</summary>
        internal sealed record MergeMetadata(int[] actIdMapping);

        internal sealed record Pool(PoolProject[] Projects, int TotalSkippedBuckets, int ProbeSuccesses, int Prunes);

        internal sealed class PoolProject
        {
            internal readonly int PoolId;
            internal readonly XerCatalogParser.CatalogProject2 Project;
            internal readonly DateTime DataDate;
            internal readonly FSharpValueOption<DateTime> PlannedStart;
            /// <summary>
            /// ActivityIds go to jaccardSimilarity, which needs them ascending and without
            /// duplicates.
            /// </summary>
            internal readonly int[] ActivityIds;
            internal readonly Dictionary<int, XerCatalogParser.CatalogActivity2> Activities;
            internal readonly ExternalProjectRelationships[] Externals;
            /// <summary>
            /// IsProbed, Successor, SuccessorBucketIndex and HasPredecessor are set by probeBucket
            /// after construction.
            /// </summary>
            internal bool IsProbed;
            internal FSharpValueOption<ScoredItem<PoolProject, double>> Successor;
            internal int SuccessorBucketIndex;
            internal bool HasPredecessor;

            internal PoolProject(
                int poolId,
                XerCatalogParser.CatalogProject2 project,
                DateTime dataDate,
                FSharpValueOption<DateTime> plannedStart,
                int[] activityIds,
                Dictionary<int, XerCatalogParser.CatalogActivity2> activities,
                ExternalProjectRelationships[] externals,
                bool isProbed,
                FSharpValueOption<ScoredItem<PoolProject, double>> successor,
                int successorBucketIndex,
                bool hasPredecessor)
            {
                PoolId = poolId;
                Project = project;
                DataDate = dataDate;
                PlannedStart = plannedStart;
                ActivityIds = activityIds;
                Activities = activities;
                Externals = externals;
                IsProbed = isProbed;
                Successor = successor;
                SuccessorBucketIndex = successorBucketIndex;
                HasPredecessor = hasPredecessor;
            }

            /// <summary>
            /// 0 when there is no successor.
            /// </summary>
            internal double SuccessorSimilarity => Successor.IsSome ? Successor.Value.Score : 0;
        }

        internal sealed partial class PoolProjectFactory
        {
            /// <summary>
            /// All three lookups are keyed by catalog index and XER project id.
            /// </summary>
            private readonly Dictionary<(int, string), (int[], Dictionary<int, XerCatalogParser.CatalogActivity2>)> indexLookups;
            private readonly MergeMetadata[] mergeMetadata;
            private readonly Dictionary<(int, string), (XerCatalogParser.CatalogProject2, FSharpValueOption<int>)> projXerIdLookup;

            internal PoolProjectFactory(
                Dictionary<(int, string), (int[], Dictionary<int, XerCatalogParser.CatalogActivity2>)> indexLookups,
                MergeMetadata[] mergeMetadata,
                Dictionary<(int, string), (XerCatalogParser.CatalogProject2, FSharpValueOption<int>)> projXerIdLookup)
            {
                this.indexLookups = indexLookups;
                this.mergeMetadata = mergeMetadata;
                this.projXerIdLookup = projXerIdLookup;
            }
        }

        /// <summary>
        /// Builds the pool of every project of the files, with their cross-project links, and
        /// finds each project's successor: the next update of the same schedule.
        /// </summary>
        internal static FSharpResult<Pool, string> buildPool(FSharpValueOption<Encoding> encoding, string[] xerFiles)
        {
            var catalogs = new XerCatalogParser.Catalog[xerFiles.Length];
            for (int i = 0; i < xerFiles.Length; i++)
            {
                var parsed = XerCatalogParser.parseCatalog(encoding, xerFiles[i]);
                if (parsed.IsError)
                {
                    // Once one file fails, the later files are not parsed.
                    return FSharpResult<Pool, string>.NewError(parsed.ErrorValue);
                }

                catalogs[i] = parsed.ResultValue;
            }

            // One pool-wide id per distinct task_code across all files, so updates share ids.
            var poolActIds = new Dictionary<string, int>();
            var mergeMetadata = new MergeMetadata[catalogs.Length];
            var indexLookups = new Dictionary<(int, string), (int[], Dictionary<int, XerCatalogParser.CatalogActivity2>)>();
            var projXerIdLookup = new Dictionary<(int, string), (XerCatalogParser.CatalogProject2, FSharpValueOption<int>)>();
            for (int c = 0; c < catalogs.Length; c++)
            {
                // The first sighting of an id string takes the next pool id: codes A and B in file
                // 0 get 0 and 1, then B and C in file 1 get 1 and 2.
                var actIdMapping = new int[catalogs[c].activityIds.Length];
                for (int a = 0; a < actIdMapping.Length; a++)
                {
                    if (!poolActIds.TryGetValue(catalogs[c].activityIds[a], out actIdMapping[a]))
                    {
                        // poolActIds.Count is read before the entry is added, so ids run 0, 1, 2
                        // without gaps.
                        actIdMapping[a] = poolActIds[catalogs[c].activityIds[a]] = poolActIds.Count;
                    }
                }

                mergeMetadata[c] = new MergeMetadata(actIdMapping);
                foreach (var project in catalogs[c].projects)
                {
                    // Keyed by pool id, so two activities of one project that map to the same id
                    // make ToDictionary throw.
                    var activities = project.Activities.ToDictionary(a => actIdMapping[a.actIdIndex]);
                    // Sorted ascending, the order that the merge in jaccardSimilarity needs.
                    indexLookups[(c, project.XerId)] = (activities.Keys.Order().ToArray(), activities);
                    // The count is read before the add, so projects are numbered 0, 1, 2 across
                    // all catalogs in order.
                    projXerIdLookup[(c, project.XerId)] = (project, FSharpValueOption<int>.NewValueSome(projXerIdLookup.Count));
                }
            }

            var factory = new PoolProjectFactory(indexLookups, mergeMetadata, projXerIdLookup);
            var pool = new List<PoolProject>();
            for (int c = 0; c < catalogs.Length; c++)
            {
                // The lambda captures c, which the for loop shares across iterations. AddRange
                // enumerates the Select at once, so each project sees the current c.
                pool.AddRange(catalogs[c].projects.Select(project => factory.Invoke((c, c, project))));
            }

            var buckets = pool.OrderBy(DataDateSelector.Instance.Invoke).GroupBy(DataDateSelector.Instance.Invoke)
                .Select(group => new DataDateBucket(group.Key, group.ToArray())).ToArray();
            // FSharpRef boxes let the parallel work add to one shared count through addShared.
            var totalSkippedBuckets = new FSharpRef<int>(0);
            var probeSuccesses = new FSharpRef<int>(0);
            var prunes = new FSharpRef<int>(0);
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = global::e.l.ExternalsProject.OverrideLimit > 0 ? global::e.l.ExternalsProject.OverrideLimit : global::e.l.ExternalsProject.ParallelLimit,
            };
            // Buckets run one at a time in ascending key order, and Parallel.For returns only when
            // every project of the bucket is done.
            for (int b = 0; b < buckets.Length; b++)
            {
                Parallel.For(0, buckets[b].Projects.Length, options, new PoolBucketClosure(buckets, totalSkippedBuckets, probeSuccesses, prunes, b, buckets[b]).Invoke);
            }

            var projects = pool.OrderBy(DataDateSimilaritySelector.Instance.Invoke).ToArray();
            return FSharpResult<Pool, string>.NewOk(new Pool(projects, totalSkippedBuckets.contents, probeSuccesses.contents, prunes.contents));
        }

        private static double jaccardSimilarity(int[] ascendingA, int[] ascendingB)
        {
            int shared = 0;
            // A merge walk over two ascending arrays counts the shared ids in one pass.
            for (int i = 0, j = 0; i < ascendingA.Length && j < ascendingB.Length;)
            {
                if (ascendingA[i] < ascendingB[j])
                {
                    i++;
                }
                else if (ascendingA[i] > ascendingB[j])
                {
                    j++;
                }
                else
                {
                    shared++;
                    i++;
                    j++;
                }
            }

            // Shared over union: {1,2,3} and {2,3,4} share 2 of 4 distinct ids, giving 0.5.
            return (double)shared / (ascendingA.Length + ascendingB.Length - shared);
        }

        private static void addShared(FSharpRef<int> counter, int amount)
        {
            // Locking on the counter itself serializes updates per counter, so different counters
            // don't block each other.
            lock (counter)
            {
                counter.contents += amount;
            }
        }

        /// <summary>
        /// Finds the successor of one project of a bucket: the most similar project of the first
        /// later bucket that has one above 0.
        /// </summary>
        internal static void probeBucket(DataDateBucket[] poolBuckets, int bucketIndex, DataDateBucket bucket, FSharpRef<int> totalSkippedBuckets, FSharpRef<int> probeSuccesses, FSharpRef<int> prunes, int index)
        {
            var project = bucket.Projects[index];
            PoolProject best = null;
            double bestScore = 0;
            int bestBucketIndex = int.MinValue;
            int skipped = 0, pruned = 0;
            // The search ends after the first later bucket that yields a match; skipped counts the
            // buckets scanned without one.
            for (int b = bucketIndex + 1; b < poolBuckets.Length && best == null; b++)
            {
                foreach (var candidate in poolBuckets[b].Projects)
                {
                    // The similarity can't exceed the smaller activity count over the larger.
                    int larger = Math.Max(project.ActivityIds.Length, candidate.ActivityIds.Length);
                    // With 40 and 100 activities the bound is 0.4, so once a best of 0.5 is found,
                    // such a candidate is pruned without computing its similarity.
                    double upperBound = larger == 0 ? 0 : (double)Math.Min(project.ActivityIds.Length, candidate.ActivityIds.Length) / larger;
                    // Because of <=, equal scores never replace the first one found. Since
                    // bestScore starts at 0, a candidate must share at least one id to be chosen.
                    if (upperBound <= bestScore)
                    {
                        pruned++;
                        continue;
                    }

                    double score = jaccardSimilarity(project.ActivityIds, candidate.ActivityIds);
                    if (score > bestScore)
                    {
                        (best, bestScore, bestBucketIndex) = (candidate, score, b);
                    }
                }

                skipped += best == null ? 1 : 0;
            }

            // Marked probed even when no successor is found.
            project.IsProbed = true;
            if (best != null)
            {
                project.Successor = FSharpValueOption<ScoredItem<PoolProject, double>>.NewValueSome(new ScoredItem<PoolProject, double>(best, bestScore));
                project.SuccessorBucketIndex = bestBucketIndex;
                // Several projects can pick the same successor, and each sets the same flag.
                best.HasPredecessor = true;
                addShared(probeSuccesses, 1);
            }

            // Counters are added once per project rather than once per candidate.
            addShared(totalSkippedBuckets, skipped);
            addShared(prunes, pruned);
        }
    }
}
