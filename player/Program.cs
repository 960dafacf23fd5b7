// The player: does the engine's part for the app's scripts. It builds the scene, runs frames at
// 60 a second and takes typed input on stdin, one command a line (see README).
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Keeps two pieces of state between commands: busyFrame, which input commands set through Held,
/// and pointed, the object the point command last entered.
/// </summary>
public static class Program
{
  /// <summary>
  /// One frame is about 0.0167 s. It sets the pace of the main loop and is the unit that Run's
  /// Frames helper divides by to turn seconds into frames.
  /// </summary>
  const float FrameSeconds = 1f / 60f;

  public static int Main(string[] args)
  {
    var settings = new Settings();
    for (var i = 0; i < args.Length; i++)
    {
      switch (args[i])
      {
        case "--2d": settings.editor2D = true; break;
        case "--production": settings.production = true; break;
        case "--demo": settings.demo = true; break;
        case "--debug-log": settings.debugLog = true; break;
        case "--data": settings.dataPath = args[++i]; break;
        case "--cdn": settings.cdnUrl = args[++i]; break;
        // Any unknown argument prints the usage and exits with 2 before any engine state is set.
        default:
          Console.Error.WriteLine("usage: Player [--2d] [--production] [--demo] [--debug-log] [--data DIR] [--cdn URL]");
          return 2;
      }
    }

    Engine.platform = settings.editor2D ? RuntimePlatform.LinuxEditor : RuntimePlatform.Android;
    Engine.isEditor = settings.editor2D;
    // A relative --data folder, "data" by default, is resolved against the current directory and
    // created if it is missing.
    Engine.persistentDataPath = Path.GetFullPath(settings.dataPath);
    Directory.CreateDirectory(Engine.persistentDataPath);
    ComicConstants.S3_URL = settings.cdnUrl;

    // Scene.Build runs between Engine.BeginScene and Engine.LoadScene.
    Engine.BeginScene();
    Scene.Build(settings);
    Engine.LoadScene();

    var commands = new BlockingCollection<string>();
    // Stdin is read on its own thread so that a blocking ReadLine never stops frames from running.
    // CompleteAdding at end of input lets the loop finish once every queued line has been taken.
    // Being a background thread, the reader does not keep the process alive after Main returns.
    new Thread(() =>
    {
      string line;
      while ((line = Console.In.ReadLine()) != null) commands.Add(line);
      commands.CompleteAdding();
    }) { IsBackground = true }.Start();

    // next is an absolute deadline that moves forward by one frame each pass. A frame that
    // overruns gives a negative wait and no sleep, so later frames run back to back until the loop
    // has caught up.
    var next = DateTime.UtcNow;
    var busyUntil = 0f;
    while (true)
    {
      next = next.AddSeconds(FrameSeconds);
      var wait = next - DateTime.UtcNow;
      if (wait > TimeSpan.Zero) Thread.Sleep(wait);
      Engine.Frame();
      // A command is taken only when both holds have passed. For example, "wait 0.5" at Time.time
      // 2.0 sets busyUntil to 2.5, and frames run with no command until Time.time reaches 2.5.
      if (Time.time < busyUntil || Engine.frameCount < busyFrame) continue;
      if (commands.IsCompleted) break;
      // TryTake does not block, so at most one command starts per frame.
      if (!commands.TryTake(out var command)) continue;
      try
      {
        busyUntil = Time.time + Run(command.Trim());
      }
      catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
      {
        // A missing argument ("key" alone gives IndexOutOfRangeException), a bad number
        // (FormatException) or an unknown name (ArgumentException) is reported with a "?" prefix
        // and the loop goes on. Any other exception ends Main.
        Console.Error.WriteLine("? " + command + " (" + e.Message + ")");
      }
    }
    Engine.Broadcast("OnApplicationQuit");
    return 0;
  }

  /// <summary>
  /// Frame number below which no command is taken.
  /// </summary>
  static int busyFrame;

