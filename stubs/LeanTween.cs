// Stand-in for the LeanTween tweening library: tweens advance with the frame loop, driven by a
// hidden object, as the library does.
using System;
using System.Collections.Generic;
using UnityEngine;

public class LTDescr
{
  internal GameObject target;
  internal float time;
  internal float passed;
  internal Func<float, float, float, float> ease = (start, end, t) => start + (end - start) * t;
  internal Action begin;
  internal Action<float> update;
  internal Action onComplete;
  bool begun;

  public LTDescr setEaseOutQuint()
  {
    ease = LeanTween.easeOutQuint;
    return this;
  }

  public LTDescr setOnComplete(Action onComplete)
  {
    this.onComplete = onComplete;
    return this;
  }

  /// <summary>Advances the tween; true once it has finished.</summary>
  internal bool Step(float deltaTime)
  {
    if (!target) return true;
    if (!begun)
    {
      begun = true;
      begin?.Invoke();
    }
    passed += deltaTime;
    var ratio = time <= 0 ? 1f : Math.Min(1f, passed / time);
    update(ease(0f, 1f, ratio));
    if (ratio < 1f) return false;
    onComplete?.Invoke();
    return true;
  }
}

public static class LeanTween
{
  class Runner : MonoBehaviour
  {
    void Update()
    {
      foreach (var tween in tweens.ToArray())
      {
        if (tweens.Contains(tween) && tween.Step(Time.deltaTime)) tweens.Remove(tween);
      }
    }
  }

  static readonly List<LTDescr> tweens = new List<LTDescr>();
  static GameObject runner;

  static LTDescr Add(GameObject target, float time, Action<float> update, Action begin = null)
  {
    if (runner == null)
    {
      // LeanTween's own runner object is hidden with hide flags and kept across scene loads with
      // DontDestroyOnLoad, but this one is a plain scene object. A scene load therefore destroys
      // it, and the next Add makes a new one, while tweens already in the static list stay queued.
      runner = new GameObject("~LeanTween");
      runner.AddComponent<Runner>();
    }
    var tween = new LTDescr { target = target, time = time, update = update, begin = begin };
    tweens.Add(tween);
    return tween;
  }

  public static LTDescr value(GameObject gameObject, Action<float> callOnUpdate, float from, float to, float time) =>
    Add(gameObject, time, t => callOnUpdate(from + (to - from) * t));

  public static LTDescr value(GameObject gameObject, Action<Color> callOnUpdate, Color from, Color to, float time) =>
    Add(gameObject, time, t => callOnUpdate(new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t)));

  /// <summary>Scales from the object's scale when the tween begins.</summary>
  public static LTDescr scale(GameObject gameObject, Vector3 to, float time)
  {
    var from = Vector3.one;
    return Add(gameObject, time, t => gameObject.transform.localScale = from + (to - from) * t, () => from = gameObject.transform.localScale);
  }

  public static LTDescr scale(RectTransform rectTransform, Vector3 to, float time) => scale(rectTransform.gameObject, to, time);

  public static LTDescr moveLocalY(GameObject gameObject, float to, float time)
  {
    var from = 0f;
    return Add(gameObject, time, t =>
    {
      var position = gameObject.transform.localPosition;
      position.y = from + (to - from) * t;
      gameObject.transform.localPosition = position;
    }, () => from = gameObject.transform.localPosition.y);
  }

  public static void cancel(GameObject gameObject) => tweens.RemoveAll(t => t.target == gameObject);

  public static float easeOutQuint(float start, float end, float val)
  {
    val--;
    return (end - start) * (val * val * val * val * val + 1) + start;
  }
}
