// The scene, built in code: every object the app's scripts find or are handed, named and nested as
// the scripts expect, with the inspector fields they use assigned.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Holds the command-line options; each field keeps its default when its flag is absent.
/// </summary>
public class Settings
{
  public bool editor2D;
  public bool production;
  public bool demo;
  public bool debugLog;
  public string dataPath = "data";
  /// <summary>
  /// Main copies this into ComicConstants.S3_URL before the scene is built.
  /// </summary>
  public string cdnUrl = "http://localhost:51934/cdn";
}

public static class Scene
{
  public static void Build(Settings settings)
  {
    // The comic sky's material starts with all four of its colours black. Show prints these same
    // four properties whenever a skybox is set.
    var sky = new Material("Sky");
    foreach (var property in new[] { "_Color1", "_Color2", "_Color3", "_FloorColor" }) sky.SetColor(property, new Color(0, 0, 0));

    // App services, first so that their Awake and Start run before the views'.
    var stateObject = Make("State", null);
    var state = stateObject.AddComponent<State>();
    state.isOnboarding = true;
    state.debugLogActive = settings.debugLog;
    var toggler = stateObject.AddComponent<StateToggler>();
    var toggles = stateObject.AddComponent<ApplicationToggles>();
    toggles.isProduction = settings.production;
    // VR mode is simply the opposite of --2d.
    toggles.vrMode = !settings.editor2D;
    toggles.isDemoModeEnabled = settings.demo;
    stateObject.AddComponent<Sounds>();
    stateObject.AddComponent<InputUtils>();
    stateObject.AddComponent<PersistentDataManager>();
    stateObject.AddComponent<Server>().testLocalApi = true;
    stateObject.AddComponent<Analytics>();

    // Cameras and the headset rig.
    var player = Make("Player", null);
    var rig = Make("OVRCameraRig", player.transform);
    // Builds the chain Player, OVRCameraRig, TrackingSpace, CenterEyeAnchor. Only CenterEyeAnchor
    // gets a camera, which has a square aspect and a 90° field of view.
    var centerEye = Make("CenterEyeAnchor", Make("TrackingSpace", rig.transform).transform);
    var eyeCamera = centerEye.AddComponent<Camera>();
    eyeCamera.fieldOfView = 90f;
    eyeCamera.aspect = 1f;
    var hand = new Material("Hand");
    // Both hand render parts are children of TrackingSpace and siblings of CenterEyeAnchor. The
    // "Hand" material goes to OculusHandsMaterial, not to these renderers.
    Make("hand_left_renderPart_0", centerEye.transform.parent).AddComponent<MeshRenderer>();
    Make("hand_right_renderPart_0", centerEye.transform.parent).AddComponent<MeshRenderer>();
    Make("Hands", rig.transform).AddComponent<OculusHandsMaterial>().material = hand;
    // The 2D camera is a root object with its own FlyCamera. ApplicationToggles is given both this
    // camera and the VR one.
    var camera2D = Make("2D Camera", null);
    camera2D.AddComponent<Camera>();
    camera2D.AddComponent<FlyCamera>();
    toggles.player = player;
    toggles.ovrCameraRig = rig;
    toggles.cameraVR = centerEye;
    toggles.camera2D = camera2D;

    var skyObject = Make("Sky", null);
    // One Sky object carries two components: Sky, with its own "Default Sky" material, and
    // ComicSky, with the black sky material. ComicSky gets its controller later, in BuildComic.
    skyObject.AddComponent<Sky>().material = new Material("Default Sky");
    var comicSky = skyObject.AddComponent<ComicSky>();
    comicSky.material = sky;
    toggler.ground = Make("Ground", null);

    var debugLog = Make("Debug Log", null);
    toggler.debugLog = debugLog;
    toggler.debugLogText = Text("Text", debugLog.transform, "");

    var apps = Make("Apps", null);
    toggles.apps = apps;
    // Both apps are built under the Apps object. BuildComic receives comicSky so that it can hand
    // it the comic controller.
    BuildComic(apps.transform, toggler, comicSky, camera2D, centerEye);
    BuildBook(apps.transform, toggler, camera2D, centerEye);

    // The menu is built as a root object, not under Apps. BuildMenu fills most of the toggler's
    // menu fields itself.
    var menu = BuildMenu(toggler, toggles, eyeCamera);
    toggles.menu = menu;
  }