  /// <summary>Input held from the next frame for the given frames keeps the next command back until a frame has run with it released.</summary>
  static float Held(int frames)
  {
    // With frameCount at 10 and 3 frames, busyFrame becomes 14. Returning 0 leaves busyUntil at
    // the current time, so only the frame count holds the next command.
    busyFrame = Engine.frameCount + frames + 1;
    return 0;
  }

  /// <summary>Carries out one command; returns the seconds of frames it takes (input is counted in frames instead).</summary>
  static float Run(string command)
  {
    // Empty entries are removed, so repeated spaces between words do no harm.
    var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#")) return 0;
    // A missing argument counts as 0. Numbers are parsed in the invariant culture, so "0.5" works
    // under any locale.
    float Seconds(int index) => words.Length > index ? float.Parse(words[index], CultureInfo.InvariantCulture) : 0f;
    // Seconds are rounded up to whole frames, with at least 1. For example, 1 s gives 60 frames,
    // while 0.01 s or a missing time gives 1.
    int Frames(float seconds) => Math.Max(1, (int)Math.Ceiling(seconds / FrameSeconds));
    switch (words[0])
    {
      case "key":
        // "key A+LeftShift 0.5" holds each KeyCode named for the same number of frames. Names are
        // parsed case-sensitively.
        foreach (var key in words[1].Split('+')) Input.Hold(Enum.Parse<KeyCode>(key), Frames(Seconds(2)));
        return Held(Frames(Seconds(2)));
      case "button":
        foreach (var button in words[1].Split('+'))
        {
          // A name is accepted if it names either an OVRInput.Button or an OVRInput.RawButton.
          // Hold is then given the name as text.
          if (!Enum.TryParse<OVRInput.Button>(button, out _) && !Enum.TryParse<OVRInput.RawButton>(button, out _)) throw new ArgumentException("no such button");
          OVRInput.Hold(button, Frames(Seconds(2)));
        }
        return Held(Frames(Seconds(2)));
      case "stick":
        // The arguments are the stick's x, then y, then the duration in seconds, as in "stick 0 1
        // 0.5".
        OVRInput.HoldRightStick(Seconds(1), Seconds(2), Frames(Seconds(3)));
        return Held(Frames(Seconds(3)));
      case "wait":
        return Seconds(1);
      case "mount":
      case "unmount":
        OVRManager.SetMounted(words[0] == "mount");
        return 0;
      case "pause":
      case "resume":
        Engine.Broadcast("OnApplicationPause", words[0] == "pause");
        return 0;
      case "point":
        // "point " is 6 characters, so the rest of the trimmed command is the object name and may
        // contain spaces ("point Home Menu"). A bare "point" throws ArgumentOutOfRangeException,
        // which Main reports as an ArgumentException.
        Point(command.Substring(6).Trim());
        return 0;
      case "show":
        Console.Out.Write(Show.Screen());
        Console.Out.Flush();
        return 0;
      case "quit":
        Engine.Broadcast("OnApplicationQuit");
        Environment.Exit(0);
        return 0;
      default:
        throw new ArgumentException("unknown command");
    }
  }

  static GameObject pointed;

  /// <summary>The event system's part: the pointer leaves what it was over and enters the named object.</summary>
  static void Point(string name)
  {
    var exit = new PointerEventData();
    // Exit handlers get an event that carries no raycast data.
    if (pointed) foreach (var handler in pointed.GetComponents<IPointerExitHandler>()) handler.OnPointerExit(exit);
    // If no object has the name, pointed becomes null. The pointer is then over nothing, and the
    // next Point sends no exit. Pointing at the same object again sends an exit and then a fresh
    // enter.
    pointed = GameObject.Find(name);
    if (!pointed) return;
    var enter = new PointerEventData { pointerCurrentRaycast = new RaycastResult { gameObject = pointed } };
    foreach (var handler in pointed.GetComponents<IPointerEnterHandler>()) handler.OnPointerEnter(enter);
  }
}
