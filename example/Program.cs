// The agent's part: starts the Cpu Collector and answers the collection requests typed on standard
// input, one "<Datatype> [ItemId]" a line.
// Usage: dotnet run --project example -- [platform file]
using Google.Protobuf;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.CommonPlatformServices;
using Torritix.TechHub.Sdk.Common.Identifiers;

var agent = new Agent();
if (args.Length > 0) agent.Plugins.Register(new CommonPlatformServices(args[0]));
var plugin = new CpuCollector(agent);
plugin.OnStart();

var formatter = new JsonFormatter(JsonFormatter.Settings.Default.WithFormatDefaultValues(true));
string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        var itemId = words.Length > 1 ? new ItemId(words[1]) : ItemId.All;
        foreach (dynamic item in plugin.Collect(words[0], itemId, CancellationToken.None))
            Console.WriteLine($"{item.ItemId} {formatter.Format((IMessage)item.Item)}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{line}: {ex.Message}");
    }
}
