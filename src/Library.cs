/*
 * Drives a paged grid of ten tiles listing the subfolders and files of the open folder, browsed
 * with controller or keyboard. Library subscribes to State: when the folder tree arrives it is
 * pruned to downloaded files in offline mode, and when a folder is opened OnFolderSet builds
 * FolderItem entries that LoadPage binds to Option tiles. Update turns input into Navigate, page
 * flips, opening and deleting, and stores the position as a bookmark. Covers load through
 * LoadTexture, which saves server images to disk before showing them.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using Newtonsoft.Json;
using TMPro;

/// <summary>
/// Holds a file or a folder for one place in the page list; OnFolderSet fills exactly one of the
/// two.
/// </summary>
public class FolderItem
{
  public LibraryFile file;
  public Folder folder;

  public FolderItem(LibraryFile fileIn, Folder folderIn)
  {
    file = fileIn;
    folder = folderIn;
  }
}

/// <summary>
/// Binds one of the tile objects set up in Awake to the item it shows; isFile and isFolder tell
/// which of file or folder is set.
/// </summary>
public class Option
{
  public bool active;
  public bool isFile;
  public bool isFolder;
  public int index;
  public Folder folder;
  public GameObject cloudIcon;
  public GameObject downloadedIcon;
  public GameObject folderIcon;
  public GameObject gameObject;
  public GameObject imageObject;
  public GameObject noThumbIcon;
  public Image backgroundImage;
  public LibraryFile file;
  public RawImage image;
  public Material material;
  public TextMeshProUGUI metadata;
  private StringBuilder sb = new StringBuilder(100);

  /// <summary>
  /// The current cover texture is destroyed when the tile switches to another file, a folder or
  /// nothing, while the same file id returns early and keeps it. LoadPage clears every tile first,
  /// so page loads always destroy and reload covers.
  /// </summary>
  public void SetItem(FolderItem item)
    {
        folderIcon.SetActive(false);
        noThumbIcon.SetActive(false);

        if (file != null && (item == null || item.file == null || !(file.id == item.file.id)))
        {
            UnityEngine.Object.DestroyImmediate(image.texture, true);
        }

        if (item == null)
        {
            gameObject.SetActive(false);
            active = false;
            isFile = false;
            isFolder = false;
            file = null;
            folder = null;
            return;
        }
        else
        {
            if (item.file != null)
            {
                if (file != null && item != null && item.file.id == file.id)
                {
                    // do nothing if it's the same
                    return;
                }
                gameObject.SetActive(true);
                active = true;
                isFile = true;
                isFolder = false;
                file = item.file;
                folder = null;
                backgroundImage.gameObject.SetActive(false);
                imageObject.SetActive(true);
                folderIcon.gameObject.SetActive(false);
                downloadedIcon.SetActive(file.IsDownloaded());
                cloudIcon.SetActive(!downloadedIcon.activeSelf);
                sb.Clear();
                sb.Append("<b><size=0.0275>");
                // The extensions are removed from the shared LibraryFile's filename itself, not
                // only from the label, and the label is then cut to 20 characters.
                file.filename = file.filename.Replace(".cbz", "");
                file.filename = file.filename.Replace(".cbr", "");
                file.filename = file.filename.Replace(".epub", "");
                file.filename = file.filename.Replace(".pdf", "");
                if (file.filename.Length > 20)
                {
                    sb.Append(file.filename.Substring(0, 20));
                }
                else
                {
                    sb.Append(file.filename);
                }

                sb.Append("</size></b>");
                metadata.text = sb.ToString();
            }

            if (item.folder != null)
            {
                gameObject.SetActive(true);
                active = true;
                isFile = false;
                isFolder = true;
                file = null;
                folder = item.folder;
                imageObject.SetActive(false);
                backgroundImage.gameObject.SetActive(true);
                folderIcon.SetActive(true);
                downloadedIcon.SetActive(false);
                cloudIcon.SetActive(false);
                sb.Clear();
                sb.Append("<b><size=0.0275>");
                if (folder.name.Length > 21)
                {
                    sb.Append(folder.name.Substring(0, 21));
                }
                else
                {
                    sb.Append(folder.name);
                }

                sb.Append("</size></b>");
                metadata.text = sb.ToString();
            }
        }
    }
}


/// <summary>
/// Tiles form two rows of numPerPage / 2: indexes 0 to 4 are the top row and 5 to 9 the bottom row.
/// </summary>
public class Library : MonoBehaviour
{
    static int numPerPage = 10;
    public Folder folders;
    public List<string> foldersActive;
    public GameObject emptyState;
    /// <summary>
    /// Ids known to be downloaded; it drives offline pruning and the list sent to the server.
    /// </summary>
    private Dictionary<string, bool> downloaded = new Dictionary<string, bool>();
    public Material material;
    public Material materialActive;
    public Material folderMaterial;
    public Material folderMaterialActive;
    public Transform optionsContainer;
    public GameObject pageArrowNext;
    public GameObject pageArrowPrev;

    private List<Option> options = new List<Option>();
    private State state;
    private float lastNavigateTime;
    private Vector3 scaleEnter = new Vector3(1.025f, 1.025f, 1.025f);
    private bool LOG = true;
    private List<FolderItem> items = new List<FolderItem>();

    public int index;
    public int numPages;
    public int page;
    
    void Awake () 
    {
        // Copied so the opacity fade in LoadTexture changes this instance rather than the shared
        // asset; each tile also gets its own copy of material, so tiles fade independently.
        materialActive = new Material(materialActive);
        for (var i = 0; i < numPerPage; i++)
        {
            // Expects optionsContainer to have at least numPerPage children, each with the
            // Background, Image and Metadata paths looked up below.
            var go = optionsContainer.GetChild(i);
            var m = new Material(material);
            Option option = new Option
            {
                active = false,
                backgroundImage = go.Find("Background").GetComponent<Image>(),
                cloudIcon = go.Find("Metadata/Icon: Cloud").gameObject,
                downloadedIcon = go.Find("Metadata/Icon: Downloaded").gameObject,
                folderIcon = go.Find("Background/Folder").gameObject,
                gameObject = go.gameObject,
                index = i,
                image = go.Find("Image").GetComponent<RawImage>(),
                imageObject=go.Find("Image").gameObject,
                material = m,
                metadata=go.Find("Metadata/Text").GetComponent<TextMeshProUGUI>(),
                noThumbIcon=go.Find("Background/NoThumb").gameObject
            };

            option.gameObject.SetActive(false);
            option.image.material = m;
            options.Add(option);
        }
    }

    void Start () 
    {
        state = State.Instance;
        // Only file tiles are refreshed, since a file may have been downloaded or deleted while
        // the menu was closed.
        state.Subscribe(State.Key.menuActive, () => {
            if (!this.gameObject.activeInHierarchy)
            {
                return;
            }
            if (state.menuActive) 
            {
                for (var i = 0; i < numPerPage; i++)
                {
                    // Refresh cloud/downloaded icons when reopening menu
                    if (options[i].active && !options[i].isFolder)
                    {
                        options[i].cloudIcon.SetActive(!options[i].file.IsDownloaded());
                        options[i].downloadedIcon.SetActive(options[i].file.IsDownloaded());
                    }
                }
            }
        });
        // Runs at subscription and on each change, once both folders and files are loaded;
        // offline, the tree is pruned in place before being published and the empty state shows
        // when nothing is downloaded.
        state.Subscribe(State.Key.libraryFolders, () => {
            if (!this.gameObject.activeInHierarchy)
            {
                return;
            }

            if (state.libraryFolders == null || state.libraryFiles == null)
            {
                return;
            }
            folders = state.libraryFolders;
            GetDownloadedFiles();
            Log($"Downloaded: {downloaded.Count}");
            if (String.IsNullOrEmpty(state.mediaServerUrl))
            {
                // if server is offline, we're in offline mode
                Log("Process offline.");
                // filter to downloaded
                ProcessFolderOffline(folders);
                state.LibraryFolderSet(folders);
                if (downloaded.Count == 0)
                {
                    emptyState.SetActive(true);
                }
            }
            else
            {
                // when server goes online, sync downloaded comics
                SyncDownloadedComics();
                state.LibraryFolderSet(folders);
            }
        }, invokeImmediately: true);
        state.Subscribe(State.Key.libraryFolderActive, () => {
            if (!this.gameObject.activeInHierarchy)
            {
                return;
            }
            if (state.libraryFolderActive == null)
            {
                return;
            }
            OnFolderSet(state.libraryFolderActive);
        }, invokeImmediately: true);
        state.Subscribe(State.Key.navbarActive, () => {
            if (!this.gameObject.activeInHierarchy)
            {
                return;
            }
            // Hides the highlight while the navbar has focus and restores it on the current tile
            // when focus returns.
            Highlight(index, !state.navbarActive);
        });
        state.Subscribe(State.Key.mediaServerUrl, () => {
            if (!this.gameObject.activeInHierarchy)
            {
                return;
            }
            // Only a switch to offline mode is handled here: the current tree is pruned to
            // downloaded files and republished.
            if (String.IsNullOrEmpty(state.mediaServerUrl))
                {
                    GetDownloadedFiles();
                    // filter to downloaded
                    ProcessFolderOffline(folders);
                    state.LibraryFolderSet(folders);
                    if (downloaded.Count == 0)
                    {
                        emptyState.SetActive(true);
                    }
                }
        });
        
    }

    void OnEnable()
    {
        // LoadPage does nothing while the object is inactive, so page 0 is loaded again here once
        // it is enabled.
        page = 0;
        index = 0;
        LoadPage(page);
    }

    void Update () 
    {
        // Up(true) consumes the press, so the row check further down cannot act on it as well;
        // only the top row hands focus to the navbar.
        if (index < numPerPage / 2 && InputUtils.Up(true))
        {
            Sounds.Play(Sounds.Sound.HOVER, -1f);
            state.NavBarSetActive(true);
            return;
        }

        if (state.libraryFiles == null)
        {
            return;
        }

        // While the navbar has focus, only Down returns focus to the grid and all other grid input
        // is skipped.
        if (state.navbarActive && state.libraryFiles != null && state.libraryFiles.Count > 0)
        {
            if (InputUtils.Down(true))
            {
                state.NavBarSetActive(false);
            }
            return;
        }

        // Navigate left/right
        if (
            InputUtils.GetLeft() && 
            Time.time - lastNavigateTime > 0.2f
        ) 
        {
            // Holding left or right repeats at most every 0.2 seconds; GetLeft and GetRight ignore
            // the stick while grip is held, which is kept for page flips below.
            lastNavigateTime = Time.time;
            Navigate(-1);
            SetLibraryBookmark();
            return;
        } 
        else if (
            InputUtils.GetRight() &&
            Time.time - lastNavigateTime > 0.2f
        ) 
        {
            lastNavigateTime = Time.time;
            Navigate(1);
            SetLibraryBookmark();
            return;
        }

        // Navigate up/down
        if (
            InputUtils.Down() && 
            index < numPerPage / 2
        )
        {
            Navigate(numPerPage / 2);
            SetLibraryBookmark();
            return;
        }
        else if (
            InputUtils.Up() &&
            index >= numPerPage / 2
        )
        {
            Navigate(-numPerPage / 2);
            SetLibraryBookmark();
            return;
        }

        // Navigate Page
        if (
            InputUtils.Left(true)
        )
        {
            // Grip with left or right flips a whole page; LoadPage wraps between first and last
            // page and keeps index, so the same slot stays highlighted.
            LoadPage(page - 1);
            SetLibraryBookmark();
            return;
        }
        else if (
            InputUtils.Right(true)
        )
        {
            LoadPage(page+1);
            SetLibraryBookmark();
            return;
        }

        // select
        if (InputUtils.ClickAny(true)) {
            // Opening a folder goes through state, which leads to OnFolderSet rebuilding the list.
            if (options[index].isFolder)
            {
                state.LibraryFolderSet(options[index].folder);
            }
            else if (options[index].isFile)
            {
                state.LibraryFileOpen(options[index].file);
            }
            Sounds.Play(Sounds.Sound.CLICK, -1f);
        }

        // clear cache on option
        if (options[index].downloadedIcon.activeSelf)
        {
            // X or Delete removes the local copy of the highlighted downloaded file and switches
            // its icons back to cloud.
            if (OVRInput.GetDown(OVRInput.RawButton.X) || Input.GetKeyDown(KeyCode.Delete))
            {
                options[index].file.Delete();
                options[index].cloudIcon.SetActive(true);
                options[index].downloadedIcon.SetActive(false);
            }
        }
    }

    private void SetLibraryBookmark()
    {
        // Stores the position within the whole folder, e.g. page 2 index 3 gives 23, which
        // OnFolderSet turns back into page and index.
        state.LibraryBookmarkSet(page*numPerPage + index);
    }
    
    /// <summary>
    /// Moves the highlight by ±1 within a row or ±5 between rows, treating pages as if side by
    /// side: the top row continues into the next page's top row, the bottom row into its bottom
    /// row, and the last page wraps to the first.
    /// </summary>
    private void Navigate(int direction)
    {
        // paginate moves to last option on page if the current option doesn't exist for the new page
        int numOptionsOnThisPage = page == numPages - 1 ? items.Count - (numPages - 1) * numPerPage : numPerPage;
        // A target within this page's ten slots that has no item, e.g. on a last page of 3 items
        // moving down from index 1 to 6, becomes a step to the last item, here index 2; if the
        // highlight is already there it wraps to the first tile of page 0.
        if (index + direction < numPerPage && index + direction >= numOptionsOnThisPage)
        {
            if (numPages <= 1)
            {
                return;
            }
            // paginate right on last option on page
            direction = numOptionsOnThisPage - 1 - index;
            if (direction == 0 )
            {
                // special case for last page, we move to the first option on the first page instead
                index = 0;
                LoadPage(0);
                return;
            }
        }
        
        // don't rehighlight when paginating
        if (index != 0 || direction != -1)
        {
            if (index != numPerPage-1 || direction != 1)
            {
                Highlight(index, false);
            }
        }

        // With several pages, right from index 4 becomes +6 to index 10, which the overflow step
        // below turns into index 0 of the next page; left from index 5 becomes -6 to -1, which
        // becomes index 9 of the previous page.
        if (index == numPerPage / 2 - 1 && direction == 1 && numPages > 1)
        {
            direction = numPerPage / 2 + 1; // skip one to row 3
        }
        if (index == numPerPage / 2 && direction == -1 && numPages > 1)
        {
            direction = -numPerPage / 2 - 1; // skip one back to row 1 
        }

        // special cases for paginating when index will be greater than available options
        if (numPages <= 1 && index + direction < 0)
        {
            return;
        }
        if (numPages <= 1 && index + direction >= numOptionsOnThisPage)
        {
            return;
        }
        // move
        index += direction;
        // underflow pagination, check if previous page exists
        if (index < 0)
        {
            if (numPages <= 1)
            {
                return;
            }
            // From the top row, -1, land on the previous page's top-row end, index 4; from the
            // bottom row, -6, on its last slot, index 9.
            if (page > 0)
            {
                if (direction == -1)
                {
                    index = numPerPage / 2 - 1;
                }
                else
                {
                    index = numPerPage - 1;
                }
                LoadPage(page - 1);
            }
            else 
            {
                // On page 0 the wrap goes to the last page, clamped to its item count: 23 items
                // leave 3 there, so -1 gives min(2, 4) = 2 and -6 also gives 2.
                int maxOnLastPage = items.Count - (numPages - 1) * numPerPage;
                if (direction == -1)
                {
                    index = Math.Min(maxOnLastPage - 1, numPerPage / 2 - 1);
                } 
                else
                {
                    index = maxOnLastPage - 1;
                }
                LoadPage((int)Math.Ceiling((double)items.Count / (double)numPerPage)-1);
            }
        }
        // overflow pagination, check if next page exists
        if 
        (
            page * numPerPage + index > items.Count - 1 && direction > 0
        )
        {
            if (numPages <= 1)
            {
                return;
            }
            // Past the last item, a single step from index 9 continues on page 0's bottom row at
            // index 5, while a larger step lands on index 0.
            if (direction == 1)
            {
                index = numPerPage / 2;
            }
            else
            {
                index = 0;
            }
            LoadPage(0);
        }
        else if (index > numPerPage - 1)
        {
            if (numPages <= 1)
            {
                return;
            }
            // Past index 9 inside the item range, the next page opens at the start of the same
            // row; when that page is the last and holds five or fewer items its bottom row is
            // empty, so index 0 is used.
            int halfIndex = numPerPage / 2;
            if (page + 1 == numPages - 1)
            {
                int numOptionsOnLastPage = items.Count - (numPages - 1) * numPerPage;
                if (halfIndex > numOptionsOnLastPage - 1)
                {
                    halfIndex = 0;
                }
            }
            if (direction == 1)
            {
                index = halfIndex;
            }
            else
            {
                index = 0;
            }

            LoadPage(page + 1);
        }
        // The sky takes the highlighted file's preview colours; a folder tile leaves it unchanged.
        Highlight(index, true);
        // update sky
        if (options[index].isFile && IsFileSelected())
        {
            state.SkySet(options[index].file.previewColors);
        }
        Sounds.Play(Sounds.Sound.HOVER, -1f);
    }

    private void OnFolderSet(Folder folder)
    {
        items.Clear(); // clear list of FolderItems that check for downloaded/offline mode

        // Subfolders come first and are listed only if they hold files directly; file ids missing
        // from state.libraryFiles are dropped.
        foreach (var item in folder.folders)
            {
                if (item.Value != null && item.Value.files.Length > 0)
                {
                    items.Add(new FolderItem(
                        null,
                        item.Value
                    ));
                }
            }
            for (var i = 0; i < folder.files.Length; i++)
            {
                if (state.libraryFiles.ContainsKey(folder.files[i]))
                {
                    items.Add(new FolderItem(
                        state.libraryFiles[folder.files[i]],
                        null
                    ));
                }
            }
            // reset to first option
            index = 0;

            // compute number of pages
            int startPage = 0;
            numPages = (int)Math.Ceiling((double)items.Count / (double)numPerPage);
            // check if we can navigate to last bookmark in folder
            if (state.isInFolder)
            {
                string folderKey = String.Join("/", folder.path);
                if (state.libraryBookmarks.ContainsKey(folderKey))
                {
                    int bookmark = state.libraryBookmarks[folderKey];
                    if (bookmark < items.Count)
                    {
                        index = bookmark % numPerPage;
                        startPage = (int)Math.Floor((double)bookmark / (double)numPerPage);

                    }
                }
            }

            LoadPage(startPage);
    }
    /// <summary>
    /// Out-of-range pages wrap, -1 to the last page and numPages to page 0, but with one page or
    /// none the call does nothing. An empty list still loads page 0 with numPages raised to 1, so
    /// both arrows hide.
    /// </summary>
    private void LoadPage(int pageNum) 
    {
        if (!this.gameObject.activeInHierarchy)
        {
            return;
        }
        numPages = (int)Math.Ceiling((double)items.Count / (double)numPerPage);

        if (pageNum < 0)
        {
            if (numPages <= 1)
            {
                return;
            }
            pageNum = numPages - 1;
        }
        if (pageNum >= numPages && numPages > 0)
        {
            if (numPages <= 1)
            {
                return;
            }
            pageNum = 0;
        }

        page = pageNum;

        if (numPages == 0)
        {
            numPages = 1;
        }
        pageArrowPrev.SetActive(page > 0);
        pageArrowNext.SetActive(page < numPages - 1);
        for (var i = 0; i < numPerPage; i++)
        {
            // Every tile is cleared first, and any tile still enlarged is reset at once rather
            // than tweened.
            options[i].SetItem(null);
            if (options[i].gameObject.transform.localScale.x > 1f)
            {
                // unhighlight this item when changing pages
                Highlight(i, false, true);
            }
        }

        // Item i goes to tile i % numPerPage, e.g. item 23 on page 2 to tile 3; its cover stays
        // hidden until LoadTexture fades it in.
        for (var i = page * numPerPage; i < page * numPerPage + numPerPage && i < items.Count; i++)
        {
            var j = i % numPerPage;
            var option = options[j];
            option.SetItem(items[i]);
            if (option.isFile)
            {
                option.imageObject.SetActive(false);
                StartCoroutine(LoadTexture(option.file, option));
            }
        }

        Highlight(index, true);
        // update sky
        if (options[index].isFile && IsFileSelected())
        {
            state.SkySet(options[index].file.previewColors);
        }
    }

    private bool IsFileSelected()
    {
        // Keeps the sky update away from an empty library, an empty folder or a folder tile at the
        // current index.
        return state.libraryFiles != null && state.libraryFiles.Count > 0 && items.Count > 0 && options[index].file != null && options[index].isFile;
    }

    /// <summary>
    /// Loads a cover in up to two passes: with no saved thumb the server image is written to the
    /// thumb path, then the routine calls itself so the saved file is loaded as a texture. Results
    /// are checked against option.file, since the tile may show another file by the time the
    /// request finishes.
    /// </summary>
    IEnumerator LoadTexture(LibraryFile file, Option option)
    {
        string url = GetCoverUrl(file);

        UnityWebRequest req = UnityWebRequestTexture.GetTexture(url);
        if (url.StartsWith("http")) {
            // The server cover is written to disk instead of decoded; a partly written file is
            // removed if the request is aborted.
            DownloadHandlerFile downloader = new DownloadHandlerFile(file.GetThumbPath());
            downloader.removeFileOnAbort = true;
            req.downloadHandler = downloader;
        }
        yield return req.SendWebRequest();

        if (req.isNetworkError || req.isHttpError)
        {
            Log("Network error " + url);
            Log(req.error + " " + url);
            // The error body was saved to the thumb path; it is removed so the cover is asked for again.
            if (req.isHttpError && url.StartsWith("http")) { System.IO.File.Delete(file.GetThumbPath()); }
            req.Dispose();
            // A tile that shows another file by now is left as it is.
            if (option.file != file) { yield break; }
            option.imageObject.SetActive(false);
            option.noThumbIcon.SetActive(true);
            option.backgroundImage.gameObject.SetActive(true);
            yield break;
        }
        else
        {
            if (url.StartsWith("http")) 
            {
                req.Dispose();
                // The second pass finds the saved file through GetCoverUrl and takes the local
                // branch.
                yield return LoadTexture(file, option);
                yield break;
            }
            var tex = DownloadHandlerTexture.GetContent(req);
            req.Dispose();
            // No tile would reference this texture, so it is destroyed here.
            if (option.file != file) { UnityEngine.Object.DestroyImmediate(tex, true); yield break; }
            option.imageObject.SetActive(true);
            option.noThumbIcon.SetActive(false);
            option.image.texture = tex;
            // The highlighted tile draws with the shared materialActive and the others with their
            // own copy, so the fade goes to whichever the tile uses now.
            Material materialCurrent = option.index == index ? materialActive : option.material;
            materialCurrent.SetFloat("_Opacity", 0f);
            LeanTween
                .value(
                    gameObject,
                    (float value) =>
                    {
                        materialCurrent.SetFloat("_Opacity", value);
                    },
                    0f,
                    1f,
                    0.5f
                )
                .setEaseOutQuint();
            StartCoroutine(EnableNextFrame(option.imageObject));
            // Reapplies the highlight so the current tile gets materialActive and the right
            // background now that noThumbIcon is off.
            Highlight(index, true);
        }
        yield return null;
    }

    IEnumerator EnableNextFrame(GameObject gameObject)
    {
        yield return new WaitForSeconds(0f);
        gameObject.SetActive(true);        
    }

    /// <summary>
    /// A highlight asked for while the navbar has focus falls through to the plain look; when
    /// paginating the scale snaps to one instead of tweening, so the new page starts unscaled.
    /// </summary>
    private void Highlight(int index, bool highlight, bool isPaginating = false)
    {
        var option = options[index];
        if (highlight && !state.navbarActive)
        {
            LeanTween
                .scale(option.gameObject, scaleEnter, 0.2f)
                .setEaseOutQuint();
            if (option.isFile)
            {
                option.image.material = materialActive;
            }
            // Folders and tiles whose cover failed show the background, so they take the active
            // folder material.
            option.backgroundImage.material = option.isFolder || option.noThumbIcon.activeSelf ? folderMaterialActive : folderMaterial;
        }
        else
        {
            if (isPaginating)
            {
                option.gameObject.transform.localScale = Vector3.one;
            } 
            else
            {
                LeanTween
                    .scale(option.gameObject, Vector3.one, 0.2f)
                    .setEaseOutQuint();
            }
            option.image.material = option.material;
            option.backgroundImage.material = folderMaterial;
        }
    }

    private void Log(string message)
    {
        if (!LOG)
        {
            return;
        }
        if (state.isProduction)
        {
            return;
        }

        Debug.Log("[ComicLibrary] " + message);
    }
    private string GetCoverUrl(LibraryFile file) 
    {
        string urlThumb = file.GetThumbPath();
        if (System.IO.File.Exists(urlThumb)) {
            if (Application.platform == RuntimePlatform.Android)
            {
                return "file://" + urlThumb;
            }
            return urlThumb;
        }
        return file.GetServerThumbUrl();
    }

    /// <summary>
    /// Ids are only added here, never removed, and state receives the dictionary size as the
    /// downloaded count.
    /// </summary>
    private void GetDownloadedFiles() {
        foreach (var item in state.libraryFiles)
        {
            if (item.Value.IsDownloaded()) {
                downloaded[item.Key] = true;
            }
        }
        state.LibraryDownloadedCount(downloaded.Count);
    }

    /// <summary>
    /// Prunes the tree in place: files not downloaded are removed and subfolders with no downloaded
    /// file anywhere below are dropped. A node with nothing returns null after its subfolders are
    /// cleared; callers here use the mutated root rather than the return value.
    /// </summary>
    private Folder ProcessFolderOffline(Folder folderNode) {
    // filter files
        folderNode.files = folderNode.files.Where((string id) => downloaded.ContainsKey(id)).ToArray();
        
        if (!FolderHasDownloaded(folderNode)) {
            folderNode.folders.Clear();
            return null;
        }

        var foldersNext = new Dictionary<string,Folder>();
        foreach (var item in folderNode.folders)
        {
            if (ProcessFolderOffline(item.Value) != null) {
                foldersNext[item.Key] = ProcessFolderOffline(item.Value);
            }
        }
        folderNode.folders = foldersNext;

        return folderNode;
    }

    /// <summary>
    /// True if this node or any descendant has a downloaded file; nothing is changed.
    /// </summary>
    private bool FolderHasDownloaded(Folder folderNode) {
        // filter files
        var files = folderNode.files.Where((string id) => downloaded.ContainsKey(id)).ToArray();

        if (files.Length > 0) {
            return true;
        }

        foreach (var item in folderNode.folders)
        {
            if (FolderHasDownloaded(item.Value)) {
                return true;
            }
        }

        return false;
    }

    private void SyncDownloadedComics()
    {
        // Posts the downloaded ids as a JSON array; Put builds the upload body and the method is
        // then switched to POST, and the response is not read.
        UnityWebRequest req = UnityWebRequest.Put(state.mediaServerUrl + "/comics/downloaded/", JsonConvert.SerializeObject(downloaded.Keys.ToArray()));
        req.method = "POST";
        req.SetRequestHeader("Content-Type", "application/json");
        req.SendWebRequest();
    }
}
