using System;
using Da;

// The library's one short example: checks that the projects of each XER file survive rewriting.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- FILE.xer ...");
    return 2;
}

foreach (string xerFile in args)
{
    try
    {
        BasicTests.testThatXerProjectsRoundTrip(xerFile);
        Console.WriteLine($"{xerFile}: its projects round-trip");
    }
    catch (Exception e)
    {
        Console.Error.WriteLine($"{xerFile}: {e.Message}");
        return 1;
    }
}

return 0;
