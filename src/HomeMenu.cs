/*
 * Runs a two-item home menu. Arrow input moves a highlight, any click selects the app section
 * matching the highlighted index, and each item sends its own four-colour sky palette to state.
 * Awake collects each child's panel image and icon text. Highlight resets every item before
 * tweening the chosen one.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class HomeMenu : MonoBehaviour {

    private int index;

    
    private Transform[] icons = new Transform[2];
    private TextMeshProUGUI[] iconTexts = new TextMeshProUGUI[2];
    private Image[] panels = new Image[2];


	private Vector3 scaleEnter = new Vector3(1.025f, 1.025f, 1.025f);


    
    private Sprite panel;
    private Sprite panelActive;


    private State state;


    /// <summary>
    /// One palette per item, in child order. Each colour is an RGB value scaled from 0..255 to
    /// 0..1.
    /// </summary>
    private float[][][] skyColors = new float[][][] {
        new float[][] { // Believe
            new float[] { 167f / 255, 204f / 255, 153f / 255 },
            new float[] { 79f / 255, 169f / 255, 198f / 255 },
            new float[] { 226f / 255, 142f / 255, 74f / 255 },
            new float[] { 178f / 255, 86f / 255, 148f / 255 }
        },
        new float[][] { // Read
            new float[] { 167f / 255, 204f / 255, 153f / 255 },
            new float[] { 79f / 255, 169f / 255, 198f / 255 },
            new float[] { 178f / 255, 86f / 255, 148f / 255 },
            new float[] { 226f / 255, 142f / 255, 74f / 255 }
        }
    };

    void Awake() {
        state = State.Instance;

        for (var i = 0; i <transform.childCount; i++) {
            panels[i] = transform.GetChild(i).GetChild(0).GetComponent<Image>();
            icons[i] = transform.GetChild(i).GetChild(1);
            iconTexts[i] = transform.GetChild(i).GetChild(1).GetComponent<TextMeshProUGUI>();
        }

        panel = Resources.Load<Sprite>("Panels/panel1");
        panelActive = Resources.Load<Sprite>("Panels/panel4");

        // isInit skips the sky update here, because OnEnable sends the palette for the current
        // index.
        Highlight(index, true);
    }

    void OnEnable()
    {
        state.SkySet(skyColors[index]);
    }
	
	// Update is called once per frame
	void Update () {
        if (InputUtils.Left(false) || InputUtils.Up(false)) {
            Highlight(index - 1);
        }
        if (InputUtils.Right(false) || InputUtils.Down(false)) {
            Highlight(index + 1);
        }
        if (InputUtils.ClickAny(false)) {
            // The index is cast straight to Section, so child order must match the Section values.
            state.AppSelect((Section)index);
        }
	}

    void Highlight(int indexActive, bool isInit = false)
    {
        // Out-of-range moves are ignored rather than wrapping, so moving left on the first item
        // does nothing.
        if (indexActive < 0 || indexActive >= icons.Length)
            return;
        index = indexActive;
        // Running tweens on every item are cancelled before it is reset, so an earlier highlight
        // can't finish animating after the reset.
        for (var i = 0; i < icons.Length; i++) {
            LeanTween.cancel(icons[i].gameObject);
            LeanTween.cancel(iconTexts[i].gameObject);
            LeanTween.cancel(panels[i].gameObject);
            icons[i].transform.localScale = Vector3.one;
            iconTexts[i].color = Colors.white;
            panels[i].sprite = panel;
            panels[i].transform.localScale = Vector3.one;
        }
        TweenUtils.TextColor(iconTexts[indexActive], Colors.primary, 0.4f);
        LeanTween.scale(icons[indexActive].gameObject, scaleEnter, 0.5f).setEaseOutQuint();
        LeanTween.scale(panels[indexActive].gameObject, scaleEnter, 0.5f).setEaseOutQuint();
        panels[indexActive].sprite = panelActive;
        if (!isInit) {
            state.SkySet(skyColors[indexActive]);
        }
    }
}