  static void BuildComic(Transform apps, StateToggler toggler, ComicSky comicSky, GameObject camera2D, GameObject centerEye)
  {
    var comic = Make("Comic", apps);
    // Comic starts switched off, unlike Book. Show skips inactive objects, so nothing under Comic
    // is listed until a script activates it.
    comic.SetActive(false);
    toggler.comic = comic;
    var controller = comic.AddComponent<ComicController>();
    var reader = comic.AddComponent<ComicReader>();
    comicSky.controller = controller;

    var overlayCamera = Make("Comic Overlay Camera", comic.transform);
    var camera = overlayCamera.AddComponent<Camera>();
    camera.orthographic = true;
    // An orthographic size of 25 is half the view height, so the camera sees 50 units top to
    // bottom. The aspect is square.
    camera.orthographicSize = 25f;
    camera.aspect = 1f;

    var pages = Make("Comic Pages", comic.transform);
    toggler.comicPages = pages;
    var page = Make("Page Current", pages.transform);
    var pageNext = Make("Page Next", pages.transform);
    var pagePrev = Make("Page Prev", pages.transform);
    var comicMaterial = Opaque(new Material("Comic Page"));
    comicMaterial.SetFloat("_ZoomDistance", 2.5f);
    // All three page objects share one material instance. A property set on comicMaterial
    // therefore shows on every page renderer at once.
    foreach (var p in new[] { page, pageNext, pagePrev }) p.AddComponent<MeshRenderer>().sharedMaterial = comicMaterial;

    var overlay = Make("Comic Overlay", comic.transform);
    var ovrOverlay = overlay.AddComponent<OVROverlay>();
    ovrOverlay.tex2DMaterial = Opaque(new Material("Comic Overlay"));
    var pageOverlay = Make("Page Overlay", comic.transform);
    var ovrOverlayCurrentPage = pageOverlay.AddComponent<OVROverlay>();
    ovrOverlayCurrentPage.tex2DMaterial = Opaque(new Material("Page Overlay"));
    // The two overlays have separate materials, so the -1 _FadeEdge applies only to the page
    // overlay.
    ovrOverlayCurrentPage.tex2DMaterial.SetFloat("_FadeEdge", -1f);

    var loadingScreen = Make("Loading Screen", comic.transform);
    toggler.loadingScreen = loadingScreen;
    var downloadingText = Text("Downloading", loadingScreen.transform, "Downloading <uppercase>0</uppercase> pages \\uf381");

    controller.reader = reader;
    controller.camera2D = camera2D;
    controller.cameraOverlay = overlayCamera;
    controller.cameraVR = centerEye.transform;
    controller.comicPages = pages.transform;
    controller.overlay = overlay.transform;
    controller.pageOverlay = pageOverlay.transform;
    // Recenter Dummy is an empty child of Comic that the controller receives as a transform.
    controller.recenterDummy = Make("Recenter Dummy", comic.transform).transform;

    // The loader is a sibling of Comic under Apps, not its child. It is therefore active even
    // while Comic is switched off.
    var loaderObject = Make("Comic Loader", apps);
    var loader = loaderObject.AddComponent<ComicLoader>();
    loader.controller = controller;
    loader.reader = reader;
    loader.ovrOverlayCurrentPage = ovrOverlayCurrentPage;
    loader.downloadingText = downloadingText;

    // Controller, reader and loader refer to one another. These references can only be set once
    // all three exist, which is why the reader is wired last.
    reader.controller = controller;
    reader.loader = loader;
    reader.camera2D = camera2D;
    reader.cameraOverlay = overlayCamera;
    reader.comic = comic;
    reader.overlay = overlay;
    reader.page = page;
    reader.pageNext = pageNext;
    reader.pagePrev = pagePrev;
    reader.comicMaterial = comicMaterial;
    // The loading material is a separate instance from comicMaterial, so changes to one do not
    // reach the other.
    reader.loadingMaterial = Opaque(new Material("Page Loading"));
    reader.ovrOverlay = ovrOverlay;
    reader.ovrOverlayCurrentPage = ovrOverlayCurrentPage;
  }

