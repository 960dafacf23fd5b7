using System.Collections;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Loads the active book's chapters, stacked downward under the book's pages in chapter units (1000
/// to one panner unit), follows the chapter under the panner and keeps the reading position.
/// </summary>
public class BookReader : MonoBehaviour
{
    public BookController controller;
    public BookChapter chapterTemplate;
    public BookChapter[] chapters = { };
    public BookChapter chapterCurrent;

    /// <summary>
    /// The first chapter starts at the top edge of the view when the panner is at 0, half of a
    /// 0.8-unit page above it.
    /// </summary>
    const float ChaptersTop = 400f;
    /// <summary>
    /// Chapters this many away from the current one keep their canvas on.
    /// </summary>
    const int VisibleRange = 1;

    State state;
    Book book;

    void Awake ()
    {
        state = State.Instance;
        state.Subscribe(State.Key.bookActive, Open, true);
    }

    void OnEnable ()
    {
        Open();
    }

    void Update ()
    {
        if (InputUtils.Back())
        {
            Exit();
            return;
        }
        if (chapterCurrent != null)
        {
            UpdateChapter();
        }
    }

    /// <summary>
    /// Starts loading once the book object is shown with a book set that is not loaded yet.
    /// </summary>
    void Open ()
    {
        if (!isActiveAndEnabled || state.bookActive == null || state.bookActive == book) return;
        book = state.bookActive;
        StartCoroutine(Load(book));
    }

    IEnumerator Load (Book bookIn)
    {
        if (!bookIn.IsDownloaded())
        {
            var req = new UnityWebRequest(bookIn.GetMediaServerUrl());
            req.downloadHandler = new DownloadHandlerFile(bookIn.GetPath());
            yield return req.SendWebRequest();
            if (req.isNetworkError || req.isHttpError)
            {
                Debug.Log("[BookReader] Error downloading book: " + req.error);
                // An error body written to the book's path is not a downloaded book.
                if (req.isHttpError) File.Delete(bookIn.GetPath());
                Exit();
                yield break;
            }
        }

        // The companion serves a book as its chapters' texts, in TextMeshPro rich text.
        var texts = JsonConvert.DeserializeObject<string[]>(File.ReadAllText(bookIn.GetPath()));
        chapters = new BookChapter[texts.Length];
        var top = ChaptersTop;
        for (var i = 0; i < texts.Length; i++)
        {
            var chapter = Instantiate(chapterTemplate, chapterTemplate.transform.parent);
            chapter.gameObject.SetActive(true);
            chapter.text.text = texts[i];
            chapter.chapterNumber = i;
            chapter.height = chapter.text.preferredHeight;
            chapter.transform.localPosition = new Vector3(0f, top - chapter.height / 2, 0f);
            top -= chapter.height;
            chapters[i] = chapter;
        }

        controller.ResetPanner();
        if (state.bookBookmarks.ContainsKey(bookIn.id))
        {
            var panner = controller.GetPanner();
            panner.localPosition = panner.localPosition.SetY(state.bookBookmarks[bookIn.id]);
        }
        UpdateChapter();
        state.BookLoaded();
    }

    /// <summary>
    /// The current chapter is the one holding the panner's height. Leaving a chapter forward counts
    /// it as read, and every change of chapter saves the position.
    /// </summary>
    void UpdateChapter ()
    {
        var y = controller.GetPanner().localPosition.y * 1000;
        var index = chapters.Length - 1;
        for (var i = 0; i < chapters.Length; i++)
        {
            if (y >= chapters[i].transform.localPosition.y - chapters[i].height / 2)
            {
                index = i;
                break;
            }
        }
        if (chapterCurrent == chapters[index]) return;

        if (chapterCurrent != null)
        {
            if (index > chapterCurrent.chapterNumber) state.Emit(State.EventKey.bookChapterRead, chapterCurrent.chapterNumber);
            state.BookBookmarkSet(controller.GetPanner().localPosition.y);
        }
        chapterCurrent = chapters[index];
        for (var i = 0; i < chapters.Length; i++)
        {
            chapters[i].visible = System.Math.Abs(i - index) <= VisibleRange;
            chapters[i].canvas.enabled = chapters[i].visible;
        }
    }

    void Exit ()
    {
        StopAllCoroutines();
        if (chapterCurrent != null) state.BookBookmarkSet(controller.GetPanner().localPosition.y);
        foreach (var chapter in chapters)
        {
            Destroy(chapter.gameObject);
        }
        chapters = new BookChapter[0];
        chapterCurrent = null;
        book = null;
        state.BookExit();
    }
}
