// Entry point of the stand-in servers: starts the desktop companion and/or the cloud API + CDN
// stand-ins on the folders given, then runs until killed.
var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
string[] known = ["--companion", "--companion-port", "--discovery", "--cloud", "--cloud-port"];
if (args.Length % 2 != 0 || options.Keys.Except(known).Any() || !options.Keys.Any(k => k is "--companion" or "--cloud"))
{
    Console.Error.WriteLine("usage: StandInServers [--companion DIR] [--companion-port N] [--discovery broadcast,ssdp] [--cloud DIR] [--cloud-port N]");
    return 2;
}
foreach (var (key, dir) in options.Where(o => o.Key is "--companion" or "--cloud" && !Directory.Exists(o.Value)))
{
    Console.Error.WriteLine($"{key}: no such folder: {dir}");
    return 2;
}
int Port(string key, int fallback) => options.TryGetValue(key, out var text) ? int.Parse(text) : fallback;

if (options.TryGetValue("--companion", out var companionDir)) new Companion(companionDir, Port("--companion-port", 15158), options.GetValueOrDefault("--discovery", "broadcast,ssdp"));
if (options.TryGetValue("--cloud", out var cloudDir)) new Cloud(cloudDir, Port("--cloud-port", 51934));
Thread.Sleep(Timeout.Infinite);
return 0;
