/*
 * Sample is the export copied under the test output's data directory, TempXer writes test text to
 * a temporary file, and Parse reads project infos with the default encoding. The tests check that
 * the sample round-trips and splits into two normal projects, that the round-trip helpers throw
 * with the parser's or the writer's reason, and that malformed files fail with a line number while
 * short rows are padded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Da;
using Microsoft.FSharp.Core;
using Primavera;
using Xunit;

namespace Da.Tests
{
    public class XerTests
    {
        internal static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "data", "sample.xer");

        internal static string TempXer(string text)
        {
            string path = Path.GetTempFileName();
            // Test texts use | for the tab separator, so a value containing | cannot be written
            // this way.
            File.WriteAllText(path, text.Replace("|", "\t"));
            return path;
        }

        internal static FSharpResult<ProjectInfos, string> Parse(string path)
        {
            return XerParser.ParseProjectInfos(FSharpValueOption<System.Text.Encoding>.ValueNone, path);
        }

        [Fact]
        public void SampleRoundTripsWithItsTwoNormalProjects()
        {
            BasicTests.testThatXerProjectsRoundTrip(Sample);

            var projects = Parse(Sample).ResultValue.normalProjects;
            Assert.Equal(new[] { "100", "200" }, projects.Select(p => p.XerId));
            var alpha = projects[0];
            // The header keeps its ERMHDR line, with a tab before the next value.
            Assert.StartsWith("ERMHDR\t19.12", alpha.Header);
            // CURRTYPE has no proj_id; the others keep only ALPHA's rows, read in the Windows code page.
            Assert.Equal(new[] { "PROJECT", "TASK", "TASKPRED" }, alpha.Tables.Select(t => t.name));
            // Column 2 of a TASK row holds the activity id.
            Assert.Equal(new[] { "A1000", "A1010", "A1020" }, alpha.Tables[1].rows.Select(r => r[2]));
            Assert.Equal("Design – phase 1", alpha.Tables[1].rows[0][3]);
            Assert.Equal(3, alpha.Tables[2].rows.Count);
        }

        [Fact]
        public void RoundTripOfAFileThatIsNotXerThrowsTheParsersReason()
        {
            string path = TempXer("name,date\nA,2026-01-05\n");
            var e = Assert.Throws<Exception>(() => BasicTests.testThatXerProjectsRoundTrip(path));
            Assert.Contains("line 1: the file doesn't start with ERMHDR", e.Message);
        }

        [Fact]
        public void RoundTripNamesAProjectThatDoesNotSurviveRewriting()
        {
            var projects = Parse(Sample).ResultValue.normalProjects;
            var task = projects[0].Tables[1];
            // The tab inside one value makes the rewritten row split into 7 values for the table's
            // 6 fields.
            var broken = new List<string[]>(task.rows) { new[] { "1009", "100", "A1090", "two\tvalues", "", "" } };
            // The index initializer replaces TASK in a copy of the table list, leaving the parsed
            // project untouched.
            var tables = new List<XerTable>(projects[0].Tables) { [1] = new XerTable("TASK", task.fields, broken) };

            var e = Assert.Throws<Exception>(() => BasicTests.testThatProjectInfoRoundTrips(new ProjectInfo(projects[0].Header, "100", tables)));
            Assert.Contains("7 values for the 6 fields of table TASK", e.Message);
            // The tables hold only project 100, so asking to rewrite project 999 finds nothing.
            e = Assert.Throws<Exception>(() => BasicTests.testThatProjectInfoRoundTrips(new ProjectInfo(projects[0].Header, "999", projects[0].Tables)));
            Assert.Contains("project 999 is missing", e.Message);
        }

        [Fact]
        public void ParserRejectsMalformedFilesAndPadsShortRows()
        {
            // A minimal PROJECT table whose row ends in an empty orig_proj_id; each case puts its
            // fault before or after it, and lines are counted from 1 at ERMHDR.
            const string project = "%T|PROJECT\n%F|proj_id|orig_proj_id\n%R|1|\n";
            var cases = new (string, string)[]
            {
                ("ERMHDR\n%F|a\n" + project, "line 2: %F outside a table"),
                ("ERMHDR\n%R|1\n" + project, "line 2: %R outside a table"),
                ("ERMHDR\n%T|X\n%R|1\n" + project, "line 3: %R before the %F of table X"),
                ("ERMHDR\n" + project + "%R|2||3\n", "line 5: 3 values for the 2 fields of table PROJECT"),
                ("ERMHDR\n%T|X\n%F|a\n%E\n", "no PROJECT table"),
            };
            foreach (var (text, reason) in cases)
            {
                var result = Parse(TempXer(text));
                Assert.True(result.IsError, reason);
                Assert.Contains(reason, result.ErrorValue);
            }

            // A missing file gives an error result rather than an exception.
            Assert.Contains("couldn't read", Parse(Path.Combine(Path.GetTempPath(), "no-such-file.xer")).ErrorValue);

            // The row gives one value for three fields, and the parser fills the rest with empty
            // strings.
            var padded = Parse(TempXer("ERMHDR\n%T|PROJECT\n%F|proj_id|orig_proj_id|proj_short_name\n%R|1\n%E\n")).ResultValue;
            Assert.Equal(new[] { "1", "", "" }, padded.normalProjects[0].Tables[0].rows[0]);
        }
    }
}
