/*
 * Groups a series' issues with their metadata. The cover is page file "000" of the first issue, so
 * issues must hold at least one entry.
 */
using System;
using System.IO;

[Serializable]
public class ComicSeries
{
  public Comic[] issues;
  public string blurb;
  public string id;
  public string publisher = "";
  public string title = "";

  public string GetCoverImage ()
  {
    return Path.Combine(issues[0].GetFolder(), "000");
  }
}
