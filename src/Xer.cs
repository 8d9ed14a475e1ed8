/*
 * Reads, splits and writes XER files. XerReader.read turns the file's lines into an XerDocument of
 * XerTable objects, checking the ERMHDR header, the order of %T, %F and %R lines and the row
 * widths, and returns an F# Result whose error text names the line. XerParser then takes each
 * project from normalProjectIds and builds a ProjectInfo holding, for every table with a proj_id
 * column, a new XerTable that shares the field array and row arrays with the document but lists
 * only that project's rows. XerWriter writes a ProjectInfo back out with CRLF line ends in the
 * reader's default encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.FSharp.Core;

namespace Primavera
{
    /// <summary>
    /// One table of an XER file: its name, its fields, and its rows, each padded to the fields.
    /// The reader, the writer and both parsers share it.
    /// </summary>
    internal sealed class XerTable
    {
        internal readonly string name;
        // Set by the table's %F line.
        internal string[] fields;
        /// <summary>
        /// After read, each row has exactly fields.Length entries, with missing trailing values
        /// filled with empty strings.
        /// </summary>
        internal readonly List<string[]> rows;

        internal XerTable(string name, string[] fields, List<string[]> rows)
        {
            this.name = name;
            this.fields = fields;
            this.rows = rows;
        }

        /// <summary>The column of a field, or -1 when the table doesn't have it.</summary>
        internal int fieldIndex(string field)
        {
            // Fields stay null until the table's %F line is read, so a table without one reports
            // -1 for every field; the match is case-sensitive and returns the first equal name.
            return fields == null ? -1 : Array.IndexOf(fields, field);
        }
    }

    /// <summary>A whole XER file: its ERMHDR line and its tables in file order.</summary>
    internal sealed class XerDocument
    {
        internal readonly string header;
        internal readonly List<XerTable> tables;

        internal XerDocument(string header, List<XerTable> tables)
        {
            this.header = header;
            this.tables = tables;
        }

        internal XerTable tryGetTable(string name)
        {
            // Returns the first table with that name or null; a later table with the same name
            // can't be reached this way.
            return tables.Find(t => t.name == name);
        }
    }

    /// <summary>
    /// The one reader of the XER format: tab-separated text, %T opens a table, %F names its
    /// fields, %R is a row, %E ends the file.
    /// </summary>
    internal static class XerReader
    {
        // XER files are written in the Windows code page.
        internal static Encoding defaultEncoding(FSharpValueOption<Encoding> encoding)
        {
            // An encoding given by the caller always wins over the default.
            if (encoding.IsSome)
            {
                return encoding.Value;
            }

            // Registering the provider must come before GetEncoding, which on .NET Core otherwise
            // can't find code-page encodings.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252);
        }

        internal static FSharpResult<XerDocument, string> read(FSharpValueOption<Encoding> encoding, string xerFile)
        {
            string[] lines;
            try
            {
                // The whole file is read into memory as lines before any parsing starts.
                lines = File.ReadAllLines(xerFile, defaultEncoding(encoding));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return FSharpResult<XerDocument, string>.NewError($"couldn't read {xerFile}: {e.Message}");
            }

            // An empty file is rejected here as well as one with a different first line.
            if (lines.Length == 0 || !lines[0].StartsWith("ERMHDR"))
            {
                return FSharpResult<XerDocument, string>.NewError("line 1: the file doesn't start with ERMHDR");
            }

            var tables = new List<XerTable>();
            XerTable table = null;
            // Starts at index 1 to skip the header; lineNo is 1-based so that messages match the
            // line numbers a text editor shows.
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                int lineNo = i + 1;
                // Everything after %E is ignored; a file without %E is read to its end without
                // error.
                if (line.StartsWith("%E"))
                {
                    break;
                }

                // Each marker must be followed by a tab, and Substring(3) drops the marker and
                // that tab; lines with any other prefix are skipped silently.
                if (line.StartsWith("%T\t"))
                {
                    table = new XerTable(line.Substring(3), null, new List<string[]>());
                    tables.Add(table);
                }
                else if (line.StartsWith("%F\t"))
                {
                    if (table == null)
                    {
                        return FSharpResult<XerDocument, string>.NewError($"line {lineNo}: %F outside a table");
                    }

                    // A second %F replaces the fields; rows already stored keep their old width.
                    table.fields = line.Substring(3).Split('\t');
                }
                else if (line.StartsWith("%R\t"))
                {
                    if (table == null)
                    {
                        return FSharpResult<XerDocument, string>.NewError($"line {lineNo}: %R outside a table");
                    }

                    if (table.fields == null)
                    {
                        return FSharpResult<XerDocument, string>.NewError($"line {lineNo}: %R before the %F of table {table.name}");
                    }

                    // Example: with five fields, a row of three values is padded with two empty
                    // strings, so any column index from fieldIndex can be read safely.
                    string[] values = line.Substring(3).Split('\t');
                    // Extra values are an error rather than being dropped.
                    if (values.Length > table.fields.Length)
                    {
                        return FSharpResult<XerDocument, string>.NewError(
                            $"line {lineNo}: {values.Length} values for the {table.fields.Length} fields of table {table.name}");
                    }

                    if (values.Length < table.fields.Length)
                    {
                        int given = values.Length;
                        Array.Resize(ref values, table.fields.Length);
                        Array.Fill(values, "", given, values.Length - given);
                    }

                    table.rows.Add(values);
                }
            }

            var document = new XerDocument(lines[0], tables);
            if (document.tryGetTable("PROJECT") == null)
            {
                // A missing PROJECT table is reported against the last line of the file.
                return FSharpResult<XerDocument, string>.NewError($"line {lines.Length}: the file has no PROJECT table");
            }

            return FSharpResult<XerDocument, string>.NewOk(document);
        }

        /// <summary>
        /// The PROJECT rows whose orig_proj_id is empty, in file order. A row with one is a
        /// baseline copy of another project.
        /// </summary>
        internal static IEnumerable<string> normalProjectIds(XerDocument document)
        {
            // A null check isn't needed because read rejects documents without a PROJECT table.
            var projects = document.tryGetTable("PROJECT");
            int idField = projects.fieldIndex("proj_id");
            int origField = projects.fieldIndex("orig_proj_id");
            foreach (var row in projects.rows)
            {
                // When the table has no orig_proj_id column, every row counts as a normal project.
                if (origField < 0 || row[origField].Length == 0)
                {
                    // Yielded lazily, so the rows are scanned again on each enumeration.
                    yield return row[idField];
                }
            }
        }
    }

    /// <summary>Writes a project as XER text, in the code page the parser reads by default.</summary>
    internal static class XerWriter
    {
        internal static void writeProjectInfo(ProjectInfo projectInfo, string xerFile)
        {
            // An existing file is overwritten, not appended to.
            using var writer = new StreamWriter(xerFile, false, XerReader.defaultEncoding(FSharpValueOption<Encoding>.ValueNone));
            writer.NewLine = "\r\n";
            writer.WriteLine(projectInfo.Header);
            foreach (var table in projectInfo.Tables)
            {
                writer.WriteLine("%T\t" + table.name);
                // Fields and values are joined with tabs, the reverse of the reader's Split.
                writer.WriteLine("%F\t" + string.Join('\t', table.fields));
                foreach (var row in table.rows)
                {
                    writer.WriteLine("%R\t" + string.Join('\t', row));
                }
            }

            writer.WriteLine("%E");
        }
    }

    /// <summary>A project of an XER file with every table that has a proj_id field, cut to its rows.</summary>
    internal sealed class ProjectInfo
    {
        internal readonly string Header;
        internal readonly string XerId;
        internal readonly List<XerTable> Tables;

        internal ProjectInfo(string header, string xerId, List<XerTable> tables)
        {
            Header = header;
            XerId = xerId;
            Tables = tables;
        }
    }

    internal sealed class ProjectInfos
    {
        internal readonly ProjectInfo[] normalProjects;

        internal ProjectInfos(ProjectInfo[] normalProjects)
        {
            this.normalProjects = normalProjects;
        }
    }

    internal static class XerParser
    {
        internal static FSharpResult<ProjectInfos, string> ParseProjectInfos(FSharpValueOption<Encoding> encoding, string xerFile)
        {
            // A read error is passed through unchanged, with its line number.
            var read = XerReader.read(encoding, xerFile);
            if (read.IsError)
            {
                return FSharpResult<ProjectInfos, string>.NewError(read.ErrorValue);
            }

            var document = read.ResultValue;
            var projects = new List<ProjectInfo>();
            foreach (string xerId in XerReader.normalProjectIds(document))
            {
                var tables = new List<XerTable>();
                foreach (var table in document.tables)
                {
                    // Tables without a proj_id column are left out of every project; the order of
                    // the rest follows the file.
                    int projField = table.fieldIndex("proj_id");
                    if (projField >= 0)
                    {
                        // A table with the column but no rows for this project is still included,
                        // empty; ids are compared as exact strings.
                        tables.Add(new XerTable(table.name, table.fields, table.rows.FindAll(row => row[projField] == xerId)));
                    }
                }

                projects.Add(new ProjectInfo(document.header, xerId, tables));
            }

            return FSharpResult<ProjectInfos, string>.NewOk(new ProjectInfos(projects.ToArray()));
        }
    }
}