  static void BuildBook(Transform apps, StateToggler toggler, GameObject camera2D, GameObject centerEye)
  {
    // Book is left active, unlike Comic.
    var book = Make("Book", apps);
    toggler.book = book;
    var controller = book.AddComponent<BookController>();
    var reader = book.AddComponent<BookReader>();
    book.AddComponent<BookMenu>();

    var bookCamera = Make("Book Camera", book.transform);
    var camera = bookCamera.AddComponent<Camera>();
    camera.orthographic = true;
    // The book camera sees 1.2 units top to bottom.
    camera.orthographicSize = 0.6f;
    var pages = Make("Book Pages", book.transform);
    // At a scale of 0.001, a chapter 600 units wide is 0.6 units wide in the scene.
    pages.transform.localScale = new Vector3(0.001f, 0.001f, 0.001f);
    var template = Make("Chapter", pages.transform);
    // The Chapter object is an inactive template that the reader receives as chapterTemplate. Its
    // text starts empty at size 24, and both the text and the chapter are 600 wide with height 0.
    template.SetActive(false);
    var chapter = template.AddComponent<BookChapter>();
    chapter.canvas = template.AddComponent<Canvas>();
    chapter.rectTransform = (RectTransform)template.transform;
    chapter.rectTransform.sizeDelta = new Vector2(600, 0);
    chapter.text = Text("Text", template.transform, "");
    chapter.text.fontSize = 24f;
    chapter.text.rectTransform.sizeDelta = new Vector2(600, 0);
    var loadingScreen = Make("Loading Screen", book.transform);
    // The book's loading text is not kept in a field; only its parent is handed to the toggler.
    Text("Text", loadingScreen.transform, "Loading book…");
    toggler.loadingScreenBook = loadingScreen;

    controller.bookCamera = bookCamera;
    controller.bookReader = reader;
    controller.bookObject = pages;
    controller.loadingScreen = loadingScreen;
    controller.overlay = Make("Book Overlay", book.transform).transform;
    controller.overlay.gameObject.AddComponent<OVROverlay>().tex2DMaterial = Opaque(new Material("Book Overlay"));
    controller.overlayCamera = camera;
    controller.vrCamera = centerEye;
    controller.camera2D = camera2D;

    reader.controller = controller;
    reader.chapterTemplate = chapter;
  }

