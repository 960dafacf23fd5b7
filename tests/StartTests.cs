/*
 * These tests drive the app from onboarding to the home menu, then into an app and its tab bar,
 * using key and button input, and check the printed screen after each step.
 */
using Xunit;

/// <summary>Start, onboarding, the home menu, the navbar and Back.</summary>
public class StartTests
{
  [Fact]
  public void OnboardingGivesWayToTheHomeMenuWhichOpensAnApp()
  {
    using var app = new App(companion: false, cloud: false);
    var screen = app.WaitFor("Press Any");
    // The clock must read in 12-hour form, such as "9:05 AM".
    Assert.Matches("Clock \"\\d+:\\d\\d [AP]M\"", screen);
    Assert.Contains("Date \"", screen);

    app.Send("button A");
    screen = app.WaitFor("Contact");
    Assert.DoesNotContain("Press Any", screen);

    // From the home menu, Right then Space opens the second entry, Comics, and the home menu must
    // be gone.
    app.Send("key RightArrow", "key Space");
    screen = app.WaitFor("Comic Menu");
    Assert.DoesNotContain("Home Menu", screen);
    Assert.Contains("Controls \"Stick", screen);
  }

  [Fact]
  public void TheHomeMenuMovesBetweenAppsWithTheirSkyPalettes()
  {
    using var app = new App(companion: false, cloud: false);
    app.WaitFor("Press Any");
    app.Send("button A", "key RightArrow");
    // The second entry's third colour, desaturated by the sky: (178, 86, 148) / 255.
    app.WaitFor("(0.607, 0.390, 0.536)");
    // The highlighted Comics entry shows the panel4 sprite.
    Assert.Contains("Comics\n        Panel (highlighted) [sprite panel4]", app.Screen());

    // Moving left returns to the first entry, and Space opens Books.
    app.Send("key LeftArrow", "key Space");
    var screen = app.WaitFor("Book Menu");
    Assert.DoesNotContain("Comic Menu", screen);
  }

  [Fact]
  public void TheTabBarTakesTheFocusMovesPicksAndBackLeavesTheApp()
  {
    using var app = new App(companion: false, cloud: false);
    app.OpenApp("Books");
    // Right moves focus onto the tab bar, hovering My Books with one hover sound, and Space makes
    // that tab active.
    app.Send("key RightArrow");
    var screen = app.WaitFor("My Books\n          Base [Tab Hovered]");
    Assert.Contains("State [sound hover x1]", screen);
    app.Send("key Space");
    app.WaitFor("My Books\n          Base [Tab Active]");

    // Up hovers Controls, Right goes back to My Books, and Escape leaves the app for the home
    // menu.
    app.Send("key UpArrow");
    app.WaitFor("Controls\n          Base [Tab Hovered]");
    app.Send("key RightArrow");
    app.WaitFor("My Books\n          Base [Tab Hovered]");
    app.Send("key Escape");
    app.WaitFor("Home Menu");
  }
}
