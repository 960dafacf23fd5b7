/*
 * Runs a paged cover picker on the Featured tab that shows numPerPage (three) slots at a time. The
 * top level lists comic series, and clicking one switches to a second level that lists that
 * series' issues. State subscriptions start the first load once both public and featured data
 * exist. SortComics orders the series, LoadPage fills comicIds and the downloaded indicators for
 * the current page, and it restarts LoadTextures, which starts LoadTexture for visible covers
 * first and queues covers on neighbouring pages. Covers are copied, downscaled and kept in
 * textureCache by URL, and the least recently hit ones are pruned; index, page and
 * comicSeriesActive together decide which item each call refers to.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;

public class ComicLibrarySelect : MonoBehaviour {

  /// <summary>
  /// Sizes every per-slot array when the fields are created, so comicOptions and optionsLoading
  /// need at least this many children.
  /// </summary>
  private static int numPerPage = 3;
  private bool LOG = true;

  // Assigned in the editor.
  public Dictionary<string, ComicSeries> comics;
  public GameObject deleteHelpText;
  public Material material;
  public Material materialActive;
  public TextMeshProUGUI hoveredIssueMetadataText;
  public TextMeshProUGUI paginationText;
  public Transform comicOptions;
  public Transform optionsLoading;

  // Private fields.
  private Dictionary<string, TextureCacheItem> textureCache = new Dictionary<string, TextureCacheItem>();
  /// <summary>
  /// Null at the series level; when set, the slots show this series' issues, mapped through
  /// GetAbsoluteIndex.
  /// </summary>
  private ComicSeries comicSeriesActive = null;
  private GameObject[] downloadedIndicators = new GameObject[numPerPage];
  private Image[] images = new Image[numPerPage];
  private List<ComicSeries> comicsSorted = new List<ComicSeries>();
  /// <summary>
  /// URLs with a request in flight, so two coroutines don't download the same cover; LoadTextures
  /// clears it at the start of each pass.
  /// </summary>
  private List<string> texturesLoading = new List<string>();
  private Material[] materials = new Material[numPerPage];
  private Vector3 scaleEnter = new Vector3(1.025f, 1.025f, 1.025f);
  /// <summary>
  /// Series ids of the current page's slots, null for empty slots; LoadPage fills it only at the
  /// series level, so it stays all null while issues are shown.
  /// </summary>
  private string[] comicIds = new string[numPerPage];
  private State state;
  /// <summary>
  /// Handle of the running LoadTextures pass, so a new page can stop the old pass before it fills
  /// slots with stale covers.
  /// </summary>
  private Coroutine loadTexturesCoroutine = null;

  // State.
  private int index = 0;
  /// <summary>
  /// Series-level position saved by OpenComicSelection and restored by OnIssueSelectionBack.
  /// </summary>
  private int indexPublic = 0;
  private int numPages = 0;
  private int page = 0;
  private int pagePublic = 0;

  void Awake() {
    // Copies the material so texture and opacity changes don't alter the shared asset.
    materialActive = new Material(materialActive);

    for (var i = 0; i < numPerPage; i++) {
      images[i] = comicOptions.GetChild(i).GetComponent<Image>();
      materials[i] = new Material(material);
      // Slot 0 starts on the active material, matching the initial index of 0.
      images[i].material = i == 0 ? materialActive : materials[i];
      // The first child of each cover image is its downloaded marker.
      downloadedIndicators[i] = images[i].transform.GetChild(0).gameObject;
    }
  }
      
  void Start () {
    state = State.Instance;
    // Both keys go to the same handler because it needs the public map and the featured list; its
    // comics != null guard makes it run only once.
    state.Subscribe(State.Key.comicsFeatured, OnPublicLibraryLoad, true);
    state.Subscribe(State.Key.comicsPublic, OnPublicLibraryLoad, true);
    state.Subscribe(State.Key.comicLibrarySection, OnToggleLibrarySection, false);
    state.Subscribe(State.Key.comicIsSelectingIssue, OnIssueSelectionBack, false);
    state.Subscribe(State.Key.comicIsOpen, () => {
      if (!gameObject.activeSelf) { return; }
      // On closing a comic, this reloads covers only for hidden slots and refreshes the
      // indicators, since the issue may have been downloaded while it was open.
      if (!state.comicIsOpen) {
        StartCoroutine(LoadTextures(1, true));
        for (var i = 0; i < numPerPage; i++) {
          if (comicIds[i] == null) { continue; }
          var comic = comicSeriesActive == null ? comics[comicIds[i]].issues[0] : comicSeriesActive.issues[GetAbsoluteIndex(i)];
          downloadedIndicators[i].SetActive(comic.IsDownloaded());
        }
      }
    }, false); 
    // When the navbar takes focus, the slot highlight and the issue title are hidden, and they
    // come back when it is released.
    state.Subscribe(State.Key.navbarActive, () => {
      Highlight(index, !state.navbarActive);
      hoveredIssueMetadataText.gameObject.SetActive(!state.navbarActive && comicSeriesActive != null);
    }, false);
    state.Subscribe(State.Key.isOffline, () => {
      if (state.isOffline) {
        state.NavBarSetActive(true);
        state.SkySet(new float[][] {
          new float[] { 0.251f, 0.239f, 0.522f },
          new float[] { 0.91f, 0.31f, 0.433f },
          new float[] { 0.094f, 0.071f, 0.169f },
          new float[] { 0.384f, 0.686f, 0.518f }
        });
      }
    }, false);
  }

  void Update() {
    // Input is handled only on the Featured tab and outside onboarding.
    if (state.isOnboarding || state.tabActive != (int)Tab.COMIC_FEATURED) { return; }
    
    // Navbar toggling.
    if (state.navbarActive && InputUtils.Down(true) && !state.isOffline) {
      // Returns so the same press isn't also read as navigation this frame.
      state.NavBarSetActive(false);
      return;
    } else if (state.navbarActive) {
      return;
    }
    // Up moves focus from the covers to the navbar.
    if (InputUtils.Up(true)) {
      Sounds.Play(Sounds.Sound.HOVER); 
      state.NavBarSetActive(true);
      return;
    }

    // Stays null until OnPublicLibraryLoad has run, so there is nothing to navigate yet.
    if (comics == null) { return; }

    // Navigation. Page jumps stay within the pages that hold items and land on one of them.
    if (InputUtils.Left(false)) {
      Navigate(-1);
    } else if (InputUtils.Right(false)) { 
      Navigate(1);
    } else if (InputUtils.Left(true)) {
      if (page > 0) { LoadPage(page - 1); }
    } else if (InputUtils.Right(true)) {
      var itemsCount = comicSeriesActive == null ? comicsSorted.Count : comicSeriesActive.issues.Length;
      if ((page + 1) * numPerPage < itemsCount) {
        // Clamps the slot so the next page's jump lands on an item, e.g. 7 items, page 1, index 2:
        // 6 < 7, index = min(2, 7-1-6) = 0, so it shows page 2, slot 0.
        index = System.Math.Min(index, itemsCount - 1 - (page + 1) * numPerPage);
        LoadPage(page + 1);
      }
    }
    
    // Selection.
    else if (comicSeriesActive != null && InputUtils.ClickAny(false)) {
      state.ComicOpen(comicSeriesActive.issues[GetAbsoluteIndex()]);
      Sounds.Play(Sounds.Sound.CLICK);
    } else if (comicSeriesActive == null && InputUtils.ClickAny(true)) {
      OpenComicSelection(comicIds[index]);
      Sounds.Play(Sounds.Sound.CLICK);
    }

    // Deletion.
    else if (OVRInput.GetDown(OVRInput.RawButton.X, OVRInput.Controller.Active) || Input.GetKeyDown(KeyCode.Delete)) {
      // deleteHelpText is shown by Highlight only when the highlighted issue is downloaded, so it
      // also gates deletion. Afterwards the list is re-sorted and the view returns to page 0, slot
      // 0.
      if (comics.Count > 0 && deleteHelpText.activeSelf) {
        var comic = comicSeriesActive == null ? comics[comicIds[index]].issues[0] : comicSeriesActive.issues[GetAbsoluteIndex()];
        comic.Delete();
        SortComics();
        index = 0;
        LoadPage(0);
      }
    }
  }

  // Navigation within and across pages.
  void Navigate(int direction) {
    // Only the series level counts the comics map, so this total is the series count there and the
    // issue count inside a series.
    var totalComicsCount = comicSeriesActive == null ? comics.Count : comicSeriesActive.issues.Length;
    var pageComicsCount = comicSeriesActive == null ? comicIds.Length : comicSeriesActive.issues.Length;
    // At the series level pageComicsCount equals numPerPage, so this returns only when a series
    // has fewer issues than slots and the move would land on an empty slot.
    if (index + direction < numPerPage && index + direction >= pageComicsCount) { return; } // Selection out of range.
    // Edge moves skip un-highlighting because LoadPage resets every slot anyway.
    if (index == 0 && direction == -1) {}                          // Previous page.
    else if (index == numPerPage - 1 && direction == 1) {}         // Next page.
    else { Highlight(index, false); }                              // Same page.
    index += direction;
    if (index < 0) {
      if (page > 0) { 
        index = numPerPage - 1;
        LoadPage(page - 1);
      } else {
        // Wraps left from the first item to the last one, e.g. 7 items: 7%3-1 = 0 on page
        // ceil(7/3)-1 = 2; for 6 items the -1 becomes slot 2 on page 1.
        index = totalComicsCount % numPerPage - 1;
        if (index == -1) { index = numPerPage - 1; }
        LoadPage((int) System.Math.Ceiling((decimal) totalComicsCount / numPerPage) - 1);
      }
    }
    // Moving right past the last item wraps to page 0, e.g. 7 items, page 2, index 0: 6+1 = 7 > 6.
    if (page * numPerPage + index > totalComicsCount - 1 && direction == 1) { // Prevent going outside comic length. direction == 1 prevents looping when loading next page.
      index = 0;
      LoadPage(0);
    } else if (index > numPerPage - 1) {
      index = 0;
      LoadPage(page + 1);
    }
    if (comicSeriesActive != null) { SetIssueMetadataText(); }
    Highlight(index, true);
    // The sky follows the hovered item's preview colors.
    if (comicSeriesActive == null && IsComicSelected()) {
      state.SkySet(comics[comicIds[index]].issues[0].previewColors);
    } else if (comicSeriesActive != null) {
      state.SkySet(comicSeriesActive.issues[GetAbsoluteIndex()].previewColors);
    }
    Sounds.Play(Sounds.Sound.HOVER);
  }

  // Load a page of comics.
  void LoadPage(int pageNum, bool onlyUnloaded = false, bool openComicSelection=false) {
    // Sets LoadTextures' order: -1 when going to an earlier page loads backward, and anything else
    // loads forward.
    var direction = pageNum - page >= 0 ? 1 : -1;
    if (openComicSelection) {
      direction = 0; // direction == 0 so loads forward from the current page.
    }
    page = pageNum;
    int pageTotal;
    if (comicSeriesActive == null) {
      pageTotal = (int) System.Math.Ceiling((decimal) comicsSorted.Count / numPerPage);
    } else {
      pageTotal = (int) System.Math.Ceiling((decimal) comicSeriesActive.issues.Length / numPerPage);
    }

    // Resets each slot to un-highlighted at normal scale. With onlyUnloaded, only slots that are
    // already hidden are touched, so visible covers stay on screen.
    for (var i = 0; i < numPerPage; i++) {
      comicIds[i] = null;
      Highlight(i, false, true);
      if (!onlyUnloaded || !images[i].gameObject.activeSelf) {
        images[i].gameObject.SetActive(false);
        optionsLoading.GetChild(i).gameObject.SetActive(false);
        downloadedIndicators[i].SetActive(false); // Turn off green indicator.
      }
    }

    var itemsCount = comicSeriesActive == null ? comicsSorted.Count : comicSeriesActive.issues.Length;
    for (var i = page * numPerPage; i < page * numPerPage + numPerPage && i < itemsCount; i++) {
      // Maps an absolute item index to its slot; at the issue level GetAbsoluteIndex(j) gives back
      // i.
      var j = i % numPerPage;
      if (comicSeriesActive == null) { comicIds[j] = comicsSorted[i].id; }
      var comic = comicSeriesActive == null ? comics[comicIds[j]].issues[0] : comicSeriesActive.issues[GetAbsoluteIndex(j)];
      downloadedIndicators[j].SetActive(comic.IsDownloaded());
    }

    if (loadTexturesCoroutine != null) { StopCoroutine(loadTexturesCoroutine); }
    loadTexturesCoroutine = StartCoroutine(LoadTextures(direction));

    // Callers set index before LoadPage, and it must point at a filled slot.
    Highlight(index, true);
    SetPaginationText(page, pageTotal);
    // Always false at the issue level because comicIds is all null there.
    if (IsComicSelected()) { // Preserve state.
      state.SkySet(comics[comicIds[index]].issues[0].previewColors);
    }
  }

  bool IsComicSelected() {
    // Checks each step so the lookup in comics can't fail on an empty slot or a missing id.
    return comics.Count > 0 && comicIds.Length > 0 && comicIds[index] != null && comics.ContainsKey(comicIds[index]);
  }

  void OnPublicLibraryLoad() {
    // Waits for both the public map and a non-empty featured list, because SortComics reads
    // comicsFeatured.
    if (comics != null || state.comicsPublic == null || state.comicsPublic.Count == 0 || state.comicsFeatured.Length == 0) { return; }
    comics = state.comicsPublic;
    SortComics();
    LoadPage(0);
    state.ComicFeaturedLoaded();
  }

  void OnToggleLibrarySection() {
    if (state.isOffline) {
      state.SkySet(new float[][] {
        new float[] { 0.251f, 0.239f, 0.522f },
        new float[] { 0.91f, 0.31f, 0.433f },
        new float[] { 0.094f, 0.071f, 0.169f },
        new float[] { 0.384f, 0.686f, 0.518f }
      });
    }
    if (comics != null && IsComicSelected()) {
      state.SkySet(comics[comicIds[index]].issues[0].previewColors);
    }
  }

  void SortComics() {
    // Featured comics come first, in the order of the featured list, then the others by id.
    comicsSorted = comics.OrderBy(comic => {
      string comicId = comic.Value.id;
      int featuredIndex = System.Array.IndexOf(state.comicsFeatured, comicId);
      if (featuredIndex != -1) {
        return (featuredIndex, "");
      }
      return (int.MaxValue, comic.Value.id);
    }).Select(comic => comic.Value).ToList();
  }

  // Comic selection:
  void OpenComicSelection(string comicId) {
    if (!state.comicsPublic.ContainsKey(comicId)) { return; }
    // Stops the series-level pass so its covers don't land in issue slots.
    if (loadTexturesCoroutine != null) { StopCoroutine(loadTexturesCoroutine); }
    comicSeriesActive = state.comicsPublic[comicId];
    // Saves the series-level position for the return trip.
    pagePublic = page;
    indexPublic = index;
    index = 0;
    LoadPage(0, false, true);
    numPages = (int) System.Math.Ceiling((decimal) comicSeriesActive.issues.Length / numPerPage);
    SetPaginationText(0, numPages);
    SetIssueMetadataText();
    hoveredIssueMetadataText.gameObject.SetActive(!state.navbarActive);
    Highlight(0, true);
    state.ComicLibraryPublicSelect(comicId);
  }

  void SetIssueMetadataText() { 
    // An argument of -1 means the current index.
    var issue = comicSeriesActive.issues[GetAbsoluteIndex(-1)];
    hoveredIssueMetadataText.text = issue.title == "" || issue.title == null ? "Issue #" + issue.number : issue.title;
    if (issue.publishDate != "") {
      hoveredIssueMetadataText.text += " (" + SetShortMonth(issue.publishDate) + ")";
    }
    // Caps the label at 32 characters: 29 characters plus "...".
    if (hoveredIssueMetadataText.text.Length > 32) {
      hoveredIssueMetadataText.text = hoveredIssueMetadataText.text.Substring(0, 29) + "...";
    }
    // Hold under text box.
    var x = index * 0.645f - 0.645f;
    hoveredIssueMetadataText.transform.localPosition = hoveredIssueMetadataText.transform.localPosition.SetX(x);
  }

  /// <summary>
  /// Turns a slot into an item index, e.g. page 2, slot 1 gives 3*2+1 = 7; -1 uses the current
  /// index.
  /// </summary>
  int GetAbsoluteIndex(int indexGet=-1) {
    return numPerPage * page + (indexGet == -1 ? index : indexGet);
  }

  /// <summary>
  /// Works over the previous, current and next pages (page 2 covers items 3 to 11). Visible items
  /// start loading at once, and each uncached one shows a loader and adds a 0.15 s pause to
  /// waitTime. Uncached neighbours are queued in loaders and started after that delay, 0.15 s
  /// apart.
  /// </summary>
  IEnumerator LoadTextures(int direction, bool onlyUnloaded = false) {
    // Prepare.
    PruneTextureCache();
    texturesLoading.Clear();
    var loaders = new List<IEnumerator>(numPerPage * 4);
    var totalComics = comicSeriesActive == null ? comicsSorted.Count : comicSeriesActive.issues.Length;

    // Load new textures, wait, then load neighboring textures.
    var waitTime = 0f;
    // A local iterator that shares waitTime and loaders with the enclosing pass.
    IEnumerator LoadNextTexture(int i) {
      // Bounds checks make out-of-range items in either loop a no-op, including the negative start
      // on page 0.
      if (i < 0) { yield break; }
      if (comicSeriesActive == null && i >= comicsSorted.Count) { yield break; }
      if (comicSeriesActive != null && i >= comicSeriesActive.issues.Length) { yield break; }
      // When only unloaded slots are wanted, a slot that is already showing is skipped.
      if (onlyUnloaded && images[i % numPerPage].gameObject.activeSelf) { yield break; }
      if (i >= (page    ) * numPerPage && i < (page    ) * numPerPage + numPerPage) {
        bool textureCached = false;
        if (comicSeriesActive == null) {
          // StartCoroutine runs LoadTexture up to its first yield right away, so a cached cover is
          // applied before the check below.
          StartCoroutine(LoadTexture(comicsSorted[i], i));
          textureCached = textureCache.ContainsKey(GetCoverUrl(comicsSorted[i]));
        } else {
          StartCoroutine(LoadTexture(comicSeriesActive, i));
          textureCached = textureCache.ContainsKey(GetCoverUrl(comicSeriesActive, i));
        }
        if (!textureCached) {
          optionsLoading.GetChild(i % numPerPage).gameObject.SetActive(true);
          waitTime += 0.15f;
          yield return new WaitForSeconds(0.15f);
        }
      } else {
        if (comicSeriesActive == null) {
          if (!textureCache.ContainsKey(GetCoverUrl(comicsSorted[i]))) {
            loaders.Add(LoadTexture(comicsSorted[i], i));
          }
        } else if (!textureCache.ContainsKey(GetCoverUrl(comicSeriesActive, i))) {
          loaders.Add(LoadTexture(comicSeriesActive, i));
        }
      }
    }
    var rangeStart = (page - 1) * numPerPage;
    var rangeEnd = (page + 1) * numPerPage + (numPerPage - 1);
    if (direction == -1) {
      // Backward when paging back.
      for (var i = rangeEnd; i >= rangeStart; i--) {
        yield return LoadNextTexture(i);
      }
    } else {
      // Forward otherwise.
      for (var i = rangeStart; i <= rangeEnd && i < totalComics; i++) {
        yield return LoadNextTexture(i);
      }
    }
    // Neighbouring loaders.
    yield return new WaitForSeconds(waitTime);
    // Starts the queued loaders from the last one added to the first.
    for (var i = loaders.Count - 1; i >= 0; i--) {
      if (loaders[i] == null) { continue; }
      StartCoroutine(loaders[i]);
      yield return new WaitForSeconds(0.15f); // Ratelimiting.
    }
    // Clears the handle so the next LoadPage has nothing to stop.
    loadTexturesCoroutine = null;
  }

  IEnumerator LoadTexture(ComicSeries comic, int absIndex) {
    // Load comic issue.
    var pageIndex = absIndex % numPerPage;
    // Whether the item sits on the current page; it is checked again after the download because
    // the page may change meanwhile.
    var withinRange = absIndex >= (page    ) * numPerPage && absIndex < (page    ) * numPerPage + numPerPage;
    var url = "";
    try {
      // Any throw while building the URL ends this load quietly.
      url = GetCoverUrl(comic, comicSeriesActive == null ? -1 : absIndex);
    } catch {
      yield break;
    }

    // Set texture from cache.
    if (textureCache.ContainsKey(url)) {
      // A hit refreshes timeHit, so PruneTextureCache evicts this cover later.
      textureCache[url].timeHit = Time.time;
      if (withinRange) {
        optionsLoading.GetChild(pageIndex).gameObject.SetActive(false);
        images[pageIndex].gameObject.SetActive(true); 
        materials[pageIndex].SetTexture("_MainTex", textureCache[url].texture);
        if (pageIndex == index) { // Fix end tile not coming up since LoadNextTexture gets called before image appears.
          materialActive.SetTexture("_MainTex", textureCache[url].texture); 
        }
      }
      yield break;
    } else if (texturesLoading.Contains(url)) {
      yield break;
    }

    texturesLoading.Add(url);
    if (url == "") { Log("(loadTexture): warning, url was null."); yield break; }

    var www = UnityWebRequestTexture.GetTexture(url);
    yield return www.SendWebRequest();

    if (www.isNetworkError || www.isHttpError) {
      Debug.Log("Network error " + url);
      Log(www.error + " " + url);
      www.Dispose();
      // Removing the URL lets a later pass retry it.
      texturesLoading.Remove(url);
      yield return null;
    } else {
      Texture2D texture;
      if (textureCache.ContainsKey(url)) {
        // The cache may have been filled by another load while this request waited.
        texture = textureCache[url].texture; // Keep the old texture since the material uses it.
      } else {
        Texture2D textureOrig = ((DownloadHandlerTexture) www.downloadHandler).texture;
        // Copies into a new texture without mipmaps, which is then shrunk to 256x512 in place.
        texture = new Texture2D(textureOrig.width, textureOrig.height, textureOrig.format, false);
        Graphics.CopyTexture(textureOrig, texture); // Workaround for reading non-readable textures.
        DownscaleTexture(texture, 256, 512); 
      }
      DestroyImmediate(((DownloadHandlerTexture) www.downloadHandler).texture); // Prevent leaking horribly.
      www.Dispose();
      if (!textureCache.ContainsKey(url)) {
        textureCache.Add(url, new TextureCacheItem(texture, Time.time));
      }

      // (1) Recompute withinRange. (2) Make sure that the currently queried comic exists still (if in featured section). (3) Make sure we are still in the comic page.
      withinRange = absIndex >= (page ) * numPerPage && absIndex < (page ) * numPerPage + numPerPage; // (1)
      if (!withinRange) { yield break; } // Stop processing if the comic is not within range of current view.

      var stillInPageSection = state.tabActive == (int)Tab.COMIC_FEATURED;
      if (comicSeriesActive == null && (!comics.ContainsKey(comic.id) || !stillInPageSection)) { yield break; } // (2, 3)

      // Show a loaded texture.
      var material = materials[pageIndex];
      material.SetTexture("_MainTex", texture);
      if (pageIndex == index) { // Fix end tile not coming up since LoadNextTexture gets called before image appears.
        materialActive.SetTexture("_MainTex", texture); 
      }
      optionsLoading.GetChild(pageIndex).gameObject.SetActive(false);

      // Fade into material.
      var materialCurrent = pageIndex == index ? materialActive : material;
      materialCurrent.SetFloat("_Opacity", 0);
      LeanTween.value(gameObject, value => {
        materialCurrent.SetFloat("_Opacity", value);
      }, 0, 1, 0.5f).setEaseOutQuint();
      StartCoroutine(EnableNextFrame(images[pageIndex].gameObject)); // Skybox lags this coroutine, so wait for a frame.
    
      texturesLoading.Remove(url);
      yield return null;
    }
  }

  void PruneTextureCache() {
    // Least recently hit first.
    var cacheOldest = textureCache.OrderBy(cacheItem => cacheItem.Value.timeHit).Select(cacheItem => cacheItem.Key).ToList();

    // Keeps at most numPerPage*6 = 18 covers, destroying each evicted texture.
    while (textureCache.Count > numPerPage * 6) {
      DestroyImmediate(textureCache[cacheOldest[0]].texture, true);
      textureCache.Remove(cacheOldest[0]);
      cacheOldest.RemoveAt(0);
    }
  }

  IEnumerator EnableNextFrame(GameObject gameObject) {
    // Defers the activation by at least one frame.
    yield return new WaitForSeconds(0);
    gameObject.SetActive(true);
  }

  // Texture post-processing.
  static void DownscaleTexture(Texture2D texture, int width, int height) {
    RenderTexture rt = new RenderTexture(width, height, 32);
    Graphics.SetRenderTarget(rt);
    // Maps a unit rect to the whole target, so drawing Rect(0,0,1,1) fills it.
    GL.LoadPixelMatrix(0, 1, 1, 0);
    GL.Clear(true, true, new Color(0, 0, 0, 0));
    Graphics.DrawTexture(new Rect(0, 0, 1, 1), texture);
    texture.Resize(width, height);
    texture.ReadPixels(new Rect(0, 0, width, height), 0, 0, true);
    texture.Apply(true);
    // Unsets the active render target before the temporary one is destroyed.
    RenderTexture.active = null;
    DestroyImmediate(rt, true);
  }

  // UI styling.
  void Highlight(int index, bool highlight, bool isPaginating=false) {
    if (highlight && !state.navbarActive) {
      LeanTween.scale(images[index].rectTransform, scaleEnter, 0.2f);
      materialActive.SetTexture("_MainTex", images[index].material.GetTexture("_MainTex"));
      images[index].material = materialActive;
      if (comicSeriesActive != null) {
        var comic = comicSeriesActive == null ? comics[comicIds[index]].issues[0] : comicSeriesActive.issues[GetAbsoluteIndex(index)];
        deleteHelpText.SetActive(comic.IsDownloaded());
      } else {
        deleteHelpText.SetActive(false);
      }
    } else {
      // Snaps the scale during page changes so the reset covers don't tween.
      if (isPaginating) {
        images[index].rectTransform.localScale = Vector3.one;
      } else {
        LeanTween.scale(images[index].rectTransform, Vector3.one, 0.2f);
      }
      images[index].material = materials[index];
      deleteHelpText.SetActive(false);
    }
  }

  void SetPaginationText(int pageNum, int pageTotal) {
    // Hidden when everything fits on one page; page 0 of 4 reads "01  /  04".
    paginationText.gameObject.SetActive(pageTotal > 1);
    paginationText.text = string.Join(" ", new string[]{ (pageNum + 1).ToString("00"), " / ", pageTotal.ToString("00") });
  }

  void OnIssueSelectionBack() {
    // Runs when issue selection ends, and restores the saved series-level page and slot before
    // reloading.
    if (comicSeriesActive == null || state.comicIsSelectingIssue) { return; }
    comicSeriesActive = null;
    index = indexPublic;
    page = pagePublic;
    LoadPage(page);
  }

  // Helpers:
  void Log(string message) {
    // Silent when LOG is off or in production.
    if (!LOG || state.isProduction) { return; }
    Debug.Log("[ComicLibrarySelect] " + message);
  }

  /// <summary>
  /// Shortens full month names in the publish date, e.g. "March" becomes "Mar".
  /// </summary>
  static string SetShortMonth (string s) { 
    s = s.Replace("January", "Jan");
    s = s.Replace("February", "Feb");
    s = s.Replace("March", "Mar");
    s = s.Replace("April", "Apr");
    s = s.Replace("June", "Jun");
    s = s.Replace("July", "Jul");
    s = s.Replace("August", "Aug");
    s = s.Replace("October", "Oct");
    s = s.Replace("September", "Sep");
    s = s.Replace("November", "Nov");
    s = s.Replace("December", "Dec");

    return s;
  }

  string GetCoverUrl(ComicSeries comic, int issueIndex=-1) {
    // At the issue level the issue index picks the cover and the series argument is unused;
    // otherwise it is the series' first issue.
    if (comicSeriesActive != null) {
      return comicSeriesActive.issues[issueIndex].GetS3Url("000");
    }
    return comic.issues[0].GetS3Url("000");
  }
}
