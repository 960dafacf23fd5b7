/// <summary>
/// A book or comic from the companion, as the library grid and the state see it.
/// </summary>
public interface LibraryFile
{
  long created { get; set; }
  float bookmark { get; set; }
  string filename { get; set; }
  string id { get; set; }
  string path { get; set; }
  float[][] previewColors { get; set; }
  float size { get; set; }

  bool IsBook { get; }
  bool IsComic { get; }

  void Delete();
  string GetServerThumbUrl();
  string GetThumbPath();
  bool IsDownloaded();
}
