/*
 * Downloads and opens the Little Book, scrolls with the arrow keys until its canvas is no longer
 * shown as off, then leaves and reopens the book to check that it comes back at the same camera
 * height.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Reading a book.</summary>
public class BookTests
{
  [Fact]
  public void ABookDownloadsScrollsIntoItsSecondChapterAndReopensAtItsBookmark()
  {
    using var app = new App(cloud: false);
    var screen = app.OpenLittleBook();
    Assert.Contains("[canvas off]", screen);

    app.Send("key RightArrow", "wait 0.6", "key RightArrow", "wait 0.6", "key RightArrow", "wait 0.6");
    screen = app.WaitUntil(s => !s.Contains("[canvas off]"), "the second chapter");
    var position = Regex.Match(screen, @"Book Camera \[camera y [-\d.]+").Value;

    app.Send("key Escape");
    app.WaitFor("My Books");
    app.Send("key Space");
    app.WaitFor(position);
  }
}
