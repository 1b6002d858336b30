// The start's scene: builds the GameObjects and components that the game's Unity scene would hold
// and sets the fields its inspector would set (Startup, TextTable, the menus and their controls,
// credits, splash, audio). The controls are wired to the handlers the menus expose. Both the host
// program and the tests build the game through this class.
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// What may differ between scenes: the content the inspector names.
/// </summary>
public class SceneOptions
{
  /// <summary>Resources path of the project XML (Startup.m_projectXML).</summary>
  public string ProjectXml = "project";
  /// <summary>Resources path of the text table (TextTable.m_tableXML).</summary>
  public string TextTable = "texttable";
  /// <summary>SplashController.m_splashFile and m_endFile (Resources sprite paths).</summary>
  public string[] SplashFiles = { "splash/logo" };
  public string[] EndFiles = { "splash/end" };
  /// <summary>AudioSources on the Startup object: the pool Startup.PlaySFX uses.</summary>
  public int SfxSources = 4;
  /// <summary>Chapter buttons in the menu (button N loads Chapters/chapterN); 0 counts the shipped
  /// Resources Chapters/chapter1..N.</summary>
  public int Chapters = 0;
}

public static class GameScene
{
  static Font s_font;
  static Sprite s_panel;
  static Button s_tweakerButton;

