/*
 * Sends usage events and user properties to Amplitude, but only when State reports production. It
 * subscribes to keys and events on the shared State singleton. Awake stamps the app start time.
 * Start reads State, returns early outside production, initialises the Amplitude client, and then
 * wires the app, book and comic listeners in that order. Each listener reads the current State
 * fields when it fires, then logs an event or sets a user property. Book and comic loading share
 * the single loadTime field.
 */
using System.Collections.Generic;
using UnityEngine;

public class Analytics : MonoBehaviour
{
  float appLoadTime = -1;
  /// <summary>
  /// Written by both the book and the comic loading subscriptions, so it always holds the start of
  /// whichever load began most recently.
  /// </summary>
  float loadTime = -1;
  State state;

  void Awake()
  {
    // Taken in Awake so App Launch's Load Time spans Awake to Start; for example, Awake at 0.4 s
    // and Start at 2.1 s logs 1.7.
    appLoadTime = Time.time;
  }

  void Start ()
  {
    state = State.Instance;

    // Outside production nothing is initialised or subscribed, so no Amplitude call is made at
    // all.
    if (!state.isProduction) { return; }

    amp().logging = true;
    // Init runs before the Init methods below so that their first logEvent and setUserProperty
    // calls reach a started client.
    amp().init("AMPLITUDE_API_KEY");

    InitApp();
    InitBook();
    InitComic();
  }

  void InitApp ()
  {
    // Demo and paid launches differ in their event name and user property, but send the same Load
    // Time and Version payload.
    if (state.isDemoMode)
    {
      amp().setUserProperty("Tried Demo", true);
      amp().logEvent("App Launch (Demo)", new Dictionary<string, object>() {
        {"Load Time", Time.time - appLoadTime},
        {"Version", Application.version}
      });
    }
    else
    {
      amp().setUserProperty("Paid User", true);
      amp().logEvent("App Launch", new Dictionary<string, object>() {
        {"Load Time", Time.time - appLoadTime},
        {"Version", Application.version}
      });
    }

    state.Subscribe(State.Key.mediaServerUrl, () =>
    {
      // Clearing the server URL logs nothing; only a non-empty URL marks a successful companion
      // sync.
      if (!string.IsNullOrEmpty(state.mediaServerUrl))
      {
        amp().setUserProperty("Had Successful Companion Sync", "true");
        amp().logEvent("Companion Connected");
      }
    }, true);

    // These handlers are added to OVRManager's static events and are not removed in this class.
    OVRManager.HMDMounted += () =>
    {
      amp().logEvent("Headset Mounted");
    };

    OVRManager.HMDUnmounted += () =>
    {
      amp().logEvent("Headset Unmounted");
    };
  }

  void InitBook ()
  {
    state.Subscribe(State.Key.bookActive, () =>
    {
      if (state.bookActive == null) { return; }
      amp().logEvent("Book Open", new Dictionary<string, object>() {
        {"Book Name", state.bookActive.filename}
      });
    });

    state.On(State.EventKey.bookChapterJump, (val) =>
    {
      amp().logEvent("Book Chapter Jump", new Dictionary<string, object>() {
        {"Book Name", state.bookActive.filename}
      });
    });

    state.On(State.EventKey.bookChapterRead, (val) =>
    {
      amp().logEvent("Book Chapter Read", new Dictionary<string, object>() {
        {"Book Name", state.bookActive.filename}
      });
    });

    state.Subscribe(State.Key.bookIsLoading, () =>
    {
      // A true flag only records the start time; the false transition logs the elapsed seconds
      // since that stamp.
      if (state.bookIsLoading)
      {
        loadTime = Time.time;
        return;
      }
      amp().logEvent("Book Loaded", new Dictionary<string, object>() {
        {"Load Time", Time.time - loadTime}
      });
    });

    state.Subscribe(State.Key.bookIsOpen, () =>
    {
      // Only closing logs here; opening is reported by the bookActive subscription above.
      if (state.bookIsOpen) { return; }
      amp().logEvent("Book Exit");
    });

    state.Subscribe(State.Key.books, () =>
    {
      if (state.books == null) { return; }
      // Upper bounds are inclusive, so 0 to 5 books give "1 - 5", 7 gives "5 - 10" and 101 gives
      // "100+".
      if (state.books.Count <= 5) { amp().setUserProperty("Book Library Size", "1 - 5"); return; }
      if (state.books.Count <= 10) { amp().setUserProperty("Book Library Size", "5 - 10"); return; }
      if (state.books.Count <= 20) { amp().setUserProperty("Book Library Size", "10 - 20"); return; }
      if (state.books.Count <= 50) { amp().setUserProperty("Book Library Size", "20 - 50"); return; }
      if (state.books.Count <= 100) { amp().setUserProperty("Book Library Size", "50 - 100"); return; }
      amp().setUserProperty("Book Library Size", "100+");
    }, true);

    state.Subscribe(State.Key.bookDownloadedCount, () =>
    {
      amp().setUserProperty("Books Downloaded on Device", state.bookDownloadedCount);
    });

  }

