// Stand-in for the Unity engine's runtime services: time, logging, application facts, keyboard
// input, resources, audio and the attributes the scripts carry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
  public enum RuntimePlatform { LinuxPlayer, LinuxEditor, Android }

  public static class Time
  {
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
  }

  public static class Application
  {
    public static string persistentDataPath => Engine.persistentDataPath;
    public static RuntimePlatform platform => Engine.platform;
    public static bool isEditor => Engine.isEditor;
    public static string version => Engine.version;
    public static bool runInBackground { get; set; }
  }

  /// <summary>Log lines go to standard error, so standard output stays free for the player.</summary>
  public static class Debug
  {
    public static void Log(object message) => Console.Error.WriteLine(message);
    public static void Log(object message, Object context) => Log(message);
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    public static void LogException(Exception exception, Object context) => LogException(exception);
  }

  public enum KeyCode { None, Space, Escape, Delete, UpArrow, DownArrow, LeftArrow, RightArrow, LeftShift, A, D, R, S, W }

  /// <summary>Inputs held for a number of frames, sampled once a frame.</summary>
  internal sealed class Holds<T>
  {
    readonly Dictionary<T, int> frames = new Dictionary<T, int>();
    HashSet<T> previous = new HashSet<T>();
    public HashSet<T> current = new HashSet<T>();

    public void Hold(T input, int count) => frames[input] = count;

    public void NextFrame()
    {
      previous = current;
      current = new HashSet<T>();
      foreach (var input in frames.Keys.ToArray())
      {
        if (frames[input]-- > 0) current.Add(input);
        else frames.Remove(input);
      }
    }

    public bool Get(T input) => current.Contains(input);
    public bool GetDown(T input) => current.Contains(input) && !previous.Contains(input);
  }

  /// <summary>Keyboard and mouse state, fed by the host through Hold and sampled once a frame.</summary>
  public static class Input
  {
    static readonly Holds<KeyCode> keys = new Holds<KeyCode>();

    public static Vector3 mousePosition => Vector3.zero;

    /// <summary>Holds a key for the given number of frames, starting with the next one.</summary>
    public static void Hold(KeyCode key, int frames) => keys.Hold(key, frames);

    internal static void NextFrame() => keys.NextFrame();

    public static bool GetKey(KeyCode key) => keys.Get(key);
    public static bool GetKeyDown(KeyCode key) => keys.GetDown(key);
    public static bool GetMouseButtonDown(int button) => false;
  }

  /// <summary>Assets are the files under Engine.resourcesPath, named by their path without extension.</summary>
  public static class Resources
  {
    public static T Load<T>(string path) where T : Object
    {
      var folder = Path.Combine(Engine.resourcesPath, Path.GetDirectoryName(path) ?? "");
      if (!Directory.Exists(folder)) return null;
      var file = Directory.GetFiles(folder).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(path));
      return file == null ? null : LoadFile<T>(file);
    }

    public static T[] LoadAll<T>(string path) where T : Object
    {
      var folder = Path.Combine(Engine.resourcesPath, path);
      if (!Directory.Exists(folder)) return new T[0];
      return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
        .Select(LoadFile<T>).Where(asset => asset != null).ToArray();
    }

    static T LoadFile<T>(string file) where T : Object
    {
      var name = Path.GetFileNameWithoutExtension(file);
      if (typeof(T) == typeof(AudioClip)) return new AudioClip { name = name } as T;
      var texture = Texture2D.Decode(File.ReadAllBytes(file), name);
      if (typeof(T) == typeof(Sprite)) return new Sprite { name = name, texture = texture } as T;
      return texture as T;
    }

    public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true };
  }

  public class AudioClip : Object { }

  /// <summary>No sound device: the source keeps what it was asked to play.</summary>
  public class AudioSource : Behaviour
  {
    public AudioClip lastPlayed;
    public int playCount;

    public void PlayOneShot(AudioClip clip, float volumeScale)
    {
      lastPlayed = clip;
      playCount++;
    }
  }

  [AttributeUsage(AttributeTargets.Field)]
  public sealed class HeaderAttribute : Attribute
  {
    public HeaderAttribute(string header) { }
  }

  [AttributeUsage(AttributeTargets.Field)]
  public sealed class HideInInspector : Attribute { }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class RequireComponent : Attribute
  {
    public Type m_Type;
    public RequireComponent(Type type) { m_Type = type; }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ExecuteInEditMode : Attribute { }
}
