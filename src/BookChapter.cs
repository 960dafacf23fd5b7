/*
 * Holds one chapter's UI references and layout; BookController reads chapterNumber and height for
 * its scroll limits.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class BookChapter : MonoBehaviour
{
    public Canvas canvas;
    public TextMeshProUGUI text;
    public int chapterNumber;
    public float height;
    public RectTransform rectTransform;
    public bool visible;
}
