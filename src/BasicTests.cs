/*
 * Parses the project infos of an XER file, throws with the parser's error text if parsing fails,
 * and runs the round-trip check on each of the normal projects.
 */
using System;
using Microsoft.FSharp.Core;
using Primavera;

namespace Da
{
    public static partial class BasicTests
    {
        public static void testThatXerProjectsRoundTrip(string xerFile)
        {
            // ValueNone passes no encoding, so the parser makes the encoding choice.
            var parseResult = XerParser.ParseProjectInfos(FSharpValueOption<System.Text.Encoding>.ValueNone, xerFile);
            if (parseResult.IsError)
            {
                throw new Exception($"couldn't parse project infos: {parseResult.ErrorValue}");
            }

            var projInfos = parseResult.ResultValue;

            foreach (var projInfo in projInfos.normalProjects)
            {
                testThatProjectInfoRoundTrips(projInfo);
            }
        }
    }
}
