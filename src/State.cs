/*
 * Holds the app's UI state as public fields in one scene-wide component and pushes changes to
 * listeners. Action methods change fields through Set or SetDirty, which mark a Key dirty, and
 * then call Publish, which runs every callback subscribed to each dirty key. Key names must match
 * field names exactly, because reading and writing go through reflection by name. Bind turns a
 * text expression over key names into a compiled expression and subscribes it, so GameObject
 * visibility and label text follow the state. One-off notifications travel separately through On
 * and Emit, keyed by EventKey.
 */
using DynamicExpresso;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class State : MonoBehaviour
{
  // Events
  public enum EventKey
  {
    bookChapterJump,
    bookChapterRead,
    comicAdded,
    comicDeleted,
    comicPageSet,
    comicPageTurn,
    comicTextureLoaded,
    persistentDataLoad,
    recenter
  }
  // Keys
  public enum Key
  {
    bookActive,
    bookBookmarks,
    bookDownloadedCount,
    bookFolders,
    bookIsLoading,
    bookIsOpen,
    books,
    comicBlurbText,
    comicBookmarks,
    comicDownloadedCount,
    comicFeaturedLoaded,
    comicFolderActive,
    comicSeriesActive,
    comicIsLoading,
    comicIsOpen,
    comicIsSelectingIssue,
    comicActive,
    comicFolders,
    comicLibrarySection,
    comicPageCount,
    comicPageCurrent,
    comicSkyColors,
    comicTutorialActive,
    comicTutorialCompleted,
    comics,
    comicsFeatured,
    comicsPublic,
    debugLogActive,
    debugLog,
    isDemoMode,
    isInFolder,
    isOffline,
    isOnboarding,
    isProduction,
    libraryBookmarks,
    libraryFiles,
    libraryFolders,
    libraryFolderActive,
    mediaServerUrl,
    menuActive,
    navbarActive,
    navTitle,
    persistentDataLoaded,
    section,
    serverUrl,
    skyColors,
    tabActive,
    vrMode
  }

  #region App
  public bool debugLogActive;
  public bool isDemoMode;
  public bool isInFolder;
  public bool isOffline;
  public bool isOnboarding;
  public Dictionary<string, int> libraryBookmarks;
  public Dictionary<string, LibraryFile> libraryFiles;
  public Folder libraryFolders;
  public Folder libraryFolderActive;
  public string mediaServerUrl;
  public bool navbarActive;
  public string serverUrl;
  public float[][] skyColors;
  public int tabActive;
  public bool persistentDataLoaded;

  [Header("App")]
  public int section = (int)Section.Home;
  public string debugLog = "";
  public List<string> debugLogArray = new List<string>();
  public bool isProduction = true;
  public bool menuActive = true;
  public string navTitle = "";
  public bool vrMode = true;

  /// <summary>
  /// Writes section directly and marks it dirty rather than going through Set. It then swaps the
  /// library contents to match the new section and picks that section's default tab before
  /// publishing once.
  /// </summary>
  public void AppSelect(Section sectionIn)
  {
    section = (int)sectionIn;
    SetDirty(Key.section);
    // The default Controls tab takes no input of its own, so the tab bar starts with the focus.
    Set(Key.navbarActive, true);
    LibraryUpdate();

    if (sectionIn == Section.Book)
    {
      Set(Key.tabActive, (int)Tab.BOOK_CONTROLS);
    }

    if (sectionIn == Section.Comic)
    {
      Set(Key.tabActive, (int)Tab.COMIC_CONTROLS);
    }

    Publish();
  }

  /// <summary>
  /// Does nothing unless debugLogActive is on. It keeps only the newest 15 lines: adding a 16th
  /// drops the oldest, and the joined text is stored under debugLog.
  /// </summary>
  public void DebugLog(string str)
  {
    if (!debugLogActive) return;

    Debug.Log(str);
    debugLogArray.Add(str);
    if (debugLogArray.Count > 15) debugLogArray.RemoveAt(0);

    Set(Key.debugLog, string.Join("\n", debugLogArray));
    Publish();
  }

  public void DemoModeActivate()
  {
    Set(Key.isDemoMode, true);
    Publish();
  }

  public void LibraryFileOpen(LibraryFile file)
  {
    if (file.IsBook) BookOpen(file as Book);
    if (file.IsComic) ComicOpen(file as Comic);
  }

  /// <summary>
  /// Accepts null, which clears the title and leaves isInFolder false. Long names are cut to 50
  /// characters, so a 60-character folder name shows as "Browsing " plus its first 50 characters.
  /// Only folders with level above 0 count as being inside a folder.
  /// </summary>
  public void LibraryFolderSet(Folder folder)
  {
    Set(Key.libraryFolderActive, folder);
    SetDirty(Key.libraryFolderActive);

    // Update title
    const int TitleMaxLength = 50;
    Set(Key.navTitle, folder == null ? "" : "Browsing " + (folder.name.Length > TitleMaxLength ? folder.name.Substring(0, TitleMaxLength) : folder.name));

    Set(Key.isInFolder, folder != null && folder.level > 0);
    Publish();
  }

  /// <summary>
  /// Bookmarks are keyed by the active folder's path joined with "/", so nested folders with equal
  /// names at different depths keep separate entries. It is ignored outside a folder because
  /// libraryFolderActive is read unguarded.
  /// </summary>
  public void LibraryBookmarkSet(int index)
  {
    if (!isInFolder) return;

    var path = string.Join("/", libraryFolderActive.path);
    libraryBookmarks[path] = index;
    SetDirty(Key.libraryBookmarks);
    Publish();
  }

  /// <summary>
  /// Only marks the count dirty and does not publish, so subscribers see it at the next Publish.
  /// </summary>
  public void LibraryDownloadedCount(int count)
  {
    if (section == (int)Section.Book)
    {
      Set(Key.bookDownloadedCount, count);
    }
    else if (section == (int)Section.Comic)
    {
      Set(Key.comicDownloadedCount, count);
    }
  }

  /// <summary>
  /// Copies the section's typed dictionary into a new Dictionary of LibraryFile so one library view
  /// serves both books and comics. It falls back to nulls when the section is neither Book nor
  /// Comic, or when that section's collection is not loaded.
  /// </summary>
  void LibraryUpdate()
  {
    if (section == (int)Section.Book && books != null)
    {
      Set(Key.libraryFiles, books.ToDictionary(item => item.Key, item => item.Value as LibraryFile));
      Set(Key.libraryFolders, bookFolders);
      LibraryFolderSet(bookFolders);
    }
    else if (section == (int)Section.Comic && comics != null)
    {
      Set(Key.libraryFiles, comics.ToDictionary(item => item.Key, item => item.Value as LibraryFile));
      Set(Key.libraryFolders, comicFolders);
      LibraryFolderSet(comicFolders);
    }
    else
    {
      Set(Key.libraryFolders, null);
      Set(Key.libraryFiles, null);
    }
  }

  public void MediaServerDisconnect()
  {
    Set(Key.mediaServerUrl, "");
    Publish();
  }

  /// <summary>
  /// Stores the server's collections first, then rebuilds the library so the current section shows
  /// the new data.
  /// </summary>
  public void MediaServerSync(MediaServerResponse res)
  {
    Set(Key.books, res.books);
    Set(Key.bookFolders, res.bookFolders);
    Set(Key.comics, res.comics);
    Set(Key.comicFolders, res.comicFolders);
    Set(Key.mediaServerUrl, res.mediaServerUrl);
    LibraryUpdate();
    Publish();
  }

  public void NavBarSetActive(bool active)
  {
    Set(Key.navbarActive, active);
    Publish();
  }

  public void NavbarTabSet(Tab tab)
  {
    Set(Key.tabActive, (int)tab);
    Publish();
  }

  /// <summary>
  /// Saved values overwrite the current ones only when present, and books, comics and comicsPublic
  /// also need at least one entry. This keeps an empty save from wiping data that is already
  /// loaded. comicTutorialCompleted is always taken.
  /// </summary>
  public void PersistentDataLoad(PersistentData data)
  {
    if (data.libraryBookmarks != null) Set(Key.libraryBookmarks, data.libraryBookmarks);
    if (data.books != null && data.books.Count > 0) Set(Key.books, data.books);
    if (data.bookBookmarks != null) Set(Key.bookBookmarks, data.bookBookmarks);
    if (data.bookFolders != null) Set(Key.bookFolders, data.bookFolders);
    if (data.comics != null && data.comics.Count > 0) Set(Key.comics, data.comics);
    if (data.comicBookmarksV3 != null) Set(Key.comicBookmarks, data.comicBookmarksV3);
    if (data.comicFolders != null) Set(Key.comicFolders, data.comicFolders);
    if (data.comicsPublic != null) ComicUtils.SetComicOnIssue(ref data.comicsPublic);
    Set(Key.comicTutorialCompleted, data.comicTutorialCompleted);
    if (data.comicsPublic != null && data.comicsPublic.Count > 0) Set(Key.comicsPublic, data.comicsPublic);

    Set(Key.persistentDataLoaded, true);
    Publish();

    // Emitted after Publish, so event listeners run once the loaded values have reached key
    // subscribers.
    Emit(EventKey.persistentDataLoad, data);
  }

  public void Offline(bool isOfflineIn)
  {
    Set(Key.isOffline, isOfflineIn);
    Publish();
  }

  public void ProductionSet(bool isProd)
  {
    Set(Key.isProduction, isProd);
    Publish();
  }

  public void ServerUrlSet(string url)
  {
    Set(Key.serverUrl, url);
    Publish();
  }

  public void SkySet(float[][] colors)
  {
    Set(Key.skyColors, colors);
    Publish();
  }

  public void ToggleOnboarding(bool value)
  {
    Set(Key.isOnboarding, value);
    Publish();
  }

  public void VRModeSet(bool value)
  {
    Set(Key.vrMode, value);
    Publish();
  }
  #endregion

  #region Book
  [Header("Book")]
  public Book bookActive;
  public int bookDownloadedCount;
  public Folder bookFolders;
  public Dictionary<string, float> bookBookmarks = new Dictionary<string, float>();
  public Dictionary<string, Book> books;
  public bool bookIsLoading;
  public bool bookIsOpen;

  /// <summary>
  /// Needs an open book; the bookmark is keyed by the active book's id.
  /// </summary>
  public void BookBookmarkSet(float bookmark)
  {
    bookBookmarks[bookActive.id] = bookmark;
    SetDirty(Key.bookBookmarks);
    Publish();
  }

  public void BookLoaded()
  {
    Set(Key.bookIsLoading, false);
    Publish();
  }

  public void BookOpen(Book book)
  {
    Set(Key.bookActive, book);
    Set(Key.bookIsLoading, true);
    Set(Key.bookIsOpen, true);
    Set(Key.menuActive, false);
    Publish();
  }

  public void BookExit()
  {
    Set(Key.bookActive, null);
    Set(Key.bookIsLoading, false);
    Set(Key.bookIsOpen, false);
    Set(Key.menuActive, true);
    Publish();
  }
  #endregion

  #region Comic
  [Header("Comic")]
  public string comicBlurbText = "";
  public int comicDownloadedCount;
  public Folder comicFolders;
  public Dictionary<string, ComicSeries> comicsPublic;
  public Dictionary<string, Comic> comics;
  public Folder comicFolderActive;
  public Dictionary<string, int> comicLibraryBookmarks;
  public Dictionary<string, int> comicBookmarks = new Dictionary<string, int>();
  public bool comicFeaturedLoaded;
  public string[] comicsFeatured = { };
  public bool comicIsLoading;
  public bool comicIsOpen;
  public Comic comicActive;
  public bool comicIsSelectingIssue;
  public int comicPageCount;
  public int comicPageCurrent;
  public string comicSeriesActive;
  public float[][][] comicSkyColors;
  public bool comicTutorialActive;
  public bool comicTutorialCompleted;

  /// <summary>
  /// Only removes the saved page for this issue, and returns without publishing when the issue has
  /// no bookmark.
  /// </summary>
  public void ComicDelete(Comic issue)
  {
    if (!comicBookmarks.ContainsKey(issue.id)) return;

    comicBookmarks.Remove(issue.id);
    SetDirty(Key.comicBookmarks);
    Publish();
  }

  public void ComicExit()
  {
    Set(Key.comicIsLoading, false);
    Set(Key.comicIsOpen, false);
    Set(Key.comicPageCurrent, 0); // Need to set this, otherwise if exiting and bookmark is same, the page won't change in Book-Comic.cs and not load first time
    Set(Key.comicPageCount, 0);
    Set(Key.comicActive, null);
    Set(Key.comicSkyColors, null);
    Set(Key.menuActive, true);
    Publish();
  }

  public void ComicSkyColorsSet(float[][][] colors)
  {
    Set(Key.comicSkyColors, colors);
    Publish();
  }

  /// <summary>
  /// Ignored unless a comic is open or the tutorial is running, and also when the page is
  /// unchanged. In normal reading the page is saved as the issue's bookmark. During the tutorial,
  /// reaching the page equal to the issue's page count drops its bookmark instead.
  /// </summary>
  public void ComicPageSet(int page)
  {
    if (!comicIsOpen && !state.comicTutorialActive) return;
    if (page == comicPageCurrent) return;

    Set(Key.comicPageCurrent, page);

    if (!state.comicTutorialActive)
    {
      comicBookmarks[comicActive.id] = page;
      Publish();
    }
    else
    {
      if (page == comicActive.pages) // Reset bookmarks when tutorial is complete
      {
        comicBookmarks.Remove(comicActive.id);
      }
      Publish();
    }
  }
  #endregion

  /// <summary>
  /// Undoes one level at a time, in priority order: leave issue selection, then climb out of a
  /// folder, then return from a section menu to Home.
  /// </summary>
  public void Back()
  {
    if (comicIsSelectingIssue)
    {
      Set(Key.comicIsSelectingIssue, false);
      Set(Key.navbarActive, false);
      Publish();
    }
    else if (isInFolder)
    {
      // A level-1 folder returns straight to the root. Deeper folders are found by walking from
      // the root through each name in the active folder's path.
      if (libraryFolderActive.level == 1)
      {
        LibraryFolderSet(libraryFolders);
        Set(Key.navbarActive, false);
      }
      else
      {
        Folder folder = libraryFolders;

        for (int i = 0; i < libraryFolderActive.path.Length; i++)
        {
          folder = folder.folders[libraryFolderActive.path[i]];
        }

        LibraryFolderSet(folder);
      }

      Publish();
    }
    else if (menuActive && section != (int)Section.Home)
    {
      Set(Key.section, (int)Section.Home);
      Publish();
    }
  }

  public void ComicFeaturedLoaded()
  {
    Set(Key.comicFeaturedLoaded, true);
  }

  /// <summary>
  /// Issues are linked to their series before storing, the same step PersistentDataLoad runs on
  /// saved public comics.
  /// </summary>
  public void ComicLibraryPublicLoad(Dictionary<string, ComicSeries> comicsPublic, string[] featuredList)
  {
    ComicUtils.SetComicOnIssue(ref comicsPublic);

    Set(Key.comicsFeatured, featuredList);
    Set(Key.comicsPublic, comicsPublic);

    Publish();
  }

  /// <summary>
  /// comicId must exist in comicsPublic, since it is indexed directly; a null or empty blurb
  /// becomes "".
  /// </summary>
  public void ComicLibraryPublicSelect(string comicId)
  {
    Set(Key.comicBlurbText, string.IsNullOrEmpty(comicsPublic[comicId].blurb) ? "" : comicsPublic[comicId].blurb);
    Set(Key.comicSeriesActive, comicId);
    Set(Key.comicIsSelectingIssue, true);
    Set(Key.navTitle, comicsPublic[comicId].title);

    Publish();
  }

  public void ComicLoaded()
  {
    Set(Key.comicIsLoading, false);
    Set(Key.comicIsOpen, true);
    Publish();
  }

  /// <summary>
  /// The identity check drops colours that arrive for an issue that is no longer active. Accepted
  /// colours are also cached on the issue, so reopening it sets them at once in ComicOpen.
  /// </summary>
  public void ComicSkyLoaded(Comic issue, float[][][] colors)
  {
    if (comicActive == null || comicActive != issue) return; // Race condition: comic exited before sky colours loaded

    Set(Key.comicSkyColors, colors);
    comicActive.colors = colors;
    Publish();
  }

  /// <summary>
  /// Until the tutorial is completed, opening a comic only starts the tutorial with that issue held
  /// as active. Otherwise it starts loading, restores cached sky colours, and resumes at the saved
  /// page. In demo mode or without a bookmark it starts at page 0.
  /// </summary>
  public void ComicOpen(Comic comic)
  {
    if (!comicTutorialCompleted)
    {
      Set(Key.comicActive, comic);
      Set(Key.comicTutorialActive, true);
      Set(Key.menuActive, false);
      Publish();

      return;
    }

    Set(Key.menuActive, false);
    Set(Key.comicIsLoading, true);
    Set(Key.comicActive, comic);
    Set(Key.comicPageCount, comic.pages);

    if (comic.colors != null)
    {
      Set(Key.comicSkyColors, comic.colors);
    }

    var id = comic.id;

    if (!isDemoMode && comicBookmarks.ContainsKey(id))
    {
      Set(Key.comicPageCurrent, comicBookmarks[id]);
    }
    else
    {
      Set(Key.comicPageCurrent, 0);
    }

    Publish();
  }

  /// <summary>
  /// Because comicTutorialCompleted is now true, the call to ComicOpen takes the normal loading
  /// path for the issue held during the tutorial.
  /// </summary>
  public void ComicTutorialComplete()
  {
    Set(Key.comicTutorialActive, false);
    Set(Key.comicTutorialCompleted, true);
    comicTutorialActive = false; // Need to update comic.cs script because it's loaded in the background, don't need to set this after (above)
    comicTutorialCompleted = true;
    ComicOpen(comicActive);
    Publish();
  }

  public void ComicTutorialLoaded(int numPages)
  {
    Set(Key.comicPageCount, numPages);
    Publish();
  }

  /// <summary>
  /// Fills keyLookup with every Key name so Bind can recognise key names inside expression text.
  /// </summary>
  void Awake()
  {
    foreach (Key key in Enum.GetValues(typeof(Key)))
    {
      keyLookup[key.ToString()] = key;
    }

    state = this;
  }

  /// <summary>
  /// Reads and writes a public instance field by name through reflection. A name with no matching
  /// field makes GetField return null, and the call then throws.
  /// </summary>
  public object this[string propertyName]
  {
    get
    {
      return Instance.GetType().GetField(propertyName).GetValue(Instance);
    }
    set
    {
      Instance.GetType().GetField(propertyName).SetValue(Instance, value);
    }
  }

  static State state;

  /// <summary>
  /// Lazily finds the scene object named "State" when Awake has not run yet.
  /// </summary>
  public static State Instance
  {
    get
    {
      if (state == null)
      {
        state = GameObject.Find("State").GetComponent<State>();
      }

      return state;
    }
  }
  #region State Management

  public Key keys;
  /// <summary>
  /// Event subscribers, kept apart from key subscribers; Emit calls them at once instead of waiting
  /// for Publish.
  /// </summary>
  public Dictionary<EventKey, List<Action<object>>> subscribersEvents = new Dictionary<EventKey, List<Action<object>>>();
  public Dictionary<string, Key> keyLookup = new Dictionary<string, Key>();
  public Dictionary<Key, List<Action>> subscribers = new Dictionary<Key, List<Action>>();
  /// <summary>
  /// dirty holds keys waiting for the current pass. dirtyNext and subscribersNext collect keys and
  /// subscriptions added by callbacks while a pass is running, so the collections being iterated
  /// are never changed mid-loop.
  /// </summary>
  public HashSet<Key> dirty = new HashSet<Key>();
  public HashSet<Key> dirtyNext = new HashSet<Key>();
  public List<StateSubscription> subscribersNext = new List<StateSubscription>();
  private bool isPublishing;

  /// <summary>
  /// Returns at once when called from inside a callback; the outer pass picks up that work through
  /// dirtyNext. After each pass, keys dirtied by callbacks are published in a nested pass, and
  /// queued subscriptions are then registered.
  /// </summary>
  public void Publish()
  {
    if (isPublishing) return;

    while (dirty.Count > 0)
    {
      isPublishing = true;
      foreach (var key in dirty)
      {
        if (subscribers.ContainsKey(key))
        {
          foreach (var callback in subscribers[key])
          {
            try
            {
              callback();
            }
            catch (Exception e)
            {
              Debug.LogException(e, this);
            }
          }
        }
      }
      isPublishing = false;
      dirty.Clear();

      // Move dirty and subscribers added via events to next cycle - recursive call
      if (dirtyNext.Count > 0)
      {
        // Moving dirtyNext into dirty lets the recursive call publish callback-made changes as a
        // fresh pass.
        dirty.UnionWith(dirtyNext);
        dirtyNext.Clear();
        Publish();
      }

      if (subscribersNext.Count > 0)
      {
        foreach (var sn in subscribersNext)
        {
          // Subscriptions made during publishing are registered only here, so they miss the pass
          // in which they were requested.
          Subscribe(sn.key, sn.callback, sn.invokeImmediately);
        }
        subscribersNext.Clear();
      }
    }
  }

  /// <summary>
  /// Skips the write and the dirty mark when the field already holds the same value.
  /// </summary>
  private void Set(Key key, object value)
  {
    var name = key.ToString();
    if (this[name] == value) return;

    this[name] = value;
    SetDirty(key);
  }

  private void SetDirty(Key key)
  {
    if (isPublishing)
    {
      dirtyNext.Add(key);
      return;
    }

    dirty.Add(key);
  }

  /// <summary>
  /// While publishing, the subscription is queued so the subscribers lists are not changed while
  /// Publish iterates them.
  /// </summary>
  public void Subscribe(Key key, Action callback, bool invokeImmediately = false)
  {
    // Queue up signal for next cycle
    if (isPublishing)
    {
      var sn = new StateSubscription();
      sn.key = key;
      sn.callback = callback;
      sn.invokeImmediately = invokeImmediately;
      subscribersNext.Add(sn);
      return;
    }

    if (!subscribers.ContainsKey(key)) subscribers[key] = new List<Action>();
    subscribers[key].Add(callback);

    if (invokeImmediately)
    {
      callback();
    }
  }

  /// <summary>
  /// With invokeImmediately the callback receives null rather than an event value.
  /// </summary>
  public void On(EventKey eventKey, Action<object> callback, bool invokeImmediately = false)
  {
    if (!subscribersEvents.ContainsKey(eventKey)) subscribersEvents[eventKey] = new List<Action<object>>();
    subscribersEvents[eventKey].Add(callback);

    if (invokeImmediately)
    {
      callback(null);
    }
  }

  public void Emit(EventKey eventKey, object value = null)
  {
    if (!subscribersEvents.ContainsKey(eventKey)) return;

    foreach (var callback in subscribersEvents[eventKey])
    {
      callback(value);
    }
  }

  /// <summary>
  /// Splits the expression on non-word characters to find identifiers, then prefixes each one that
  /// names a Key with "S." so the interpreter reads it as a field of the State parameter. For
  /// example "!(bookIsOpen)" becomes "!(S.bookIsOpen)".
  /// </summary>
  public void Bind(GameObject gameObject, string expression)
  {
    var args = Regex.Split(expression, @"[^\w]").Distinct().ToArray();

    for (int i = 0; i < args.Length; i++)
    {
      if (string.IsNullOrEmpty(args[i])) continue;

      if (keyLookup.ContainsKey(args[i]))
      {
        expression = expression.Replace(args[i], "S." + args[i]);
      }
    }

    var interpreter = new Interpreter();
    var parsedExpression = interpreter.Parse(expression, new Parameter("S", typeof(State)));

    // The expression is subscribed once per key it mentions, but only the first subscription runs
    // it at once. The object therefore gets its initial state a single time, and any later change
    // to a mentioned key re-evaluates it.
    bool shouldInvokeImmediately = true;

    for (int i = 0; i < args.Length; i++)
    {
      if (keyLookup.ContainsKey(args[i]))
      {
        var key = keyLookup[args[i]];
        Subscribe(key, () => gameObject.SetActive((bool)parsedExpression.Invoke(state)), shouldInvokeImmediately);
        shouldInvokeImmediately = false;
      }
    }
  }

  /// <summary>
  /// Same rewriting as the GameObject overload, but the result must be a string. Markup of the form
  /// &lt;u&gt;hex&lt;/u&gt; in the result is then replaced by the single character that the hex
  /// encodes.
  /// </summary>
  public void Bind(TextMeshProUGUI text, string expression)
  {
    var args = Regex.Split(expression, @"[^\w]").Distinct().ToArray();

    for (int i = 0; i < args.Length; i++)
    {
      if (string.IsNullOrEmpty(args[i])) continue;

      if (keyLookup.ContainsKey(args[i]))
      {
        expression = expression.Replace(args[i], "S." + args[i]);
      }
    }

    var interpreter = new Interpreter();
    var parsedExpression = interpreter.Parse(expression, new Parameter("S", typeof(State)));

    var shouldInvokeImmediately = true;

    for (int i = 0; i < args.Length; i++)
    {
      if (string.IsNullOrEmpty(args[i])) continue;

      if (keyLookup.ContainsKey(args[i]))
      {
        var key = keyLookup[args[i]];
        Subscribe(key, () =>
        {
          text.text = (string)parsedExpression.Invoke(state);

          // Replace FontAwesome characters
          var matches = Regex.Matches(text.text, @"<u>(.*?)</u>");

          foreach (Match match in matches)
          {
            text.text = Regex.Replace(text.text, match.Groups[0].Value, HexToChar(match.Groups[1].Value));
          }
        }, shouldInvokeImmediately);
        shouldInvokeImmediately = false;
      }
    }
  }

  /// <summary>
  /// Parses hexadecimal digits as one UTF-16 code unit, so "41" gives "A". Values above FFFF make
  /// ushort.Parse throw.
  /// </summary>
  public string HexToChar(string hex)
  {
    return ((char)ushort.Parse(hex, System.Globalization.NumberStyles.HexNumber)).ToString();
  }
  #endregion
}