  /// <summary>
  /// Builds the scene and returns its Startup. The roots are built inactive and switched on at the
  /// end, so each Awake sees the fields set, as when Unity loads a scene; the first frame then runs
  /// the Starts (Startup's first, since it is made first).
  /// </summary>
  public static Startup Build(SceneOptions o)
  {
    if (o == null)
    {
      o = new SceneOptions();
    }
    s_font = new Font("Arial");
    s_panel = Sprite("ui/missing");

    // --- Startup (with the SFX pool) and the text table
    GameObject startupGo = new GameObject("Startup");
    startupGo.SetActive(false);
    Startup s = startupGo.AddComponent<Startup>();
    for (int i = 0; i < o.SfxSources; ++i)
    {
      startupGo.AddComponent<AudioSource>();
    }

    // The main camera (the UI canvas is an overlay; card shadows render below its depth).
    GameObject cameraGo = new GameObject("Main Camera");
    cameraGo.tag = "MainCamera";
    cameraGo.transform.localPosition = new Vector3(0f, 0f, -10f);
    cameraGo.AddComponent<Camera>().depth = -1f;

    // Steam (no client here), the pad's rumble and sticks.
    GameObject platformGo = new GameObject("Platform");
    platformGo.SetActive(false);
    platformGo.AddComponent<SteamManager>();
    platformGo.AddComponent<Rumble>();
    platformGo.AddComponent<SixAxis>();

    GameObject tableGo = new GameObject("TextTable");
    tableGo.SetActive(false);
    TextTable table = tableGo.AddComponent<TextTable>();
    table.m_tableXML = Resources.Load<TextAsset>(o.TextTable);
    table.m_fonts = new Font[(int)TextTable.Language.TOTAL];
    for (int i = 0; i < table.m_fonts.Length; ++i)
    {
      table.m_fonts[i] = s_font;
    }

    s.m_projectXML = Resources.Load<TextAsset>(o.ProjectXml);
    SetAssets(s);
    SetAudio(s, startupGo.transform);

    // --- The UI: an overlay canvas the size of the screen (world coordinates are screen pixels)
    GameObject canvasGo = new GameObject("Canvas");
    canvasGo.SetActive(false);
    Transform root = canvasGo.AddComponent<RectTransform>();
    canvasGo.AddComponent<Canvas>();
    canvasGo.AddComponent<SquareCanvasScaler>();

    // The board: a centred square holding the grid the GridViewerPanel is added to.
    RectTransform game = Ui("Game", root);
    Place(game, Center, Center, new Vector2(0f, 0f), new Vector2(Screen.height, Screen.height));
    s.m_CardGridRender = game;
    s.m_grid = Fill(Ui("Grid", game)).gameObject;
    s.m_shrinkParent = Fill(Ui("ShrinkParent", game));
    // The margin images beside the board, off until the project's margins are shown.
    // PlayingGridPainter gives left/right x from the board's left edge and top/bottom y from its
    // bottom edge (its rect is centred on 0), so they are anchored there.
    foreach (MarginImage.Side side in new[] { MarginImage.Side.LEFT, MarginImage.Side.RIGHT, MarginImage.Side.TOP, MarginImage.Side.BOTTOM })
    {
      RectTransform margin = Ui("Margin" + side, game);
      Vector2 edge = (side == MarginImage.Side.LEFT || side == MarginImage.Side.RIGHT) ? new Vector2(0f, 0.5f) : new Vector2(0.5f, 0f);
      Place(margin, edge, edge, Vector2.zero, Vector2.zero);
      margin.gameObject.AddComponent<Image>().enabled = false;
      margin.gameObject.AddComponent<MarginImage>().m_side = side;
    }

    // Phone zoom: the zoomed stack and its small copy.
    s.m_zoomCanvas = Fill(Ui("Zoom", root));
    RectTransform zoomImage = Ui("ZoomImage", s.m_zoomCanvas);
    Place(zoomImage, Center, Center, Vector2.zero, new Vector2(Screen.height, Screen.height));
    s.m_zoomImage = zoomImage.gameObject.AddComponent<CardZoom>();
    s.m_zoomMiniImage = Ui("ZoomMini", s.m_zoomCanvas);
    Place(s.m_zoomMiniImage, Center, Center, Vector2.zero, new Vector2(175f, 175f));

    // The win screen, off until the end.
    RectTransform win = Fill(Ui("WinScreen", root));
    s.m_winScreen = win.gameObject.AddComponent<WinScreenController>();
    Image backdrop = Fill(Ui("Backdrop", win)).gameObject.AddComponent<Image>();
    backdrop.color = new Color(0f, 0f, 0f, 0f);
    RectTransform title = Ui("Title", win);
    Place(title, Center, Center, Vector2.zero, new Vector2(Screen.height, Screen.height));
    Image titleImage = title.gameObject.AddComponent<Image>();
    titleImage.sprite = Sprite("splash/end");
    titleImage.color = new Color(1f, 1f, 1f, 0f);
    s.m_winScreen.m_backdrop = backdrop;
    s.m_winScreen.m_title = titleImage;
    win.gameObject.SetActive(false);

    // Splash: the backdrop, the movie, the slide show.
    RectTransform movieBG = Fill(Ui("MovieBG", root));
    s.m_movieBG = movieBG.gameObject.AddComponent<RawImage>();
    s.m_movieBG.color = Color.white;
    RectTransform movie = Fill(Ui("Movie", root));
    s.m_movie = movie.gameObject.AddComponent<RawImage>();
    movie.gameObject.SetActive(false);
    RectTransform splash = Ui("Splash", root);
    Place(splash, Center, Center, Vector2.zero, new Vector2(Screen.height, Screen.height));
    s.m_splash = splash.gameObject.AddComponent<Image>();
    splash.gameObject.AddComponent<AspectRatioFitter>();
    SplashController splashController = splash.gameObject.AddComponent<SplashController>();
    splashController.m_splashFile = o.SplashFiles;
    splashController.m_endFile = o.EndFiles;

    // The dim overlay while paused, and the pause button.
    RectTransform overlay = Fill(Ui("PauseOverlay", root));
    Image overlayImage = overlay.gameObject.AddComponent<Image>();
    overlayImage.color = new Color(0f, 0f, 0f, 0f);
    overlayImage.raycastTarget = false;
    overlayImage.enabled = false;
    overlay.gameObject.AddComponent<PauseOverlay>();

    RectTransform pause = Ui("PauseButton", root);
    Place(pause, TopRight, TopRight, new Vector2(-16f, -16f), new Vector2(48f, 48f));
    Image pauseImage = pause.gameObject.AddComponent<Image>();
    pauseImage.sprite = s.m_pause;
    s.m_pauseButton = pause.gameObject.AddComponent<ButtonFader>();
    s.m_pauseButton.targetGraphic = pauseImage;
    s.m_pauseButton.onClick.AddListener(s.PauseClicked);

    // The book: a button that opens into the menu, shown open while the menu is.
    RectTransform book = Ui("Book", root);
    Place(book, BottomRight, BottomRight, new Vector2(-16f, 16f), new Vector2(64f, 64f));
    Image bookImage = book.gameObject.AddComponent<Image>();
    bookImage.sprite = s_panel;
    Button bookButton = book.gameObject.AddComponent<Button>();
    bookButton.targetGraphic = bookImage;
    s.m_book = book.gameObject.AddComponent<Book>();
    s.m_book.m_open = Fill(Ui("Open", book)).gameObject;
    s.m_book.m_open.AddComponent<Image>().sprite = s_panel;
    s.m_book.m_open.SetActive(false);
    s.m_book.m_closed = Fill(Ui("Closed", book)).gameObject;
    s.m_book.m_closed.AddComponent<Image>().sprite = s_panel;
    bookButton.onClick.AddListener(s.m_book.Open);
    bookButton.onClick.AddListener(s.PauseClicked);

    // Dialogs and menus.
    // The options' language dialog can be closed to keep the language; the one after the splash
    // waits for a choice, since the splash ends only on one.
    GameObject langSelect = BuildLanguageDialog(root, true);
    BuildMenu(s, root, langSelect, o);
    langSelect.transform.SetAsLastSibling();
    splashController.m_langSelect = BuildLanguageDialog(root, false);

    TweakerMenu tweaker = BuildTweaker(s, root);
    s_tweakerButton.onClick.AddListener(tweaker.OnShow);

    s.m_creditsController = BuildCredits("Credits", root, null);
    s.m_creditsController_Menu = BuildCredits("MenuCredits", root, s.m_slider);

    // Frame rate, busy icon, version, and the pointers on top.
    RectTransform fps = Ui("FrameRate", root);
    Place(fps, TopLeft, TopLeft, new Vector2(8f, -8f), new Vector2(160f, 40f));
    s.m_frameRateCounter = fps.gameObject.AddComponent<FrameRateCounter>();
    s.m_frameRateCounter.m_textAvg = Label("Avg", fps, "", false);
    Place(s.m_frameRateCounter.m_textAvg.rectTransform, TopLeft, TopLeft, Vector2.zero, new Vector2(160f, 20f));
    s.m_frameRateCounter.m_textWorst = Label("Worst", fps, "", false);
    Place(s.m_frameRateCounter.m_textWorst.rectTransform, TopLeft, TopLeft, new Vector2(0f, -20f), new Vector2(160f, 20f));

    Ui("BusyIcon", root).gameObject.AddComponent<BusyIcon>();

    RectTransform instruction = Ui("InstructionPointer", root);
    Place(instruction, BottomLeft, BottomLeft, Vector2.zero, new Vector2(32f, 32f));
    s.m_instructionPointer = instruction.gameObject.AddComponent<Image>();
    s.m_instructionPointer.sprite = s.m_InstructionDefaultCursorImage;
    s.m_instructionPointer.raycastTarget = false;
    instruction.gameObject.SetActive(false);

    RectTransform magnet = Ui("MagnetPointer", root);
    Place(magnet, BottomLeft, BottomLeft, Vector2.zero, new Vector2(32f, 32f));
    Image magnetImage = magnet.gameObject.AddComponent<Image>();
    magnetImage.sprite = s.m_switchReticle;
    magnetImage.raycastTarget = false;
    s.m_magnetPointer = magnet.gameObject.AddComponent<MagnetPointer>();

    RectTransform pointer = Ui("MousePointer", root);
    Place(pointer, BottomLeft, BottomLeft, Vector2.zero, new Vector2(32f, 32f));
    s.m_mousePointer = pointer.gameObject.AddComponent<Image>();
    s.m_mousePointer.sprite = s.m_cursorDefault;
    s.m_mousePointer.raycastTarget = false;
    pointer.gameObject.SetActive(false);

    startupGo.SetActive(true);
    platformGo.SetActive(true);
    tableGo.SetActive(true);
    canvasGo.SetActive(true);
    return s;
  }

