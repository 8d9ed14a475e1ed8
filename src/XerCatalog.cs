/*
 * Builds a compact catalog of the normal projects in an XER file. parseCatalog reads the file
 * through XerReader, gathers each normal project's TASK rows into CatalogActivity2 records whose
 * codes and names are interned into shared string arrays, then turns each TASKPRED row whose two
 * ends lie in different catalogued projects into a pair of CatalogExternalRelationship entries,
 * one filed on each side. PROJECT rows then supply each project's data date and planned start, and
 * projects keep the order of the PROJECT table. Dates become minute offsets through XerDate, with
 * int.MinValue for a missing one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.FSharp.Core;

namespace Primavera
{
    /// <summary>A date of an XER file; an empty or unreadable value has no valid date.</summary>
    internal readonly struct XerDate
    {
        // Minute 0 of the engine's time: a Monday.
        private static readonly DateTime MinuteZero = new DateTime(2000, 1, 3);

        /// <summary>
        /// Holds the default DateTime when the value could not be parsed; check HasValidDateTime
        /// first.
        /// </summary>
        internal readonly DateTime DateTime;
        internal readonly bool HasValidDateTime;

        private XerDate(DateTime dateTime, bool hasValidDateTime)
        {
            DateTime = dateTime;
            HasValidDateTime = hasValidDateTime;
        }

        internal static XerDate parse(string value)
        {
            // Only the exact minute-precision format is accepted; anything else, including an
            // empty string, leaves HasValidDateTime false.
            bool valid = DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTime);
            return new XerDate(dateTime, valid);
        }

        /// <summary>Minutes since minute 0, or int.MinValue for a missing date.</summary>
        internal static int parseMinutes(string value)
        {
            var date = parse(value);
            // The cast truncates any fraction; example: one day and two hours after minute 0 gives
            // 1560, and a date before it gives a negative count.
            return date.HasValidDateTime ? (int)(date.DateTime - MinuteZero).TotalMinutes : int.MinValue;
        }
    }

    internal static class XerCatalogParser
    {
        /// <summary>
        /// actIdIndex and nameIdx index Catalog.activityIds and Catalog.names; remStart and
        /// remFinish are minute offsets, int.MinValue when the date is missing.
        /// </summary>
        internal sealed record CatalogActivity2(int actIdIndex, int nameIdx, int remStart, int remFinish);

        /// <summary>A link across projects, seen from one side: actIdIndex is this project's activity.</summary>
        internal sealed record CatalogExternalRelationship(int actIdIndex, int relatedActIdIndex, RelationshipType relType, int relEarlyFinish, int relLateStart);

        /// <summary>The links with one other project: those whose predecessor is there, and those whose successor is.</summary>
        internal sealed class CatalogExternalProjectRelationships
        {
            internal readonly string project;
            internal readonly List<CatalogExternalRelationship> predRelationships = new List<CatalogExternalRelationship>();
            internal readonly List<CatalogExternalRelationship> succRelationships = new List<CatalogExternalRelationship>();

            internal CatalogExternalProjectRelationships(string project)
            {
                this.project = project;
            }
        }

        internal sealed class CatalogProject2
        {
            internal readonly string XerId;
            internal readonly XerDate DataDate;
            internal readonly XerDate PlannedStart;
            internal readonly CatalogActivity2[] Activities;
            internal readonly CatalogExternalProjectRelationships[] ExternalRelationshipProjects;

            internal CatalogProject2(string xerId, XerDate dataDate, XerDate plannedStart, CatalogActivity2[] activities, CatalogExternalProjectRelationships[] externalRelationshipProjects)
            {
                XerId = xerId;
                DataDate = dataDate;
                PlannedStart = plannedStart;
                Activities = activities;
                ExternalRelationshipProjects = externalRelationshipProjects;
            }
        }

        /// <summary>The normal projects of one XER file; activityIds and names are shared by index.</summary>
        internal sealed record Catalog(CatalogProject2[] projects, string[] activityIds, string[] names);

        // Each distinct value once, in first-seen order; returns its index.
        private static int intern(List<string> values, Dictionary<string, int> indices, string value)
        {
            // Example: interning "A", "B", "A" returns 0, 1, 0 and leaves values as ["A", "B"].
            if (!indices.TryGetValue(value, out int index))
            {
                index = indices[value] = values.Count;
                values.Add(value);
            }

            return index;
        }

        private static RelationshipType parseRelationshipType(string predType)
        {
            // Any other value, empty or unknown included, maps to FinishToStart.
            return predType switch
            {
                "PR_SS" => RelationshipType.StartToStart,
                "PR_FF" => RelationshipType.FinishToFinish,
                "PR_SF" => RelationshipType.StartToFinish,
                _ => RelationshipType.FinishToStart,
            };
        }

        internal static FSharpResult<Catalog, string> parseCatalog(FSharpValueOption<Encoding> encoding, string xerFile)
        {
            var read = XerReader.read(encoding, xerFile);
            if (read.IsError)
            {
                return FSharpResult<Catalog, string>.NewError(read.ErrorValue);
            }

            var document = read.ResultValue;
            // Keyed only by normal project ids, so rows of baseline copies fail the lookups below
            // and are skipped.
            var activities = new Dictionary<string, List<CatalogActivity2>>();
            var externals = new Dictionary<string, List<CatalogExternalProjectRelationships>>();
            foreach (string xerId in XerReader.normalProjectIds(document))
            {
                activities[xerId] = new List<CatalogActivity2>();
                externals[xerId] = new List<CatalogExternalProjectRelationships>();
            }

            var activityIds = new List<string>();
            var activityIdIndices = new Dictionary<string, int>();
            var names = new List<string>();
            var nameIndices = new Dictionary<string, int>();
            // Maps task_id to its project id and activity index, and only tasks of normal projects
            // enter; a repeated task_id keeps the last row.
            var tasks = new Dictionary<string, (string, int)>();
            var taskTable = document.tryGetTable("TASK");
            if (taskTable != null)
            {
                // Column positions are looked up once, in the order the indices below use.
                int[] taskColumns = Array.ConvertAll(new[] { "task_id", "proj_id", "task_code", "task_name", "restart_date", "reend_date" }, taskTable.fieldIndex);
                foreach (var row in taskTable.rows)
                {
                    if (activities.TryGetValue(row[taskColumns[1]], out var projectActivities))
                    {
                        // Equal task codes in different projects share one index.
                        int actIdIndex = intern(activityIds, activityIdIndices, row[taskColumns[2]]);
                        int nameIdx = intern(names, nameIndices, row[taskColumns[3]]);
                        projectActivities.Add(new CatalogActivity2(actIdIndex, nameIdx, XerDate.parseMinutes(row[taskColumns[4]]), XerDate.parseMinutes(row[taskColumns[5]])));
                        tasks[row[taskColumns[0]]] = (row[taskColumns[1]], actIdIndex);
                    }
                }
            }

            var predTable = document.tryGetTable("TASKPRED");
            if (predTable != null)
            {
                int[] predColumns = Array.ConvertAll(new[] { "task_id", "pred_task_id", "pred_type", "aref", "arls" }, predTable.fieldIndex);
                foreach (var row in predTable.rows)
                {
                    // A link to a task the catalog doesn't hold can't be placed, and one inside a project isn't external.
                    if (!tasks.TryGetValue(row[predColumns[0]], out var succ) || !tasks.TryGetValue(row[predColumns[1]], out var pred) || succ.Item1 == pred.Item1)
                    {
                        continue;
                    }

                    var relType = parseRelationshipType(row[predColumns[2]]);
                    // The aref and arls values are read as dates, giving minute offsets or
                    // int.MinValue.
                    int relEarlyFinish = XerDate.parseMinutes(row[predColumns[3]]);
                    int relLateStart = XerDate.parseMinutes(row[predColumns[4]]);
                    // Each link is stored twice, with this side's activity always first: under the
                    // successor's project as a predecessor link, and under the predecessor's
                    // project as a successor link.
                    externalsWith(externals[succ.Item1], pred.Item1).predRelationships.Add(
                        new CatalogExternalRelationship(succ.Item2, pred.Item2, relType, relEarlyFinish, relLateStart));
                    externalsWith(externals[pred.Item1], succ.Item1).succRelationships.Add(
                        new CatalogExternalRelationship(pred.Item2, succ.Item2, relType, relEarlyFinish, relLateStart));
                }
            }

            var projectTable = document.tryGetTable("PROJECT");
            int[] projectColumns = Array.ConvertAll(new[] { "proj_id", "last_recalc_date", "plan_start_date" }, projectTable.fieldIndex);
            var projects = new List<CatalogProject2>();
            foreach (var row in projectTable.rows)
            {
                string xerId = row[projectColumns[0]];
                // Baseline copies were never given an activity list, so they are left out of the
                // catalog.
                if (activities.ContainsKey(xerId))
                {
                    projects.Add(new CatalogProject2(xerId, XerDate.parse(row[projectColumns[1]]), XerDate.parse(row[projectColumns[2]]),
                        activities[xerId].ToArray(), externals[xerId].ToArray()));
                }
            }

            return FSharpResult<Catalog, string>.NewOk(new Catalog(projects.ToArray(), activityIds.ToArray(), names.ToArray()));
        }

        private static CatalogExternalProjectRelationships externalsWith(List<CatalogExternalProjectRelationships> externals, string project)
        {
            // Linear search by project id; an entry is created on the first link, so each other
            // project appears once per list, in first-link order.
            var external = externals.Find(e => e.project == project);
            if (external == null)
            {
                external = new CatalogExternalProjectRelationships(project);
                externals.Add(external);
            }

            return external;
        }
    }
}
