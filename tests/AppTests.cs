/*
 * Starts the app through App with different flags and checks its log and saved data: analytics
 * lines appear only with --production, the debug log panel puts the app's messages on screen, and
 * an unmount command writes the opened public comics to the saved file.
 */
using System.IO;
using Xunit;

/// <summary>Saving on headset removal, analytics in production and the debug log panel.</summary>
public class AppTests
{
  [Fact]
  public void ProductionReportsToAnalytics()
  {
    using var app = new App("--production", cloud: false);
    app.WaitUntil(_ => app.Log.Contains("[Amplitude] event Companion Connected"), "the companion event");
    Assert.Contains("[Amplitude] event App Launch {Load Time: ", app.Log);
    Assert.Contains("[Amplitude] user property Comic Library Size = 1 - 10", app.Log);
  }

  [Fact]
  public void TheDebugLogPanelShowsTheAppsMessages()
  {
    using var app = new App("--debug-log", cloud: false);
    app.WaitFor("Text \"Companion app found: http://localhost:15158\"");
  }

  [Fact]
  public void WithoutProductionNothingGoesToAnalytics()
  {
    using var app = new App(companion: false, cloud: false);
    app.WaitFor("Press Any");
    Assert.DoesNotContain("[Amplitude]", app.Log);
  }

  [Fact]
  public void TakingTheHeadsetOffSavesThePublicComics()
  {
    using var app = new App(companion: false);
    var saved = Path.Combine(app.Data, "norvinex.json");
    app.OpenApp("Comics");
    app.OpenTab(1, "space-cats/issue-1/000");
    Assert.DoesNotContain("Space Cats", File.ReadAllText(saved));

    // The comic is open but not yet in the file, so only the unmount can bring Space Cats into it.
    app.Send("unmount");
    app.WaitUntil(_ => File.ReadAllText(saved).Contains("Space Cats"), "the saved public comics");
  }
}
