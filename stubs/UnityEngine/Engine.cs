// Stand-in for the Unity engine's player loop: lifecycle messages in Unity's order, coroutines,
// Invoke, deferred Destroy, and a main-thread SynchronizationContext. The program that hosts the
// app (the player) configures it, builds the scene between BeginScene and LoadScene, and calls Frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
  public static class Engine
  {
    internal sealed class Invocation
    {
      public MonoBehaviour target;
      public string method;
      public float time;
      public Invocation(MonoBehaviour target, string method, float time) { this.target = target; this.method = method; this.time = time; }
    }

    /// <summary>
    /// Only Post is overridden, so Send runs its callback at once on the calling thread, unlike
    /// Unity's context, which queues work sent from another thread for the main thread and waits
    /// for it.
    /// </summary>
    sealed class MainThreadContext : SynchronizationContext
    {
      public readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
      public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
    }

    internal static readonly List<GameObject> roots = new List<GameObject>();
    internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
    internal static readonly List<Invocation> invokes = new List<Invocation>();
    static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
    static readonly List<Object> pendingDestroy = new List<Object>();
    static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
    static readonly MainThreadContext context = new MainThreadContext();
    static readonly Stopwatch clock = Stopwatch.StartNew();

    /// <summary>While true, objects and components are only recorded; LoadScene wakes them.</summary>
    public static bool loading;
    public static int frameCount;
    /// <summary>
    /// Fixed to a "reader" folder under the local application data folder, unlike Unity, which
    /// builds this path from the project's company and product names.
    /// </summary>
    public static string persistentDataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "reader");
    public static string resourcesPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources");
    public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
    public static bool isEditor;
    /// <summary>
    /// A fixed value here, while Unity reads the version from the project's player settings.
    /// </summary>
    public static string version = "1.0";

    public static IReadOnlyList<GameObject> Roots => roots;

    /// <summary>Makes this thread the main thread: async continuations come back to it in Frame.</summary>
    public static void BeginScene()
    {
      SynchronizationContext.SetSynchronizationContext(context);
      loading = true;
    }

    /// <summary>Awake and OnEnable for every active object in hierarchy order; Start follows in the first frame.</summary>
    public static void LoadScene()
    {
      loading = false;
      foreach (var root in roots.ToArray())
      {
        if (root.activeInHierarchy) Activate(root);
      }
    }

    /// <summary>Runs a callback on the main thread during the next frame.</summary>
    public static void Post(Action action) => context.Post(_ => action(), null);

    /// <summary>One frame: posted work, Start, Update, coroutines, Invoke, LateUpdate, then destruction.</summary>
    public static void Frame()
    {
      var now = (float)clock.Elapsed.TotalSeconds;
      Time.deltaTime = Math.Min(now - Time.time, 0.3333f);
      // Time.time follows the clock here even when deltaTime is capped, unlike Unity, where
      // Time.time grows only by the capped deltaTime, so after a long frame it falls behind real
      // time.
      Time.time = now;
      frameCount++;
      Input.NextFrame();
      OVRInput.NextFrame();

      while (context.queue.TryDequeue(out var work))
      {
        try { work.Item1(work.Item2); } catch (Exception e) { Debug.LogException(e); }
      }

      RunStarts();
      foreach (var behaviour in Running())
      {
        if (behaviour && behaviour.isActiveAndEnabled) Send(behaviour, "Update");
      }

      foreach (var coroutine in coroutines.ToArray())
      {
        if (!coroutine.done && coroutine.Ready()) Step(coroutine);
      }
      coroutines.RemoveAll(c => c.done);

      foreach (var invocation in invokes.Where(i => i.time <= Time.time).ToArray())
      {
        invokes.Remove(invocation);
        if (invocation.target && invocation.target.gameObject.activeInHierarchy) Call(invocation.target, invocation.method);
      }

      foreach (var behaviour in Running())
      {
        if (behaviour && behaviour.isActiveAndEnabled) Send(behaviour, "LateUpdate");
      }

      foreach (var obj in pendingDestroy.ToArray()) DestroyNow(obj);
      pendingDestroy.Clear();
    }

    /// <summary>Sends a message such as OnApplicationPause to every running behaviour.</summary>
    public static void Broadcast(string message, params object[] args)
    {
      foreach (var behaviour in Running()) Send(behaviour, message, args);
    }

    static List<MonoBehaviour> Running()
    {
      var list = new List<MonoBehaviour>();
      foreach (var root in roots.ToArray()) Collect(root, list);
      return list;
    }

    static void Collect(GameObject go, List<MonoBehaviour> list)
    {
      if (!go.activeInHierarchy) return;
      list.AddRange(go.components.OfType<MonoBehaviour>().Where(b => b.enabled && b.started));
      foreach (Transform child in go.transform) Collect(child.gameObject, list);
    }

    static void RunStarts()
    {
      for (var i = 0; i < pendingStart.Count; i++)
      {
        var behaviour = pendingStart[i];
        if (behaviour.started || !behaviour || !behaviour.isActiveAndEnabled) continue;
        behaviour.started = true;
        Send(behaviour, "Start");
      }
      pendingStart.Clear();
    }

    internal static void Activate(GameObject go)
    {
      foreach (var component in go.components.ToArray())
      {
        if (!go.activeInHierarchy) return;
        Awaken(component);
      }
      foreach (Transform child in go.transform)
      {
        if (child.gameObject.activeSelf && go.activeInHierarchy) Activate(child.gameObject);
      }
    }

    internal static void Awaken(Component component)
    {
      if (!(component is MonoBehaviour behaviour)) return;
      if (!behaviour.awoken)
      {
        behaviour.awoken = true;
        Send(behaviour, "Awake");
      }
      if (behaviour.enabled && behaviour.gameObject.activeInHierarchy) Enable(behaviour);
    }

    internal static void Enable(MonoBehaviour behaviour)
    {
      Send(behaviour, "OnEnable");
      if (!behaviour.started && !pendingStart.Contains(behaviour)) pendingStart.Add(behaviour);
    }

    /// <summary>OnDisable down the hierarchy; the objects' coroutines stop, as in Unity.</summary>
    internal static void Deactivate(GameObject go)
    {
      foreach (Transform child in go.transform)
      {
        if (child.gameObject.activeSelf) Deactivate(child.gameObject);
      }
      foreach (var behaviour in go.components.OfType<MonoBehaviour>().ToArray())
      {
        if (behaviour.awoken && behaviour.enabled) Send(behaviour, "OnDisable");
      }
      StopCoroutines(c => c.owner.gameObject == go);
    }

    internal static void Destroy(Object obj, bool immediate)
    {
      if (obj is null) return;
      if (immediate) DestroyNow(obj);
      else if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
    }

    static void DestroyNow(Object obj)
    {
      if (obj.destroyed) return;
      if (obj is GameObject go)
      {
        if (go.activeInHierarchy) Deactivate(go);
        foreach (Transform child in go.transform) DestroyNow(child.gameObject);
        foreach (var behaviour in go.components.OfType<MonoBehaviour>().ToArray()) DestroyNow(behaviour);
        if (go.transform.parent != null) go.transform.SetParent(null, false);
        roots.Remove(go);
      }
      else if (obj is Component component && component.gameObject != null)
      {
        if (component is MonoBehaviour behaviour)
        {
          if (behaviour.awoken && behaviour.enabled && component.gameObject.activeInHierarchy) Send(behaviour, "OnDisable");
          if (behaviour.awoken) Send(behaviour, "OnDestroy");
          StopCoroutines(c => c.owner == behaviour);
        }
        component.gameObject.components.Remove(component);
      }
      obj.destroyed = true;
    }

    internal static MethodInfo FindMethod(Type type, string name)
    {
      if (methods.TryGetValue((type, name), out var found)) return found;
      for (var t = type; t != null && found == null; t = t.BaseType)
      {
        found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
          .FirstOrDefault(m => m.Name == name);
      }
      return methods[(type, name)] = found;
    }

    /// <summary>Calls a message method if the behaviour has one; an exception is logged, as Unity does.</summary>
    internal static void Send(MonoBehaviour behaviour, string message, params object[] args)
    {
      var method = FindMethod(behaviour.GetType(), message);
      if (method == null) return;
      try
      {
        var result = method.Invoke(behaviour, method.GetParameters().Length == 0 ? null : args);
        if (result is IEnumerator routine) StartCoroutine(behaviour, routine);
      }
      catch (TargetInvocationException e)
      {
        Debug.LogException(e.InnerException, behaviour);
      }
    }

    static void Call(MonoBehaviour behaviour, string method)
    {
      if (FindMethod(behaviour.GetType(), method) == null) Debug.LogError("Trying to Invoke method: " + behaviour.GetType().Name + "." + method + " couldn't be called.");
      else Send(behaviour, method);
    }

    /// <summary>Runs the routine to its first yield at once; an inactive object starts none.</summary>
    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
      if (!owner.gameObject.activeInHierarchy)
      {
        Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
        return null;
      }
      var coroutine = new Coroutine { owner = owner };
      coroutine.stack.Push(routine);
      coroutines.Add(coroutine);
      Step(coroutine);
      return coroutine;
    }

    internal static void StopCoroutines(Func<Coroutine, bool> match)
    {
      foreach (var coroutine in coroutines.Where(match).ToArray()) coroutine.done = true;
    }

    static void Step(Coroutine coroutine)
    {
      coroutine.waitingOn = null;
      while (!coroutine.done)
      {
        var top = coroutine.stack.Peek();
        bool moved;
        try
        {
          moved = top.MoveNext();
        }
        catch (Exception e)
        {
          Debug.LogException(e, coroutine.owner);
          coroutine.done = true;
          return;
        }
        if (coroutine.done) return;
        if (!moved)
        {
          coroutine.stack.Pop();
          if (coroutine.stack.Count == 0) coroutine.done = true;
          continue;
        }
        var current = top.Current;
        if (current is IEnumerator nested)
        {
          coroutine.stack.Push(nested);
          continue;
        }
        if (current is Coroutine other && other.done) continue;
        coroutine.yieldFrame = frameCount;
        coroutine.waitingOn = current;
        coroutine.resumeAt = current is WaitForSeconds wait ? Time.time + wait.seconds : 0;
        return;
      }
    }
  }

  public sealed class Coroutine : YieldInstruction
  {
    internal MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
    internal object waitingOn;
    internal float resumeAt;
    internal int yieldFrame;
    internal bool done;

    internal bool Ready()
    {
      if (Engine.frameCount <= yieldFrame) return false;
      switch (waitingOn)
      {
        case Coroutine other: return other.done;
        case AsyncOperation operation: return operation.isDone;
        case WaitForSeconds _: return Time.time >= resumeAt;
        default: return true;
      }
    }
  }

  public class YieldInstruction { }

  public sealed class WaitForSeconds : YieldInstruction
  {
    internal float seconds;
    public WaitForSeconds(float seconds) { this.seconds = seconds; }
  }

  /// <summary>
  /// Only isDone is kept, without the progress value, priority and completed event of Unity's
  /// AsyncOperation.
  /// </summary>
  public class AsyncOperation : YieldInstruction
  {
    volatile bool done;
    public bool isDone { get => done; internal set => done = value; }
  }
}
