/*
 * Shows a comic as a vertical carousel of three reused page objects (previous, current, next),
 * plus an overlay copy of the current page. Camera height drives UpdateCarousel, which calls
 * LoadPage when a neighbour page comes into view. LoadPage rotates the three objects, and
 * ReloadPageTextures then fills them from the loader. SetTexture and UpdatePageSizes share the
 * per-object isLoading map to choose between the loading placeholder and a portrait or landscape
 * scale. The flags isFadingIn and isExiting order the coroutine fades, so the overlay appears only
 * after the load fade-in and never while exiting.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ComicReader : MonoBehaviour
{
    public ComicController controller;
    public ComicLoader loader;

    private Camera cameraComic;
    public GameObject camera2D;
    public GameObject cameraOverlay;
    public GameObject comic;
    public GameObject overlay;
    public GameObject page;
    public GameObject pageNext;
    public GameObject pagePrev;
    public Material comicMaterial;
    public Material loadingMaterial;

    /// <summary>
    /// Keyed by GameObject rather than by slot, so a renderer and its loading flag stay with the
    /// object when LoadPage rotates page, pageNext and pagePrev.
    /// </summary>
    [HideInInspector] public Dictionary<GameObject, Renderer> renderers = new Dictionary<GameObject, Renderer>();
    /// <summary>
    /// True while the object shows loadingMaterial. Awake starts all three objects as loading.
    /// </summary>
    private Dictionary<GameObject, bool> isLoading = new Dictionary<GameObject, bool>();

    public OVROverlay ovrOverlay;
    public OVROverlay ovrOverlayCurrentPage;

    private State state;

    public int currentPage;


    // Hardcoded sizes
    private float HEIGHT = 40.96f;
    private float WIDTH = 26.52f;
    private float PAGE_SCALE_MULTIPLIER = 0.09524f;


    /// <summary>
    /// Doubles as a marker: ToggleCurrentPageOverlay treats an active overlay whose x scale differs
    /// from this one as already shown.
    /// </summary>
    private Vector3 hideScale = new Vector3(0.001f, 0.001f, 1f);

    private bool LOG = true;

    /// <summary>
    /// Held true during the one-second overlay fade-in after loading. FadeInCurrentPageOverlay and
    /// OverlaySetActive wait on it.
    /// </summary>
    private bool isFadingIn = false;

    /// <summary>
    /// Blocks ToggleCurrentPageOverlay from the start of ExitComic until the next load or enable.
    /// </summary>
    private bool isExiting = false;

    /// <summary>
    /// Lets only one ReloadPageTextures run at a time. A call that arrives meanwhile is dropped.
    /// </summary>
    private bool isReloadingPageTextures = false;

    /// <summary>
    /// Viewport results from the previous UpdateCarousel call, so a load fires only when a page
    /// newly enters view.
    /// </summary>
    private bool pageNextInViewport;
    private bool pagePrevInViewport;

    // Use this for initialization
    void Awake()
    {
        state = State.Instance;

        state.Subscribe(State.Key.comicIsOpen, OnComicLoad, false);

        // Every texture that arrives from the loader triggers a recheck of all three slots.
        state.On(State.EventKey.comicTextureLoaded, (val) => {
            StartCoroutine(ReloadPageTextures());
        }, false);


        // Assign renderers
        var renderPage = page.GetComponent<MeshRenderer>();
        var renderPageNext = pageNext.GetComponent<MeshRenderer>();
        var renderPagePrev = pagePrev.GetComponent<MeshRenderer>();

        // Copies the assigned material so runtime changes stay off the shared asset.
        comicMaterial = new Material(comicMaterial);
        renderPage.materials[0] = comicMaterial;
        renderPageNext.materials[0] = comicMaterial;
        renderPagePrev.materials[0] = comicMaterial;

        renderers.Add(page, page.GetComponent<Renderer>());
        renderers.Add(pageNext, pageNext.GetComponent<Renderer>());
        renderers.Add(pagePrev, pagePrev.GetComponent<Renderer>());

        isLoading.Add(page, true);
        isLoading.Add(pageNext, true);
        isLoading.Add(pagePrev, true);

        // When loading starts, full page opacity is restored and isExiting is cleared. When
        // loading ends, the overlay material fades from 0 to 1 over one second, with isFadingIn
        // held until the tween completes.
        state.Subscribe(State.Key.comicIsLoading, () => {
            if (state.comicIsLoading) {
                isExiting = false;
                renderers[pagePrev].material.SetFloat("_Opacity", 1f);
                renderers[page].material.SetFloat("_Opacity", 1f);
                renderers[pageNext].material.SetFloat("_Opacity", 1f);
            } else if (!state.comicIsLoading) {
                isFadingIn = true;
                ovrOverlay.tex2DMaterial.SetFloat("_Opacity", 0f);
                ovrOverlay.forceUpdate = true;
                LeanTween.value(gameObject, (value) => {
                    ovrOverlay.tex2DMaterial.SetFloat("_Opacity", value);
                    ovrOverlay.forceUpdate = true;
                }, 0f, 1f, 1f).setEaseOutQuint().setOnComplete(() => {
                    isFadingIn = false;
                });
            }
        }, false);
    }

    void OnEnable()
    {
        isExiting = false;
        // The camera whose height drives IsPageInViewport is chosen by VR mode on each enable.
        // During the tutorial the layout is left untouched.
        cameraComic = (state.vrMode ? cameraOverlay : camera2D).GetComponent<Camera>();
        if (state.comicTutorialActive)
            return;
        ResetComicToLoadState();
    }

    // Update is called once per frame
    void Update()
    {
        // VR uses e button to exit comic
        if (InputUtils.Back() && !state.comicTutorialActive) {
            ExitComic();
        } else if (state.comicIsOpen || state.comicTutorialActive) {
            // The tutorial ends with any click once the reader is on its last page, that is, when
            // comicPageCurrent is at comicPageCount - 1 or beyond.
            if (state.comicTutorialActive && state.comicPageCurrent >= state.comicPageCount - 1 && InputUtils.ClickAny(false)) {
                // Tutorial done
                ResetComicToLoadState();
                ToggleCurrentPageOverlay(false);
                state.ComicTutorialComplete();
                ToggleCurrentPageOverlay(false);
                ovrOverlay.forceUpdate = true;
            } else if (state.comicIsLoading) {
                
                ovrOverlay.forceUpdate = true;
            }
        }
    }

    /// <summary>
    /// Edge-triggered: each neighbour's viewport test is compared with the result from the previous
    /// call. Example: if pageNext was out of view last call and is in view now, LoadPage(1) runs;
    /// staying in view on later calls does nothing. The previous page is checked first, and only
    /// when the reader is past page 0.
    /// </summary>
    public void UpdateCarousel()
    {
        var pageIsAtBottomOfViewport = IsPageInViewport(pagePrev);
        var pageIsAtTopOfViewport = IsPageInViewport(pageNext);
        if (currentPage > 0 && !pagePrevInViewport && pageIsAtBottomOfViewport) {
            // Pull the current next/prev pages down/up repsectively
            LoadPage(-1);
        } else if (!pageNextInViewport && pageIsAtTopOfViewport) {
            // Pull the current next/prev pages down/up repsectively
            LoadPage(1);
        }
        pagePrevInViewport = pageIsAtBottomOfViewport;
        pageNextInViewport = pageIsAtTopOfViewport;
    }

    /// <summary>
    /// Polls once per frame until the loader has the current page's texture. It then fills the
    /// three slots, skipping neighbours outside 0..comicPageCount-1, and resizes only if some
    /// SetTexture reported a change.
    /// </summary>
    IEnumerator ReloadPageTextures()
    {
        if (isReloadingPageTextures)
            yield break;
        // No reload happens when currentPage is at or beyond comicPageCount, which includes a
        // count of zero.
        if (currentPage >= state.comicPageCount)
            yield break;

        var changedPrev = false;
        var changedCurrent = false;
        var changedNext = false;

        isReloadingPageTextures = true;
        while (loader.GetTexture(currentPage) == null) {
            yield return new WaitForSeconds(0f);
        }
        
        changedCurrent |= SetTexture(page, loader.GetTexture(currentPage));
        if (currentPage > 0) {
            changedPrev |= SetTexture(pagePrev, loader.GetTexture(currentPage - 1));
        }
        if (currentPage < state.comicPageCount - 1) {
            changedNext |= SetTexture(pageNext, loader.GetTexture(currentPage + 1));
        }

        if (!changedPrev && !changedCurrent && !changedNext) {
            // Skip rest..
            isReloadingPageTextures = false;
            yield break;
        }

        UpdatePageSizes(changedPrev, changedCurrent, changedNext);
        
        ovrOverlay.forceUpdate = true;
        isReloadingPageTextures = false;
    }

    /// <summary>
    /// Rotates the page objects instead of moving textures between them. Going forward, the old
    /// next becomes current, the old previous moves one PAGE_HEIGHT_W_MARGIN below it and becomes
    /// next, and the old current becomes previous. Going back mirrors this. A move past either end
    /// returns before touching currentPage or state.
    /// </summary>
    public void LoadPage(int direction)
    {
        if (direction == 1) {
            if (currentPage >= state.comicPageCount - 1) {
                // Can't go forward
                return;
            }
            currentPage++;
            var last = page;
            page = pageNext;
            page.name = "Page Current";
            pageNext = pagePrev;
            pageNext.name = "Page Next";
            pageNext.transform.localPosition = page.transform.localPosition.AddY(-ComicConstants.PAGE_HEIGHT_W_MARGIN);
            pagePrev = last;
            pagePrev.name = "Page Prev";
        } else {
            if (currentPage <= 0) {
                // Can't go back
                return;
            }
            currentPage--;
            var last = page;
            page = pagePrev;
            page.name = "Page";
            pagePrev = pageNext;
            pagePrev.name = "Page Prev";
            pagePrev.transform.localPosition = page.transform.localPosition.AddY(ComicConstants.PAGE_HEIGHT_W_MARGIN);
            pageNext = last;
            pageNext.name = "Page Next";
        }

        // The new page is published first. The recycled slot keeps its stale texture until
        // ReloadPageTextures replaces it.
        state.ComicPageSet(currentPage);
        StartCoroutine(ReloadPageTextures());
    }

    /// <summary>
    /// Points the current-page overlay at the loader's texture and id. It skips when either size
    /// entry is -1 or the texture is missing, and it updates only when the texture differs from the
    /// one already shown.
    /// </summary>
    public void UpdateCurrentPageOverlay()
    {
        var textureSize = loader.GetTextureSize(currentPage);
        if (textureSize[0] == -1 || textureSize[1] == -1) {
            return;
        }

        var texture = loader.GetTexture(currentPage);
        
        if (texture == null) {
            return;
        }

        if (texture != ovrOverlayCurrentPage.textures[0]) {
            ovrOverlayCurrentPage.OverrideOverlayTextureInfo(loader.GetTexture(currentPage), loader.GetTextureId(currentPage), UnityEngine.XR.XRNode.CenterEye);
        }
    }

    /// <summary>
    /// Showing requires the page to be in range, no exit in progress, the comic open, no page-turn
    /// fade, and controller.distance of at most 3.45. Portrait uses WIDTH and HEIGHT times
    /// PAGE_SCALE_MULTIPLIER, about 2.526 by 3.901. The tutorial always uses portrait, even for
    /// wide pages. Hiding cancels tweens on all three pages and restores their opacity to 1.
    /// </summary>
    public void ToggleCurrentPageOverlay(bool visible)
    {
        if (currentPage >= state.comicPageCount)
            return;
        if (isExiting)
            return;
        if (visible && !controller.isTurningPageFade && controller.distance <= 3.45f) {
            if (!state.comicIsOpen) {
                return;
            }
            UpdateCurrentPageOverlay();
            if (ovrOverlayCurrentPage.active && ovrOverlayCurrentPage.transform.localScale.x != hideScale.x)
                return;
            var textureSize = loader.GetTextureSize(currentPage);
            if (textureSize[0] == -1 || textureSize[1] == -1) {
                return;
            }
            var aspect = ((float)textureSize[0] / textureSize[1]);
            if (aspect >= 1f && !state.comicTutorialActive) {
                ovrOverlayCurrentPage.transform.localScale = GetLandscapeScale(aspect, true);
            } else {
                ovrOverlayCurrentPage.transform.localScale = new Vector3(WIDTH * PAGE_SCALE_MULTIPLIER, HEIGHT * PAGE_SCALE_MULTIPLIER, 1f);
            }
            StartCoroutine(OverlaySetActive(true));
            StartCoroutine(FadeInCurrentPageOverlay());
        } else if (!visible && ovrOverlayCurrentPage.active) {
            // Stops any running page fade, so it can't pull opacity back toward 0 after the reset
            // below.
            LeanTween.cancel(pagePrev);
            LeanTween.cancel(page);
            LeanTween.cancel(pageNext);
            renderers[pagePrev].material.SetFloat("_Opacity", 1f);
            renderers[page].material.SetFloat("_Opacity", 1f);
            renderers[pageNext].material.SetFloat("_Opacity", 1f);
            StartCoroutine(OverlaySetActive(false));
        }
    }

    /// <summary>
    /// Starts only after the load fade-in ends. It then takes the current mesh page from its
    /// present opacity to 0 in 0.15 s.
    /// </summary>
    IEnumerator FadeInCurrentPageOverlay()
    {
        while (isFadingIn) {
            yield return new WaitForSeconds(0f);
        }
        // The fade stays on the page object it began on, even when a page turn renames the pages.
        var pageFading = page;
        LeanTween.value(pageFading, (value) => {
            renderers[pageFading].material.SetFloat("_Opacity", value);
            ovrOverlay.forceUpdate = true;
        }, renderers[pageFading].material.GetFloat("_Opacity"), 0f, 0.15f).setEaseOutQuint();
        yield return null;
    }

    /// <summary>
    /// Waits a frame. On hide, it shrinks the overlay to hideScale and waits another frame. In both
    /// cases it waits out the load fade-in before setting active.
    /// </summary>
    IEnumerator OverlaySetActive(bool active)
    {
        yield return new WaitForSeconds(0f);
        if (!active) {
            ovrOverlayCurrentPage.gameObject.transform.localScale = hideScale;
            ovrOverlayCurrentPage.forceUpdate = true;
        }
        yield return new WaitForSeconds(0f);
        while (isFadingIn) {
            yield return new WaitForSeconds(0f);
        }
        ovrOverlayCurrentPage.forceUpdate = true;
        ovrOverlayCurrentPage.active = active;
    }

    /// <summary>
    /// Ignores a closing comic. It syncs currentPage from state, hides the overlay, and fills the
    /// three slots, giving out-of-range neighbours null (the loading placeholder). It then resizes
    /// and runs UpdateCarousel against the new layout.
    /// </summary>
    private void OnComicLoad()
    {
        if (!state.comicIsOpen) {
            return;
        }
        currentPage = state.comicPageCurrent;
        ToggleCurrentPageOverlay(false);

        UpdatePageSizes(
            SetTexture(pagePrev, currentPage - 1 >= 0 ? loader.GetTexture(currentPage - 1) : null),
            SetTexture(page, loader.GetTexture(currentPage)),
            SetTexture(pageNext, currentPage + 1 < state.comicPageCount ? loader.GetTexture(currentPage + 1) : null)
        );

        UpdateCarousel();
    }

    /// <summary>
    /// Resizes each slot that is not loading and holds a page in range. Width at least equal to
    /// height, outside the tutorial, gives GetLandscapeScale. Anything else, including a null or
    /// zero size, gives WIDTH by HEIGHT.
    /// </summary>
    private void UpdatePageSizes(bool updatePrev = true, bool updateCurrent = true, bool updateNext = true)
    {
        if (!isLoading[pagePrev] && currentPage - 1 >= 0) {
            var prevTextureSize = loader.GetTextureSize(currentPage - 1);
            if (prevTextureSize != null && prevTextureSize[0] != 0 && prevTextureSize[1] != 0 && prevTextureSize[0] / prevTextureSize[1] >= 1 && !state.comicTutorialActive) {
                // Landscape
                var aspect = ((float)prevTextureSize[0] / prevTextureSize[1]);
                pagePrev.transform.localScale = GetLandscapeScale(aspect, false);
            } else {
                // Portrait
                pagePrev.transform.localScale = new Vector3(WIDTH, HEIGHT, 1f);
            }
        }
        if (!isLoading[page]) {
            var textureSize = loader.GetTextureSize(currentPage);
            if (textureSize != null && textureSize[0] != 0 && textureSize[1] != 0 &&textureSize[0] / textureSize[1] >= 1 && !state.comicTutorialActive) {
                // Landscape
                var aspect = ((float)textureSize[0] / textureSize[1]);
                page.transform.localScale = GetLandscapeScale(aspect, false);
            } else {
                // Portrait
                page.transform.localScale = new Vector3(WIDTH, HEIGHT, 1f);
            }
        }
        if (!isLoading[pageNext] && currentPage + 1 < state.comicPageCount) {
            var nextTextureSize = loader.GetTextureSize(currentPage + 1);
            if (nextTextureSize != null && nextTextureSize[0] != 0 && nextTextureSize[1] != 0 && nextTextureSize[0] / nextTextureSize[1] >= 1 && !state.comicTutorialActive) {
                // Landscape
                var aspect = ((float)nextTextureSize[0] / nextTextureSize[1]);
                pageNext.transform.localScale = GetLandscapeScale(aspect, false);
            } else {
                // Portrait
                pageNext.transform.localScale = new Vector3(WIDTH, HEIGHT, 1f);
            }
        }
    }

    /// <summary>
    /// Height is WIDTH times the base factor, and width grows with aspect. Above 1.5, both shrink
    /// so the width stays at 1.5 times WIDTH. Example: aspect 2 on a mesh page gives MOD 0.75, so
    /// 39.78 by 19.89; aspect 1.2 gives 31.824 by 26.52.
    /// </summary>
    private Vector3 GetLandscapeScale(float aspect, bool isCurrentPageOverlay)
    {
        var MAX_ASPECT = 1.5f;
        var MOD = isCurrentPageOverlay ? PAGE_SCALE_MULTIPLIER : 1f;

        if (aspect > MAX_ASPECT) {
            MOD *= MAX_ASPECT / aspect;
            return new Vector3(WIDTH * aspect * MOD, WIDTH * MOD, 1f);
        } else {
            return new Vector3(WIDTH * aspect * MOD, WIDTH * MOD, 1f);
        }
    }

    /// <summary>
    /// True when the camera's local y is within 21 units either side of the page's local y, bounds
    /// included.
    /// </summary>
    private bool IsPageInViewport(GameObject pageToTest)
    {
        var cameraY = cameraComic.transform.localPosition.y;
        var pageY = pageToTest.transform.localPosition.y;
        return cameraY <= pageY + 21f && cameraY >= pageY - 21f;
    }

    /// <summary>
    /// Returns whether the slot changed. Null shows loadingMaterial at portrait scale and marks the
    /// slot as loading. The same texture on an already loaded slot returns false. A loading slot
    /// switches back to comicMaterial before its texture is set. Objects not in renderers return
    /// false.
    /// </summary>
    private bool SetTexture(GameObject pageSet, Texture2D tex)
    {
        if (!renderers.ContainsKey(pageSet)) {
            return false;
        }
        
        var renderer = renderers[pageSet];
        if (tex == null) {
            // Hide
            pageSet.transform.localScale = new Vector3(WIDTH, HEIGHT, 1f);
            renderer.material = loadingMaterial;
            renderer.material.mainTexture = null;
            isLoading[pageSet] = true;
            return true;
        } else if (!isLoading[pageSet]) {
            // We good
            if (tex == renderer.material.mainTexture) {
                return false;
            }
        }
        if (isLoading[pageSet]) {
            renderer.material = comicMaterial;
            isLoading[pageSet] = false;
        }
        renderer.material.mainTexture = tex;
        return true;
    }

    private void ResetComicToLoadState()
    {
        // Restores the layout: the camera at 0, prev one page height above and next one below the
        // current page.
        cameraComic.transform.localPosition = cameraComic.transform.localPosition.SetY(0);
        pagePrev.transform.localPosition = page.transform.localPosition.SetY(ComicConstants.PAGE_HEIGHT_W_MARGIN);
        page.transform.localPosition = page.transform.localPosition.SetY(0);
        pageNext.transform.localPosition = page.transform.localPosition.SetY(-ComicConstants.PAGE_HEIGHT_W_MARGIN);

        // When the active comic is already downloaded, the current slot keeps its texture: it is
        // not marked as loading, and false is passed instead of calling SetTexture.
        isLoading[pagePrev] = true;
        // Current page might have already been loaded
        isLoading[page] = !state.comicActive.IsDownloaded();
        isLoading[pageNext] = true;
        UpdatePageSizes(
            SetTexture(pagePrev, null),
            state.comicActive.IsDownloaded() ? false : SetTexture(page, null),
            SetTexture(pageNext, null)
        );

        // Only an already open comic is refilled here. Otherwise OnComicLoad runs later from the
        // comicIsOpen subscription.
        if (state.comicIsOpen) {
            OnComicLoad();
        }
    }

    /// <summary>
    /// Hides the page overlay and sets isExiting to stop it reappearing. It then fades the overlay
    /// material from 1 to 0 over 0.35 s and reports the exit to state only when the fade completes.
    /// </summary>
    private void ExitComic()
    {
        ToggleCurrentPageOverlay(false);
        isExiting = true;
        LeanTween.value(gameObject, (value) => {
            ovrOverlay.tex2DMaterial.SetFloat("_Opacity", value);
            ovrOverlay.forceUpdate = true;
        }, 1f, 0f, 0.35f).setEaseOutQuint().setOnComplete(() => {
            state.ComicExit();
            ToggleCurrentPageOverlay(false);
        });
    }

    private void Log(string message)
    {
        if (!LOG)
            return;
        Debug.Log("[ComicReader] " + message);
    }
}
