/*
 * Drives a comic viewer drawn on OVROverlay layers: each frame it turns controller input into page
 * turns, vertical scrolling of a camera target, sideways peeking, zoom or recentering. Flags in
 * the shared State instance pick the branch. While a comic loads, no input is handled, and during
 * a page-turn fade input is ignored. The reader supplies the current, previous and next page
 * objects and toggles a separate current-page overlay, which is hidden while scrolling or zooming
 * and realigned to the page's on-screen position once movement stops. The frames counter delays
 * that realignment after a page turn.
 */
using UnityEngine;
public class ComicController : MonoBehaviour
{
    public ComicReader reader;
    public GameObject camera2D;
    public GameObject cameraOverlay;
    public Transform cameraTarget;
    public Transform cameraVR;
    public Transform comicPages;
    public Transform overlay;
    public Transform pageOverlay;
    public Transform recenterDummy;
    /// <summary>
    /// Distance of the overlay in front of the VR camera, used by Recenter and changed in small
    /// steps by Zoom.
    /// </summary>
    public float distance = 2.5f;
    /// <summary>
    /// True while TurnPage's fade-out and fade-in tweens run; Update returns early so no input is
    /// handled mid-turn.
    /// </summary>
    public bool isTurningPageFade;
    /// <summary>
    /// Set by Scroll when the camera target moves vertically, and cleared by Update once the stick
    /// returns to rest.
    /// </summary>
    public bool scrolling;
    private Camera overlayCamera;
    private OVROverlay ovrOverlay;
    private OVROverlay ovrOverlayCurrentPage;
    private State state;
    private bool zooming;
    private MeshRenderer[] renderers = new MeshRenderer[3];
    /// <summary>
    /// Sum of the sideways moves applied by Scroll, kept strictly between -1 and 1; TurnPage
    /// translates it back and Recenter zeroes it.
    /// </summary>
    private float horizontalPeekOffset;
    /// <summary>
    /// Zoom limits are checked before each 0.015 step, so distance can pass a limit by one step.
    /// </summary>
    private float maxDistance = 4f;
    private float minDistance = 0.5f;
    /// <summary>
    /// Units per second at full stick deflection.
    /// </summary>
    private float scrollSpeed = 19f;
    /// <summary>
    /// -1 means no realignment is pending; TurnPage sets 20 and Update counts down in frames where
    /// no scroll is running.
    /// </summary>
    private int frames = -1;
    private void Start()
    {
        state = State.Instance;
        // Replaces any inspector value: scrolling moves whichever camera matches the VR mode flag.
        cameraTarget = (state.vrMode ? cameraOverlay : camera2D).transform;
        overlayCamera = cameraOverlay.GetComponent<Camera>();
        ovrOverlay = overlay.gameObject.GetComponent<OVROverlay>();
        ovrOverlayCurrentPage = pageOverlay.gameObject.GetComponent<OVROverlay>();
        if (!state.vrMode)
        {
            scrollSpeed *= 2f;
        }
        if (!state.comicTutorialCompleted)
        {
            distance = 3.5f;
            Recenter();
        }
        // The handler runs as a coroutine so the distance reset and the recenter happen one wait
        // apart.
        state.Subscribe(State.Key.comicTutorialCompleted, () =>
        {
            StartCoroutine(OnComicTutorialComplete());
        }, false);
        for (int i = 0; i < 3; i++)
        {
            renderers[i] = comicPages.GetChild(i).GetComponent<MeshRenderer>();
        }
        // Loading recenters; when loading ends, the current-page overlay is aligned and shown, and
        // the scroll overlay refresh is deferred.
        State.Instance.Subscribe(State.Key.comicIsLoading, () =>
        {
            if (state.comicIsLoading)
            {
                Recenter();
            }
            else
            {
                AlignOverlayCurrentPage();
                reader.ToggleCurrentPageOverlay(true);
                Invoke("UpdateScrollOverlay", 0.1f); // sometimes seems any changes to overlay position on same frame as toggle cause artifacts, so have this on later
            }
        }, true);
        // HMDMounted is reached through the class, so it is a static event; OnDestroy removes the
        // handler so it does not outlive this component.
        OVRManager.HMDMounted += RecenterDelayed;
    }
    private void OnDestroy()
    {
        OVRManager.HMDMounted -= RecenterDelayed;
    }
    private void RecenterDelayed()
    {
        Invoke("Recenter", 0.25f); // In Quest 2 it seems if we don't have a delay for recentering here, then the menu jumps given that play area boundries have not been set
    }
    private void Update()
    {
        // Keeps the scroll overlay refreshing and the current-page overlay hidden until the comic
        // has loaded.
        if (state.comicIsLoading)
        {
            ovrOverlay.forceUpdate = true;
            ovrOverlayCurrentPage.active = false;
            return;
        }
        if (!state.comicIsOpen && !state.comicTutorialActive)
        {
            return;
        }
        // With the current-page overlay hidden, the scroll overlay is the only visible image, so
        // it is redrawn every frame.
        if (!ovrOverlayCurrentPage.active)
        {
            ovrOverlay.forceUpdate = true;
        }
        if (isTurningPageFade)
        {
            return;
        }
        if (state.comicTutorialActive && InputUtils.Back())
        {
            StartCoroutine(TurnPage(1));
            return;
        }
        if (InputUtils.GetThumbstickDown())
        {
            Recenter();
            return;
        }
        // Grip with X or A snaps down a quarter page. This check must stay before the plain X/A
        // page-turn check below, which would otherwise take the same press.
        if (InputUtils.GetGrip() && (OVRInput.GetDown(OVRInput.RawButton.X, OVRInput.Controller.Active) || OVRInput.GetDown(OVRInput.RawButton.A, OVRInput.Controller.Active)))
        {
            SnapScroll();
            reader.UpdateCarousel();
            AlignOverlayCurrentPage();
            UpdateScrollOverlay();
            StartCoroutine(UpdateScrollOverlayNextFrame());
            return;
        }
        if (InputUtils.Left(true))
        {
            StartCoroutine(TurnPage(-1));
            return;
        }
        if (InputUtils.GetTriggerDown(false) || InputUtils.Right(true) || OVRInput.GetDown(OVRInput.RawButton.X, OVRInput.Controller.Active) || OVRInput.GetDown(OVRInput.RawButton.A, OVRInput.Controller.Active))
        {
            StartCoroutine(TurnPage(1));
            return;
        }
        bool leftTriggerDown = InputUtils.GetLeft(false);
        bool rightTriggerDown = InputUtils.GetRight(false);
        // Vertical input zooms only when neither GetLeft nor GetRight is true: down moves the
        // overlay closer and up moves it away.
        if (!leftTriggerDown && !rightTriggerDown)
        {
            if (InputUtils.GetDown(true))
            {
                if (distance >= minDistance)
                {
                    Zoom(-0.015f);
                }
                return;
            }
            else if (InputUtils.GetUp(true))
            {
                if (distance <= maxDistance)
                {
                    Zoom(0.015f);
                }
                return;
            }
            else if (zooming)
            {
                zooming = false;
                if (!ovrOverlayCurrentPage.active)
                {
                    reader.ToggleCurrentPageOverlay(true);
                }
                return;
            }
        }
        float x = InputUtils.GetX();
        float y = InputUtils.GetY();
        // Stick input is negated before Scroll, and Scroll negates it again outside VR mode.
        if (!InputUtils.GetGrip())
        {
            if (x != 0 || y != 0)
            {
                Scroll(x, -y);
            }
        }
        if (scrolling)
        {
            // A stick at rest ends the scroll. AlignOverlayEndScroll aligns at once and shows the
            // page overlay only if no new scroll began.
            if (x == 0 && y == 0)
            {
                StartCoroutine(AlignOverlayEndScroll());
                scrolling = false;
            }
            else
            {
                reader.ToggleCurrentPageOverlay(false);
                reader.UpdateCarousel();
                UpdateScrollOverlay();
            }
        }
        else
        {
            if (frames == -1)
            {
                // scrolling is false here, so this keeps the current-page overlay shown.
                reader.ToggleCurrentPageOverlay(!scrolling);
                return;
            }
            // After a page turn, the countdown from 20 lets the page settle before the overlay is
            // realigned and shown.
            frames--;
            if (frames <= 0)
            {
                frames = -1;
                AlignOverlayCurrentPage();
                reader.ToggleCurrentPageOverlay(true);
                ovrOverlay.forceUpdate = true;
            }
        }
    }
    private void AlignOverlayCurrentPage()
    {
        // Maps the page centre's viewport y (0 at the bottom, 1 at the top) into the overlay's
        // local y range -0.5 to 0.5. For example, 0.75 gives 0.25.
        float pageScaleY = reader.page.transform.localScale.y;
        Vector3 viewPortPoint = overlayCamera.WorldToViewportPoint(reader.page.transform.position);
        Vector3 viewPortPointBottom = overlayCamera.WorldToViewportPoint(reader.page.transform.position.AddY(-pageScaleY / 2f));
        Vector3 viewPortPointTop = overlayCamera.WorldToViewportPoint(reader.page.transform.position.AddY(pageScaleY / 2f));
        float epsilon = 0.0001f; // Needed to prevent pageOverlay from jumping during lerp-like scrolling
        pageOverlay.position = overlay.transform.TransformPoint(
            new Vector3(0, Remap(viewPortPoint.y + epsilon, 0, 1, -0.5f, 0.5f), 0));
        pageOverlay.rotation = overlay.rotation;
        if (viewPortPointTop.y > 1) // page is hidden from top
        {
            // Converts the overflow past the top edge from viewport units to world units using the
            // orthographic view height, then divides by the page height. For example, with
            // orthographicSize 1 and the top at 1.25, the overflow is 0.25 × 2 = 0.5; with a page
            // height of 2 the fade edge is 0.25.
            ovrOverlayCurrentPage.tex2DMaterial.SetFloat("_FadeEdge", (viewPortPointTop.y - 1) * (overlayCamera.orthographicSize * 2) / pageScaleY);
        }
        else if (viewPortPointBottom.y < 0) // page is hidden from bottom
        {
            ovrOverlayCurrentPage.tex2DMaterial.SetFloat("_FadeEdge", viewPortPointBottom.y * (overlayCamera.orthographicSize * 2) / pageScaleY);
        }
        else
        {
            // -1 marks a page that fits fully inside the view.
            ovrOverlayCurrentPage.tex2DMaterial.SetFloat("_FadeEdge", -1);
        }
    }
    /// <summary>
    /// Aligns immediately, then after a zero-second wait shows the overlay, unless a new scroll has
    /// started in between.
    /// </summary>
    private System.Collections.IEnumerator AlignOverlayEndScroll()
    {
        AlignOverlayCurrentPage();
        yield return new WaitForSeconds(0f);
        if (scrolling)
        {
            yield break;
        }
        reader.ToggleCurrentPageOverlay(true);
    }
    /// <summary>
    /// Linear map from the range a1..a2 onto b1..b2: b1 + (s − a1)·(b2 − b1)/(a2 − a1).
    /// </summary>
    private float Remap(float s, float a1, float a2, float b1, float b2)
    {
        return b1 + (s - a1) * (b2 - b1) / (a2 - a1);
    }
    private void OnApplicationPause(bool isPaused)
    {
        // overlayCamera is set in Start, so a pause event before Start does nothing.
        if (overlayCamera == null)
        {
            return;
        }
        if (!isPaused)
        {
            Recenter();
        }
    }
    private void OnDisable()
    {
        // Puts the camera target and page overlay back at vertical offset 0 when the target is
        // still active.
        if (cameraTarget == null || cameraTarget.gameObject == null || !cameraTarget.gameObject.activeSelf)
        {
            return;
        }
        cameraTarget.localPosition = cameraTarget.localPosition.SetY(0);
        pageOverlay.localPosition = pageOverlay.localPosition.SetY(0);
    }
    private void Scroll(float x, float y)
    {
        if (!state.vrMode)
        {
            // Outside VR this undoes the negation applied in Update.
            y *= -1;
        }
        float currentY = cameraTarget.localPosition.y;
        float pageTargetY = reader.page.transform.localPosition.y;
        if (x != 0)
        {
            // The peek step is 0.015 per unit of x each call and is not scaled by frame time. A
            // step is rejected if the total would reach 1 in magnitude.
            float distanceDelta = 0.015f * x;
            if (System.Math.Abs(horizontalPeekOffset + distanceDelta) < 1)
            {
                horizontalPeekOffset += distanceDelta;
                Vector3 translateHorizontal = new Vector3(distanceDelta, 0, 0);
                pageOverlay.Translate(translateHorizontal, recenterDummy);
                overlay.Translate(translateHorizontal, recenterDummy);
            }
        }
        // On the first page, upward scrolling stops once the camera is more than a seventh of
        // PAGE_HEIGHT_W_MARGIN above the page. The last page has the mirrored limit below. Both
        // checks come after the horizontal peek, so peeking still works at a limit.
        if (y > 0 && state.comicPageCurrent == 0 && currentY > pageTargetY + (ComicConstants.PAGE_HEIGHT_W_MARGIN / 7))
        {
            return;
        }
        if (y < 0 && state.comicPageCurrent >= state.comicPageCount - 1 && currentY < pageTargetY - (ComicConstants.PAGE_HEIGHT_W_MARGIN / 7))
        {
            return;
        }
        if (!scrolling)
        {
            reader.ToggleCurrentPageOverlay(false);
        }
        scrolling = true;
        // Frame-rate independent: at 90 fps with full deflection, 19 × (1/90) ≈ 0.21 per frame.
        float adjustment = scrollSpeed * Time.deltaTime * y;
        cameraTarget.localPosition = cameraTarget.localPosition.AddY(adjustment);
    }
    private void SnapScroll()
    {
        float currentY = cameraTarget.localPosition.y;
        float pageTargetY = reader.page.transform.localPosition.y;
        float adjustment = (ComicConstants.PAGE_HEIGHT_W_MARGIN / 4f);
        // Refuses the quarter-page step on the last page if the camera would end below Scroll's
        // lower limit: currentY − H/4 < pageY − H/7.
        if (state.comicPageCurrent >= state.comicPageCount - 1 && currentY < pageTargetY - (ComicConstants.PAGE_HEIGHT_W_MARGIN / 7) + adjustment)
        {
            return;
        }
        cameraTarget.localPosition = cameraTarget.localPosition.AddY(-adjustment);
    }
    private void Recenter()
    {
        // Places the overlay distance units along the VR camera's forward axis, facing away from
        // the camera. Alignment below reads this new overlay transform.
        overlay.position = cameraVR.TransformPoint(new Vector3(0, 0, distance));
        overlay.rotation = Quaternion.LookRotation(overlay.position - cameraVR.position);
        AlignOverlayCurrentPage();
        recenterDummy.position = cameraVR.position;
        // Roll is dropped so that later peek and zoom translations relative to recenterDummy stay
        // level.
        recenterDummy.localEulerAngles = cameraVR.localEulerAngles.SetZ(0);
        horizontalPeekOffset = 0f;
    }
    private void Zoom(float distanceDelta)
    {
        zooming = true;
        Vector3 translateZoom = new Vector3(0, 0, distanceDelta);
        // The overlay moves along recenterDummy's forward axis; the page overlay moves along its
        // own.
        overlay.Translate(translateZoom, recenterDummy);
        pageOverlay.Translate(translateZoom);
        // The mip level switches at 2.6, tested against the distance after this step: level 1
        // beyond it, level 0 at or inside it.
        if (ovrOverlayCurrentPage.tex2DMaterial.GetFloat("_MipmapLevel") == 0 && (distance + distanceDelta) > 2.6f)
        {
            ovrOverlayCurrentPage.tex2DMaterial.SetFloat("_MipmapLevel", 1);
            ovrOverlayCurrentPage.forceUpdate = true;
        }
        if (ovrOverlayCurrentPage.tex2DMaterial.GetFloat("_MipmapLevel") > 0 && (distance + distanceDelta) <= 2.6f)
        {
            ovrOverlayCurrentPage.tex2DMaterial.SetFloat("_MipmapLevel", 0);
            ovrOverlayCurrentPage.forceUpdate = true;
        }
        distance += distanceDelta;
        reader.ToggleCurrentPageOverlay(false);
        reader.renderers[reader.page].material.SetFloat("_ZoomDistance", distance);
        reader.renderers[reader.pagePrev].material.SetFloat("_ZoomDistance", distance);
        reader.renderers[reader.pageNext].material.SetFloat("_ZoomDistance", distance);
        ovrOverlay.forceUpdate = true;
    }
    private System.Collections.IEnumerator TurnPage(int direction)
    {
        // Turning past the first or last page does nothing.
        if (state.comicPageCurrent <= 0 && direction == -1)
        {
            yield break;
        }
        if (state.comicPageCurrent >= state.comicPageCount - 1 && direction == 1)
        {
            yield break;
        }
        if (state.comicTutorialActive) // There's a bug in the tutorial on second page turn in Quest 2 where it doesn't load, the below one frame wait should address
        {
            yield return new WaitForSeconds(0f);
        }
        float targetY;
        if (direction == 1)
        {
            targetY = reader.pageNext.transform.localPosition.y;
        }
        else
        {
            targetY = reader.pagePrev.transform.localPosition.y;
        }
        frames = 20;
        // Emits the new page index before the reader loads it.
        state.Emit(State.EventKey.comicPageTurn, state.comicPageCurrent + direction);
        reader.LoadPage(direction);
        reader.ToggleCurrentPageOverlay(false);
        yield return new WaitForSeconds(0f);
        isTurningPageFade = true;
        // Fades the scroll overlay out over 0.15 s, jumps the camera to the destination page's y,
        // moves the overlays back by the peek offset, then fades in. frames is set again so the
        // countdown starts after the jump.
        LeanTween.value(gameObject, (float value) =>
        {
            ovrOverlay.tex2DMaterial.SetFloat("_Opacity", value);
            ovrOverlay.forceUpdate = true;
        }, 1, 0, 0.15f).setEaseOutQuint().setOnComplete(() =>
        {
            reader.ToggleCurrentPageOverlay(false);
            cameraTarget.gameObject.transform.localPosition = cameraTarget.gameObject.transform.localPosition.SetY(targetY);
            frames = 20;
            Vector3 translateTowardsCenter = new Vector3(-horizontalPeekOffset, 0, 0);
            pageOverlay.Translate(translateTowardsCenter, recenterDummy);
            overlay.Translate(translateTowardsCenter, recenterDummy);
            horizontalPeekOffset = 0f;
            LeanTween.value(gameObject, (float value) =>
            {
                ovrOverlay.tex2DMaterial.SetFloat("_Opacity", value);
                ovrOverlay.forceUpdate = true;
            }, 0, 1, 0.15f).setEaseOutQuint().setOnComplete(() =>
            {
                isTurningPageFade = false;
            });
        });
    }
    public void UpdateScrollOverlay()
    {
        // Public and also invoked by name, so it keeps its name and signature.
        ovrOverlay.forceUpdate = true;
    }
    private System.Collections.IEnumerator UpdateScrollOverlayNextFrame()
    {
        yield return new WaitForSeconds(0f);
        UpdateScrollOverlay();
    }
    private System.Collections.IEnumerator OnComicTutorialComplete()
    {
        // Resets the post-tutorial distance, then recenters after a zero-second wait.
        distance = 2.5f;
        yield return new WaitForSeconds(0f);
        Recenter();
    }
}