  static GameObject BuildMenu(StateToggler toggler, ApplicationToggles toggles, Camera eyeCamera)
  {
    var menu = Make("Menu", null);
    toggler.menu = menu;
    menu.AddComponent<RaycasterToggle>();
    // The menu's scale.x of 1.6 is above the band that Show reports as highlighted, so the menu
    // itself is never flagged.
    menu.transform.localScale = new Vector3(1.6f, 0.9f, 1.5f);
    var menuOverlay = menu.AddComponent<OVROverlay>();
    menuOverlay.tex2DMaterial = new Material("Menu Overlay");
    menu.AddComponent<OverlayFadeIn>();
    menu.AddComponent<UIPositioning>().appToggles = toggles;
    var layers = menu.AddComponent<LayerManager>();
    layers.mainCamera = eyeCamera.gameObject;
    // The UI camera is a new orthographic child of the menu. The main camera is the eye camera's
    // object.
    layers.uiCamera = Make("UI Camera", menu.transform);
    layers.uiCamera.AddComponent<Camera>().orthographic = true;
    layers.cameraRenderOverlay = menuOverlay;

    var clock = Make("Clock", menu.transform);
    // Clock and Date use TextMeshPro, the in-scene text component, rather than the UGUI text that
    // the Text helper adds.
    clock.AddComponent<TextMeshPro>();
    clock.AddComponent<Clock>();
    var date = Make("Date", menu.transform);
    date.AddComponent<TextMeshPro>();
    date.AddComponent<Date>();
    toggler.navTitle = Text("Nav Title", menu.transform, "");
    toggler.offlineMode = Text("Offline Mode", menu.transform, "Offline: showing downloaded files only").gameObject;

    var home = Make("Home", menu.transform);
    toggler.menuHome = home;
    var onboarding = Make("Onboarding", home.transform).AddComponent<Onboarding>();
    var contact = Text("Contact", onboarding.transform, "Questions? Contact us").gameObject;
    // Contact is a text object that also carries Button, SuperButton and ButtonEvents. Pointer
    // enter calls superButton.Hover, and pointer exit puts the button's colours back to
    // Colors.normalColorBlock, which Show prints as the button's normal colour.
    var button = contact.AddComponent<Button>();
    var superButton = contact.AddComponent<SuperButton>();
    var events = contact.AddComponent<ButtonEvents>();
    events.onPointerEnter = new UnityEvent();
    events.onPointerEnter.AddListener(superButton.Hover);
    events.onPointerExit = new UnityEvent();
    events.onPointerExit.AddListener(() => button.colors = Colors.normalColorBlock);
    onboarding.contactText = contact;
    onboarding.pressAnyIndicator = Text("Press Any", onboarding.transform, "Press any button to begin").gameObject;
    onboarding.onboardingTextDemo = Text("Demo Text", onboarding.transform, "Demo: read the first pages of your comics").gameObject;
    var homeMenu = Make("Home Menu", home.transform);
    // Each home entry, Books and Comics, gets a Panel image and a label. HomeMenu is added only
    // after both entries exist.
    foreach (var entry in new[] { "Books", "Comics" })
    {
      var item = Make(entry, homeMenu.transform);
      Make("Panel", item.transform).AddComponent<Image>();
      Text("Text", item.transform, entry);
    }
    homeMenu.AddComponent<HomeMenu>();

    // These three materials are shared by every navbar. Navbar reads them by position: normal,
    // active, hovered.
    var tabMaterials = new[] { new Material("Tab"), new Material("Tab Active"), new Material("Tab Hovered") };

    var bookMenu = Make("Book Menu", menu.transform);
    toggler.menuBook = bookMenu;
    var bookNavbars = Make("Navbars", bookMenu.transform);
    toggler.navbarsBook = bookNavbars;
    toggler.navBook = Navbar("Navbar", bookNavbars.transform, tabMaterials, (Tab.BACK, "Back"), (Tab.BOOK_CONTROLS, "Controls"), (Tab.BOOK_MY_BOOKS, "My Books"));
    // Child 2 is the third tab, "My Books". Within a tab, child 0 is Base and child 1 is Text, so
    // this picks up the tab's label.
    toggler.tabBookLibraryText = toggler.navBook.transform.GetChild(2).GetChild(1).GetComponent<TextMeshProUGUI>();
    toggler.navBookNested = Navbar("Navbar Nested", bookNavbars.transform, tabMaterials, (Tab.BACK, "Back"));
    toggler.menuBookControls = Text("Controls", bookMenu.transform, "Stick: scroll  Grip + stick: zoom  Left/Right: page  B: back").gameObject;
    toggler.menuBookLibrary = Make("My Books", bookMenu.transform);
    toggler.menuBookLibraryEmptyState = Library(toggler.menuBookLibrary, "No books yet: start the companion app on your computer");

    var comicMenu = Make("Comic Menu", menu.transform);
    toggler.menuComic = comicMenu;
    var comicNavbars = Make("Navbars", comicMenu.transform);
    toggler.navbarsComic = comicNavbars;
    toggler.navComic = Navbar("Navbar", comicNavbars.transform, tabMaterials, (Tab.BACK, "Back"), (Tab.COMIC_CONTROLS, "Controls"), (Tab.COMIC_FEATURED, "Featured"), (Tab.COMIC_MY_COMICS, "My Comics"));
    // Child 3 is the fourth tab, "My Comics", and its child 1 is the label.
    toggler.myComicsTabText = toggler.navComic.transform.GetChild(3).GetChild(1).GetComponent<TextMeshProUGUI>();
    toggler.navComicNested = Navbar("Navbar Nested", comicNavbars.transform, tabMaterials, (Tab.BACK, "Back"));
    toggler.menuComicControls = Text("Controls", comicMenu.transform, "Stick: scroll  Grip + stick: zoom  A/X: next page  B: back").gameObject;

    var featured = Make("Featured", comicMenu.transform);
    toggler.menuComicFeatured = featured;
    var select = featured.AddComponent<ComicLibrarySelect>();
    var options = Make("Featured Options", featured.transform);
    toggler.featuredComicOptions = options;
    var covers = Make("Covers", options.transform);
    var loading = Make("Loading", options.transform);
    // Makes three covers, each with an Image and a "Downloaded" child, plus one loading
    // placeholder per cover under a separate Loading parent.
    for (var i = 0; i < 3; i++)
    {
      var cover = Make("Cover " + i, covers.transform);
      cover.AddComponent<Image>();
      Make("Downloaded", cover.transform);
      Make("Loading " + i, loading.transform);
    }
    select.comicOptions = covers.transform;
    select.optionsLoading = loading.transform;
    select.material = new Material("Cover");
    select.materialActive = new Material("Cover Active");
    select.deleteHelpText = Text("Delete Help", featured.transform, "X: delete download").gameObject;
    select.hoveredIssueMetadataText = Text("Issue", featured.transform, "");
    select.paginationText = Text("Pagination", featured.transform, "");
    // The pagination text is a single object that both the selector and the toggler refer to.
    toggler.paginationText = select.paginationText.gameObject;
    toggler.issueSelectionText = Text("Issue Selection", featured.transform, "Select an issue").gameObject;
    toggler.blurb = Make("Blurb", featured.transform);
    toggler.blurbText = Text("Text", toggler.blurb.transform, "");

    toggler.menuComicLibrary = Make("My Comics", comicMenu.transform);
    toggler.myComicsEmptyState = Library(toggler.menuComicLibrary, "No comics yet: start the companion app on your computer");
    // Finds the Options container that Library has just created, so this line must stay after the
    // Library call.
    toggler.myComicsOptions = toggler.menuComicLibrary.transform.Find("Options").gameObject;
    return menu;
  }

