// Stand-in for Unity's UI package (UnityEngine.UI, EventSystems, Events): the components keep the
// state the scripts set; pointer events are sent by the host.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
  public class Graphic : MonoBehaviour
  {
    public Color color = new Color(1, 1, 1);
    public Material material;
    public RectTransform rectTransform => (RectTransform)transform;
  }

  public class Image : Graphic
  {
    public Sprite sprite;
  }

  public class RawImage : Graphic
  {
    public Texture texture;
  }

  public struct ColorBlock
  {
    public Color normalColor;
    public Color highlightedColor;
    public Color pressedColor;
    public Color selectedColor;
    public float colorMultiplier;
    public float fadeDuration;
  }

  public class Button : MonoBehaviour
  {
    /// <summary>
    /// This starts all zero here; Unity's Button starts with its default colour block, which has a
    /// white normal colour and a multiplier of 1.
    /// </summary>
    public ColorBlock colors;
  }

  public class GraphicRaycaster : MonoBehaviour
  {
    public enum BlockingObjects { None, TwoD }
    public BlockingObjects blockingObjects;
  }
}

namespace UnityEngine.EventSystems
{
  public struct RaycastResult
  {
    public GameObject gameObject;
  }

  public class PointerEventData
  {
    public RaycastResult pointerCurrentRaycast;
  }

  public interface IPointerEnterHandler
  {
    void OnPointerEnter(PointerEventData eventData);
  }

  public interface IPointerExitHandler
  {
    void OnPointerExit(PointerEventData eventData);
  }
}

namespace UnityEngine.Events
{
  public delegate void UnityAction();

  public class UnityEvent
  {
    readonly List<UnityAction> listeners = new List<UnityAction>();
    public void AddListener(UnityAction call) => listeners.Add(call);
    public void Invoke()
    {
      foreach (var listener in listeners.ToArray()) listener();
    }
  }
}
