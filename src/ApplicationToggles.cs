/*
 * Applies inspector toggles at startup. Awake forces VR mode on Android and pushes the production,
 * VR and demo settings into InputUtils and State, so later Start methods such as Analytics see
 * them. Start keeps the VR rig, or in the editor without VR switches to the 2D camera, moves the
 * apps and menu hierarchies to layer 0 and disables their overlay components.
 */
using UnityEngine;

public class ApplicationToggles : MonoBehaviour
{
  public bool isProduction = true;
  public bool vrMode = true;
  [Header("Toggles")]
  public bool isDemoModeEnabled = false;
  State state;

  [Header("Objects")]
  public GameObject apps;
  public GameObject menu;
  public GameObject camera2D;
  public GameObject cameraVR;
  public GameObject ovrCameraRig;
  public GameObject player;

  void Awake()
  {
    state = State.Instance;

    if (Application.platform == RuntimePlatform.Android)
    {
      vrMode = true;
    }
    InputUtils.vrMode = vrMode;

    state.ProductionSet(isProduction);
    state.VRModeSet(vrMode);
    if (isDemoModeEnabled)
    {
      state.DemoModeActivate();
    }
  }

  void Start ()
  {
    // Any player build or VR session hides the 2D camera; only the editor without VR continues
    // below.
    if (vrMode || !Application.isEditor)
    { 
      camera2D.gameObject.SetActive(false);
      return; 
    }
    ovrCameraRig.SetActive(false);

    if (apps != null)
    {
      SetLayer(apps, 0);
      SetLayer(menu, 0);
      DisableOverlays(apps);
      DisableOverlays(menu);
    }
  }

  void DisableOverlays (GameObject obj)
  {
    foreach (var c in obj.transform.GetComponentsInChildren<OVROverlay>(true)) { c.enabled = false; }
    foreach (var c in obj.transform.GetComponentsInChildren<LayerManager>(true)) { c.enabled = false; }
  }

  /// <summary>
  /// Recurses through every descendant so the whole hierarchy renders on the given layer.
  /// </summary>
  void SetLayer (GameObject obj, int layer)
  {
    obj.layer = layer;
    foreach (Transform t in obj.transform)
    {
      SetLayer(t.gameObject, layer);
    }
  }
}
