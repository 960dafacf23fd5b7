/*
 * Connects scene objects and labels to State at startup so their visibility and text follow the
 * state. Small helper methods build C# expression text out of Key names, and State.Bind parses and
 * subscribes it. Start must run after State exists; State.Instance finds it by name if its Awake
 * has not run yet.
 */
using TMPro;
using UnityEngine;

public class StateToggler : MonoBehaviour
{
  #region App
  [Header("App")]
  public GameObject debugLog;
  public TextMeshProUGUI debugLogText;
  public GameObject ground;
  public GameObject menu;
  public GameObject menuHome;
  #endregion

  #region Book
  [Header("Book")]
  public GameObject book;
  public GameObject loadingScreenBook;
  public GameObject menuBook;
  public GameObject navbarsBook;
  public GameObject navBook;
  public GameObject navBookNested;
  public GameObject menuBookControls;
  public GameObject menuBookLibrary;
  public GameObject menuBookLibraryEmptyState;
  public TextMeshProUGUI tabBookLibraryText;
  #endregion

  #region Comic
  [Header("Comic")]
  public GameObject blurb;
  public GameObject comic;
  public GameObject comicPages;
  public GameObject featuredComicOptions;
  public GameObject loadingScreen;
  public GameObject issueSelectionText;
  public GameObject menuComic;
  public GameObject myComicsEmptyState;
  public GameObject myComicsOptions;
  public GameObject navbarsComic;
  public GameObject navComic;
  public GameObject navComicNested;
  public GameObject offlineMode;
  public GameObject paginationText;
  public GameObject menuComicFeatured;
  public GameObject menuComicControls;
  public GameObject menuComicLibrary;
  public TextMeshProUGUI blurbText;
  public TextMeshProUGUI myComicsTabText;
  public TextMeshProUGUI navTitle;
  #endregion

  State state;

  void Start()
  {
    state = State.Instance;

    Bind();
    BindBook();
    BindComic();
  }

  void Bind()
  {
    state.Bind(debugLog, Is(State.Key.debugLogActive));
    state.Bind(ground, Not(State.Key.bookIsOpen));
    state.Bind(menu, Is(State.Key.menuActive));
    state.Bind(menuHome, SectionActive(Section.Home));
    state.Bind(navTitle, Str(State.Key.navTitle));
    state.Bind(offlineMode, Is(State.Key.isOffline));

    // The log text is bound only if debug logging is already on when Start runs.
    if (state.debugLogActive) state.Bind(debugLogText, Str(State.Key.debugLog));
  }

  void BindBook()
  {
    state.Bind(book, Is(State.Key.bookIsOpen));
    state.Bind(loadingScreenBook, Is(State.Key.bookIsLoading));
    state.Bind(navbarsBook, SectionActive(Section.Book));
    state.Bind(navBook, Not(State.Key.isInFolder));
    state.Bind(navBookNested, Is(State.Key.isInFolder));
    state.Bind(menuBook, SectionActive(Section.Book));
    state.Bind(menuBookControls, TabActive(Tab.BOOK_CONTROLS));
    state.Bind(menuBookLibrary, TabActive(Tab.BOOK_MY_BOOKS));
    state.Bind(menuBookLibraryEmptyState, Not(HasCount(State.Key.books)));
    // The labels are quoted so the expression yields string literals, and the <u>…</u> parts
    // become icon characters in State's text binding. The label depends only on whether
    // mediaServerUrl is non-empty.
    state.Bind(tabBookLibraryText, Ternary(TruthyStr(State.Key.mediaServerUrl), "\"My Books  <u>f1eb</u>\"", "\"My Books  <u>f0c7</u>\""));
  }