  void InitComic ()
  {
    state.Subscribe(State.Key.comicActive, () =>
    {
      if (state.comicActive == null) { return; }
      amp().logEvent("Comic Open", new Dictionary<string, object>() {
        {"Comic Name", state.comicActive.comicSeries != null ? state.comicActive.comicSeries.title : state.comicActive.filename},
        {"Is Featured", state.comicActive.isPublic}
      });
    });

    state.Subscribe(State.Key.comicIsLoading, () =>
    {
      if (state.comicIsLoading)
      {
        loadTime = Time.time;
        return;
      }
      amp().logEvent("Comic Loaded", new Dictionary<string, object>() {
        {"Load Time", Time.time - loadTime}
      });
    });

    state.Subscribe(State.Key.comicIsOpen, () =>
    {
      if (state.comicIsOpen) { return; }
      amp().logEvent("Comic Exit");
    });

    state.Subscribe(State.Key.comicPageCurrent, () =>
    {
      // Page changes made during the tutorial are not counted as reads.
      if (state.comicTutorialActive) { return; }
      amp().logEvent("Comic Page Read", new Dictionary<string, object>() {
        {"Comic Name", state.comicActive.isPublic ? state.comicActive.comicSeries.title : state.comicActive.filename},
        {"Page Number", state.comicPageCurrent}
      });
      // With pages = 24, reaching page 24, or any later page change at or past it, logs Comic
      // Finished again.
      if (state.comicPageCurrent >= state.comicActive.pages)
      {
        amp().logEvent("Comic Finished", new Dictionary<string, object>() {
          {"Number of Comic Pages", state.comicActive.pages},
        });
      }

    });

    state.Subscribe(State.Key.comicTutorialActive, () =>
    {
      if (state.comicTutorialActive)
      {
        amp().logEvent("Comic Tutorial Start");
        return;
      }
      amp().logEvent("Comic Tutorial Complete");
    });

    state.Subscribe(State.Key.comics, () =>
    {
      if (state.comics == null) { return; }
      // Same inclusive bucketing as books; for example, 600 comics give "500 - 1000".
      if (state.comics.Count <= 10) { amp().setUserProperty("Comic Library Size", "1 - 10"); return; }
      if (state.comics.Count <= 50) { amp().setUserProperty("Comic Library Size", "10 - 50"); return; }
      if (state.comics.Count <= 100) { amp().setUserProperty("Comic Library Size", "50 - 100"); return; }
      if (state.comics.Count <= 500) { amp().setUserProperty("Comic Library Size", "100 - 500"); return; }
      if (state.comics.Count <= 1000) { amp().setUserProperty("Comic Library Size", "500 - 1000"); return; }
      if (state.comics.Count <= 5000) { amp().setUserProperty("Comic Library Size", "1000 - 5000"); return; }
      if (state.comics.Count <= 10000) { amp().setUserProperty("Comic Library Size", "5000 - 10000"); return; }
      amp().setUserProperty("Comic Library Size", "10000+");
    }, true);

    state.Subscribe(State.Key.comicDownloadedCount, () =>
    {
      amp().setUserProperty("Comics Downloaded on Device", state.comicDownloadedCount);
    });
  }

  Amplitude amp ()
  {
    return Amplitude.Instance;
  }
}
