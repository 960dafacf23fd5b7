/*
 * Drives the comic reader through App: the tutorial before the first comic, paging in the headset
 * and in --2d mode, a page the cloud server first fails to send, and the page limit of --demo.
 * Page builds the pattern each test waits for, so all the tests agree on how a page line looks.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Reading a comic.</summary>
public class ComicTests
{
  const string TutorialDone = "{\"comicTutorialCompleted\": true}";

  /// <summary>
  /// For example, Page("Page Current", 4) matches an indented line that starts with Page Current
  /// [Comic Page, then any path ending in /images/004 and a space; the ^ only fits line starts
  /// under multiline matching.
  /// </summary>
  static string Page(string page, int number) => $@"^\s+{page} \[Comic Page \S+/images/{number:000} ";

  [Fact]
  public void TheTutorialRunsFirstThenTheComicLoadsScrollsAndTurnsOnTheHeadset()
  {
    using var app = new App(cloud: false);
    app.OpenApp("Comics");
    app.OpenTab(2, "Heroes One");
    app.Send("key RightArrow", "key Space");
    app.WaitFor("Page Current [Comic Page 01 663x1024]");
    app.Send("button A", "wait 0.5", "button A", "wait 0.5", "button A", "wait 0.5");
    app.WaitFor("Page Current [Comic Page 04 663x1024]");

    // The fourth press of A leaves the page numbered 04 and shows the comic itself, with image 000
    // current and 001 next.
    app.Send("button A");
    app.WaitForMatch(Page("Page Next", 1));
    var screen = app.Screen();
    Assert.True(Regex.IsMatch(screen, Page("Page Current", 0), RegexOptions.Multiline), screen);
    Assert.Contains("[ComicLoader] Updated texture", app.Log);

    app.Send("stick 0 1 0.5");
    app.WaitForMatch(@"Comic Overlay Camera \[camera y -\d");
    app.Send("button A");
    app.WaitForMatch(Page("Page Current", 1));
  }

  [Fact]
  public void InThe2DModePagesPastTheSixthLoadAndTheBookmarkReopens()
  {
    using var app = new App("--2d", cloud: false, data: App.SavedData(TutorialDone));
    app.OpenApp("Comics");
    app.OpenTab(2, "Heroes One");
    app.Send("key RightArrow", "key Space");
    app.WaitForMatch(Page("Page Current", 0));
    for (var page = 1; page <= 6; page++)
    {
      app.Send("wait 0.5", "key LeftShift+RightArrow");
      app.WaitForMatch(Page("Page Current", page));
    }

    app.Send("key Escape");
    app.WaitFor("My Comics");
    app.Send("key RightArrow", "key Space");
    app.WaitForMatch(Page("Page Current", 6));
  }

  [Fact]
  public void APageTheServerFailsToGiveIsDownloadedAgain()
  {
    // The cloud fixture is copied to a temporary folder so that the test can move one page away
    // and back without changing the fixture.
    var cloud = Directory.CreateTempSubdirectory("reader-cloud").FullName;
    foreach (var file in Directory.GetFiles(App.Fixture("cloud"), "*", SearchOption.AllDirectories))
    {
      var copy = Path.Combine(cloud, Path.GetRelativePath(App.Fixture("cloud"), file));
      Directory.CreateDirectory(Path.GetDirectoryName(copy));
      File.Copy(file, copy);
    }
    using var app = new App(companion: false, data: App.SavedData(TutorialDone), cloudFixture: cloud);
    app.OpenApp("Comics");
    app.OpenTab(1, "space-cats/issue-1/000");
    // The server log names this file's page 003, so the waits below see a 404 while the file is
    // away and a 200 once it is back.
    var page = Path.Combine(cloud, "space-cats/issue-1/04.png");
    File.Move(page, page + ".away");

    app.Send("key RightArrow", "key Space", "wait 0.5", "key Space");
    app.WaitUntil(_ => app.ServerLog.Contains("space-cats/issue-1/003 -> 404"), "the failed page");
    File.Move(page + ".away", page);
    app.WaitUntil(_ => app.ServerLog.Contains("space-cats/issue-1/003 -> 200"), "the page downloaded");
  }

  [Fact]
  public void DemoModeFetchesTheFirstTwentyPagesOnly()
  {
    using var app = new App("--demo", cloud: false, data: App.SavedData(TutorialDone));
    app.WaitFor("Demo Text");
    app.OpenApp("Comics");
    app.OpenTab(2, "Long Run");
    app.Send("key RightArrow", "wait 0.3", "key RightArrow", "key Space");
    app.WaitUntil(_ => app.ServerLog.Contains("/done"), "the download done");

    Assert.True(Regex.IsMatch(app.ServerLog, @"GET /comics/download/\w+/19 "), app.ServerLog);
    Assert.DoesNotMatch(@"GET /comics/download/\w+/20 ", app.ServerLog);
    app.WaitForMatch(Page("Page Current", 0));
  }
}
