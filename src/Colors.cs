/*
 * Holds a static palette and three ColorBlock presets for UI buttons, all filled once by the
 * static constructor. Named swatches are parsed from hex strings first, then copied into role
 * colours, which the presets read. Order matters: a role assigned before its swatch is parsed
 * would stay at the default colour.
 */
using UnityEngine;
using UnityEngine.UI;

public class Colors
{
  public static ColorBlock activeColorBlock;
  public static ColorBlock hoverColorBlock;
  public static ColorBlock normalColorBlock;

  public static Color blue;
  public static Color darkBlue;
  public static Color darkGray1;
  public static Color darkGray2;
  public static Color gray1;
  public static Color gray2;
  public static Color pink;
  public static Color teal;
  public static Color white;

  public static Color primary;
  public static Color secondary;
  public static Color tertiary;

  public static Color buttonHighlighted;
  public static Color buttonNormal;
  public static Color buttonPressed;
  public static Color buttonSelected;
  public static Color buttonText;
  public static Color panel;
  public static Color panelHighlight;
  public static Color text;

  static Colors ()
  {
    Define(out darkBlue, "#333347");
    Define(out darkGray1, "#363636");
    Define(out darkGray2, "#666666");
    // Three-digit hex expands each digit, so "#888" equals "#888888".
    Define(out gray1, "#888");
    Define(out gray2, "#BBB");
    Define(out pink, "#FF74B8");
    Define(out teal, "#82F2E7");
    Define(out white, "#FAFAFA");

    primary = pink;
    secondary = teal;

    buttonHighlighted = darkGray2;
    buttonNormal = darkGray1;
    buttonPressed = gray1;
    buttonSelected = primary;
    buttonText = gray2;
    panel = darkBlue;
    // Scales each channel by 1.25: darkBlue's 0x33 (0.2) becomes 0.25 and 0x47 (about 0.278)
    // becomes about 0.348.
    panelHighlight = Multiply(darkBlue, 1.25f);
    text = white;

    // Every state uses the selected colour with no fade, so an active button looks the same when
    // hovered or pressed.
    activeColorBlock.fadeDuration = 0;
    activeColorBlock.colorMultiplier = 1;
    activeColorBlock.normalColor = buttonSelected;
    activeColorBlock.highlightedColor = buttonSelected;
    activeColorBlock.pressedColor = buttonSelected;
    activeColorBlock.selectedColor = buttonSelected;

    hoverColorBlock.fadeDuration = 0;
    hoverColorBlock.colorMultiplier = 1;
    hoverColorBlock.normalColor = buttonHighlighted;
    hoverColorBlock.highlightedColor = buttonHighlighted;
    hoverColorBlock.pressedColor = buttonHighlighted;
    hoverColorBlock.selectedColor = buttonHighlighted;

    // The only preset with a 0.1 s fade, and the only one whose states differ from one another.
    normalColorBlock.fadeDuration = 0.1f;
    normalColorBlock.colorMultiplier = 1;
    normalColorBlock.normalColor = buttonNormal;
    normalColorBlock.highlightedColor = buttonHighlighted;
    normalColorBlock.pressedColor = buttonPressed;
    normalColorBlock.selectedColor = buttonNormal;
  }

  static void Define (out Color color, string hex)
  {
    ColorUtility.TryParseHtmlString(hex, out color);
  }

  /// <summary>
  /// Alpha is reset to 1 and channels are not clamped, so factors above 1 can push bright colours
  /// past 1.
  /// </summary>
  static Color Multiply (Color color, float percentage)
  {
    return new Color(color.r * percentage, color.g * percentage, color.b * percentage);
  }
}
