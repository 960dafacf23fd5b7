/*
 * Each test starts an App with options for whether the companion and cloud servers run, how the
 * companion is discovered, which cloud fixture is served and where the data folder is, and then
 * reads the screen text and the logs. The companion is found three ways: broadcast, SSDP, and a
 * companion.json file in the data folder with discovery set to none. The cloud tests cover the
 * order of featured comics and moving through their pages and issues. With no server the Comics
 * tab shows Offline Mode, and it recovers once the servers are back and a mount is sent.
 */
using System.IO;
using Xunit;

/// <summary>The companion, the cloud API and the CDN, through the stand-in servers.</summary>
public class ServerTests
{
  [Fact]
  public void CompanionFoundByBroadcastFillsMyComics()
  {
    using var app = new App("--debug-log", cloud: false, discovery: "broadcast");
    app.OpenApp("Comics");
    var screen = app.OpenTab(2, "Heroes One");

    Assert.Contains("Companion app found: http://localhost:15158", app.Log);
    Assert.Contains("<b><size=0.0275>Sub</size></b>", screen);
    Assert.Contains("My Comics  \uf1eb", screen);
  }

  [Fact]
  public void FeaturedComicsComeFirstAndOpenToTheirIssues()
  {
    using var app = new App(companion: false);
    app.OpenApp("Comics");
    var screen = app.OpenTab(1, "space-cats/issue-1/000");

    // Featured river-tales must come before space-cats; the whole screen is passed as the message
    // so a failure shows it.
    Assert.True(screen.IndexOf("river-tales/issue-1/000") < screen.IndexOf("space-cats/issue-1/000"), screen);
    Assert.DoesNotContain("Offline Mode", screen);

    app.Send("key RightArrow", "key Space");
    // Waiting for issue 2's page shows the space-cats view is open, while the title and blurb
    // checked next still belong to issue 1.
    screen = app.WaitFor("space-cats/issue-2/000");
    Assert.Contains("Issue \"Issue #1 (Mar 2019)\"", screen);
    Assert.Contains("Two cats pilot a cardboard rocket", screen);

    app.Send("key RightArrow");
    app.WaitFor("Issue \"The Return (Apr 2019)\"");
    // Escape must return to the featured list with no Blurb left, so the issue view is closed.
    app.Send("key Escape");
    screen = app.WaitFor("river-tales/issue-1/000");
    Assert.DoesNotContain("Blurb", screen);
  }

  [Fact]
  public void PageJumpsStayOnTheFeaturedPagesThatHoldComics()
  {
    using var app = new App(companion: false);
    app.OpenApp("Comics");
    app.OpenTab(1, "space-cats/issue-1/000");

    // Jumping a page left and then right both land back on space-cats cover 1, so neither jump
    // stops on a featured page with no comics.
    app.Send("key LeftShift+LeftArrow");
    app.WaitFor("Cover 1 [Cover http://localhost:51934/cdn/space-cats/issue-1/000");
    app.Send("key LeftShift+RightArrow");
    app.WaitFor("Cover 1 [Cover http://localhost:51934/cdn/space-cats/issue-1/000");
  }

  [Fact]
  public void FeaturedComicsKeepTheFeaturedListOrderPastTheTenth()
  {
    using var app = new App(companion: false, cloudFixture: "cloud-featured");
    app.OpenApp("Comics");
    var screen = app.OpenTab(1, "Cover 2 [Cover http");

    // Entries s11, s10 and s09 must sit in cover slots 0, 1 and 2, the featured list's order once
    // it holds more than ten entries.
    Assert.Matches(@"Cover 0 .*/s11/.*\n\s+Cover 1 .*/s10/.*\n\s+Cover 2 .*/s09/", screen);
  }

  [Fact]
  public void WithoutServersTheAppIsOffline()
  {
    using var app = new App(companion: false, cloud: false);
    app.OpenApp("Comics");
    var screen = app.OpenTab(2, "My Comics  \uf0c7");
    Assert.Contains("Offline Mode", screen);
    Assert.DoesNotContain("Tile 0", screen);
  }

  [Fact]
  public void CompanionFoundBySsdpAndResyncedOnMount()
  {
    using var app = new App(cloud: false, discovery: "ssdp");
    app.OpenApp("Comics");
    app.OpenTab(2, "Heroes One");

    app.Send("mount");
    // A new "GET /?v=1" line in the server log proves that the mount started another sync.
    app.WaitUntil(_ => app.ServerLog.Contains("GET /?v=1"), "a second sync");
  }

  [Fact]
  public void CompanionFoundByTheWiredFile()
  {
    // The temp folder holds only the file naming the companion's URL, and discovery is none, so
    // reaching Heroes One proves the file alone found it.
    var data = Directory.CreateTempSubdirectory("reader-data").FullName;
    File.WriteAllText(Path.Combine(data, "companion.json"), "{\"mediaServerUrl\": \"http://localhost:15158\"}");
    using var app = new App(cloud: false, discovery: "none", data: data);
    app.OpenApp("Comics");
    app.OpenTab(2, "Heroes One");
  }

  [Fact]
  public void LosingTheCompanionFallsBackToDownloadsOnlyUntilItIsFoundAgain()
  {
    using var app = new App(cloud: false);
    app.OpenApp("Comics");
    app.OpenTab(2, "Heroes One");

    // Once the servers stop, a mount must drop the synced comics and show the empty state instead.
    app.StopServers();
    app.Send("mount");
    var screen = app.WaitFor("My Comics  \uf0c7");
    Assert.DoesNotContain("Heroes One", screen);
    Assert.Contains("Empty State", screen);

    // Back again, it is found and synced on the next mount.
    app.StartServers();
    app.Send("mount");
    app.WaitFor("Heroes One");
  }
}
