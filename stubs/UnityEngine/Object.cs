// Stand-in for the Unity engine's object model: objects, game objects, components and transforms.
// Lifecycle messages and coroutines are driven by Engine (Engine.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
  public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

  public class Object
  {
    string objectName = "";
    internal bool destroyed;

    public virtual string name { get => objectName; set => objectName = value; }
    public HideFlags hideFlags;

    /// <summary>Like Unity, a destroyed object compares equal to null.</summary>
    public static bool operator ==(Object a, Object b)
    {
      var aNull = a is null || a.destroyed;
      var bNull = b is null || b.destroyed;
      if (aNull || bNull) return aNull && bNull;
      return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

    public override string ToString() => name;

    public static void Destroy(Object obj) => Engine.Destroy(obj, false);

    /// <summary>
    /// The allowDestroyingAssets argument is ignored here; Unity refuses to destroy an asset unless
    /// it is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Engine.Destroy(obj, true);

    /// <summary>
    /// Copies the original's whole hierarchy under parent, keeping local positions; references
    /// between the copied objects are pointed at the copies.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
      // Only components and game objects can be copied here, since any other original leaves
      // source null; Unity's Instantiate also copies other objects, such as materials.
      var source = original is Component c ? c.gameObject : original as GameObject;
      var map = new Dictionary<Object, Object>();
      var wasLoading = Engine.loading;
      Engine.loading = true;
      var copy = CloneHierarchy(source, map);
      copy.name = source.name + "(Clone)";
      foreach (var clone in map.Values.OfType<Component>())
      {
        for (var type = clone.GetType(); type != typeof(Component); type = type.BaseType)
        {
          foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
          {
            if (field.GetValue(clone) is Object value && map.TryGetValue(value, out var mapped)) field.SetValue(clone, mapped);
          }
        }
      }
      copy.transform.SetParent(parent, false);
      Engine.loading = wasLoading;
      if (!wasLoading && copy.activeInHierarchy) Engine.Activate(copy);
      return (T)map[original];
    }

    static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
    {
      var copy = new GameObject(source.name);
      map[source] = copy;
      map[source.transform] = copy.transform;
      copy.SetActive(source.activeSelf);
      copy.layer = source.layer;
      copy.transform.localPosition = source.transform.localPosition;
      copy.transform.localRotation = source.transform.localRotation;
      copy.transform.localScale = source.transform.localScale;
      ((RectTransform)copy.transform).sizeDelta = ((RectTransform)source.transform).sizeDelta;
      foreach (var component in source.components.Skip(1))
      {
        // MemberwiseClone copies every field, including private fields that are not serialized,
        // and the clone shares any list or array with the original; Unity's Instantiate copies
        // only serialized fields and gives the copy its own arrays and lists.
        var clone = (Component)component.MemberwiseClone();
        clone.destroyed = false;
        clone.gameObject = copy;
        if (clone is Behaviour b) { b.awoken = false; b.started = false; }
        copy.components.Add(clone);
        map[component] = clone;
      }
      foreach (Transform child in source.transform)
      {
        CloneHierarchy(child.gameObject, map).transform.SetParent(copy.transform, false);
      }
      return copy;
    }
  }

  public sealed class GameObject : Object
  {
    internal readonly List<Component> components = new List<Component>();
    bool active = true;

    public int layer;
    public Transform transform { get; }

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
      this.name = name;
      // Every object gets a RectTransform here; a new GameObject in Unity gets a plain Transform,
      // and only UI objects carry a RectTransform.
      transform = new RectTransform { gameObject = this };
      components.Add(transform);
      Engine.roots.Add(this);
    }

    public GameObject(string name, params Type[] componentTypes) : this(name)
    {
      foreach (var type in componentTypes) AddComponent(type);
    }

    public GameObject gameObject => this;
    public bool activeSelf => active;

    public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>Sends Awake/OnEnable or OnDisable down the hierarchy when its visible state changes.</summary>
    public void SetActive(bool value)
    {
      if (active == value) return;
      var was = activeInHierarchy;
      active = value;
      if (Engine.loading || was == activeInHierarchy) return;
      if (value) Engine.Activate(this);
      else Engine.Deactivate(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
      foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
      {
        if (GetComponent(require.m_Type) == null) AddComponent(require.m_Type);
      }
      var component = (Component)Activator.CreateInstance(type);
      component.gameObject = this;
      components.Add(component);
      if (!Engine.loading && activeInHierarchy) Engine.Awaken(component);
      return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

    public T[] GetComponents<T>() => components.OfType<T>().ToArray();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
      var found = new List<T>();
      if (!includeInactive && !activeInHierarchy) return found.ToArray();
      found.AddRange(components.OfType<T>());
      foreach (Transform child in transform)
      {
        found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
      }
      return found.ToArray();
    }

    /// <summary>The first active object with this name, searched in hierarchy order.</summary>
    public static GameObject Find(string name)
    {
      // A name containing '/' is compared whole here; Unity's GameObject.Find treats it as a path
      // through the hierarchy.
      foreach (var root in Engine.roots.ToArray())
      {
        var found = Find(root, name);
        if (found != null) return found;
      }
      return null;
    }

    static GameObject Find(GameObject go, string name)
    {
      if (!go.activeInHierarchy) return null;
      if (go.name == name) return go;
      foreach (Transform child in go.transform)
      {
        var found = Find(child.gameObject, name);
        if (found != null) return found;
      }
      return null;
    }
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
  }

  public class Behaviour : Component
  {
    bool enabledField = true;
    internal bool awoken;
    internal bool started;

    public bool enabled
    {
      get => enabledField;
      set
      {
        if (enabledField == value) return;
        enabledField = value;
        if (!awoken || !gameObject.activeInHierarchy || !(this is MonoBehaviour mb)) return;
        if (value) Engine.Enable(mb);
        else Engine.Send(mb, "OnDisable");
      }
    }

    public bool isActiveAndEnabled => enabledField && gameObject != null && gameObject.activeInHierarchy;
  }

  public class MonoBehaviour : Behaviour
  {
    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

    public Coroutine StartCoroutine(string methodName)
    {
      var method = Engine.FindMethod(GetType(), methodName);
      return Engine.StartCoroutine(this, (IEnumerator)method.Invoke(this, null));
    }

    public void StopCoroutine(Coroutine routine) => Engine.StopCoroutines(c => c == routine);

    public void StopAllCoroutines() => Engine.StopCoroutines(c => c.owner == this);

    public void Invoke(string methodName, float time) => Engine.invokes.Add(new Engine.Invocation(this, methodName, Time.time + time));
  }

  public enum Space { World, Self }

  public class Transform : Component, IEnumerable
  {
    Transform parentTransform;
    readonly List<Transform> children = new List<Transform>();

    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent { get => parentTransform; set => SetParent(value, true); }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

    /// <summary>Moves the object under another parent; activation follows the new parent.</summary>
    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
      var go = gameObject;
      var was = go.activeInHierarchy;
      var worldPosition = position;
      var worldRotation = rotation;
      if (parentTransform != null) parentTransform.children.Remove(this);
      else Engine.roots.Remove(go);
      parentTransform = newParent;
      if (newParent != null) newParent.children.Add(this);
      else Engine.roots.Add(go);
      if (worldPositionStays)
      {
        position = worldPosition;
        rotation = worldRotation;
      }
      if (Engine.loading || was == go.activeInHierarchy) return;
      if (was) Engine.Deactivate(go);
      else Engine.Activate(go);
    }

    /// <summary>A child by name, or a path of names separated by '/'; inactive children count.</summary>
    public Transform Find(string path)
    {
      var current = this;
      foreach (var part in path.Split('/'))
      {
        current = current.children.FirstOrDefault(c => c.gameObject.name == part);
        if (current == null) return null;
      }
      return current;
    }

    public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

    public Vector3 position
    {
      get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
      set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
      get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
      set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

    public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

    public Vector3 InverseTransformPoint(Vector3 point)
    {
      var local = Quaternion.Inverse(rotation) * (point - position);
      var scale = lossyScale;
      return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
    }

    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

    /// <summary>Moves along the object's own axes.</summary>
    public void Translate(Vector3 translation) => position += TransformDirection(translation);

    /// <summary>Moves along the axes of relativeTo, or the world's when it is null.</summary>
    public void Translate(Vector3 translation, Transform relativeTo) =>
      position += relativeTo != null ? relativeTo.TransformDirection(translation) : translation;
  }

  public class RectTransform : Transform
  {
    public Vector2 sizeDelta;
    /// <summary>
    /// The rect here is always centred and exactly sizeDelta in size; in Unity it follows the pivot
    /// and, with stretched anchors, the parent's size as well.
    /// </summary>
    public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);
  }
}
