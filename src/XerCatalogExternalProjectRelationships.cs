/*
 * Builds pool projects from parsed XER catalog projects and provides small F# function objects
 * used as selectors and as a per-index probe callback. PoolProjectFactory takes a catalog index, a
 * merge index and a catalog project. It looks up that project's activities and its activity-id
 * remapping, then turns each external project's predecessor and successor links into a dictionary
 * of relationship infos keyed by identity. These lookups all go through shared tables keyed by
 * catalog index and XER id, so a project and its external projects must be registered there before
 * Invoke runs. PoolBucketClosure packages one bucket and shared counters so probeBucket can be
 * called once per index.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Primavera;

namespace Da
{
    public static partial class ExternalsProject
    {
        internal sealed partial class PoolProjectFactory : FSharpFunc<(int, int, XerCatalogParser.CatalogProject2), PoolProject>
        {
            public override PoolProject Invoke((int, int, XerCatalogParser.CatalogProject2) arg)
            {
                // catalogIndex scopes every table lookup below to one catalog, and mergeIndex
                // selects the activity-id remapping.
                var (catalogIndex, mergeIndex, project) = arg;
                var (activityIds, activities) = indexLookups[(catalogIndex, project.XerId)];
                // The remapped ids become the keys used to find activities in the dictionaries
                // passed to CreateRelationshipInfo.
                int[] actIdMapping = mergeMetadata[mergeIndex].actIdMapping;

                XerCatalogParser.CatalogExternalProjectRelationships[] externalProjects = project.ExternalRelationshipProjects;
                if (externalProjects == null)
                {
                    throw new ArgumentNullException("array");
                }

                var externals = new ExternalProjectRelationships[externalProjects.Length];
                for (int k = 0; k < externals.Length; k++)
                {
                    var external = externalProjects[k];
                    // The dictionary is keyed by identity, so if an identity appears more than
                    // once, the last info written is the one kept.
                    var relationships = new Dictionary<RelationshipIdentity, ExternalRelationshipInfo>();
                    // Item2 is the external project's activity dictionary, which supplies the
                    // external side of each link.
                    var externalActivities = indexLookups[(catalogIndex, external.project)].Item2;

                    foreach (var rel in external.predRelationships)
                    {
                        // For predecessor links, the external activity is the predecessor and this
                        // project's activity is the successor, and the flag is true.
                        var identity = new RelationshipIdentity(actIdMapping[rel.relatedActIdIndex], actIdMapping[rel.actIdIndex], rel.relType, true);
                        relationships[identity] = CreateRelationshipInfo(identity, externalActivities, activities, rel);
                    }

                    foreach (var rel in external.succRelationships)
                    {
                        // Successor links reverse the roles, so this project's activity comes
                        // first, and the flag is false.
                        var identity = new RelationshipIdentity(actIdMapping[rel.actIdIndex], actIdMapping[rel.relatedActIdIndex], rel.relType, false);
                        relationships[identity] = CreateRelationshipInfo(identity, activities, externalActivities, rel);
                    }

                    var (externalProject, externalPoolId) = projXerIdLookup[(catalogIndex, external.project)];
                    // The list of (int, double) pairs starts out empty.
                    externals[k] = new ExternalProjectRelationships(relationships, externalProject, externalPoolId, new List<(int, double)>());
                }

                // Reading Value throws if this project has no pool id.
                int poolId = projXerIdLookup[(catalogIndex, project.XerId)].Item2.Value;
                DateTime dataDate = project.DataDate.DateTime;
                // If the planned start has no valid date time, it becomes ValueNone instead of a
                // default DateTime.
                FSharpValueOption<DateTime> plannedStart = project.PlannedStart.HasValidDateTime
                    ? FSharpValueOption<DateTime>.NewValueSome(project.PlannedStart.DateTime)
                    : FSharpValueOption<DateTime>.ValueNone;

                return new PoolProject(poolId, project, dataDate, plannedStart, activityIds, activities, externals, false,
                    FSharpValueOption<ScoredItem<PoolProject, double>>.ValueNone, int.MinValue, false);
            }

            /// <summary>
            /// Chooses the date on each side that the relationship type constrains. The predecessor
            /// uses remStart for start-to-start and start-to-finish and remFinish otherwise, while
            /// the successor uses remFinish for finish-to-finish and start-to-finish and remStart
            /// otherwise. For example, a finish-to-start link pairs pred.remFinish with
            /// succ.remStart.
            /// </summary>
            private static ExternalRelationshipInfo CreateRelationshipInfo(
                RelationshipIdentity identity,
                Dictionary<int, XerCatalogParser.CatalogActivity2> predActivities,
                Dictionary<int, XerCatalogParser.CatalogActivity2> succActivities,
                XerCatalogParser.CatalogExternalRelationship rel)
            {
                var pred = predActivities[identity.Predecessor];
                var succ = succActivities[identity.Successor];
                RelationshipType relType = identity.RelType;

                int predDate = relType == RelationshipType.StartToStart || relType == RelationshipType.StartToFinish
                    ? pred.remStart
                    : pred.remFinish;
                int succDate = relType == RelationshipType.FinishToFinish || relType == RelationshipType.StartToFinish
                    ? succ.remFinish
                    : succ.remStart;

                return new ExternalRelationshipInfo(pred.nameIdx, succ.nameIdx, predDate, succDate, rel.relEarlyFinish, rel.relLateStart);
            }
        }

        /// <summary>
        /// Returns a project's data date, and the single shared Instance is reused wherever this
        /// selector is needed.
        /// </summary>
        internal sealed class DataDateSelector : FSharpFunc<PoolProject, DateTime>
        {
            internal static readonly DataDateSelector Instance = new DataDateSelector();

            internal DataDateSelector()
            {
            }

            public override DateTime Invoke(PoolProject proj)
            {
                return proj.DataDate;
            }
        }

        /// <summary>
        /// Negates the double so that an ascending sort orders items by descending similarity, for
        /// example 0.9 becomes -0.9 and sorts before -0.5.
        /// </summary>
        internal sealed class NegatedSimilaritySelector : FSharpFunc<(int, double), double>
        {
            internal static readonly NegatedSimilaritySelector Instance = new NegatedSimilaritySelector();

            internal NegatedSimilaritySelector()
            {
            }

            public override double Invoke((int, double) item)
            {
                return -item.Item2;
            }
        }

        /// <summary>
        /// The counters are FSharpRef cells, so every closure built with the same refs adds to the
        /// same totals as probeBucket runs.
        /// </summary>
        internal sealed class PoolBucketClosure
        {
            public DataDateBucket[] poolBuckets;
            public FSharpRef<int> totalSkippedBuckets;
            public FSharpRef<int> probeSuccesses;
            public FSharpRef<int> prunes;
            public int bucketIndex;
            public DataDateBucket bucket;

            public PoolBucketClosure(DataDateBucket[] poolBuckets, FSharpRef<int> totalSkippedBuckets, FSharpRef<int> probeSuccesses, FSharpRef<int> prunes, int bucketIndex, DataDateBucket bucket)
            {
                this.poolBuckets = poolBuckets;
                this.totalSkippedBuckets = totalSkippedBuckets;
                this.probeSuccesses = probeSuccesses;
                this.prunes = prunes;
                this.bucketIndex = bucketIndex;
                this.bucket = bucket;
            }

            internal void Invoke(int index)
            {
                probeBucket(poolBuckets, bucketIndex, bucket, totalSkippedBuckets, probeSuccesses, prunes, index);
            }
        }

        /// <summary>
        /// Pairs a project's data date with its successor similarity as a composite key.
        /// </summary>
        internal sealed class DataDateSimilaritySelector : FSharpFunc<PoolProject, (DateTime, double)>
        {
            internal static readonly DataDateSimilaritySelector Instance = new DataDateSimilaritySelector();

            internal DataDateSimilaritySelector()
            {
            }

            public override (DateTime, double) Invoke(PoolProject p)
            {
                return (p.DataDate, p.SuccessorSimilarity);
            }
        }
    }
}

namespace e.l
{
    /// <summary>
    /// ParallelLimit is ten times the processor count, for example 80 on an 8-processor machine,
    /// and OverrideLimit stays 0 until it is assigned.
    /// </summary>
    internal static class ExternalsProject
    {
        // Degree of parallelism, derived from processor count.
        internal static readonly int ParallelLimit = 10 * Environment.ProcessorCount;

        internal static int OverrideLimit;
    }
}