  // ------------------------------------------------------------------ Startup's assets

  static void SetAssets(Startup s)
  {
    Shader shader = Shader.Find("UI/Default");
    s.m_spriteMaterial = NamedMaterial(shader, "Sprite");
    s.m_inverseMaskMaterial = NamedMaterial(shader, "InverseMask");
    s.m_meshMaterial = NamedMaterial(shader, "Mesh");
    s.m_blurMaterial = NamedMaterial(shader, "Blur");
    s.m_shadowMaterial = NamedMaterial(shader, "Shadow");
    s.m_blurShader = Shader.Find("Hidden/FastBlur");

    s.m_cursorDefault = Sprite("ui/cursor_default");
    s.m_waitCursor = Sprite("ui/cursor_wait");
    s.m_moveCursor = Sprite("ui/cursor_move");
    s.m_hotSpotCursor = Sprite("ui/cursor_hotspot");
    s.m_switchReticle = Sprite("ui/switch_reticle");
    s.m_DirButtonImageOver = Sprite("ui/hs_dir_over");
    s.m_DirButtonImage = Sprite("ui/hs_dir");
    s.m_BackButtonImage = Sprite("ui/hs_back");
    s.m_BackButtonImageOver = Sprite("ui/hs_back_over");
    s.m_DirButtonSwitch_Right = Sprite("ui/switch_right");
    s.m_DirButtonSwitch_Left = Sprite("ui/switch_left");
    s.m_DirButtonSwitch_Up = Sprite("ui/switch_up");
    s.m_DirButtonSwitch_Down = Sprite("ui/switch_down");
    s.m_DirButtonSwitch_A = Sprite("ui/switch_a");
    s.m_DirButtonSwitch_B = Sprite("ui/switch_b");
    s.m_DirButtonSwitch_X = Sprite("ui/switch_x");
    s.m_DirButtonSwitch_Y = Sprite("ui/switch_y");
    s.m_CenterImage = Sprite("ui/hs_center");
    s.m_InstructionDefaultCursorImage = Sprite("ui/instruction_cursor");
    s.m_InstructionMoveCursor = Sprite("ui/instruction_move");
    s.m_Ring = Sprite("ui/hs_ring");
    s.m_missingImage = Sprite("ui/missing");
    s.m_pause = Sprite("ui/pause");
    s.m_play = Sprite("ui/play");
  }

