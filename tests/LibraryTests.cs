/*
 * Checks the library screens through App: browsing into a companion folder and back out one level
 * per Escape, tile wrapping across two full pages, asking again for a missing cover, a folder
 * bookmark kept across a restart on the same data folder, downloaded comics still listed offline,
 * and deleting a downloaded book.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>My Comics and My Books, and what is saved of them.</summary>
public class LibraryTests
{
  [Fact]
  public void FoldersOpenAndBackStepsOutOneLayerAtATime()
  {
    using var app = new App(cloud: false);
    app.OpenApp("Comics");
    app.OpenTab(2, "Heroes One");
    // A comic's cover is its first page, fetched from the companion and kept as a thumb.
    app.WaitForMatch(@"Image \[texture \S+/thumbs/\w+\.jpg 64x96\]");

    app.Send("key Space");
    var screen = app.WaitFor("Nav Title \"Browsing Sub\"");
    Assert.Contains("<b><size=0.0275>Deeper</size></b>", screen);
    Assert.Contains("Nested Tale", screen);
    Assert.Contains("Navbar Nested", screen);

    app.Send("key Escape");
    app.WaitFor("Nav Title \"Browsing companion\"");
    app.Send("key Escape");
    app.WaitFor("Home Menu");
  }

  [Fact]
  public void LeftFromTheBottomRowOfTheFirstPageWrapsToTheLastTileOfTwoFullPages()
  {
    var folder = Directory.CreateTempSubdirectory("reader-companion").FullName;
    // Twenty copies of one comic give the companion exactly two full pages of tiles.
    for (var i = 1; i <= 20; i++) File.Copy(App.Fixture("companion/Sub/Deeper/Deep Dive.cbz"), Path.Combine(folder, $"Comic {i:00}.cbz"));
    using var app = new App(cloud: false, companionFixture: folder);
    app.OpenApp("Comics");
    app.OpenTab(2, "Comic 10");

    // Down from the first tile highlights Tile 5; Left from there wraps round to Tile 9, which
    // must show Comic 20, the last comic.
    app.Send("key DownArrow");
    app.WaitFor("Tile 5 (highlighted)");
    app.Send("key LeftArrow");
    var screen = app.WaitFor("Tile 9 (highlighted)");
    Assert.Contains("Comic 20", screen);
  }

  [Fact]
  public void ACoverTheCompanionCannotGiveIsAskedForAgain()
  {
    var folder = Directory.CreateTempSubdirectory("reader-companion").FullName;
    var book = Path.Combine(folder, "Plain.epub");
    File.Copy(App.Fixture("companion/Books/Little Book.epub"), book);
    // Removing the cover entry from the epub leaves the companion without a cover to send for this
    // book.
    using (var zip = ZipFile.Open(book, ZipArchiveMode.Update)) zip.GetEntry("OEBPS/cover.png").Delete();
    using var app = new App(cloud: false, companionFixture: folder);
    app.OpenApp("Books");
    app.OpenTab(1, "NoThumb");
    // This counts the thumbnail requests made so far; the mount must cause at least one more.
    var asked = Regex.Matches(app.ServerLog, "GET /comics/thumbnail/").Count;

    app.Send("mount");
    app.WaitUntil(_ => Regex.Matches(app.ServerLog, "GET /comics/thumbnail/").Count > asked, "the cover asked for again");
  }

  [Fact]
  public void AFolderBookmarkSurvivesASaveAndALoad()
  {
    string data;
    using (var app = new App(cloud: false))
    {
      data = app.Data;
      app.OpenApp("Comics");
      app.OpenTab(2, "Heroes One");
      app.Send("key Space");
      app.WaitFor("Nested Tale");
      app.Send("key RightArrow");
      app.WaitFor("Tile 1 (highlighted)");
      app.Quit();
    }

    // A second App on the first run's data folder must restore the highlighted Tile 1 inside the
    // folder.
    using (var app = new App(cloud: false, data: data))
    {
      app.OpenApp("Comics");
      app.OpenTab(2, "Heroes One");
      app.Send("key Space");
      app.WaitFor("Tile 1 (highlighted)");
    }
  }

  [Fact]
  public void DownloadedComicsAreReportedAndStayWhenOffline()
  {
    using var app = new App(cloud: false, data: App.SavedData("{\"comicTutorialCompleted\": true}"));
    app.OpenApp("Comics");
    app.OpenTab(2, "Heroes One");
    app.Send("key RightArrow", "key Space");
    app.WaitUntil(_ => app.ServerLog.Contains("/done"), "the download done");
    app.Send("button B");
    app.WaitFor("My Comics");

    app.Send("mount");
    app.WaitUntil(_ => app.ServerLog.Contains("app reports 1 downloaded"), "the downloaded ids");
    // With the servers stopped, the list must come from what the app kept: the downloaded Heroes
    // One stays, and Long Run, never downloaded here, is gone.
    app.StopServers();
    app.Send("mount");
    var screen = app.WaitFor("My Comics  \uf0c7");
    Assert.Contains("Heroes One", screen);
    Assert.DoesNotContain("Long Run", screen);
    Assert.Contains("Icon: Downloaded", screen);
  }

  [Fact]
  public void DeletingADownloadedBookRemovesIt()
  {
    using var app = new App(cloud: false);
    app.OpenLittleBook();
    app.Send("key Escape");
    app.WaitFor("Icon: Downloaded");

    app.Send("key Delete");
    var screen = app.WaitFor("Icon: Cloud");
    Assert.DoesNotContain("Icon: Downloaded", screen);
    // The delete must empty the books folder in the app's data, not only change the icon.
    Assert.Empty(Directory.GetFiles(Path.Combine(app.Data, "books")));
  }
}
