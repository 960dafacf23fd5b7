using UnityEngine;

/// <summary>
/// Sizes the UI camera and its render texture to the overlay quad so the UI drawn into the overlay
/// keeps the quad's aspect ratio.
/// </summary>
public class LayerManager : MonoBehaviour
{
    public GameObject mainCamera;
    public GameObject uiCamera;
    public OVROverlay cameraRenderOverlay;
    public float orthographicSizeOverride = -1f;
    public float textureSizeScaleFactor = 2f;

    void Start()
    {
        CameraAndRenderTargetSetup();
    }

    // This configures the uiCamera and renderTarget so the size matches up when rendered to the screen.
    // Accepts overrides to allow for testing and changing things as needed.
    private void CameraAndRenderTargetSetup()
    {
        // The overlay's local scale is taken as its world size: x and y are the quad's width and
        // height, z its distance from the eye.
        var width = cameraRenderOverlay.transform.localScale.x;
        var height = cameraRenderOverlay.transform.localScale.y;
        var depth = cameraRenderOverlay.transform.localScale.z;

        // Width of filmed view in Unity pixels
        var filmWidthPx = 2880.0f;
        // Height of filmed view in Unity pixels
        var filmHeightPx = 1600.0f;

        var halfFilmWidthPx = filmWidthPx * 0.5f;

        var halfFOV = mainCamera.GetComponent<Camera>().fieldOfView / 2.0f;

        // Calculate the number of units high the camera sees at this distance
        var filmHeightUnits = 2.0f * depth * Mathf.Tan(halfFOV * Mathf.Deg2Rad);

        // Height of the overlay quad in Unity pixels at this distance
        var quadHeightPx = filmHeightPx / filmHeightUnits * height;

        // Width of the right eye capture frustum in world space in Unity units, based on the eye frustum aspect ratio and FOV
        var filmWidthUnits = filmHeightUnits * mainCamera.GetComponent<Camera>().aspect;

        // Divide the known Unity filmed eye view FOV by the full FOV width in units and multiply by the width of the overlay quad in Unity units
        var quadWidthPx = halfFilmWidthPx / filmWidthUnits * width;

        // Calculate the actual size for the orthal camera based on the unity units
        float orthographicSize = height / 2.0f;
        var aspectRatio = width / height;

        // Every supersampled frame needs to have the same aspect ratio.
        uiCamera.GetComponent<Camera>().orthographicSize = (orthographicSizeOverride == -1.0f) ? orthographicSize : orthographicSizeOverride;
        uiCamera.GetComponent<Camera>().aspect = aspectRatio;

        // The old target is released first so its GPU memory is freed before the new one is made.
        if (uiCamera.GetComponent<Camera>().targetTexture != null)
        {
            uiCamera.GetComponent<Camera>().targetTexture.Release();
        }

        // Size scales with textureSizeScaleFactor for supersampling; the factor 2 doubles both
        // sides before the int cast truncates.
        RenderTexture renderTarget = new RenderTexture(
                (int)(quadWidthPx * textureSizeScaleFactor),
                (int)(quadHeightPx * textureSizeScaleFactor),
                0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB)
        {
            depth = 24,
            antiAliasing = 8,
            hideFlags = HideFlags.DontSave,
            useMipMap = true,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 4,
            autoGenerateMips = true
        };

        uiCamera.GetComponent<Camera>().targetTexture = renderTarget;
        // The overlay shows this same texture, so the camera and overlay must be switched
        // together.
        cameraRenderOverlay.textures[0] = renderTarget;
    }
}
