/*
 * Keeps a comic's pages ready to show by downloading page images and per-page color data, then
 * loading pages near the current page into a fixed ring of six texture slots. Each page uses slot
 * page % (preloadRange*2), and texturesPageNums records which page a slot holds. Shared State
 * events drive it: a comic being set starts color and page downloads, opening the reader starts a
 * polling loop that reloads the window around the current page, and closing it stops coroutines
 * and aborts requests. On Android a native plugin fills the slots asynchronously; isLoadingTexture
 * allows one update at a time, and UpdateTextureFinish clears it. On other platforms each slot
 * holds a Texture2D read from the local file. The getters serve tutorial textures, or a fixed demo
 * page in demo mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Microsoft.CSharp;
using System.Text.RegularExpressions;
using TMPro;

public class ComicLoader : MonoBehaviour {
  public ComicController controller;
  public ComicReader reader;
  public OVROverlay ovrOverlayCurrentPage;
  public TextMeshProUGUI downloadingText;

  public Dictionary<int, int> pageToTexId = new Dictionary<int, int>();
  /// <summary>
  /// Set to true for a page while its web request is in flight; LoadTexture skips those pages. It
  /// is cleared whenever a new comic is set.
  /// </summary>
  public Dictionary<int, bool> isDownloading = new Dictionary<int, bool>();

  System.Random random = new System.Random();

  bool LOG = true;

  /// <summary>
  /// Which page each slot holds, or -1 for none. For example, page 13 maps to slot 13 % 6 = 1,
  /// which may still hold page 7.
  /// </summary>
  int[] texturesPageNums = new int[2*3]; // (defaultPreloadRange * 2) for percent 3 algorithm
  int preloadRange = 3;
  /// <summary>
  /// On Android these are external textures wrapping the plugin's native IDs, made in
  /// InitTextureFinish. On desktop they are replaced on each load.
  /// </summary>
  Texture2D[] textures = new Texture2D[2*3];
  public int[] nativeTextureIds; // (defaultPreloadRange * 2) for percent 3 algorithm
  /// <summary>
  /// Width and height per slot. {-1, -1} means the slot has no finished image yet, and GetTexture
  /// returns null for it.
  /// </summary>
  int[][] textureSizes = new int[2*3][]; // (defaultPreloadRange * 2) for percent 3 default algorithm
  int TEX_WIDTH = 3000;
  int TEX_HEIGHT = 3000;

  Coroutine colorDownloaderCoroutine;
  Coroutine downloadComicCoroutine;
  Coroutine metadataFetchCoroutine;
  Coroutine textureLoaderCoroutine;
  State state;

  /// <summary>
  /// One entry per page index, sized in DownloadComic, so AbortHTTPRequests can cancel every
  /// pending page.
  /// </summary>
  UnityWebRequestAsyncOperation[] downloadRequests;
  /// <summary>
  /// Set on Android from the native UpdateTexture call until its callback runs. Loops wait on it so
  /// only one native update is pending.
  /// </summary>
  bool isLoadingTexture;

  int NUM_DEMO_PAGES = 20;
  Texture2D demoPage;
  
  Texture2D[] tutorialTextures;
  
  void Awake () {
    TextureLoaderPlugin.Init();
    TextureLoaderPlugin.InitTexturesCallback += InitTextureFinish;
    TextureLoaderPlugin.UpdateTextureCallback += UpdateTextureFinish;
    // Event handlers are attached before InitTexture, so its completion reaches InitTextureFinish,
    // which creates the six 3000x3000 slots.
    TextureLoaderPlugin.InitTexture(preloadRange * 2, TEX_WIDTH, TEX_HEIGHT, "");

    for (int i = 0; i < preloadRange * 2; ++i) {
      textureSizes[i] = new int[2] {-1, -1};
    }
  }

  void Start () {
    state = State.Instance;
    state.Subscribe(State.Key.comicActive, OnComicSet);
    state.Subscribe(State.Key.comicIsOpen, OnComicToggleOpen);
    state.Subscribe(State.Key.comicTutorialActive, () => StartCoroutine(OnComicTutorialActive()));
    if (state.isDemoMode) {
      demoPage = Resources.Load<Texture2D>("Images/demoPage");
    }
    // The handler is attached only while the tutorial is incomplete. It frees the tutorial
    // textures and then loads the active comic through OnComicSet. It ignores events where the
    // flag is still false.
    if (!state.comicTutorialCompleted) {
      state.Subscribe(State.Key.comicTutorialCompleted, () => {
        if (!state.comicTutorialCompleted) return;
        foreach (Texture2D tutorialTexture in tutorialTextures) {
          DestroyImmediate(tutorialTexture, true);
        }
        tutorialTextures = null;
        OnComicSet();
      });
    }
  }

  // Tutorial
  IEnumerator OnComicTutorialActive() {
    if (!state.comicTutorialActive) yield break;

    tutorialTextures = Resources.LoadAll<Texture2D>("Images/comicTutorial");
    state.ComicTutorialLoaded(tutorialTextures.Length);

    // Two zero-second waits each resume on a later frame, so the loaded event fires a couple of
    // frames after ComicTutorialLoaded.
    yield return new WaitForSeconds(0f);
    yield return new WaitForSeconds(0f);
    state.Emit(State.EventKey.comicTextureLoaded, null);
  }

  void OnComicSet () {
    // The tutorial takes precedence. The comic is loaded later by the completion handler attached
    // in Start.
    if (state.comicActive == null || state.comicTutorialActive) return;

    Comic issue = state.comicActive;

    // Reset previous comic textures and page number
    for (int i = 0; i < preloadRange * 2; ++i) {
      textureSizes[i][0] = -1;
      textureSizes[i][1] = -1;
      texturesPageNums[i] = -1;
    }
    isDownloading.Clear();
    // The captured page is the window center, and state.comicPageCurrent is passed again as the
    // page to load first.
    int currentPage = state.comicPageCurrent;
    // try reading local colors
    try {
      // A missing file or bad JSON falls through to the catch and downloads colors. A local set
      // shorter than the page count is still applied, and the rest is fetched.
      float[][][] c = JsonConvert.DeserializeObject<float[][][]>(File.ReadAllText(issue.GetColorsPath()));
      issue.colors = c;
      state.ComicSkyLoaded(issue, c);
      if (c.Length < issue.pages) {
        StartCoroutine(DownloadColors(issue));
      }
    } catch {
      StartCoroutine(DownloadColors(issue));
    }
    if (issue.IsDownloaded()) {
      StartCoroutine(LoadTextures(issue, currentPage, state.comicPageCurrent));
    } else {
      downloadComicCoroutine = StartCoroutine(DownloadComic(issue, openImmediately: true));
    }
  }
  void OnComicToggleOpen () {
    if (state.comicTutorialActive) return;
    
    if (state.comicIsOpen) {
      textureLoaderCoroutine = StartCoroutine(TextureLoaderCoroutine());
    } else {
      if (textureLoaderCoroutine != null) {
        StopCoroutine(textureLoaderCoroutine);
        textureLoaderCoroutine = null;
      }
      if (downloadComicCoroutine != null) {
        StopCoroutine(downloadComicCoroutine);
        downloadComicCoroutine = null;
      }
      if (colorDownloaderCoroutine != null) {
        StopCoroutine(colorDownloaderCoroutine);
        colorDownloaderCoroutine = null;
      }
      StartCoroutine(AbortHTTPRequests());
    }
  }

  public IEnumerator AbortHTTPRequests () {
    // Tells the media server the reader closed, then aborts and disposes each pending page
    // request. removeFileOnAbort drops any partial page files.
    UnityWebRequest reqStop = new UnityWebRequest(state.mediaServerUrl + "/comics/close");
    reqStop.method = "POST";
    yield return reqStop.SendWebRequest();
    if (downloadRequests == null) yield break;
    for (int i = 0; i < downloadRequests.Length; ++i) {
      if (downloadRequests[i] != null) {
        downloadRequests[i].webRequest.Abort();
        downloadRequests[i].webRequest.downloadHandler.Dispose();
        downloadRequests[i].webRequest.Dispose();
        downloadRequests[i] = null;
        yield return new WaitForSeconds(0f);
      }
    }
    Resources.UnloadUnusedAssets();
    downloadRequests = null;
    yield return null;
  }

  IEnumerator DownloadComic (Comic issue, bool openImmediately = false) {
    // Only the length of this array is used, to size downloadRequests and bound the later loops.
    string[] urls = new string[issue.pages];

    if (issue.isPublic) {
      if (openImmediately) {
        state.ComicSkyLoaded(issue, issue.colors);
      }
    } else {
      // Make a request to the media server, telling it to
      // prepare for a download. This must be done for non S3 accessible
      // comics to (1) create an image collection and (2) prevent image generation/download overlap.
      UnityWebRequest req = new UnityWebRequest(state.mediaServerUrl + "/comics/download/" + issue.id);
      req.method = "GET";
      yield return req.SendWebRequest();
    }

    downloadRequests = new UnityWebRequestAsyncOperation[urls.Length];
    if (state.isDemoMode && !issue.isPublic) {
      // Non-public comics in demo mode fetch only the first 20 pages. Pages past that index are
      // served as demoPage by the getters. Only the window around the current page loads now.
      for (int i = 0; i < Math.Min(issue.pages, NUM_DEMO_PAGES); ++i) {
        yield return DownloadPage(issue, i, loadNow: Math.Abs(i - state.comicPageCurrent) <= preloadRange);
      }
      UnityWebRequest req = new UnityWebRequest(state.mediaServerUrl + "/comics/download/" + issue.id + "/done");
      req.method = "POST";
      yield return req.SendWebRequest();
      yield break;
    }
    int currentPageNumber = state.comicPageCurrent;
    // Clamps the preload window to valid pages. For example, with current page 1 and a count of
    // 20, low = 0 and high = 4.
    int lowIndex = (currentPageNumber - preloadRange) >= 0? currentPageNumber - preloadRange: 0;
    int highIndex = (currentPageNumber + preloadRange) < state.comicPageCount? currentPageNumber + preloadRange: state.comicPageCount - 1;

    // The current page comes first so it shows soonest. Then come the rest of the window, the
    // pages after it, and the pages before it. With 20 pages and current page 10, the order is 10,
    // 7–13, 14–19, 0–6.
    yield return DownloadPage(issue, state.comicPageCurrent, loadNow: true);


    for (int i = lowIndex; i <= highIndex; ++i) {
      if (i != state.comicPageCurrent) {
        yield return DownloadPage(issue, i, loadNow: true);
      }
    }

    // Download rest of pages
    for (int i = highIndex + 1; i < urls.Length; ++i) {
      if (i != state.comicPageCurrent) {
        yield return DownloadPage(issue, i);
      }
    }
    for (int i = 0; i < lowIndex; ++i) {
      if (i != state.comicPageCurrent) {
        yield return DownloadPage(issue, i);
      }
    }
  }

  /// <summary>
  /// Returns null when the slot holds a different page, or when its load has not finished.
  /// </summary>
  public Texture2D GetTexture (int pageNum) {
    if (state.comicTutorialActive) return tutorialTextures[pageNum];
    if (state.isDemoMode && !state.comicActive.isPublic && pageNum >= NUM_DEMO_PAGES) return demoPage;

    // Take 1: page # % (preloadRange*2) == id (wont always produce desired results, because page#10 and page#0 map to same id for preloadRange = 3)
    // Page #13 maps to id 1, but page #13 hasn't been loaded (id 1 currently maps to page #7)
    if (texturesPageNums[pageNum % (preloadRange*2)] != pageNum) {
      return null; // does not exist but hasnt been loaded yet
    }

    // Take 2 (Flawed): textureSizes[id][0] == -1 <- not rendered yet
    if (textureSizes[pageNum % (preloadRange*2)][0] == -1) {
      return null; // does not exist but hasnt been loaded yet
    }

    // desired texture
    return textures[pageNum % (preloadRange*2)];
  }
  
  public int GetTextureId (int pageNum) {
    // Unlike GetTexture, this does not check that the slot holds the requested page; it returns
    // the slot's native ID as is.
    if (state.comicTutorialActive) return (int)tutorialTextures[pageNum].GetNativeTexturePtr();
    if (state.isDemoMode && !state.comicActive.isPublic && pageNum >= NUM_DEMO_PAGES) return (int)demoPage.GetNativeTexturePtr();

    // desired texture
    return nativeTextureIds[pageNum % (preloadRange*2)];
  }
  
  public int[] GetTextureSize (int pageNum) {
    // Tutorial and demo images use a fixed 663x1024 size.
    if (state.comicTutorialActive) return new int[] {663, 1024};
    if (state.isDemoMode && !state.comicActive.isPublic && pageNum >= NUM_DEMO_PAGES) return new int[] {663, 1024};
    // Returns the slot's own array, so a caller holding it sees later size changes, including
    // resets to -1.
    return textureSizes[pageNum % (preloadRange*2)];
  }

  /// <summary>
  /// For public comics, one fetch of the S3 metadata takes its colors field. Non-public comics poll
  /// the media server: an error logs and requests again, and a partial set is applied and polled
  /// again after 5 s until it covers every page.
  /// </summary>
  IEnumerator DownloadColors (Comic issue) {
    if (issue.isPublic) {
      string url = issue.GetS3Url("metadata.json");
      UnityWebRequest metaReq = UnityWebRequest.Get(url);
      yield return metaReq.SendWebRequest();
      if (metaReq.isNetworkError || metaReq.isHttpError) {
        Log("Error: " + metaReq.error);
      } else {
        dynamic obj = JsonConvert.DeserializeObject(metaReq.downloadHandler.text);
        float[][][] colors = obj.colors.ToObject<float[][][]>();
        issue.SaveColors(colors);
        state.ComicSkyLoaded(issue, issue.colors);
      }
    } else {
      string url = issue.GetMediaServerColorsUrl();
      while (true) {
        // Stops polling once another comic has become active.
        if (state.comicActive != issue) {
          yield break;
        }
        UnityWebRequest metaReq = UnityWebRequest.Get(url);
        yield return metaReq.SendWebRequest();
        if (metaReq.isNetworkError || metaReq.isHttpError) {
          Log(metaReq.error);
          metaReq.Dispose();
        } else {
          float[][][] colors = JsonConvert.DeserializeObject<float[][][]>(metaReq.downloadHandler.text);
          metaReq.Dispose();

          issue.SaveColors(colors);
          state.ComicSkyLoaded(issue, colors);

          if (colors.Length >= issue.pages) {
            Log("Downloaded colors.");
            yield break;
          } else {
            yield return new WaitForSeconds(5f);
          }
        }
      }
    }
  }

  /// <summary>
  /// An existing local file is only loaded, and only when loadNow is set. Otherwise the page is
  /// written straight to its local path, and a failure waits 0.5 s and calls this method again for
  /// the same page. After success the page is loaded if requested, and a completed non-public issue
  /// tells the server it is done.
  /// </summary>
  IEnumerator DownloadPage (Comic issue, int i, bool loadNow = false) {
    // Calling this here allows multiple downloads at the same time
    string localPath = issue.GetPagePath(i);

    if (File.Exists(localPath)) {
      while (isLoadingTexture) {
        yield return new WaitForSeconds(0f);
      }
      // This is the only time that load textures is called
      // (for initial load) so it must also load the texture.
      if (loadNow) yield return LoadTexture(issue, i);
      yield break;
    }
    string remotePath;
    if (issue.isPublic) {
      remotePath = issue.GetS3Url(ComicUtils.Pad(i));
    } else {
      remotePath = issue.GetMediaServerPageUrl(i);
    }

    // Update isDownloading map
    isDownloading[i] = true;

    UnityWebRequest req = new UnityWebRequest(remotePath);
    req.method = "GET";
    DownloadHandlerFile dl = new DownloadHandlerFile(localPath);
    dl.removeFileOnAbort = true; // Don't create a partial file
    req.downloadHandler = dl;
    // Kept by page index so AbortHTTPRequests can cancel it. This needs downloadRequests to be
    // allocated by DownloadComic first.
    downloadRequests[i] = req.SendWebRequest();
    yield return downloadRequests[i];
    if (req.isNetworkError || req.isHttpError) {
      Log(String.Format("Error downloading page ${0}", i));
      // An error body written to the page path is removed, so the retry downloads the page again.
      if (File.Exists(localPath)) { File.Delete(localPath); }
      yield return new WaitForSeconds(0.5f);
      // isDownloading[i] stays true across retries, so LoadTexture keeps skipping this page until
      // a download succeeds.
      yield return DownloadPage(issue, i, loadNow);
      yield break;
    }
    Log(String.Format("Page ${0} downloaded.", i));

    // Set isDownloading off
    isDownloading.Remove(i);

    if (loadNow) {
      while (isLoadingTexture) {
        yield return new WaitForSeconds(0f);
      }
      yield return LoadTexture(issue, i);
    }

    if (issue.IsDownloaded()) {
      Log("Comic downloaded.");
      if (!issue.isPublic) {
        req = new UnityWebRequest(state.mediaServerUrl + "/comics/download/" + issue.id + "/done");
        req.method = "POST";
        yield return req.SendWebRequest();
        req.Dispose();
      }
    }
  }

  /// <summary>
  /// Checks every 0.1 s, and reloads the window when the page has changed and the controller is not
  /// scrolling. pageNumber starts at 0, so the first check reloads unless the reader is on page 0.
  /// </summary>
  IEnumerator TextureLoaderCoroutine () {
    int pageNumber = 0;
    while (true) {
      yield return new WaitForSeconds(0.1f);
      if (!controller.scrolling && pageNumber != state.comicPageCurrent) {
        Log("Loading textures.");
        while (isLoadingTexture) {
          yield return new WaitForSeconds(0f);
        }
        yield return LoadTextures(state.comicActive, state.comicPageCurrent);
      }
      pageNumber = state.comicPageCurrent;
    }
  }

  IEnumerator LoadTextures (Comic issue, int pageNum, int prioritizePage = -1) {
    int lowIndex = (pageNum - preloadRange) >= 0? pageNum - preloadRange: 0;
    // The bound allows pageNum + preloadRange to equal the page count. For example, with page 8
    // and 11 pages, high is 11, and LoadTexture returns at once for page 11.
    int highIndex = (pageNum + preloadRange) <= state.comicPageCount? pageNum + preloadRange: state.comicPageCount - 1;
    if (prioritizePage != -1) {
      // The prioritized page loads before the window. It is loaded again by the loop, where the
      // slot check returns early.
      yield return LoadTexture(issue, prioritizePage);
    }
    for (int i = lowIndex; i <= highIndex; ++i) {
      while (isLoadingTexture) {
        yield return new WaitForSeconds(0f);
      }
      yield return LoadTexture(issue, i);
    }
  }

  IEnumerator LoadTexture (Comic issue, int pageNumber, bool retry = false) {
    if (pageNumber >= state.comicPageCount) {
      yield break; // Out of bounds. Don't load anything.
    }
    if (isDownloading.ContainsKey(pageNumber) && isDownloading[pageNumber]) {
      yield break; // page is currently downloading. do not load it yet.
    }

    // Take the file from our preloaded textures
    if (texturesPageNums[pageNumber % (preloadRange * 2)] == pageNumber && !retry) {
      yield break; // We already have the right texture loaded. Abort mission.
    }
    // A retry comes from UpdateTextureFinish after a failed update, while the slot is already
    // claimed, so it bypasses the check above and waits 1 s.
    if (retry) {
      yield return new WaitForSeconds(1); // Wait to retry texture load
    }

    string textureFilePath = issue.GetPagePath(pageNumber);
    if (!File.Exists(textureFilePath)) {
      yield break;
    }

    // The Android path claims the slot and resets its size before the native call, so GetTexture
    // returns null until UpdateTextureFinish records the real size. The coroutine ends without
    // waiting for the plugin.
    if (Application.platform == RuntimePlatform.Android) {
      while (isLoadingTexture) {
        yield return new WaitForSeconds(0f);
      }
      isLoadingTexture = true;
      textureSizes[pageNumber % (preloadRange*2)][0] = -1;
      textureSizes[pageNumber % (preloadRange*2)][1] = -1;
      texturesPageNums[pageNumber % (preloadRange*2)] = pageNumber;
      TextureLoaderPlugin.UpdateTexture(textureFilePath, TEX_WIDTH, TEX_HEIGHT, nativeTextureIds[pageNumber % (preloadRange*2)]);
    } else {
      yield return LoadTextureDesktop(issue, pageNumber);
    }
  }

  /// <summary>
  /// Plugin callback. It wraps each native ID in an external Texture2D so Unity code can use the
  /// slots through textures[]. It expects at least as many IDs as slots.
  /// </summary>
  void InitTextureFinish () {
    nativeTextureIds = TextureLoaderPlugin.InitTextureIDList;
    for (int i = 0; i < textures.Length; ++i) {
      textures[i] = Texture2D.CreateExternalTexture(TEX_WIDTH, TEX_HEIGHT, TextureFormat.RGBA32, true, true, (IntPtr)nativeTextureIds[i]);
    }
  }

  /// <summary>
  /// Plugin callback for one finished update. The slot is found by its native ID, and a width and
  /// height of -1 mark a failure that is retried for the page the slot was claimed for.
  /// </summary>
  void UpdateTextureFinish (int id, int width, int height) {
    isLoadingTexture = false;

    int index = Array.IndexOf(nativeTextureIds, id);
    if (width == -1 && height == -1) {
      Log(string.Format("Error updating texture {0}, page {1}. Retrying.", id, texturesPageNums[index]));
      textureSizes[index][0] = -1;
      textureSizes[index][1] = -1;
      StartCoroutine(LoadTexture(state.comicActive, texturesPageNums[index], retry: true));
      return; 
    }
    textureSizes[index][0] = width;
    textureSizes[index][1] = height;
    state.Emit(State.EventKey.comicTextureLoaded, null);
    Log(string.Format("Updated texture {0}, page {1}.", id, texturesPageNums[index]));

    // The first texture to finish ends the comic's loading state.
    if (state.comicIsLoading) {
      state.ComicLoaded();
    }
  }

  /// <summary>
  /// Desktop path. It reads the local file through UnityWebRequestTexture and waits until scrolling
  /// stops before swapping the slot. Unlike the Android path, the slot's page number is set only
  /// after the image has loaded, and an error leaves the slot unchanged.
  /// </summary>
  IEnumerator LoadTextureDesktop(Comic issue, int pageNumber) {
    int texIndex = pageNumber % (preloadRange*2);
    string textureFilePath = issue.GetPagePath(pageNumber);
    UnityWebRequest www = UnityWebRequestTexture.GetTexture(textureFilePath);
    yield return www.SendWebRequest();
    while (controller.scrolling) {
      yield return new WaitForSeconds(0f);
    }
    if (www.isNetworkError || www.isHttpError || www.error != null) {
      www.Dispose();
      yield break;
    }
    // Any page is stored in its slot; the texture of the page that held the slot before is freed.
    if (textures[texIndex] != null) {
      DestroyImmediate(textures[texIndex], true);
    }
    
    Texture2D tex = ((DownloadHandlerTexture) www.downloadHandler).texture;
    // HideAndDontSave keeps the texture out of the scene and out of unused-asset unloading, so
    // only the DestroyImmediate above frees it when the slot is reused.
    tex.hideFlags = HideFlags.HideAndDontSave;
    textures[texIndex] = tex;
    textureSizes[texIndex][0] = tex.width;
    textureSizes[texIndex][1] = tex.height;
    texturesPageNums[texIndex] = pageNumber;
    www.Dispose();

    if (state.comicIsLoading) {
      state.ComicLoaded();
    }
    yield return null;
  }

  void SetDownloadingText (int numFiles) {
    // Replaces whatever sits between the uppercase tags in the label with the count, and hides the
    // label when the count is zero.
    string downloadingNum = Regex.Replace(
      downloadingText.text,
      "<uppercase>.*?</uppercase>",
      "<uppercase>" + numFiles + "</uppercase>");
    downloadingText.text = downloadingNum.Replace(@"\uf381", "\uF381");
    downloadingText.gameObject.SetActive(numFiles > 0);
  }

  /// <summary>
  /// Messages go to the Unity console only when LOG is on and the build is not production.
  /// </summary>
  void Log (string message) {
    if (!LOG) return;
    if (state.isProduction) return;
    Debug.Log("[ComicLoader] " + message);
  }
}
