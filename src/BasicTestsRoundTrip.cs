/*
 * Checks that one parsed project survives a write-then-parse cycle through a temporary file. It
 * compares the header, the table list, the field names and every cell by position, and deletes the
 * file whatever the outcome.
 */
using System;
using System.IO;
using Microsoft.FSharp.Core;
using Primavera;

namespace Da
{
    public static partial class BasicTests
    {
        /// <summary>
        /// Writes the project to a temporary file, parses it back and throws at the first
        /// difference, naming the table, row and field.
        /// </summary>
        internal static void testThatProjectInfoRoundTrips(ProjectInfo projInfo)
        {
            // GetTempFileName creates an empty file, which the finally block deletes whether the
            // check passes or throws.
            string tempFile = Path.GetTempFileName();
            try
            {
                XerWriter.writeProjectInfo(projInfo, tempFile);
                var parseResult = XerParser.ParseProjectInfos(FSharpValueOption<System.Text.Encoding>.ValueNone, tempFile);
                if (parseResult.IsError)
                {
                    throw new Exception($"project {projInfo.XerId} doesn't parse after rewriting: {parseResult.ErrorValue}");
                }

                // Only the project with the same XerId is checked, and other projects parsed from
                // the file are ignored; Find gives null when none matches.
                var reread = Array.Find(parseResult.ResultValue.normalProjects, p => p.XerId == projInfo.XerId);
                if (reread == null)
                {
                    throw new Exception($"project {projInfo.XerId} is missing after rewriting");
                }

                if (reread.Header != projInfo.Header)
                {
                    throw new Exception($"project {projInfo.XerId}: the header differs after rewriting");
                }

                // Counts are compared before indexing, so reread.Tables[t] and rereadTable.rows[r]
                // stay in range in the loops below.
                if (reread.Tables.Count != projInfo.Tables.Count)
                {
                    throw new Exception($"project {projInfo.XerId}: {projInfo.Tables.Count} tables became {reread.Tables.Count}");
                }

                // Tables and rows are matched by position, so a reordering counts as a difference
                // even when the content is the same.
                for (int t = 0; t < projInfo.Tables.Count; t++)
                {
                    var table = projInfo.Tables[t];
                    var rereadTable = reread.Tables[t];
                    // Field names are compared in order as one tab-joined string.
                    if (rereadTable.name != table.name || string.Join('\t', rereadTable.fields) != string.Join('\t', table.fields))
                    {
                        throw new Exception($"project {projInfo.XerId}: table {table.name} became {rereadTable.name} with other fields");
                    }

                    if (rereadTable.rows.Count != table.rows.Count)
                    {
                        throw new Exception($"project {projInfo.XerId}: table {table.name} has {rereadTable.rows.Count} rows instead of {table.rows.Count}");
                    }

                    for (int r = 0; r < table.rows.Count; r++)
                    {
                        // Cells are walked row by row and field by field; the first differing cell
                        // ends the check, so later differences go unreported.
                        for (int f = 0; f < table.fields.Length; f++)
                        {
                            if (rereadTable.rows[r][f] != table.rows[r][f])
                            {
                                throw new Exception($"project {projInfo.XerId}: table {table.name}, row {r}, field {table.fields[f]} differs after rewriting");
                            }
                        }
                    }
                }
            }
            finally
            {
                File.Delete(tempFile);
            }
        }
    }
}
