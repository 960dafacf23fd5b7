// Stand-in for the Oculus (Meta) SDK's scripts: controller input fed by the host, headset mount
// events raised by the host, compositor overlays that keep what they are given, and the UI raycaster.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;

public static class OVRInput
{
  public enum Button
  {
    PrimaryIndexTrigger, SecondaryIndexTrigger, Start, PrimaryThumbstick, SecondaryThumbstick,
    PrimaryThumbstickUp, PrimaryThumbstickDown, PrimaryThumbstickLeft, PrimaryThumbstickRight,
    SecondaryThumbstickUp, SecondaryThumbstickDown, SecondaryThumbstickLeft, SecondaryThumbstickRight
  }

  public enum RawButton { A, B, X, Y, LHandTrigger, RHandTrigger }
  public enum RawAxis2D { LThumbstick, RThumbstick }
  public enum Controller { Active }

  /// <summary>A stick pushed past half way counts as its direction button, as on the controller.</summary>
  const float DirectionThreshold = 0.5f;

  static readonly Dictionary<string, int> holds = new Dictionary<string, int>();
  static HashSet<string> previous = new HashSet<string>();
  static HashSet<string> current = new HashSet<string>();
  static Vector2 rightStickHeld;
  static int rightStickFrames;
  static Vector2 rightStick;

  /// <summary>Holds buttons (names of Button or RawButton) for a number of frames, from the next one.</summary>
  public static void Hold(string button, int frames) => holds[button] = frames;

  /// <summary>Holds the right thumbstick at x, y for a number of frames, from the next one.</summary>
  public static void HoldRightStick(float x, float y, int frames)
  {
    rightStickHeld = new Vector2(x, y);
    rightStickFrames = frames;
  }

  internal static void NextFrame()
  {
    previous = current;
    current = new HashSet<string>();
    foreach (var button in holds.Keys.ToArray())
    {
      if (holds[button]-- > 0) current.Add(button);
      else holds.Remove(button);
    }
    rightStick = rightStickFrames-- > 0 ? rightStickHeld : Vector2.zero;
    if (rightStick.y > DirectionThreshold) current.Add(nameof(Button.SecondaryThumbstickUp));
    if (rightStick.y < -DirectionThreshold) current.Add(nameof(Button.SecondaryThumbstickDown));
    if (rightStick.x < -DirectionThreshold) current.Add(nameof(Button.SecondaryThumbstickLeft));
    if (rightStick.x > DirectionThreshold) current.Add(nameof(Button.SecondaryThumbstickRight));
  }

  public static bool Get(Button button) => current.Contains(button.ToString());
  public static bool Get(RawButton button) => current.Contains(button.ToString());
  public static bool GetDown(Button button, Controller controller = Controller.Active) => current.Contains(button.ToString()) && !previous.Contains(button.ToString());
  public static bool GetDown(RawButton button, Controller controller = Controller.Active) => current.Contains(button.ToString()) && !previous.Contains(button.ToString());
  public static Vector2 Get(RawAxis2D axis) => axis == RawAxis2D.RThumbstick ? rightStick : Vector2.zero;
}

public static class OVRManager
{
  public static event Action HMDMounted;
  public static event Action HMDUnmounted;

  /// <summary>The headset was put on (true) or taken off (false).</summary>
  public static void SetMounted(bool mounted)
  {
    if (mounted) HMDMounted?.Invoke();
    else HMDUnmounted?.Invoke();
  }
}

/// <summary>A compositor layer: it shows textures[0] through tex2DMaterial while active.</summary>
public class OVROverlay : MonoBehaviour
{
  public Texture[] textures = new Texture[2];
  public Material tex2DMaterial;
  public bool forceUpdate;
  public bool active = true;

  public void OverrideOverlayTextureInfo(Texture srcTexture, int nativePtr, XRNode node) => textures[0] = srcTexture;
}

public class OVRRaycaster : GraphicRaycaster { }
