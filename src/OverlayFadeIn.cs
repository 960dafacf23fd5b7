/*
 * Fades the overlay's material opacity from 0 to 1 when it is enabled and on each recenter event,
 * and sets it to 0 whenever the headset is put on or taken off.
 */
using UnityEngine;

public class OverlayFadeIn : MonoBehaviour
{
    public float duration = 1.25f;

    OVROverlay overlay;

    void Start()
    {
        if (overlay == null) { overlay = GetComponent<OVROverlay>(); }
        OVRManager.HMDMounted += Hide;
        OVRManager.HMDUnmounted += Hide;

        State.Instance.On(State.EventKey.recenter, (val) =>
        {
            // A recenter while the overlay is already fully visible starts no new fade.
            if (overlay.tex2DMaterial.GetFloat("_Opacity") == 1) { return; }
            LeanTween.value(gameObject, SetOpacity, 0f, 1f, duration).setEaseOutQuint();
        }, false);
        if (overlay.tex2DMaterial != null) { SetOpacity(0f); }
    }

    /// <summary>
    /// Removes the static headset handlers so they no longer call Hide on a destroyed object.
    /// </summary>
    void OnDestroy()
    {
        OVRManager.HMDMounted -= Hide;
        OVRManager.HMDUnmounted -= Hide;
    }

    void Hide()
    {
        SetOpacity(0f);
    }

    void OnEnable()
    {
        if (overlay == null) { overlay = GetComponent<OVROverlay>(); }
        // Retries every 0.1 s until the overlay material exists, because SetOpacity writes to that
        // material.
        if (overlay.tex2DMaterial == null)
        {
            // Huh? Material not set on first frame.
            Invoke("OnEnable", 0.1f);
            return;
        }
        SetOpacity(0f);
        LeanTween.value(gameObject, SetOpacity, 0f, 1f, duration).setEaseOutQuint();
    }

    void SetOpacity(float value)
    {
        overlay.tex2DMaterial.SetFloat("_Opacity", value);
    }
}
