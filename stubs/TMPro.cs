// Stand-in for TextMesh Pro: text components that keep their text and colour, and estimate the
// height a text needs from its lines.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
  public class TMP_Text : Graphic
  {
    public string text = "";
    public float fontSize = 36f;

    /// <summary>
    /// Lines times 1.2 font sizes. Tags take no room; a line wraps at the rect's width, counting half
    /// a font size a character.
    /// </summary>
    public float preferredHeight
    {
      get
      {
        var width = rectTransform.sizeDelta.x;
        var perLine = width > 0 ? Math.Max(1, (int)(width / (fontSize * 0.5f))) : int.MaxValue;
        var lines = Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n')
          .Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length / (double)perLine)));
        return lines * fontSize * 1.2f;
      }
    }
  }

  public class TextMeshProUGUI : TMP_Text { }

  public class TextMeshPro : TMP_Text { }
}
