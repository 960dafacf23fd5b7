// The stand-in for looking at the screen: the active objects with what they show, and the sky.
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Show
{
  /// <summary>
  /// Texts longer than 100 characters are cut to 100, followed by an ellipsis.
  /// </summary>
  const int MaxText = 100;

  public static string Screen()
  {
    var sb = new StringBuilder();
    // The time is printed with one decimal in the invariant culture, so 12.04 s shows as "12.0".
    sb.AppendLine("--- screen at " + Time.time.ToString("0.0", CultureInfo.InvariantCulture) + " s");
    // Roots whose names start with "~" are skipped, which keeps the LeanTween runner object
    // "~LeanTween" out of the listing.
    foreach (var root in Engine.Roots.Where(r => !r.name.StartsWith("~"))) Write(sb, root, 0);
    var sky = RenderSettings.skybox;
    if (sky != null)
    {
      sb.AppendLine("sky: " + string.Join(" ", new[] { "_Color1", "_Color2", "_Color3", "_FloorColor" }.Select(p => sky.GetColor(p).ToString())));
    }
    sb.AppendLine("---");
    return sb.ToString();
  }

  static void Write(StringBuilder sb, GameObject go, int depth)
  {
    // An inactive object is skipped together with everything under it. Each level of depth is
    // indented by two spaces.
    if (!go.activeInHierarchy) return;
    sb.Append(' ', depth * 2).Append(go.name);
    var scale = go.transform.localScale;
    // Only scale.x is checked, and it must lie strictly between 1.001 and 1.1. For example, 1.05
    // is marked, while 1 and the menu's 1.6 are not.
    if (scale.x > 1.001f && scale.x < 1.1f) sb.Append(" (highlighted)");
    // Components are described in their own order. Types with no case in Describe add nothing.
    foreach (var component in go.GetComponents<Component>()) Describe(sb, component);
    sb.AppendLine();
    foreach (Transform child in go.transform) Write(sb, child.gameObject, depth + 1);
  }

  static void Describe(StringBuilder sb, Component component)
  {
    switch (component)
    {
      // TMP_Text covers both TextMeshPro and TextMeshProUGUI. Line breaks are shown as " / " so
      // that each object stays on one line.
      case TMP_Text text:
        var shown = (text.text ?? "").Replace("\n", " / ");
        if (shown.Length > MaxText) shown = shown.Substring(0, MaxText) + "…";
        sb.Append(" \"").Append(shown).Append('"');
        break;
      case Image image:
        if (image.sprite != null) sb.Append(" [sprite ").Append(image.sprite.name).Append(']');
        Material(sb, image.material);
        break;
      case RawImage raw:
        if (raw.texture != null) sb.Append(" [texture ").Append(raw.texture.Describe()).Append(']');
        Material(sb, raw.material);
        break;
      case Renderer renderer:
        Material(sb, renderer.sharedMaterial);
        break;
      case OVROverlay overlay:
        // An overlay counts as shown only if it is both enabled and active. A first texture is
        // printed only when it is a Texture2D, and the opacity reads 0 when there is no material.
        sb.Append(overlay.enabled && overlay.active ? " [overlay shown" : " [overlay hidden");
        if (overlay.textures[0] is Texture2D texture) sb.Append(" ").Append(texture.Describe());
        sb.Append(" opacity ").Append(Number(overlay.tex2DMaterial?.GetFloat("_Opacity") ?? 0)).Append(']');
        break;
      case Camera camera:
        sb.Append(" [camera y ").Append(Number(camera.transform.localPosition.y));
        if (camera.orthographic) sb.Append(" size ").Append(Number(camera.orthographicSize));
        sb.Append(']');
        if (camera.targetTexture != null) sb.Append(" [target ").Append(camera.targetTexture.width).Append('x').Append(camera.targetTexture.height).Append(']');
        break;
      // A canvas is mentioned only when it is switched off.
      case Canvas canvas when !canvas.enabled:
        sb.Append(" [canvas off]");
        break;
      case GraphicRaycaster raycaster:
        sb.Append(" [raycaster ").Append(raycaster.GetType().Name).Append(']');
        break;
      case Button button:
        sb.Append(" [button ").Append(button.colors.normalColor).Append(']');
        break;
      // A sound is listed only once something has played on the source.
      case AudioSource audio when audio.lastPlayed != null:
        sb.Append(" [sound ").Append(audio.lastPlayed.name).Append(" x").Append(audio.playCount).Append(']');
        break;
    }
  }

  static void Material(StringBuilder sb, Material material)
  {
    if (material == null) return;
    sb.Append(" [").Append(material.name);
    if (material.mainTexture != null) sb.Append(" ").Append(material.mainTexture.Describe());
    sb.Append(']');
  }

  /// <summary>
  /// Prints up to three decimals and drops trailing zeros: 25 gives "25", 0.6 gives "0.6" and
  /// 1.23456 gives "1.235".
  /// </summary>
  static string Number(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
