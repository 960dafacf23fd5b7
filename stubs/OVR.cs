// Stand-in for the Oculus (Meta) SDK's scripts: controller input fed by the host, headset mount
// events raised by the host, compositor overlays that keep what they are given, and the UI raycaster.
using System;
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

  static readonly Holds<string> buttons = new Holds<string>();
  static Vector2 rightStickHeld;
  static int rightStickFrames;
  static Vector2 rightStick;

  /// <summary>Holds buttons (names of Button or RawButton) for a number of frames, from the next one.</summary>
  public static void Hold(string button, int frames) => buttons.Hold(button, frames);

  /// <summary>Holds the right thumbstick at x, y for a number of frames, from the next one.</summary>
  public static void HoldRightStick(float x, float y, int frames)
  {
    rightStickHeld = new Vector2(x, y);
    rightStickFrames = frames;
  }

  internal static void NextFrame()
  {
    buttons.NextFrame();
    rightStick = rightStickFrames-- > 0 ? rightStickHeld : Vector2.zero;
    if (rightStick.y > DirectionThreshold) buttons.current.Add(nameof(Button.SecondaryThumbstickUp));
    if (rightStick.y < -DirectionThreshold) buttons.current.Add(nameof(Button.SecondaryThumbstickDown));
    if (rightStick.x < -DirectionThreshold) buttons.current.Add(nameof(Button.SecondaryThumbstickLeft));
    if (rightStick.x > DirectionThreshold) buttons.current.Add(nameof(Button.SecondaryThumbstickRight));
  }

  public static bool Get(Button button) => buttons.Get(button.ToString());
  public static bool Get(RawButton button) => buttons.Get(button.ToString());
  public static bool GetDown(Button button, Controller controller = Controller.Active) => buttons.GetDown(button.ToString());
  public static bool GetDown(RawButton button, Controller controller = Controller.Active) => buttons.GetDown(button.ToString());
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