  /// <summary>A library grid of ten tiles; returns its empty-state notice.</summary>
  static GameObject Library(GameObject libraryObject, string emptyText)
  {
    var library = libraryObject.AddComponent<Library>();
    library.emptyState = Text("Empty State", libraryObject.transform, emptyText).gameObject;
    library.material = new Material("Tile");
    library.materialActive = new Material("Tile Active");
    library.folderMaterial = new Material("Folder");
    library.folderMaterialActive = new Material("Folder Active");
    var options = Make("Options", libraryObject.transform);
    library.optionsContainer = options.transform;
    // In every tile, child 0 is Background (an Image with Folder and NoThumb children), child 1 is
    // Image (a RawImage) and child 2 is Metadata (two icons and a Text). All ten tiles are made up
    // front.
    for (var i = 0; i < 10; i++)
    {
      var tile = Make("Tile " + i, options.transform);
      var background = Make("Background", tile.transform);
      background.AddComponent<Image>();
      Make("Folder", background.transform);
      Make("NoThumb", background.transform);
      Make("Image", tile.transform).AddComponent<RawImage>();
      var metadata = Make("Metadata", tile.transform);
      Make("Icon: Cloud", metadata.transform);
      Make("Icon: Downloaded", metadata.transform);
      Text("Text", metadata.transform, "");
    }
    // The arrows come after Options, so the Empty State text stays the library's first child.
    library.pageArrowPrev = Make("Arrow Prev", libraryObject.transform);
    library.pageArrowNext = Make("Arrow Next", libraryObject.transform);
    return library.emptyState;
  }

  static GameObject Navbar(string name, Transform parent, Material[] materials, params (Tab tab, string label)[] tabs)
  {
    var navbarObject = Make(name, parent);
    // Each tab object is named by its label and tagged with its Tab value. Its children are Base
    // at index 0 and Text at index 1, which is the layout BuildMenu's GetChild calls rely on.
    foreach (var (tab, label) in tabs)
    {
      var tabObject = Make(label, navbarObject.transform);
      tabObject.AddComponent<NavbarTab>().tab = tab;
      Make("Base", tabObject.transform).AddComponent<Image>();
      Text("Text", tabObject.transform, label);
    }
    // The Navbar component is added only after all its tabs exist. The materials array needs at
    // least three entries.
    var navbar = navbarObject.AddComponent<Navbar>();
    navbar.tabMaterial = materials[0];
    navbar.tabMaterialActive = materials[1];
    navbar.tabMaterialHovered = materials[2];
    return navbarObject;
  }

  /// <summary>The scene's materials start fully opaque, as the shaders' _Opacity default.</summary>
  static Material Opaque(Material material)
  {
    material.SetFloat("_Opacity", 1f);
    return material;
  }

  static GameObject Make(string name, Transform parent)
  {
    var go = new GameObject(name);
    // Passing false keeps the new object's local position, rotation and scale as they are. A null
    // parent makes the object a root.
    go.transform.SetParent(parent, false);
    return go;
  }

  static TextMeshProUGUI Text(string name, Transform parent, string text)
  {
    // Returns the text component. Callers that need the object itself take its .gameObject.
    var textObject = Make(name, parent).AddComponent<TextMeshProUGUI>();
    textObject.text = text;
    return textObject;
  }
}
