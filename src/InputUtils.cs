/*
 * Maps Oculus controller buttons, thumbsticks and keyboard keys onto one set of static menu
 * queries, each true for either source. Left, Right, Up, Down and ClickAny fire only on the frame
 * a control goes down, while the Get methods report whatever is held. Up, Down and ClickAny share
 * the inputConsumed flag: a caller passing consumeInput claims the press so later callers that
 * frame see false, and LateUpdate clears it.
 */
using UnityEngine;

public class InputUtils: MonoBehaviour 
{
    /// <summary>
    /// When false, GetX and GetY return 0 without reading the sticks; the button queries ignore it.
    /// </summary>
    public static bool vrMode = true;
    public static bool inputConsumed = false;

    /// <summary>
    /// LateUpdate runs after every Update, so a press claimed in any Update stays claimed for the
    /// rest of that frame; the reset needs this component active in the scene.
    /// </summary>
    void LateUpdate() {
        inputConsumed = false;
    }

    /// <summary>
    /// Requires the grip state to equal withGrip, so Left() and Left(true) never fire for the same
    /// press, and ignores a stick also held up or down so diagonals don't count as left.
    /// </summary>
    public static bool Left(bool withGrip = false) {
        if (withGrip != GetGrip())
        {
            return false;
        }

        if (GetUp() || GetDown()) {
            return false;
        }

        return 
            OVRInput.GetDown(OVRInput.Button.PrimaryThumbstickLeft) ||
            OVRInput.GetDown(OVRInput.Button.SecondaryThumbstickLeft) ||
            Input.GetKeyDown(KeyCode.LeftArrow);
    }

    public static bool Right(bool withGrip = false) {
        if (withGrip != GetGrip())
        {
            return false;
        }
        
        if (GetUp() || GetDown()) {
            return false;
        }

        return
            OVRInput.GetDown(OVRInput.Button.PrimaryThumbstickRight) ||
            OVRInput.GetDown(OVRInput.Button.SecondaryThumbstickRight) ||
            Input.GetKeyDown(KeyCode.RightArrow);
    }

    /// <summary>
    /// Returns false once any caller has consumed input this frame; with consumeInput it claims a
    /// detected press, hiding it from later Up, Down and ClickAny calls.
    /// </summary>
    public static bool Up(bool consumeInput = false)
    {
        if (inputConsumed)
        {
            return false;
        }

        bool up = (
            OVRInput.GetDown(OVRInput.Button.PrimaryThumbstickUp) ||
            OVRInput.GetDown(OVRInput.Button.SecondaryThumbstickUp) ||
            Input.GetKeyDown(KeyCode.UpArrow)
        );

        if (up && consumeInput) {
            inputConsumed = true;
        }

        return up;
    }
    public static bool Down(bool consumeInput = false) 
    {
        if (inputConsumed)
        {
            return false;
        }

        bool down = (
            OVRInput.GetDown(OVRInput.Button.PrimaryThumbstickDown) ||
            OVRInput.GetDown(OVRInput.Button.SecondaryThumbstickDown) ||
            Input.GetKeyDown(KeyCode.DownArrow)
        );

        if (down && consumeInput) {
            inputConsumed = true;
        }

        return down;
    }

    /// <summary>
    /// Either index trigger, A, Y or Space counts as a click.
    /// </summary>
    public static bool ClickAny(bool consumeInput = false) 
    {
        if (inputConsumed)
        {
            return false;
        }

        bool clickAny = (
            OVRInput.GetDown(OVRInput.Button.PrimaryIndexTrigger) ||
            OVRInput.GetDown(OVRInput.Button.SecondaryIndexTrigger) ||
            OVRInput.GetDown(OVRInput.RawButton.A) ||
            OVRInput.GetDown(OVRInput.RawButton.Y) ||
            Input.GetKeyDown(KeyCode.Space)
        );
        if (consumeInput && clickAny)
        {
            inputConsumed = true;
        }
        return clickAny;
    }

    /// <summary>
    /// Ignores inputConsumed, so it can fire in the same frame as a claimed press.
    /// </summary>
    public static bool Back()
    {
        return (
            OVRInput.GetDown(OVRInput.Button.Start) ||
            OVRInput.GetDown(OVRInput.RawButton.B) ||
            Input.GetKeyDown(KeyCode.Escape)
        );
    }

