/*
 * Turns controller input into book movement: each frame Update maps it to recentering, overlay
 * zoom, smooth scrolling or page-sized tweened jumps of the panner transform. The panner is the VR
 * book camera or the 2D camera, chosen once from vrMode, and moving it down advances through the
 * text. Limits apply only on BookReader's first and last chapter, where panner height times 1000
 * is compared with the chapter's top or bottom edge. Recenter places the overlay in front of the
 * VR camera and emits a recenter event; it runs on enable, on unpause, on headset mount and on
 * thumbstick click.
 */
using System;
using UnityEngine;

public class BookController : MonoBehaviour
{
    public GameObject bookCamera;
    public BookReader bookReader;
    public GameObject bookObject;
    public Transform bookPanner;
    public GameObject loadingScreen;
    public Transform overlay;
    public Camera overlayCamera;
    public bool isZooming;
    public GameObject vrCamera;
    public GameObject camera2D;

    State state;
    Vector3 bookPannerPos;
    /// <summary>
    /// This is both the overlay's distance ahead of the VR camera and the panner's z offset; Awake
    /// sets it to 1 outside VR.
    /// </summary>
    float distance = 0.5f;
    float orthoMax = 0.9f;
    float orthoMin = 0.48f;
    float scrollSpeed = 0.5f;
    float orthoDistance = 0.6f;

    void Awake ()
    {
        state = State.Instance;
        bookPanner = GetPanner();
        // Zoom starts from the overlay camera's own size rather than the 0.6 field default.
        orthoDistance = overlayCamera.orthographicSize;
        if (!state.vrMode)
        {
            distance = 1;
            loadingScreen.transform.localPosition = loadingScreen.transform.localPosition.SetZ(distance);
        }
    }

    void Start ()
    {
        // Subscribed in Start and removed only in OnDestroy, so a headset mount also recenters
        // while this component is disabled.
        OVRManager.HMDMounted += Recenter;
    }

    void OnDestroy ()
    {
        OVRManager.HMDMounted -= Recenter;
    }

    void OnEnable ()
    {
        Recenter();
    }

    void Update ()
    {
        // A thumbstick click recenters even while a book loads; all other input waits until
        // bookIsLoading clears.
        if (InputUtils.GetThumbstickDown())
        {
            Recenter();
        }
        else if (!state.bookIsLoading)
        {
            // The zoom input takes precedence, so scrolling and paging do not run in a frame that
            // zooms.
            if (InputUtils.GetDown(true))
            {
                BringBookCloser();
            }
            else if (InputUtils.GetUp(true))
            {
                PushBookFurther();
            }
            else
            {
                // isZooming clears only once both stick axes are back at zero.
                if (isZooming && InputUtils.GetX() == 0 && InputUtils.GetY() == 0)
				{
                    isZooming = false;
				}
                if (InputUtils.GetUp(false))
				{
                    var multiplier = InputUtils.GetY();
                    // Outside VR, scrolling ignores the stick value and runs at full rate.
                    if (!state.vrMode) multiplier = 1f;
                    ScrollForward(multiplier);
				}
                else if (InputUtils.GetDown(false))
				{
                    var multiplier = InputUtils.GetY();
                    if (!state.vrMode) multiplier = 1f;
                    // Only the magnitude matters, because both scroll methods take Math.Abs of the
                    // multiplier.
                    ScrollBackward(-multiplier);
				}
                else if (InputUtils.Left(false))
                {
                    PrevPage();
                }
                else if (InputUtils.Right(false) || InputUtils.ClickAny(false))
                {
                    NextPage();
                }
            }
        }
    }

    void OnApplicationPause (bool isPaused)
    {
        if (!isPaused)
        {
            Recenter();
        }
    }

    void ScrollForward (float multiplier)
    {
        var chapter = bookReader.chapterCurrent;
        // On the last chapter, scrolling stops once panner y times 1000 minus 400 falls below the
        // chapter bottom; e.g. a chapter at y -2000 with height 3000 has its bottom at -3500, so y
        // -3.0 (-3400) still scrolls and y -3.2 (-3600) stops.
        if (chapter.chapterNumber >= bookReader.chapters.Length - 1)
        {
            var chapterBottom = chapter.transform.localPosition.y - chapter.height / 2;
            var distance = bookPanner.localPosition.y * 1000 - 400;
            if (distance < chapterBottom)
            {
                return;
            }
        }
        // At full deflection and 60 fps this is 0.5 / 60, about 0.0083 units per frame.
        var amount = scrollSpeed * Time.deltaTime * Math.Abs(multiplier);
        // Writing the whole position also holds x at 0 and z at -distance.
        bookPannerPos.Set(0f, bookPanner.localPosition.y - amount, -distance);
        bookPanner.localPosition = bookPannerPos;
    }

