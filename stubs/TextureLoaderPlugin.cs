// Stand-in for the native page-texture loader plugin: it makes native texture ids, decodes page
// files into them on a worker thread, and reports back on the main thread.
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

public static class TextureLoaderPlugin
{
  public static event Action InitTexturesCallback;
  public static event Action<int, int, int> UpdateTextureCallback;
  public static int[] InitTextureIDList;

  public static void Init() { }

  public static void InitTexture(int count, int width, int height, string options)
  {
    InitTextureIDList = new int[count];
    for (var i = 0; i < count; i++) InitTextureIDList[i] = Texture.NewNativeId();
    Engine.Post(() => InitTexturesCallback?.Invoke());
  }

  /// <summary>Reports (id, width, height), or (id, -1, -1) when the file can't be read as an image.</summary>
  public static void UpdateTexture(string path, int width, int height, int id)
  {
    Task.Run(() =>
    {
      var texture = File.Exists(path) ? Texture2D.Decode(File.ReadAllBytes(path), path) : null;
      if (texture != null)
      {
        lock (Texture.natives) Texture.natives[id] = texture;
      }
      Engine.Post(() => UpdateTextureCallback?.Invoke(id, texture?.width ?? -1, texture?.height ?? -1));
    });
  }
}
