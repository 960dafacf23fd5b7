/*
 * Sets how the canvas receives pointer input: in the editor without VR mode it uses a standard
 * graphic raycaster with the 2D camera, and otherwise it adds an OVR raycaster bound to the
 * center-eye camera.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Canvas))]
public class RaycasterToggle : MonoBehaviour
{
    void Start()
    {
        // 2D mode.
        if (Application.isEditor && !State.Instance.vrMode)
        {
            if (GetComponent<OVRRaycaster>() != null)
            {
                // Any OVR raycaster already on the canvas is removed before the 2D one is added.
                Destroy(GetComponent<OVRRaycaster>()); // Remove stale component.
            }
            GraphicRaycaster raycaster = gameObject.AddComponent<GraphicRaycaster>();
            // In both modes, 2D graphics can block rays.
            raycaster.blockingObjects = GraphicRaycaster.BlockingObjects.TwoD;

            Camera mainCamera = GameObject.Find("2D Camera").GetComponent<Camera>();
            gameObject.GetComponent<Canvas>().worldCamera = mainCamera;
            return;
        }

        // VR Mode.
        OVRRaycaster ovrRaycaster = gameObject.AddComponent<OVRRaycaster>();
        ovrRaycaster.blockingObjects = GraphicRaycaster.BlockingObjects.TwoD;
        Camera centerEyeCamera = GameObject.Find("CenterEyeAnchor").GetComponent<Camera>();
        gameObject.GetComponent<Canvas>().worldCamera = centerEyeCamera;
    }
}
