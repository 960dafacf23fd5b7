/*
 * Loads saved library data from a JSON file in the persistent data path, hands it to the shared
 * state, and writes the state back to the same file. Saving happens when the headset is taken off,
 * when folders or the comic tutorial flag change, and on pause or quit outside the editor.
 * LoadData must run first: SaveData returns without writing while data is null or the state is not
 * yet marked as loaded.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

public class PersistentDataManager : MonoBehaviour
{
    [DllImport("OVRPlugin", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool ovrp_SetAppIgnoreVrFocus(bool value);

    string dataPath = "";
    PersistentData data;
    State state;

    void Start()
    {
        // The app keeps updating when it loses focus.
        Application.runInBackground = true;
        ovrp_SetAppIgnoreVrFocus(true);

        state = State.Instance;

        LoadData();

        OVRManager.HMDUnmounted += SaveData;
        state.Subscribe(State.Key.bookFolders, SaveData, false);
        state.Subscribe(State.Key.comicFolders, SaveData, false);
        state.Subscribe(State.Key.comicTutorialCompleted, SaveData, false);
    }

    void OnApplicationPause(bool isPaused)
    {
        if (!isPaused) { return; }
        if (!Application.isEditor) { SaveData(); }
    }

    void OnApplicationQuit()
    {
        if (!Application.isEditor) { SaveData(); }
    }

    void LoadData()
    {
        dataPath = Path.Combine(Application.persistentDataPath, "norvinex.json");
        Debug.Log("Persistent path: " + Application.persistentDataPath);

        if (File.Exists(dataPath))
        {
            data = JsonConvert.DeserializeObject<PersistentData>(File.ReadAllText(dataPath));
            // A file saved without libraryBookmarks gets an empty dictionary, so later code never
            // finds it null.
            if (data != null && data.libraryBookmarks == null)
            {
                data.libraryBookmarks = new Dictionary<string, int>();
            }
        }

        // A missing file, or one whose content deserializes to null such as the literal null,
        // leaves data null; defaults are used and an empty file is created at the path.
        if (data == null)
        {
            data = new PersistentData();
            File.Create(dataPath).Close();
        }

        state.PersistentDataLoad(data);
    }

    public void SaveData()
    {
        if (data == null) { return; }
        if (!state.persistentDataLoaded) { return; }

        data.bookBookmarks = state.bookBookmarks;
        data.books = state.books;
        // Folders are written only while a media server URL is set and the app is online;
        // otherwise the folders read from the file are saved unchanged.
        if (!string.IsNullOrEmpty(state.mediaServerUrl) && !state.isOffline)
        {
            data.bookFolders = state.bookFolders;
        }
        data.comics = state.comics;
        data.comicBookmarksV3 = state.comicBookmarks;
        if (!string.IsNullOrEmpty(state.mediaServerUrl) && !state.isOffline)
        {
            data.comicFolders = state.comicFolders;
        }
        data.comicTutorialCompleted = state.comicTutorialCompleted;
        data.comicsFeatured = state.comicsFeatured;
        data.comicsPublic = state.comicsPublic;
        data.libraryBookmarks = state.libraryBookmarks;

        File.WriteAllText(dataPath, JsonConvert.SerializeObject(data));
    }
}

/// <summary>
/// Shape of the saved JSON. Fields with initializers keep those empty defaults when the file does
/// not include them, and comic bookmarks are stored under comicBookmarksV3.
/// </summary>
[Serializable]
public class PersistentData
{
    public Dictionary<string, float> bookBookmarks = new Dictionary<string, float>();
    public Dictionary<string, Book> books;
    public Folder bookFolders;

    public Dictionary<string, Comic> comics;
    public Dictionary<string, int> comicBookmarksV3 = new Dictionary<string, int>();
    public bool comicTutorialCompleted;
    public Folder comicFolders;
    public Dictionary<string, ComicSeries> comicsPublic = new Dictionary<string, ComicSeries>();
    public string[] comicsFeatured = new string[] { };

    public Dictionary<string, int> libraryBookmarks = new Dictionary<string, int>();
}
