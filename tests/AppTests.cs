using Xunit;

/// <summary>Analytics in production, the debug log panel and saving on headset removal (jobs 9 to 11).</summary>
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
}
