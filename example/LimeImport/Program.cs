// The start: does the host's part and no more. Usage: LimeImport '<settings JSON>'
using CloudCTI.Datasource2;
using System;
using System.Collections.Generic;
using System.Linq;
using ValleTec;

// Opens a datasource from the settings JSON in args[0], prints the field labels as a tab-separated
// header, then prints rows in batches of 100 to standard output, with log and progress lines going
// to standard error. Any exception, including a missing argument, prints only its message and
// exits with 1.
TDatasourceLime datasource = new TDatasourceLime();
datasource.LogEvent += (aLevel, aMessage) => Console.Error.WriteLine(aLevel + ": " + aMessage);
datasource.ProgressInfoEvent += (aStatus, aCount, aTotal) => Console.Error.WriteLine(aStatus + ": " + aCount);
try
{
    datasource.Open(args[0], true);
    Console.WriteLine(String.Join("\t", datasource.Fields.Select(f => f.FieldLabel)));
    bool more = true;
    while (more)
    {
        List<String[]> rows = new List<String[]>();
        // GetNextBatch returns false once nothing remains, but the rows it added on that last call
        // are still printed before the loop ends.
        more = datasource.GetNextBatch(100, rows);
        foreach (String[] row in rows)
        {
            Console.WriteLine(String.Join("\t", row));
        }
    }
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