  void BindComic()
  {
    // Indexes comicsPublic by comicSeriesActive, and && stops that lookup from running while no
    // issue is being selected.
    state.Bind(blurb, $"{State.Key.comicIsSelectingIssue} && !string.IsNullOrEmpty({State.Key.comicsPublic}[{State.Key.comicSeriesActive}].blurb)");
    state.Bind(blurbText, $"{State.Key.comicBlurbText}");
    state.Bind(comic, Or(State.Key.comicIsLoading, State.Key.comicIsOpen, State.Key.comicTutorialActive));
    state.Bind(comicPages, Not(State.Key.comicIsLoading)); // Pages manage own open state

    state.Bind(featuredComicOptions, Not(State.Key.isOffline));
    state.Bind(issueSelectionText, Is(State.Key.comicIsSelectingIssue));
    // Calls IsDownloaded on comicActive inside the expression, so the loading screen stays hidden
    // for issues that are already downloaded.
    state.Bind(loadingScreen, And(Is(State.Key.comicIsLoading), Not($"{State.Key.comicActive}.IsDownloaded()")));
    state.Bind(menuComic, SectionActive(Section.Comic));
    state.Bind(myComicsEmptyState, Not(HasCount(State.Key.comics)));
    state.Bind(myComicsOptions, HasCount(State.Key.comics));
    state.Bind(myComicsTabText, Ternary(TruthyStr(State.Key.mediaServerUrl), "\"My Comics  <u>f1eb</u>\"", "\"My Comics  <u>f0c7</u>\""));
    state.Bind(navbarsComic, SectionActive(Section.Comic));
    // And with a single argument returns it unchanged, so this is just the negated Or.
    state.Bind(navComic, And(Not(Or(State.Key.comicIsSelectingIssue, State.Key.isInFolder))));
    state.Bind(navComicNested, Or(State.Key.comicIsSelectingIssue, State.Key.isInFolder));
    state.Bind(paginationText, And(State.Key.comicFeaturedLoaded, HasCount(State.Key.comicsPublic)));

    state.Bind(menuComicControls, Or(State.Key.isOnboarding, TabActive(Tab.COMIC_CONTROLS)));
    state.Bind(menuComicFeatured, And(Not(State.Key.isOnboarding), TabActive(Tab.COMIC_FEATURED)));
    state.Bind(menuComicLibrary, TabActive(Tab.COMIC_MY_COMICS));
  }

  /// <summary>
  /// Produces text such as "section == 2", comparing against the enum's integer value because
  /// section is stored as an int.
  /// </summary>
  string SectionActive(Section section)
  {
    return $"{State.Key.section} == {(int)section}";
  }

  string TabActive(Tab tab)
  {
    return $"{State.Key.tabActive} == {(int)tab}";
  }

  string Not(object key)
  {
    return $"!({key})";
  }

  string Null(object key)
  {
    return $"{key} == null";
  }

  string Is(State.Key key)
  {
    return key.ToString();
  }

  /// <summary>
  /// Becomes "books != null &amp;&amp; books.Count &gt; 0" for books, so a collection that is not
  /// loaded counts as empty.
  /// </summary>
  string HasCount(State.Key key)
  {
    return $"{key} != null && {key}.Count > 0";
  }

  string Str(State.Key key)
  {
    return key.ToString();
  }

  string Ternary(object condition, object val1, object val2)
  {
    return $"{condition} ? {val1} : {val2}";
  }

  string TruthyStr(State.Key key)
  {
    return $"!string.IsNullOrEmpty({key})";
  }

  /// <summary>
  /// Joins its arguments with "&amp;&amp;" without grouping, so an argument that itself holds "||"
  /// should come from Not or already be wrapped in brackets. At least one argument is required,
  /// because keys[0] is read directly.
  /// </summary>
  string And(params object[] keys)
  {
    var str = keys[0].ToString();

    for (int i = 1; i < keys.Length; i++)
    {
      str += " && " + keys[i];
    }

    return str;
  }

  /// <summary>
  /// Or(comicIsLoading, comicIsOpen) yields "comicIsLoading || comicIsOpen"; like And, it needs at
  /// least one argument.
  /// </summary>
  string Or(params object[] keys)
  {
    var str = keys[0].ToString();

    for (int i = 1; i < keys.Length; i++)
    {
      str += " || " + keys[i];
    }

    return str;
  }
}
