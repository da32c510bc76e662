/*
 * The start: `dotnet run --project example [-- --morerelics]`, then one command a line on stdin.
 */
using System;
using WeeklyContracts.Example;

const string Help = "Commands: run ID | next | wait S | press LABEL | cancel | click-behind | calendar | stock RESOURCE N | own RELIC | coins | save NAME | load NAME | tavern NAME | api | quit";
using var host = new Host(moreRelics: Array.IndexOf(args, "--morerelics") >= 0);
Console.Write(host.NewLog());
Console.WriteLine(Help);
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    Console.WriteLine(host.Execute(line));
}
