/*
 * Applies the shared normal colour block to the Button at start and the hover colour block when
 * Hover is called, in edit mode as well.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class SuperButton : MonoBehaviour
{
  private Button button;

  void Start()
  {
    button = GetComponent<Button>();
    button.colors = Colors.normalColorBlock;
  }

  public void Hover()
  {
    button.colors = Colors.hoverColorBlock;
  }
}
