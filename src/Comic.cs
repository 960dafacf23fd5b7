/*
 * Describes one comic issue as a library entry. It derives the issue's local folders, file paths
 * and remote URLs from its id, its owning series and State's media server URL. Local files live
 * under ROOT_FOLDER, nested under the series id when comicSeries is set. Pages sit in an images
 * folder and colours in metadata/colors.json.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

[Serializable] public class Comic : LibraryFile
{
  /// <summary>
  /// Excluded from serialization; ComicUtils.SetComicOnIssue fills it by walking each series'
  /// issues.
  /// </summary>
  [NonSerialized] public ComicSeries comicSeries;
  public float[][][] colors;
  public int number;
  public int pageCurrent;
  public int pages;
  public string publishDate = "";
  public string title = "";
  StringBuilder sb;

  public long created { get; set; }
  public float bookmark { get; set; }
  public string filename { get; set; }
  public string id { get; set; }
  public string path { get; set; }
  public float[][] previewColors { get; set; }
  public float size { get; set; }

  public bool IsBook { get { return false; } }
  public bool IsComic { get { return true; } }
  /// <summary>
  /// Public means no local path: both a null and an empty path count as public.
  /// </summary>
  public bool isPublic { get { return string.IsNullOrEmpty(path); } }

  public void Delete ()
  {
    try {
      // Delete errors are swallowed, so State still drops the comic even if the folder is missing
      // or locked.
      Directory.Delete(GetFolder(), true);
    } catch {}
    State.Instance.ComicDelete(this);
  }

  public string GetServerThumbUrl()
  {
    return State.Instance.mediaServerUrl + "/comics/thumbnail/" + id;
  }

  public string GetThumbPath()
  {
    return Path.Combine(ComicConstants.ROOT_FOLDER, "thumbs", id + ".jpg");
  }

  public bool IsDownloaded ()
  {
    try {
      // Counts files in the images folder; with pages = 24, 24 or more files means downloaded, and
      // a missing folder means false.
      return Directory.GetFiles(GetPageFolder()).Length >= pages;
    } catch (DirectoryNotFoundException) {
      return false;
    }
  }

  public string GetFolder ()
  {
    if (comicSeries != null) {
      return Path.Combine(ComicConstants.ROOT_FOLDER, comicSeries.id, id);
    } else {
      return Path.Combine(ComicConstants.ROOT_FOLDER, id);
    }
  }

  public string GetColorsPath ()
  {
    var folder = Path.Combine(GetFolder(), "metadata");
    // Creates the metadata folder as a side effect, so SaveColors can write the file straight
    // away.
    if (!Directory.Exists(folder)) {
      Directory.CreateDirectory(folder);
    }
    return Path.Combine(GetFolder(), "metadata", "colors.json");
  }

  public string GetMediaServerColorsUrl ()
  {
    // One builder is created lazily and shared by both URL methods; it is cleared on each call.
    if (sb == null) { sb = new StringBuilder(150); }
    sb.Clear();
    sb.Append(State.Instance.mediaServerUrl);
    sb.Append("/comics/colors/");
    sb.Append(id);
    sb.Append("/");
    return sb.ToString();
  }

  public string GetMediaServerPageUrl (int i)
  {
    if (sb == null) { sb = new StringBuilder(150); }
    sb.Clear();
    sb.Append(State.Instance.mediaServerUrl);
    sb.Append("/comics/download/");
    sb.Append(id);
    sb.Append("/");
    sb.Append(i);
    return sb.ToString();
  }

  public string GetPageFolder()
  {
    return Path.Combine(GetFolder(), "images");
  }

  public string GetPagePath (int i)
  {
    // Page files use three-digit names without an extension, so page 7 is "007".
    return Path.Combine(GetPageFolder(), ComicUtils.Pad(i));
  }

  public string GetS3Url (string filename)
  {
    // Unlike GetFolder, this requires comicSeries to be set.
    var path = this.comicSeries.id + "/" + this.id;
    return ComicConstants.S3_URL + "/" + path + "/" + filename;
  }

  public void SaveColors (float[][][] colorsIn)
  {
    colors = colorsIn;
    var path = GetColorsPath();
    File.Create(path).Close();
    File.WriteAllText(path, JsonConvert.SerializeObject(colors));
  }
}