  static Material NamedMaterial(Shader shader, string name)
  {
    Material m = new Material(shader);
    m.name = name;
    return m;
  }

  // ------------------------------------------------------------------ audio

  // Mixer groups in the order the game matches track ids against them (first prefix wins, so
  // "SFX_Master" comes before "SFX"): name, paused with the game, pause delayed.
  static readonly object[][] s_groups =
  {
    new object[] { "Music_Master", false, false },
    new object[] { "SFX_Master", false, false },
    new object[] { "Score", true, true },
    new object[] { "Ambient", true, true },
    new object[] { "Transition", true, false },
    new object[] { "SFX", true, false },
    new object[] { "Interface", false, false },
  };

  static void SetAudio(Startup s, Transform startup)
  {
    AudioMixer mixer = new AudioMixer("Master");
    mixer.SetFloat("volume_Master", 0f);
    mixer.SetFloat("volume_SFX", 0f);
    mixer.SetFloat("volume_Music", 0f);
    s.m_masterMixer = new AudioMixerGroup(mixer, "Master");
    s.m_pausedSnapshot = new AudioMixerSnapshot(mixer, "Paused");
    s.m_unPausedSnapshot = new AudioMixerSnapshot(mixer, "Unpaused");

    s.m_mixers = new Startup.MixerGroup[s_groups.Length];
    for (int i = 0; i < s_groups.Length; ++i)
    {
      Startup.MixerGroup g = new Startup.MixerGroup();
      g.m_name = (string)s_groups[i][0];
      g.m_mixer = new AudioMixerGroup(mixer, g.m_name);
      g.m_shouldIPause = (bool)s_groups[i][1];
      g.m_delayPause = (bool)s_groups[i][2];
      s.m_mixers[i] = g;
    }

    GameObject music = new GameObject("OpeningMusic");
    music.transform.SetParent(startup, false);
    s.m_openingMusic = music.AddComponent<AudioSource>();
    s.m_openingMusic.clip = Resources.Load<AudioClip>("sound/music/opening");
    s.m_openingMusic.loop = true;
    s.m_openingMusic.outputAudioMixerGroup = s.m_mixers[0].m_mixer;

    GameObject sfx = new GameObject("SFX");
    sfx.transform.SetParent(startup, false);
    AudioClip click = Resources.Load<AudioClip>("sound/ui/click");
    s.m_sfxMenuOpen = Effect("MenuOpen", sfx.transform, click);
    s.m_sfxMenuClose = Effect("MenuClose", sfx.transform, click);
    s.m_sfxMenuSelect = Effect("MenuSelect", sfx.transform, click);
    s.m_sfxMenuDeselect = Effect("MenuDeselect", sfx.transform, click);
    s.m_sfxMenuDialogOpen = Effect("DialogOpen", sfx.transform, click);
    s.m_sfxMenuDialogClose = Effect("DialogClose", sfx.transform, click);
    s.m_sfxPing = Effect("Ping", sfx.transform, Resources.Load<AudioClip>("sound/ui/ping"));
    s.m_sfxPingEmpty = Effect("PingEmpty", sfx.transform, Resources.Load<AudioClip>("sound/ui/ping_empty"));
    s.m_sfxNonInteractive = Effect("NonInteractive", sfx.transform, click);
  }

  static SoundEffect Effect(string name, Transform parent, AudioClip clip)
  {
    GameObject go = new GameObject(name);
    go.transform.SetParent(parent, false);
    SoundEffect e = go.AddComponent<SoundEffect>();
    e.m_clips = (clip != null) ? new AudioClip[] { clip } : new AudioClip[0];
    return e;
  }

  // ------------------------------------------------------------------ the pause menu

