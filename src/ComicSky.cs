/*
 * Drives the four colour properties of a copied skybox material. App palettes ease in over 1.5 s.
 * Inside a comic, per-page palettes are pulled 40% toward grey when they arrive. They ease in on
 * page turns and, after loading ends, are blended continuously from the camera target's scroll
 * position. A shared coroutineId makes older AnimateToColor runs stop, and isAnimating pauses the
 * position blend while an animation runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ComicSky : MonoBehaviour
{
    public ComicController controller;
    public Material material;

    private Color colorHelper;
    private Coroutine animateCoroutine;
    private Coroutine setColorViaPositionCoroutine;
    private Material mat;

    private State state;

    private float desaturationFactor = 0.4f;

    private string[] colorProperties = {
        "_Color1", "_Color2", "_Color3", "_FloorColor"
    };

    private bool isAnimating;

    private float lastPosition;

    /// <summary>
    /// Desaturated per-page palettes, indexed by page, then by one of four colours, then by RGB
    /// channel.
    /// </summary>
    private float[][][] colors;

    /// <summary>
    /// Incremented by every AnimateToColor call. A running animation quits once it no longer holds
    /// the latest id.
    /// </summary>
    private int coroutineId;

    /// <summary>
    /// The page the comic opened on. GetPosition counts scroll from here.
    /// </summary>
    private int startPage;
    // Use this for initialization
    void Start()
    {
        state = State.Instance;

        mat = new Material(material);
        RenderSettings.skybox = mat;

        state.Subscribe(State.Key.comicSkyColors, () => {
            if (state.comicSkyColors == null)
                return;
            colors = Desaturate(state.comicSkyColors);
        }, false);

        // When sky colors change, redraw
        state.Subscribe(State.Key.skyColors, () => {
            if (animateCoroutine != null)
                StopCoroutine(animateCoroutine);
            animateCoroutine = StartCoroutine(AnimateToColor(state.skyColors));
        }, true);

        // When loading ends, this records the start page and starts the load sequence. If a
        // position blend was started earlier, it stops that blend and eases to the first page's
        // palette.
        state.Subscribe(State.Key.comicIsLoading, () => {
            if (!state.comicIsLoading) {
                startPage = state.comicPageCurrent;
                StartCoroutine(OnComicLoaded());
                if (setColorViaPositionCoroutine != null) {
                    StopCoroutine(setColorViaPositionCoroutine);
                    if (colors != null && colors.Length > 0) {
                        if (animateCoroutine != null)
                            StopCoroutine(animateCoroutine);
                        animateCoroutine = StartCoroutine(AnimateToColor(colors[0], 1.5f, true));
                    }
                }
            }
        }, false);

        // isAnimating is set before the coroutine starts, so the position blend pauses at once.
        // skipDesat is used because the cached palettes are already desaturated.
        state.On(State.EventKey.comicPageTurn, (val) => {
            var page = (int)val;
            if (colors == null || colors.Length <= page) {
                return;
            }
            isAnimating = true;
            try {
                if (animateCoroutine != null)
                    StopCoroutine(animateCoroutine);
                animateCoroutine = StartCoroutine(AnimateToColor(colors[page], 0.5f, true));
            } catch (System.Exception e) {
                Debug.Log(e);
            }
        }, false);
    }

    IEnumerator OnComicLoaded()
    {
        // After 0.35 s, eases to the current page's raw palette, which AnimateToColor desaturates.
        // A page beyond the palette list is ignored. The position blend starts 0.55 s later.
        if (state.comicSkyColors != null) {
            yield return new WaitForSeconds(0.35f);
            try {
                if (animateCoroutine != null)
                    StopCoroutine(animateCoroutine);
                animateCoroutine = StartCoroutine(AnimateToColor(state.comicSkyColors[state.comicPageCurrent]));
            } catch (System.IndexOutOfRangeException) {}
        }

        yield return new WaitForSeconds(0.55f);
        
        setColorViaPositionCoroutine = StartCoroutine(SetColorViaPosition());

        yield return null;
    }

    public IEnumerator AnimateToColor(float[][] colorPalette, float duration = 1.5f, bool skipDesat = false)
    {
        // The id is taken before the null check, so even a null palette stops a running animation.
        var originalCoroutine = ++coroutineId;
        if (colorPalette == null)
            yield break;
        isAnimating = true;
        Color[] startColors = new Color[4];
        Color[] endColors = new Color[4];

        for (var i = 0; i < 4; i++) {
            startColors[i] = mat.GetColor(colorProperties[i]);
            endColors[i] = new Color(colorPalette[i][0], colorPalette[i][1], colorPalette[i][2]);
            if (!skipDesat)
                endColors[i] = Desaturate(endColors[i]);
        }

        float progressTime = 0f;

        while (progressTime < duration) {
            if (originalCoroutine != coroutineId)
                break;
            // Eased progress. For example, halfway through the duration it is 1 - 0.5^5 = 0.96875,
            // so most of the change happens early.
            var progress = LeanTween.easeOutQuint(0f, 1f, progressTime / duration);
            for (var i = 0; i < 4; i++) {
                colorHelper.r = startColors[i][0] * (1f - progress) + endColors[i][0] * progress;
                colorHelper.g = startColors[i][1] * (1f - progress) + endColors[i][1] * progress;
                colorHelper.b = startColors[i][2] * (1f - progress) + endColors[i][2] * progress;
                mat.SetColor(colorProperties[i], colorHelper);
            }
            // Time advances by the frame's time, so the animation lasts its duration at any frame rate.
            progressTime += Time.deltaTime;
            yield return new WaitForSeconds(0.01f);
        }

        isAnimating = false;

        yield return null;
    }

    IEnumerator SetColorViaPosition() {
        while (true) {
            // The loop ends once the comic closes, and nothing is done while the position is
            // unchanged.
            if (!state.comicIsOpen)
                yield break;
            while (isAnimating) {
                yield return new WaitForSeconds(0f);
            }
            while (colors == null) {
                yield return new WaitForSeconds(0.1f);
            }
            var currentPos = GetPosition();
            if (currentPos == lastPosition) {
                yield return new WaitForSeconds(0f);
            } else {
                lastPosition = currentPos;
                // Based on direction, calculate what colors to use
                int startIndex = (int)System.Math.Floor(currentPos);
                int endIndex = (int)System.Math.Ceiling(currentPos);

                if (startIndex >= state.comicPageCount || endIndex >= state.comicPageCount) {
                    yield return new WaitForSeconds(0.05f);
                } else if (startIndex >= colors.Length || endIndex >= colors.Length) {
                    yield return new WaitForSeconds(2f);
                } else {
                    float newPos = currentPos - (float)System.Math.Floor(currentPos);

                    try {
                        for (var i = 0; i < 4; i++) {
                            colorHelper.r = colors[startIndex][i][0] * (1f - newPos) + colors[endIndex][i][0] * newPos;
                            colorHelper.g = colors[startIndex][i][1] * (1f - newPos) + colors[endIndex][i][1] * newPos;
                            colorHelper.b = colors[startIndex][i][2] * (1f - newPos) + colors[endIndex][i][2] * newPos;
                            mat.SetColor(colorProperties[i], colorHelper);
                        }
                    } catch (System.IndexOutOfRangeException) {
                        Debug.Log("[ComicSky] Index out of range. Start: " + startIndex + ". End: " + endIndex + ". Length: " + colors.Length);
                    }
                    
                    yield return new WaitForSeconds(0f);
                }
            }
        }
    }

    float GetPosition()
    {
        // Absolute distance in page heights, added to the start page, so the value grows as the
        // camera target moves away from y 0 in either direction.
        return startPage + System.Math.Abs(controller.cameraTarget.transform.localPosition.y / ComicConstants.PAGE_HEIGHT_W_MARGIN);
    }

    /// <summary>
    /// Moves each channel 40% toward a 0.3/0.6/0.1 weighted grey. Example: pure red gives grey 0.3
    /// and the result 0.72, 0.12, 0.12.
    /// </summary>
    private Color Desaturate(Color inColor)
    {
        var newColor = new Color(inColor.r, inColor.g, inColor.b);
        var avg = 0.3f * newColor.r + 0.6f * newColor.g + 0.1f * newColor.b;
        newColor.r += desaturationFactor * (avg - newColor.r);
        newColor.g += desaturationFactor * (avg - newColor.g);
        newColor.b += desaturationFactor * (avg - newColor.b);
        return newColor;
    }

    /// <summary>
    /// Applies the same formula to a whole palette set, writing into a new array. Each page must
    /// have four colours of three channels.
    /// </summary>
    private float[][][] Desaturate(float[][][] inColors)
    {
        float[][][] colors = new float[inColors.Length][][];
        for (var i = 0; i < colors.Length; i++) {
            colors[i] = new float[4][];
            for (var j = 0; j < 4; j++) {
                colors[i][j] = new float[3];
                var avg = 0.3f * inColors[i][j][0] + 0.6f * inColors[i][j][1] + 0.1f * inColors[i][j][2];
                for (var k = 0; k < 3; k++) {
                    colors[i][j][k] = inColors[i][j][k] + desaturationFactor * (avg - inColors[i][j][k]);
                }
            }
        }
        return colors;
    }
}