    void ScrollBackward (float multiplier)
    {
        var chapter = bookReader.chapterCurrent;
        // This mirrors the last-chapter limit: stop once panner y times 1000 plus 400 rises past
        // the first chapter's top edge.
        if (chapter.chapterNumber == 0)
        {
            var chapterTop = chapter.transform.localPosition.y + chapter.height / 2;
            var distance = bookPanner.localPosition.y * 1000 + 400;
            if (distance > chapterTop)
            {
                return;
            }
        }
        var amount = scrollSpeed * Time.deltaTime * Math.Abs(multiplier);
        bookPannerPos.Set(0f, bookPanner.localPosition.y + amount, -distance);
        bookPanner.localPosition = bookPannerPos;
    }

    void PrevPage ()
    {
        const float moveAmount = 0.8f;
        var moveTo = bookPanner.localPosition.y + moveAmount;
        var chapter = bookReader.chapterCurrent;
        if (chapter.chapterNumber == 0)
        {
            // Dividing by 1000 converts chapter coordinates to panner units, so a page jump stops
            // exactly at the top edge, without the 400 margin that scrolling keeps.
            var chapterTop = (chapter.transform.localPosition.y + chapter.height / 2) / 1000;
            moveTo = Math.Min(moveTo, chapterTop);
        }
        // Each press computes its target from the current, possibly mid-tween, position.
        LeanTween.moveLocalY(bookPanner.gameObject, moveTo, 0.5f).setEaseOutQuint();
    }
    
    void NextPage ()
    {
        const float moveAmount = 0.8f;
        var moveTo = bookPanner.localPosition.y - moveAmount;
        var chapter = bookReader.chapterCurrent;
        if (chapter.chapterNumber >= bookReader.chapters.Length - 1)
        {
            var chapterBottom = (chapter.transform.localPosition.y - chapter.height / 2) / 1000;
            // E.g. a last chapter at y -2000 with height 3000 has its bottom at -3.5, so a jump
            // from -3.2 lands on -3.5 instead of -4.0.
            moveTo = Math.Max(moveTo, chapterBottom);
        }
        LeanTween.moveLocalY(bookPanner.gameObject, moveTo, 0.5f).setEaseOutQuint();
    }

    void BringBookCloser ()
    {
        // Zoom changes the orthographic size by 0.35 per second. The limit is checked before each
        // step, so the size can end slightly past the limit.
        if (orthoDistance <= orthoMin) return;
        var amount = 0.35f * Time.deltaTime;
        orthoDistance -= amount;
        overlayCamera.orthographicSize = orthoDistance;
        isZooming = true;
    }

    void PushBookFurther ()
    {
        if (orthoDistance >= orthoMax) return;
        var amount = 0.35f * Time.deltaTime;
        orthoDistance += amount;
        overlayCamera.orthographicSize = orthoDistance;
        isZooming = true;
    }

    public void ResetPanner ()
    {
        // Returns the panner to y 0 and keeps the same z offset that scrolling uses.
        bookPannerPos.Set(0f, 0f, -distance);
        bookPanner.localPosition = bookPannerPos;
    }

	public Transform GetPanner ()
	{
        // Caches the first result: an assigned inspector value is kept; otherwise VR mode picks
        // the book camera and 2D mode picks the 2D camera.
        if (bookPanner != null) return bookPanner;
        bookPanner = State.Instance.vrMode ? bookCamera.transform : camera2D.transform;
        return bookPanner;
	}

	void Recenter ()
    {
        // The overlay goes distance units ahead of the VR camera and is turned to face away from
        // it; the event lets other listeners follow the recenter.
        overlay.position = vrCamera.transform.TransformPoint(new Vector3(0f, 0f, distance));
        overlay.rotation = Quaternion.LookRotation(overlay.position - vrCamera.transform.position);
        state.Emit(State.EventKey.recenter, null);
    }
}