  static void BuildMenu(Startup s, Transform root, GameObject langSelect, SceneOptions o)
  {
    // The menu page spans the screen, so its PageSlider (Startup.m_slider, and the slider the menu
    // credits bring back) slides it wholly off while playing; it stays active.
    RectTransform holder = Fill(Ui("Menu", root));
    RectTransform menu = Fill(Ui("Options", holder));
    Image menuImage = menu.gameObject.AddComponent<Image>();
    menuImage.sprite = s_panel;
    menuImage.color = new Color(1f, 1f, 1f, 0.9f);
    menu.gameObject.AddComponent<CanvasGroup>();
    s.m_slider = menu.gameObject.AddComponent<PageSlider>();

    // The confirm dialog first: OptionMenu's Awake hides it.
    RectTransform confirm = Ui("Confirm", menu);
    Place(confirm, Center, Center, Vector2.zero, new Vector2(400f, 200f));
    confirm.gameObject.AddComponent<Image>().sprite = s_panel;
    Text message = Label("Message", confirm, "", false);
    Place(message.rectTransform, Center, Center, new Vector2(0f, 40f), new Vector2(380f, 80f));

    OptionMenu m = menu.gameObject.AddComponent<OptionMenu>();
    s.m_menuController = m;
    m.m_confirmDialog = confirm.gameObject;
    m.m_langSelect = langSelect;
    m.m_pingOn = Sprite("ui/ping_on");
    m.m_pingOff = Sprite("ui/ping_off");
    m.m_credits = Resources.Load<Texture2D>("ui/credits");

    Btn("Yes", confirm, "OK", new Vector2(-80f, -50f), m.OnConfirmOk);
    Btn("No", confirm, "Cancel", new Vector2(80f, -50f), m.OnConfirmCancel);

    // The column of options on the left.
    int row = 0;
    Btn("Resume", menu, "Resume", Row(row++), s.PauseClicked);
    Btn("NewGame", menu, "New Game", Row(row++), s.NewGameClicked);
    Btn("LoadTab", menu, "Load", Row(row++), m.OnLoadClicked);
    Btn("SaveTab", menu, "Save", Row(row++), m.OnSaveClicked);
    Btn("ChaptersTab", menu, "Chapters", Row(row++), m.OnMilestonesClicked);
    Btn("PresetsTab", menu, "Presets", Row(row++), m.OnPresetsClicked);
    m.m_pingToggle = Tgl("Ping", menu, "Hotspot Ping", true, Row(row++), Settings.GetIsPingEnabled(), m.OnHotspotToggle);
    m.m_pingToggle.transform.GetChild(0).GetComponent<Image>().sprite =
      m.m_pingToggle.isOn ? m.m_pingOn : m.m_pingOff;
    m.m_fullScreenToggle = Tgl("FullScreen", menu, "Full Screen", true, Row(row++), Screen.fullScreen, m.OnFullScreenToggle);
    Btn("Language", menu, "Language", Row(row++), m.OnLanguage);
    // The volume sliders store through Settings, which sets the mixer in decibels and saves.
    Sld("SFXVolume", menu, "SFX", Row(row++), 0f, 1f, Settings.GetVolume(Settings.VolumeCategory.SFX),
      v => Settings.SetVolume(Settings.VolumeCategory.SFX, v));
    Sld("MusicVolume", menu, "Music", Row(row++), 0f, 1f, Settings.GetVolume(Settings.VolumeCategory.MUSIC),
      v => Settings.SetVolume(Settings.VolumeCategory.MUSIC, v));
    Btn("Credits", menu, "Credits", Row(row++), s.ShowCreditsClicked);
    Btn("Quit", menu, "Quit", Row(row++), s.OnQuitClicked);
    Btn("ResetAll", menu, "Reset All", Row(row++), s.OnResetAll);
    s_tweakerButton = Btn("Tweaker", menu, "Options", Row(row++), null);

    // The manual save/load slots (and presets): a scroll view whose content holds the two
    // template buttons OptionMenu clones from.
    RectTransform files = Ui("Files", menu);
    Place(files, Center, Center, new Vector2(150f, 100f), new Vector2(900f, 120f));
    RectTransform filesView = Fill(Ui("Viewport", files));
    m.m_loadSaveManual = Ui("Slots", filesView);
    Place(m.m_loadSaveManual, Left, Left, Vector2.zero, new Vector2(900f, 100f));
    SlotTemplate("Slot0", m.m_loadSaveManual, 45f);
    SlotTemplate("Slot1", m.m_loadSaveManual, 135f);

    // The chapter buttons: one a chapter, the last child a trailing spacer OptionMenu places after
    // the shown ones.
    RectTransform chapters = Ui("Chapters", menu);
    Place(chapters, Center, Center, new Vector2(150f, -60f), new Vector2(900f, 120f));
    RectTransform chaptersView = Fill(Ui("Viewport", chapters));
    m.m_loadMilestone = Ui("List", chaptersView);
    Place(m.m_loadMilestone, Left, Left, Vector2.zero, new Vector2(900f, 100f));
    int count = (o.Chapters > 0) ? o.Chapters : CountChapters();
    for (int i = 1; i <= count; ++i)
    {
      int chapter = i;
      Button b = Btn("Chapter" + i, m.m_loadMilestone, "Chapter", Vector2.zero, () => s.LoadChapter(chapter));
      Label("Number", b.transform, "" + i, false);
      b.transform.localPosition = new Vector3(150f + 200f * (i - 1), 0f, 0f);
    }
    RectTransform more = Ui("More", m.m_loadMilestone);
    Place(more, Left, Left, Vector2.zero, new Vector2(180f, 60f));
    chapters.gameObject.SetActive(false);

    // The same slots through LoadSaveMenuController: the option named "Load" opens it to load,
    // "Save" to save.
    RectTransform slotsMenu = Ui("SlotMenu", menu);
    Place(slotsMenu, Center, Center, new Vector2(150f, -200f), new Vector2(900f, 120f));
    LoadSaveMenuController lsm = slotsMenu.gameObject.AddComponent<LoadSaveMenuController>();
    RectTransform lsmView = Fill(Ui("Viewport", slotsMenu));
    lsm.m_content = Ui("Content", lsmView);
    Place(lsm.m_content, Left, Left, Vector2.zero, new Vector2(900f, 100f));
    SlotTemplate("Slot0", lsm.m_content, 45f);
    SlotTemplate("Slot1", lsm.m_content, 135f);
    slotsMenu.gameObject.SetActive(false);
    Option("Load", menu, "Load", new Vector2(-190f, -260f), lsm);
    Option("Save", menu, "Save", new Vector2(30f, -260f), lsm);
  }