    /// <summary>
    /// True on every frame the stick or key is held; withGrip true also needs the grip, while false
    /// ignores the grip, unlike GetLeft and GetRight.
    /// </summary>
    public static bool GetUp(bool withGrip = false)
    {
        if (withGrip && !GetGrip())
        {
            return false;
        }
        
        return (
            OVRInput.Get(OVRInput.Button.PrimaryThumbstickUp) ||
            OVRInput.Get(OVRInput.Button.SecondaryThumbstickUp) ||
            Input.GetKey(KeyCode.UpArrow)
        );
    }

    public static bool GetDown(bool withGrip = false)
    {
        if (withGrip && !GetGrip())
        {
            return false;
        }

        return (
            OVRInput.Get(OVRInput.Button.PrimaryThumbstickDown) ||
            OVRInput.Get(OVRInput.Button.SecondaryThumbstickDown) ||
            Input.GetKey(KeyCode.DownArrow)
        );
    }

    /// <summary>
    /// Here the grip state must match withGrip exactly, so left with grip held reads as a separate
    /// control.
    /// </summary>
    public static bool GetLeft(bool withGrip = false)
    {
        if (withGrip && !GetGrip())
        {
            return false;
        }
        if (!withGrip && GetGrip())
        {
            return false;
        }

        return (
            OVRInput.Get(OVRInput.Button.PrimaryThumbstickLeft) ||
            OVRInput.Get(OVRInput.Button.SecondaryThumbstickLeft) ||
            Input.GetKey(KeyCode.LeftArrow)
        );
    }

    public static bool GetRight(bool withGrip = false)
    {
        if (withGrip && !GetGrip())
        {
            return false;
        }
        if (!withGrip && GetGrip())
        {
            return false;
        }

        return (
            OVRInput.Get(OVRInput.Button.PrimaryThumbstickRight) ||
            OVRInput.Get(OVRInput.Button.SecondaryThumbstickRight) ||
            Input.GetKey(KeyCode.RightArrow)
        );
    }

    public static bool GetGrip()
    {
        return (
            OVRInput.Get(OVRInput.RawButton.LHandTrigger) ||
            OVRInput.Get(OVRInput.RawButton.RHandTrigger) ||
            Input.GetKey(KeyCode.LeftShift)
        );
    }

    /// <summary>
    /// Uses the right stick's axis unless it reads exactly 0, then the left: right 0 and left -0.6
    /// gives -0.6, but right 0.1 and left 0.9 gives 0.1.
    /// </summary>
    public static float GetY()
    {
        if (vrMode)
        {
            var axis = OVRInput.Get(OVRInput.RawAxis2D.RThumbstick);
            if (axis.y != 0f)
            {
                return axis.y;
            }
            return OVRInput.Get(OVRInput.RawAxis2D.LThumbstick).y;
        }

        return 0f;
    }


    public static float GetX()
    {
        if (vrMode)
        {
            var axis = OVRInput.Get(OVRInput.RawAxis2D.RThumbstick);
            if (axis.x != 0f)
            {
                return axis.x;
            }
            return OVRInput.Get(OVRInput.RawAxis2D.LThumbstick).x;
        }

        return 0f;
    }

    public static bool GetThumbstickDown()
    {
        return (
            OVRInput.GetDown(OVRInput.Button.PrimaryThumbstick) ||
            OVRInput.GetDown(OVRInput.Button.SecondaryThumbstick)
        );
    }

    /// <summary>
    /// Can set inputConsumed but never checks it, so it still reports a press that ClickAny or Up
    /// already claimed.
    /// </summary>
    public static bool GetTriggerDown(bool consumeInput = false)
    {
        bool triggerDown = (
            OVRInput.GetDown(OVRInput.Button.PrimaryIndexTrigger) ||
            OVRInput.GetDown(OVRInput.Button.SecondaryIndexTrigger)
        );
        if (consumeInput && triggerDown) {
            inputConsumed = true;
        }
        return triggerDown;
    }
}
