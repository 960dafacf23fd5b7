/*
 * Describes one downloadable book: its stored metadata, the local file and thumbnail paths under
 * the books folder, both keyed by id, and the media-server URLs for its download and thumbnail.
 */
using System.Text;
using System.IO;

public class Book : LibraryFile
{
	public long created { get; set; }
	public float bookmark { get; set; }
	public string filename { get; set; }
	public string id { get; set; }
	public string path { get; set; }
	public float[][] previewColors { get; set; }
	public float size { get; set; }
	public bool hasCover;

	public bool IsBook { get => true; }
	public bool IsComic { get => false; }

	StringBuilder sb;

	public void Delete ()
	{
		// Removes the downloaded book file; a failed delete is ignored.
		try { File.Delete(GetPath()); } catch { }
	}

	public string GetServerThumbUrl ()
	{
		return State.Instance.mediaServerUrl + "/comics/thumbnail/" + id;
	}

	public string GetThumbPath ()
	{
		return Path.Combine(BookConstants.ROOT_FOLDER, "thumbs", id + ".jpg");
	}

	public bool IsDownloaded ()
	{
		return File.Exists(GetPath());
	}

	public string GetPath ()
	{
		// A null id yields the books folder itself, which File.Exists reports as missing, so
		// IsDownloaded returns false.
		return Path.Combine(BookConstants.ROOT_FOLDER, id ?? "");
	}

	public string GetMediaServerUrl ()
	{
		// The builder is created on first use and reused by later calls on the same book; each
		// call still returns a new string.
		if (sb == null) sb = new StringBuilder(150);
		sb.Clear();
		sb.Append(State.Instance.mediaServerUrl);
		sb.Append("/books/download/");
		sb.Append(id);
		return sb.ToString();
	}
}