  static void Option(string name, Transform menu, string label, Vector2 pos, MenuController controller)
  {
    Button b = Btn(name, menu, label, pos, null);
    MenuOption option = b.gameObject.AddComponent<MenuOption>();
    option.m_menu = controller;
    b.onClick.AddListener(option.OnClicked);
  }

  static void SlotTemplate(string name, RectTransform content, float x)
  {
    Button b = Btn(name, content, "", Vector2.zero, null, false);
    Place((RectTransform)b.transform, Left, Left, new Vector2(x, 0f), new Vector2(80f, 60f));
  }

  static int CountChapters()
  {
    int max = 1;
    string dir = Path.Combine(StandIn.ResourcesPath ?? "", "Chapters");
    if (Directory.Exists(dir))
    {
      foreach (string f in Directory.GetFiles(dir))
      {
        Match match = Regex.Match(Path.GetFileNameWithoutExtension(f), "^chapter([0-9]+)$");
        if (match.Success)
        {
          max = Math.Max(max, int.Parse(match.Groups[1].Value));
        }
      }
    }
    return max;
  }

  static GameObject BuildLanguageDialog(Transform root, bool closable)
  {
    RectTransform dialog = Ui("LanguageSelect", root);
    Place(dialog, Center, Center, Vector2.zero, new Vector2(600f, 640f));
    dialog.gameObject.AddComponent<Image>().sprite = s_panel;
    Text title = Label("Title", dialog, "Language", true);
    Place(title.rectTransform, Top, Top, new Vector2(0f, -10f), new Vector2(300f, 30f));
    for (int i = 0; i < (int)TextTable.Language.TOTAL; ++i)
    {
      int lang = i;
      Vector2 pos = new Vector2((i % 2 == 0) ? -140f : 140f, 240f - 50f * (i / 2));
      // The handler lives on the options menu, which exists once the menu is built.
      string langName = ((TextTable.Language)i).ToString();
      Btn(langName, dialog, langName, pos, () => Startup.Get().m_menuController.OnSetLanguage(lang), false);
    }
    if (closable)
    {
      Btn("Close", dialog, "Close", new Vector2(0f, -280f), () => Startup.Get().m_menuController.OnCloseLanguage());
    }
    dialog.gameObject.SetActive(false);
    return dialog.gameObject;
  }

  // ------------------------------------------------------------------ tweaker (developer options)

