/*
 * Forwards UI pointer enter and exit to UnityEvents set in the inspector. Exit is suppressed while
 * the pointer's current raycast still hits some object.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class ButtonEvents : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
  public UnityEvent onPointerEnter;
  public UnityEvent onPointerExit;

  public void OnPointerEnter(PointerEventData evt)
  {
    if (onPointerEnter == null) { return; }
    onPointerEnter.Invoke();
  }

  public void OnPointerExit (PointerEventData evt)
  {
    // If over something else, don't close.
    if (evt.pointerCurrentRaycast.gameObject != null) { return; }
    if (onPointerExit == null) { return; }
    onPointerExit.Invoke();
  }
}
