/*
 * Helpers for comic page file names and for linking each issue back to its series, restoring the
 * link that serialization leaves out.
 */
using System.Collections.Generic;

public class ComicUtils
{
  public static string Pad (int n)
  {
    // Pads to at least three digits: 7 gives "007", while 1000 stays "1000".
    return n.ToString("000");
  }

  public static void SetComicOnIssue (ref Dictionary<string, ComicSeries> comics)
  {
    foreach (KeyValuePair<string, ComicSeries> kvp in comics)
    {
      foreach (Comic comic in kvp.Value.issues)
      {
        comic.comicSeries = kvp.Value;
      }
    }
  }
}