  static TweakerMenu BuildTweaker(Startup s, Transform root)
  {
    RectTransform panel = Ui("Tweaker", root);
    Place(panel, Center, Center, Vector2.zero, new Vector2(700f, 680f));
    panel.gameObject.AddComponent<Image>().sprite = s_panel;
    TweakerMenu t = panel.gameObject.AddComponent<TweakerMenu>();

    int row = 0;
    t.m_dragSlider = Sld("DragThreshold", panel, "Drag threshold", TRow(row++), 0f, 100f, Settings.GetDragThreshold(), null);
    t.m_dragSlider.onValueChanged.AddListener(v => t.OnDragThresholdChanged(t.m_dragSlider));
    t.m_joystickSpeed = Sld("JoystickSpeed", panel, "Joystick speed", TRow(row++), 0f, 5000f, Settings.GetJoystickSpeed(), null);
    t.m_joystickSpeed.onValueChanged.AddListener(v => t.OnJoystickSpeedChanged(t.m_joystickSpeed));
    t.m_joystickAccel = Sld("JoystickAccel", panel, "Joystick accel", TRow(row++), 0f, 5000f, Settings.GetJoystickAccel(), null);
    t.m_joystickAccel.onValueChanged.AddListener(v => t.OnJoystickAccelChanged(t.m_joystickAccel));
    t.m_joystickDecel = Sld("JoystickDecel", panel, "Joystick decel", TRow(row++), 0f, 20000f, Settings.GetJoystickDecel(), null);
    t.m_joystickDecel.onValueChanged.AddListener(v => t.OnJoystickDecelChanged(t.m_joystickDecel));
    t.m_magnetRadius = Sld("MagnetRadius", panel, "Magnet radius", TRow(row++), 0f, 500f, Settings.GetMagnetRadius(), null);
    t.m_magnetRadius.onValueChanged.AddListener(v => t.OnMagnetRadiusChanged(t.m_magnetRadius));
    t.m_buttonRadius = Sld("ButtonRadius", panel, "Button radius", TRow(row++), 0f, 500f, Settings.GetButtonRadius(), null);
    t.m_buttonRadius.onValueChanged.AddListener(v => t.OnButtonRadiusChanged(t.m_buttonRadius));
    t.m_magnetPower = Sld("MagnetPower", panel, "Magnet power", TRow(row++), 0f, 5000f, Settings.GetMagnetPower(), null);
    t.m_magnetPower.onValueChanged.AddListener(v => t.OnMagnetPowerChanged(t.m_magnetPower));
    t.m_panelSpeed = Sld("PanelSpeed", panel, "Panel speed", TRow(row++), 0f, 1000f, Settings.GetPanelSpeed(), null);
    t.m_panelSpeed.onValueChanged.AddListener(v => t.OnPanelSpeedChanged(t.m_panelSpeed));
    t.m_transitionSpeed = Sld("TransitionSpeed", panel, "Transition speed", TRow(row++), 0f, 500f, Settings.GetTransitionSpeed(), null);
    t.m_transitionSpeed.onValueChanged.AddListener(v => t.OnTransitionChanged(t.m_transitionSpeed));

    Slider scale = Sld("HotspotButtonScale", panel, "Hotspot button scale", TRow(row++), 0.25f, 4f, TweakerMenu.s_hotspotButtonScale, null);
    scale.onValueChanged.AddListener(v => t.OnHotspotButtonScaleValueChanged(scale));
    Slider border = Sld("BorderColor", panel, "Border colour", TRow(row++), 0f, 100f,
      CardBorder.NONINTERACTIVE_COLOR.r * 100f, null);
    border.onValueChanged.AddListener(v => t.OnBorderChanged(border));

    row = 0;
    TglT("DeveloperMenu", panel, "Developer menu", TweakerMenu.s_developerMenu, row++, t.OnToggleDeveloperMenu);
    TglT("ForcePhone", panel, "Force phone", TweakerMenu.s_forcePhone, row++, t.OnToggleForcePhone);
    TglT("GrayBorders", panel, "Gray borders", TweakerMenu.s_grayBorders, row++, t.OnToggleGrayBorder);
    TglT("MagnetDirectional", panel, "Magnet directional", TweakerMenu.s_magnetDirectional, row++, t.OnMagnetDirectionalToggle);
    TglT("ClosestHotspot", panel, "Closest hotspot", TweakerMenu.s_closestHotspot, row++, t.OnClosestHotspotToggle);
    TglT("ShowMagnet", panel, "Show magnet", TweakerMenu.s_showMagnet, row++, t.OnShowMagnetToggle);
    TglT("ShowVersion", panel, "Show version", TweakerMenu.s_showVersion, row++, t.OnShowVersionToggle);
    Btn("EndGame", panel, "End game", new Vector2(180f, 240f - 40f * row++), s.OnEndGame, false);
    Btn("Close", panel, "Close", new Vector2(0f, -300f), t.OnHide);

    // The version number in the screen's corner, shown or hidden from here.
    RectTransform version = Ui("Version", root);
    Place(version, BottomLeft, BottomLeft, new Vector2(8f, 8f), new Vector2(200f, 20f));
    Text versionText = version.gameObject.AddComponent<Text>();
    versionText.font = s_font;
    versionText.text = "v" + typeof(Startup).Assembly.GetName().Version;
    version.gameObject.SetActive(TweakerMenu.s_showVersion);
    t.m_versionNumber = version.gameObject;

    panel.gameObject.SetActive(false);
    return t;
  }

  static void TglT(string name, Transform panel, string label, bool on, int row, Action<Toggle> handler)
  {
    Tgl(name, panel, label, false, new Vector2(180f, 240f - 40f * row), on, handler);
  }

  static Vector2 TRow(int row)
  {
    return new Vector2(-170f, 240f - 40f * row);
  }

  // ------------------------------------------------------------------ credits

  static CreditsController BuildCredits(string name, Transform root, PageSlider menuSlider)
  {
    RectTransform panel = Fill(Ui(name, root));
    RawImage bg = panel.gameObject.AddComponent<RawImage>();
    bg.texture = Resources.Load<Texture2D>("ui/credits");
    bg.enabled = false;

    // The line prototype: CreditsController clones a direct child Text by style name.
    Text proto = Label("Text", panel, "", false);
    Place(proto.rectTransform, Center, Center, Vector2.zero, new Vector2(800f, 30f));

    // The panel's RawImage is the stand-alone backdrop; m_background is left empty, since nothing
    // hides it again once the menu credits end.
    CreditsController c = panel.gameObject.AddComponent<CreditsController>();
    c.m_menuSlider = menuSlider;
    c.m_nextButton = Btn("Next", panel, "Next", new Vector2(300f, -300f), c.NextPage);
    c.m_prevButton = Btn("Prev", panel, "Previous", new Vector2(-300f, -300f), c.PrevPage);
    panel.gameObject.SetActive(false);
    return c;
  }

