using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The app as a user runs it: the player program with typed commands, beside the stand-in servers
/// on the fixture folders, all inside the network namespace that the test command made.
/// </summary>
public sealed class App : IDisposable
{
  public static readonly string Root = FindRoot();
  static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));

  Process servers;
  readonly string serverArgs;
  readonly bool companion;
  readonly Process player;
  readonly BlockingCollection<string> lines = new BlockingCollection<string>();
  readonly StringBuilder log = new StringBuilder();
  readonly StringBuilder serverLog = new StringBuilder();
  public readonly string Data;
  readonly bool cloud;

  /// <param name="data">A data folder to reuse; a new one by default.</param>
  /// <param name="discovery">The ways the companion answers discovery: broadcast, ssdp, both or none.</param>
  /// <param name="cloudFixture">The fixture folder (or any folder's full path) that the cloud stand-in serves.</param>
  /// <param name="companionFixture">The same for the companion stand-in.</param>
  public App(string playerArgs = "", bool companion = true, bool cloud = true, string data = null, string discovery = "broadcast,ssdp", string cloudFixture = "cloud", string companionFixture = "companion")
  {
    Data = data ?? Directory.CreateTempSubdirectory("reader-data").FullName;
    this.cloud = cloud;
    this.companion = companion;
    serverArgs = (companion ? $"--companion \"{Fixture(companionFixture)}\" --discovery {discovery} " : "") + (cloud ? $"--cloud \"{Fixture(cloudFixture)}\"" : "");
    if (serverArgs != "") StartServers();
    player = Start(Path.Combine(Root, "player/bin", Configuration, "net10.0/Player.dll"), $"--data \"{Data}\" {playerArgs}");
    player.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
    player.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
    player.BeginOutputReadLine();
    player.BeginErrorReadLine();
  }

  public static string Fixture(string name) => Path.Combine(Root, "tests/data", name);

  /// <summary>What the app has written to its log so far.</summary>
  public string Log { get { lock (log) return log.ToString(); } }

  /// <summary>What the stand-in servers have logged so far: a line a request.</summary>
  public string ServerLog { get { lock (serverLog) return serverLog.ToString(); } }

  public void Send(params string[] commands)
  {
    foreach (var command in commands) player.StandardInput.WriteLine(command);
    player.StandardInput.Flush();
  }

  /// <summary>What the screen shows once the commands sent before have run.</summary>
  public string Screen()
  {
    Assert.False(player.HasExited, "The player has stopped:\n" + Log);
    Send("show");
    var screen = new StringBuilder();
    string line;
    while (lines.TryTake(out line, TimeSpan.FromSeconds(30)) && !line.StartsWith("--- screen")) { }
    while (lines.TryTake(out line, TimeSpan.FromSeconds(30)) && line != "---") screen.AppendLine(line);
    return screen.ToString();
  }

  /// <summary>Looks at the screen until it holds the text; fails after the timeout.</summary>
  public string WaitFor(string text, double seconds = 20) => WaitUntil(screen => screen.Contains(text), text, seconds);

  /// <summary>Looks at the screen until a line matches the pattern.</summary>
  public string WaitForMatch(string pattern) => WaitUntil(screen => Regex.IsMatch(screen, pattern, RegexOptions.Multiline), pattern, 20);

  public string WaitUntil(Func<string, bool> shows, string what, double seconds = 20)
  {
    var watch = Stopwatch.StartNew();
    string screen;
    while (!shows(screen = Screen()))
    {
      if (watch.Elapsed.TotalSeconds > seconds) Assert.Fail($"Not on screen: {what}\n{screen}\nLog:\n{Log}");
      Send("wait 0.2");
    }
    return screen;
  }

  /// <summary>A new data folder whose saved data file holds the JSON, as a previous session left it.</summary>
  public static string SavedData(string json)
  {
    var data = Directory.CreateTempSubdirectory("reader-data").FullName;
    File.WriteAllText(Path.Combine(data, "norvinex.json"), json);
    return data;
  }

  /// <summary>Dismisses the onboarding screen and opens an app from the home menu: Books or Comics.</summary>
  public void OpenApp(string entry)
  {
    WaitFor("Onboarding");
    Send("button A");
    if (entry == "Comics") Send("key RightArrow");
    Send("key Space");
    WaitFor(entry == "Comics" ? "Comic Menu" : "Book Menu");
    // Without the cloud the app goes offline when its request fails, and that gives the tab bar the focus.
    if (!cloud) WaitFor("Offline Mode");
  }

  /// <summary>Moves along the tab bar, which has the focus when an app opens, and picks the tab.</summary>
  public string OpenTab(int steps, string shows)
  {
    for (var i = 0; i < steps; i++) Send("key RightArrow");
    Send("key Space");
    return WaitFor(shows);
  }

  /// <summary>Opens the fixture's book from its folder in My Books; returns the screen once it shows.</summary>
  public string OpenLittleBook()
  {
    OpenApp("Books");
    OpenTab(1, "Books</size>");
    Send("key Space");
    WaitFor("Little Book");
    Send("key Space");
    return WaitFor("Chapter Three: Home");
  }

  public void StartServers()
  {
    servers = Start(Path.Combine(Root, "stubs/Servers/bin", Configuration, "net10.0/StandInServers.dll"), serverArgs);
    var started = 0;
    while (started < (companion ? 1 : 0) + (cloud ? 1 : 0) && servers.StandardOutput.ReadLine() != null) started++;
    servers.ErrorDataReceived += (_, e) => { lock (serverLog) serverLog.AppendLine(e.Data); };
    servers.BeginErrorReadLine();
  }

  public void StopServers()
  {
    servers.Kill(true);
    servers.WaitForExit();
  }

  /// <summary>Ends the input, so the app quits as at the end of a session.</summary>
  public void Quit()
  {
    player.StandardInput.Close();
    player.WaitForExit(20000);
  }

  public void Dispose()
  {
    foreach (var process in new[] { player, servers })
    {
      if (process != null && !process.HasExited) process.Kill(true);
      process?.WaitForExit();
    }
  }

  static Process Start(string dll, string args)
  {
    var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
    {
      RedirectStandardInput = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      UseShellExecute = false
    };
    return Process.Start(info);
  }

  static string FindRoot()
  {
    var dir = new DirectoryInfo(AppContext.BaseDirectory);
    while (!File.Exists(Path.Combine(dir.FullName, "Reader.csproj"))) dir = dir.Parent;
    return dir.FullName;
  }
}
