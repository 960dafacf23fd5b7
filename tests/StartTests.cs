using Xunit;

/// <summary>Start, onboarding, the home menu, the navbar and Back (jobs 1 to 3).</summary>
public class StartTests
{
  [Fact]
  public void OnboardingGivesWayToTheHomeMenuWhichOpensAnApp()
  {
    using var app = new App(companion: false, cloud: false);
    var screen = app.WaitFor("Press Any");
    Assert.Matches("Clock \"\\d+:\\d\\d [AP]M\"", screen);
    Assert.Contains("Date \"", screen);

    app.Send("button A");
    screen = app.WaitFor("Contact");
    Assert.DoesNotContain("Press Any", screen);

    app.Send("key RightArrow", "key Space");
    screen = app.WaitFor("Comic Menu");
    Assert.DoesNotContain("Home Menu", screen);
    Assert.Contains("Controls \"Stick", screen);
  }
}