  // ------------------------------------------------------------------ building blocks

  static readonly Vector2 Center = new Vector2(0.5f, 0.5f);
  static readonly Vector2 Left = new Vector2(0f, 0.5f);
  static readonly Vector2 Top = new Vector2(0.5f, 1f);
  static readonly Vector2 TopLeft = new Vector2(0f, 1f);
  static readonly Vector2 TopRight = new Vector2(1f, 1f);
  static readonly Vector2 BottomLeft = new Vector2(0f, 0f);
  static readonly Vector2 BottomRight = new Vector2(1f, 0f);

  static Sprite Sprite(string path)
  {
    Sprite sprite = Resources.Load<Sprite>(path);
    if (sprite == null)
    {
      Debug.LogWarning("Scene: missing sprite " + path);
    }
    return sprite;
  }

  static RectTransform Ui(string name, Transform parent)
  {
    GameObject go = new GameObject(name);
    RectTransform rt = go.AddComponent<RectTransform>();
    rt.SetParent(parent, false);
    return rt;
  }

  static RectTransform Fill(RectTransform rt)
  {
    rt.anchorMin = Vector2.zero;
    rt.anchorMax = Vector2.one;
    rt.pivot = Center;
    rt.anchoredPosition = Vector2.zero;
    rt.sizeDelta = Vector2.zero;
    return rt;
  }

  static void Place(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
  {
    rt.anchorMin = anchor;
    rt.anchorMax = anchor;
    rt.pivot = pivot;
    rt.anchoredPosition = pos;
    rt.sizeDelta = size;
  }

  static Vector2 Row(int row)
  {
    return new Vector2(-300f, 270f - 36f * row);
  }

  static Text Label(string name, Transform parent, string text, bool translate)
  {
    RectTransform rt = Fill(Ui(name, parent));
    Text t = rt.gameObject.AddComponent<Text>();
    t.font = s_font;
    t.text = text;
    t.raycastTarget = false;
    if (translate)
    {
      // The label's text is its key in the text table.
      rt.gameObject.AddComponent<TextTranslator>().m_text = t;
    }
    return t;
  }

  static Button Btn(string name, Transform parent, string label, Vector2 pos, UnityAction onClick, bool translate = true)
  {
    RectTransform rt = Ui(name, parent);
    Place(rt, Center, Center, pos, new Vector2(200f, 32f));
    Image image = rt.gameObject.AddComponent<Image>();
    image.sprite = s_panel;
    Button b = rt.gameObject.AddComponent<Button>();
    b.targetGraphic = image;
    if (label != null)
    {
      // A translated label's text is its key in the text table.
      Label("Label", rt, label, translate && label.Length > 0);
    }
    if (onClick != null)
    {
      b.onClick.AddListener(onClick);
    }
    return b;
  }

  // A toggle: child 0 is its check image (OptionMenu swaps its sprite), child 1 its label. The
  // handler takes the toggle, as the menus' handlers do.
  static Toggle Tgl(string name, Transform parent, string label, bool translate, Vector2 pos, bool on, Action<Toggle> handler)
  {
    RectTransform rt = Ui(name, parent);
    Place(rt, Center, Center, pos, new Vector2(200f, 32f));
    RectTransform check = Ui("Check", rt);
    Place(check, Left, Left, Vector2.zero, new Vector2(32f, 32f));
    Image checkImage = check.gameObject.AddComponent<Image>();
    checkImage.sprite = s_panel;
    Label("Label", rt, label, translate);
    Toggle t = rt.gameObject.AddComponent<Toggle>();
    t.targetGraphic = checkImage;
    t.isOn = on;
    t.onValueChanged.AddListener(v => handler(t));
    return t;
  }

  // A slider with its value shown in a child Text (the tweaker's handlers write it there).
  static Slider Sld(string name, Transform parent, string label, Vector2 pos, float min, float max, float value, UnityAction<float> handler)
  {
    RectTransform rt = Ui(name, parent);
    Place(rt, Center, Center, pos, new Vector2(260f, 32f));
    Image image = rt.gameObject.AddComponent<Image>();
    image.sprite = s_panel;
    Slider sl = rt.gameObject.AddComponent<Slider>();
    sl.targetGraphic = image;
    sl.minValue = min;
    sl.maxValue = max;
    sl.value = value;
    Text valueText = Label("Value", rt, value.ToString(), false);
    Place(valueText.rectTransform, Left, Left, new Vector2(270f, 0f), new Vector2(80f, 32f));
    Text caption = Label("Caption", rt, label, false);
    Place(caption.rectTransform, Left, Left, new Vector2(-170f, 0f), new Vector2(160f, 32f));
    if (handler != null)
    {
      sl.onValueChanged.AddListener(handler);
    }
    return sl;
  }
}
