/*
 * Runs the library over the XER files named on the command line. Each file must first pass the
 * round-trip check. Then all files together are built into one pool, whose projects are printed
 * with their successors and cross-project links, followed by the pool's three counters.
 */
using System;
using System.Text;
using Da;
using Microsoft.FSharp.Core;

// The library's one short example: checks that the projects of each XER file survive rewriting,
// then builds the pool of all their projects and shows how they link up.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- FILE.xer ...");
    // Exit code 2 marks a usage error, 1 a failed file or pool build, and 0 success.
    return 2;
}

foreach (string xerFile in args)
{
    try
    {
        // A failure arrives as an exception, and the first failing file ends the run before any
        // pool is built.
        BasicTests.testThatXerProjectsRoundTrip(xerFile);
        Console.WriteLine($"{xerFile}: its projects round-trip");
    }
    catch (Exception e)
    {
        Console.Error.WriteLine($"{xerFile}: {e.Message}");
        return 1;
    }
}

// ValueNone passes no encoding. Every file goes into one call, so activity ids and successors can
// span files.
var built = ExternalsProject.buildPool(FSharpValueOption<Encoding>.ValueNone, args);
if (built.IsError)
{
    Console.Error.WriteLine(built.ErrorValue);
    return 1;
}

// Minutes count from Monday 2000-01-03 00:00.
string Date(int minute) => new DateTime(2000, 1, 3).AddMinutes(minute).ToString("yyyy-MM-dd HH:mm");

var pool = built.ResultValue;
foreach (var project in pool.Projects)
{
    string successor = project.Successor.IsSome
        ? $"pool project {project.Successor.Value.Item.PoolId}, similarity {project.SuccessorSimilarity:0.###}"
        : "none";
    Console.WriteLine($"pool project {project.PoolId}: XER project {project.Project.XerId}, data date {project.DataDate:yyyy-MM-dd HH:mm}, successor {successor}");
    foreach (var external in project.Externals)
    {
        foreach (var (link, info) in external.Relationships)
        {
            Console.WriteLine($"  {link.RelType} with XER project {external.Project.XerId} (pool project {external.PoolId.Value}): "
                + $"activity {link.Predecessor} ({Date(info.PredecessorDate)}) to activity {link.Successor} ({Date(info.SuccessorDate)})");
        }
    }
}

Console.WriteLine($"successors found: {pool.ProbeSuccesses}, buckets skipped: {pool.TotalSkippedBuckets}, candidates pruned: {pool.Prunes}");
return 0;
