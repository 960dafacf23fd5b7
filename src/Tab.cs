/// <summary>
/// Navbar tabs. State keeps the active one as an int, so COMIC_FEATURED is 4.
/// </summary>
public enum Tab
{
  BACK,
  BOOK_CONTROLS,
  BOOK_MY_BOOKS,
  COMIC_CONTROLS,
  COMIC_FEATURED,
  COMIC_MY_COMICS
}
