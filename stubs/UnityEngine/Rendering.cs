// Stand-in for the Unity engine's rendering types. Nothing is drawn: materials keep their property
// bags and textures keep their decoded pixels (decoded with the StbImageSharp package), so what an
// object shows can be read back. Drawing calls (Graphics, GL, RenderTexture) are plain.
using System;
using System.Collections.Generic;
using System.Threading;
using StbImageSharp;

namespace UnityEngine
{
  public enum TextureFormat { RGBA32 = 4 }
  public enum RenderTextureFormat { ARGB32 }
  public enum RenderTextureReadWrite { sRGB }
  public enum FilterMode { Point, Bilinear, Trilinear }

  public class Texture : Object
  {
    static int nextNativeId;
    /// <summary>What each native texture id holds now: written by native loaders, read by external textures.</summary>
    internal static readonly Dictionary<int, Texture2D> natives = new Dictionary<int, Texture2D>();

    internal int nativeId = Interlocked.Increment(ref nextNativeId);
    public int width;
    public int height;

    internal static int NewNativeId() => Interlocked.Increment(ref nextNativeId);

    public IntPtr GetNativeTexturePtr() => (IntPtr)nativeId;

    /// <summary>The name and size of what the texture holds.</summary>
    public virtual string Describe() => name + " " + width + "x" + height;
  }

  public class Texture2D : Texture
  {
    public TextureFormat format = TextureFormat.RGBA32;
    public byte[] pixels;
    bool external;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
      this.width = width;
      this.height = height;
      this.format = format;
    }

    /// <summary>Decodes PNG, JPEG and the other formats stb_image reads; null when the bytes are no image.</summary>
    public static Texture2D Decode(byte[] bytes, string name)
    {
      try
      {
        var image = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha);
        return new Texture2D(image.Width, image.Height) { name = name, pixels = image.Data };
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>A texture that shows whatever the native id holds.</summary>
    public static Texture2D CreateExternalTexture(int width, int height, TextureFormat format, bool mipChain, bool linear, IntPtr nativeTex) =>
      new Texture2D(width, height, format, mipChain) { nativeId = (int)nativeTex, external = true, name = "native " + (int)nativeTex };

    public override string Describe()
    {
      if (!external) return base.Describe();
      lock (natives) return natives.TryGetValue(nativeId, out var content) ? content.Describe() : name + " (empty)";
    }

    public bool Resize(int width, int height)
    {
      this.width = width;
      this.height = height;
      return true;
    }

    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }

    public void Apply(bool updateMipmaps) { }
  }

  public class RenderTexture : Texture
  {
    public static RenderTexture active;
    public int depth;
    public int antiAliasing;
    public bool useMipMap;
    public bool autoGenerateMips;
    public FilterMode filterMode;
    public int anisoLevel;

    public RenderTexture(int width, int height, int depth)
    {
      this.width = width;
      this.height = height;
      this.depth = depth;
    }

    public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth) { }

    public void Release() { }
  }

  public class Sprite : Object
  {
    public Texture2D texture;
  }

  public class Material : Object
  {
    readonly Dictionary<string, float> floats = new Dictionary<string, float>();
    readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
    readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

    public Material(string name) { this.name = name; }

    public Material(Material source)
    {
      name = source.name;
      floats = new Dictionary<string, float>(source.floats);
      colors = new Dictionary<string, Color>(source.colors);
      textures = new Dictionary<string, Texture>(source.textures);
    }

    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

    public void SetFloat(string name, float value) => floats[name] = value;
    public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
    public void SetColor(string name, Color value) => colors[name] = value;
    public Color GetColor(string name) => colors.TryGetValue(name, out var v) ? v : new Color(0, 0, 0, 0);
    public void SetTexture(string name, Texture value) => textures[name] = value;
    public Texture GetTexture(string name) => textures.TryGetValue(name, out var v) ? v : null;
  }

  /// <summary>As in Unity, reading material gives this renderer its own copy of the shared material.</summary>
  public class Renderer : Component
  {
    Material shared;
    bool ownsMaterial;

    public bool enabled = true;

    public Material sharedMaterial { get => shared; set { shared = value; ownsMaterial = false; } }

    public Material material
    {
      get
      {
        if (!ownsMaterial && shared != null)
        {
          shared = new Material(shared);
          ownsMaterial = true;
        }
        return shared;
      }
      set => sharedMaterial = value;
    }

    public Material[] materials => new[] { material };
  }

  public class MeshRenderer : Renderer { }

  public class Camera : Behaviour
  {
    public float fieldOfView = 60f;
    public float aspect = 16f / 9f;
    public bool orthographic;
    public float orthographicSize = 5f;
    public RenderTexture targetTexture;

    /// <summary>0..1 across the view in x and y; z is the distance in front of the camera.</summary>
    public Vector3 WorldToViewportPoint(Vector3 position)
    {
      var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
      var halfHeight = orthographic ? orthographicSize : local.z * Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
      return new Vector3(local.x / (2f * halfHeight * aspect) + 0.5f, local.y / (2f * halfHeight) + 0.5f, local.z);
    }
  }

  public class Canvas : Behaviour
  {
    public Camera worldCamera;
  }

  public static class RenderSettings
  {
    public static Material skybox;
  }

  public static class Graphics
  {
    /// <summary>Copies the pixels and the name of what the source holds.</summary>
    public static void CopyTexture(Texture src, Texture dst)
    {
      if (src is Texture2D from && dst is Texture2D to)
      {
        to.pixels = from.pixels;
        to.name = from.name;
      }
    }

    public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;
    public static void DrawTexture(Rect screenRect, Texture texture) { }
  }

  public static class GL
  {
    public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
    public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
  }
}

namespace UnityEngine.Rendering
{
  // The scripts name this namespace in a using directive and call nothing in it.
  internal static class RenderingNamespace { }
}

namespace UnityEngine.XR
{
  public enum XRNode { CenterEye }
}
