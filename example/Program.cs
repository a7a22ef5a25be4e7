/*
 * Runs the mod in a game host driven from the console. Once one player joins, each line that
 * begins with a slash runs as a command and its status is printed, and every line advances the
 * host one tick until input ends.
 */
using System.Reflection;
using Vintagestory.API.Server;
using Vintagestory.Host;

string modFolder = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;
string dataPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "coinage-example");

var host = new GameHost(modFolder, dataPath);
host.Logged += Console.WriteLine;
host.Start();
host.JoinPlayer("Player", Privilege.controlserver, Privilege.chat);

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.StartsWith('/'))
    {
        var result = host.RunCommand(line);
        Console.WriteLine($"{result.Status}: {result.StatusMessage}");
    }
    host.Tick();
}

host.Stop();
