/*
 * Checks headset start-up through App: the menu overlay, the hands and the UI camera, the menu
 * fading out on unmount and back in on mount, and a button's colour change when pointed at; in
 * --2d mode a desktop camera and the GraphicRaycaster take their place.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Headset and UI chores, and the editor's 2D mode.</summary>
public class HeadsetTests
{
  [Fact]
  public void TheHeadsetSetsUpItsViewsAndFadesTheMenuBackAfterMounting()
  {
    using var app = new App(companion: false, cloud: false);
    var screen = app.WaitFor("Menu [overlay shown opacity 1] [raycaster OVRRaycaster]");
    Assert.Contains("hand_left_renderPart_0 [Hand]", screen);
    Assert.Contains("UI Camera [camera y 0 size 0.45]", screen);
    // The menu's quad is wider than it is high, and so is the texture its camera draws.
    var target = Regex.Match(screen, @"UI Camera .* \[target (\d+)x(\d+)\]");
    Assert.True(int.Parse(target.Groups[1].Value) > int.Parse(target.Groups[2].Value), target.Value);
    Assert.DoesNotContain("2D Camera", screen);

    app.Send("wait 0.5", "unmount");
    app.WaitFor("Menu [overlay shown opacity 0]");
    app.Send("mount");
    app.WaitFor("Menu [overlay shown opacity 1]");

    app.Send("button A");
    app.WaitFor("Contact \"Questions? Contact us\" [button (0.212, 0.212, 0.212)]");
    // Pointing at Contact must change its button colour from 0.212 to 0.400 on each channel.
    app.Send("point Contact");
    app.WaitFor("Contact \"Questions? Contact us\" [button (0.400, 0.400, 0.400)]");
  }

  [Fact]
  public void The2DModeUsesTheDesktopCameraWithoutOverlays()
  {
    using var app = new App("--2d", companion: false, cloud: false);
    var screen = app.WaitFor("Menu [overlay hidden opacity 1] [raycaster GraphicRaycaster]");
    Assert.Contains("2D Camera", screen);
    Assert.DoesNotContain("OVRCameraRig", screen);
  }
}
