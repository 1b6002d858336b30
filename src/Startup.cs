/*
 * Boots and runs the game from one scene object. Start registers the single instance, initializes
 * achievements, saves, text and music, and builds the mouse input. Update then walks a state
 * machine: it shows the splash, runs the DoLoad coroutine (packed textures, project XML,
 * soundtrack), fades into play, and later passes through the end-game screens back to the splash.
 * Other code reaches the instance through static accessors, most of which return null or a default
 * until Start has run. Pause state is shared: SetPause and PauseGame drive the board, audio
 * snapshots and menu, and per-frame counters let Paused, GameTime and GameFrames leave out paused
 * periods. Milestone changes reported by the board become saved progress and achievements, and
 * quitting mid-game is intercepted to ask for confirmation.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Audio;
using UnityEngine.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.IO;
using System.Reflection;
using Object = UnityEngine.Object;
using System.Runtime.InteropServices;

public class Startup : MonoBehaviour
{
  /// <summary>
  /// Inspector entry that maps an audio id prefix to a mixer group. It also records whether sources
  /// in that group pause with the game and whether that pause is delayed (see ShouldIPause and
  /// DelayedPauseAudio).
  /// </summary>
  [System.Serializable]
  public class MixerGroup
  {
    public string m_name;
    public AudioMixerGroup m_mixer;
    public bool m_shouldIPause;
    public bool m_delayPause;
  }

  /// <summary>
  /// Accepts only mouse events whose button code is 1 or 14 and that have neither Shift nor Control
  /// held. Start passes it to PatchworkMouseInput.Init so that all other events are filtered out.
  /// </summary>
  private class Filter_MouseEvent : Filter<awt_MouseEvent>
  {
    public bool accept(awt_MouseEvent e)
    {
      return (e.getButton() == 1 || e.getButton() == 14) && !e.isShiftDown() && !e.isControlDown();
    }
  }

  /// <summary>
  /// Adapter that forwards milestone changes from the board's MilestoneManager to the static
  /// onMilestoneChanged handler. DoLoad registers one instance once the panel is built.
  /// </summary>
  private class _MilestoneListener : MilestoneListener
  {
    public void milestoneChanged(MilestoneManager source, MilestoneSequence sequence)
    {
      Startup.onMilestoneChanged(source, sequence);
    }
  }

  /// <summary>
  /// Each value is a bit index into m_debugOptions. DebugSet tests bit 1 &lt;&lt; value, so
  /// PREDICATES is bit 0.
  /// </summary>
  public enum DEBUG
  {
    PREDICATES
  }

  public AudioMixerGroup m_masterMixer;
  public MixerGroup[] m_mixers;

  public AudioMixerSnapshot m_pausedSnapshot;
  public AudioMixerSnapshot m_unPausedSnapshot;
  /// <summary>
  /// Duration in seconds passed to TransitionTo when switching between the paused and unpaused
  /// snapshots.
  /// </summary>
  public float m_audioTransitionTime = 0.1f;

  /// <summary>
  /// s_reallyQuit and s_confirmQuit decide whether OnApplicationQuit lets the application close or
  /// cancels and asks first. s_showMouse gates the on-screen pointer in Update.
  /// </summary>
  static bool s_reallyQuit = true;
  static bool s_confirmQuit = false;
  static bool s_showMouse = true;
  static bool s_showJoystick = false;

  /// <summary>
  /// Milestone sequence whose active milestone is saved as progress in onMilestoneChanged. Reaching
  /// kCreditsMilestone in this sequence ends the game.
  /// </summary>
  public const string kSaveMilestoneSequence = "chapters";
  public const string kStartMilestone = "chapter0";
  public const string kCreditsMilestone = "credits";

  /// <summary>
  /// Milestone sequence used only for achievement tracking. Its milestone IDs are matched against
  /// the rock and clock constants below.
  /// </summary>
  public const string kAchievementMilestoneSequence = "achievements";
  const string kAchievementRockStart = "rock_puzzle_started";
  const string kAchievementRockFail = "rock_puzzle_failed";
  const string kAchievementRockSolve = "rock_puzzle_solved";
  const string kAchievementClockSolve = "clock_achievement_solved";

  #region S_STARTUP

  /// <summary>
  /// The one live instance, set in Start. Every static accessor reads it, and most return null or a
  /// default while it is unset.
  /// </summary>
  private static Startup s_startup;

  #endregion /*S_STARTUP*/

  // Scene content
  public GameObject m_grid = null;
  public PageSlider m_slider = null;

  /// <summary>
  /// Project description imported by XmlImporter in DoLoad. It is released and nulled afterwards,
  /// so a second DoLoad would skip the project import.
  /// </summary>
  public TextAsset m_projectXML = null;

  public RectTransform m_zoomCanvas = null;
  public CardZoom m_zoomImage = null;
  public RectTransform m_zoomMiniImage = null;

  public RectTransform m_shrinkParent = null;

  // Private objects
  PatchworkProject m_project;
  PackedTextures m_textures;
  GridViewerPanel m_panel;
  PatchworkMouseInput m_mouseInputSensor;

  public Material m_spriteMaterial = null;
  public Material m_inverseMaskMaterial = null;
  public Material m_meshMaterial = null;
  public Material m_blurMaterial = null;
  public Material m_shadowMaterial = null;
  public Shader m_blurShader = null;

  public Sprite m_cursorDefault = null;
  public Sprite m_waitCursor = null;
  public Sprite m_moveCursor = null;
  public Sprite m_hotSpotCursor = null;
  public Sprite m_switchReticle = null;
  public Sprite m_DirButtonImageOver = null;
  public Sprite m_DirButtonImage = null;
  public Sprite m_BackButtonImage = null;
  public Sprite m_BackButtonImageOver = null;
  public Sprite m_DirButtonSwitch_Right = null;
  public Sprite m_DirButtonSwitch_Left = null;
  public Sprite m_DirButtonSwitch_Up = null;
  public Sprite m_DirButtonSwitch_Down = null;
  public Sprite m_DirButtonSwitch_A = null;
  public Sprite m_DirButtonSwitch_B = null;
  public Sprite m_DirButtonSwitch_X = null;
  public Sprite m_DirButtonSwitch_Y = null;
  public Sprite m_CenterImage = null;

  public Sprite m_InstructionDefaultCursorImage;
  public Sprite m_InstructionMoveCursor;

  public Sprite m_Ring = null;
  /// <summary>
  /// Static wrappers around the Inspector sprites, built once in Start so that code working with
  /// awt_BufferedImage can draw the hotspot buttons, ring, center image and instruction cursors.
  /// </summary>
  public static awt_BufferedImage HS_DIR_BUTTON_IMAGE_OVER;
  public static awt_BufferedImage HS_DIR_BUTTON_IMAGE;
  public static awt_BufferedImage HS_BACK_BUTTON_IMAGE;
  public static awt_BufferedImage HS_BACK_BUTTON_IMAGE_OVER;
  public const float s_hsButtonWidth = 40f;
  public const float s_hsButtonHeight = 40f;
  public static awt_BufferedImage HS_CENTER_IMAGE;
  public static awt_BufferedImage HS_RING_IMAGE;
  public static awt_BufferedImage INSTRUCTION_DEFAULT_CURSOR;
  public static awt_BufferedImage INSTRUCTION_MOVE_CURSOR;

  public Image m_mousePointer = null;
  public MagnetPointer m_magnetPointer = null;
  public Image m_instructionPointer = null;

  RectTransform m_mousePointerRect;
  RectTransform m_magnetPointerRect;
  RectTransform m_rectTransform;

  /// <summary>
  /// Bit set read by DebugSet. LateUpdate clears it every frame and sets bit 0 while keypad 0 is
  /// held, so any value set in the Inspector is overwritten after the first frame.
  /// </summary>
  public ulong m_debugOptions = 0L;
  public Sprite m_missingImage;

  public Book m_book;
  public ButtonFader m_pauseButton = null;
  public Sprite m_pause = null;
  public Sprite m_play = null;

  public RawImage m_movie = null;   // visible when movie is playing
  public Image m_splash = null;     // image that covers screen.

  public RawImage m_movieBG = null; // backdrop for movie to hide grid
  public WinScreenController m_winScreen = null;
  SplashController m_splashController = null;

  public OptionMenu m_menuController = null;

  public CreditsController m_creditsController = null;
  public CreditsController m_creditsController_Menu = null;

  public FrameRateCounter m_frameRateCounter;

  /// <summary>
  /// Shader property IDs for _MaskTex and _HazeColor, resolved once in Start so material code can
  /// set these properties without a string lookup each time.
  /// </summary>
  private static int _s_maskTexId;
  private static int _s_hazeColorId;

  public static int s_maskTexId { get { return _s_maskTexId; } }
  public static int s_hazeColorId { get { return _s_hazeColorId; } }

  public bool m_showRealCursor = true;

  /// <summary>
  /// Static view of m_showRealCursor; Update copies it to the hardware cursor's visibility every
  /// frame. With no instance, the getter reports true and the setter does nothing.
  /// </summary>
  public static bool showRealCursor
  {
    get { return (s_startup == null) ? true : s_startup.m_showRealCursor; }
    set { if (s_startup != null) s_startup.m_showRealCursor = value; }
  }

  public RectTransform m_CardGridRender = null;

  public AudioSource m_openingMusic = null;
  /// <summary>
  /// Filled in Start with every AudioSource already on this object; PlaySFX picks the first idle
  /// one. Sources added later by GetAudioSource are not in this pool.
  /// </summary>
  private AudioSource[] m_sfxSourcePool;
  public SoundEffect m_sfxMenuOpen;
  public SoundEffect m_sfxMenuClose;
  public SoundEffect m_sfxMenuSelect;
  public SoundEffect m_sfxMenuDeselect;
  public SoundEffect m_sfxMenuDialogOpen;
  public SoundEffect m_sfxMenuDialogClose;
  public SoundEffect m_sfxPing;
  public SoundEffect m_sfxPingEmpty;
  public SoundEffect m_sfxNonInteractive;

  /// <summary>
  /// Window handle captured in Start with GetActiveWindow. OnApplicationQuit brings this window
  /// back to the front before showing the quit dialog.
  /// </summary>
  private IntPtr m_myWindow;

  /// <summary>
  /// Starting a game moves through SHOW_SPLASH, SHOWING_SPLASH, LOADING, LOADED, FADEIN_GAME and
  /// PLAY_GAME. The other path runs FADEOUT_GAME, then HOLD_AFTER_LOAD, then either FADEIN_GAME or
  /// SHOW_END_GAME and SHOWING_END_GAME, and back to SHOW_SPLASH. The field starts at SHOW_SPLASH,
  /// the enum's zero value, which is what triggers the first splash.
  /// </summary>
  enum GameState
  {
    SHOW_SPLASH,
    SHOWING_SPLASH,
    LOADING,
    LOADED,
    FADEIN_GAME,
    PLAY_GAME,
    FADEOUT_GAME,
    HOLD_AFTER_LOAD,
    SHOW_END_GAME,
    SHOWING_END_GAME,
  }
  /// <summary>
  /// m_gameStateTime holds the Time.time at which the timed states (the fades and the half-second
  /// hold) began.
  /// </summary>
  GameState m_gameState;
  float m_gameStateTime;
  /// <summary>
  /// Real play time used for the speed achievement and exposed through GetGameTime and SetGameTime.
  /// It advances only in PLAY_GAME while not paused, and it uses unscaled time.
  /// </summary>
  float m_gameTimer;
  bool m_restart;
  bool m_paused;
  float m_pausedTime = 0f;
  /// <summary>
  /// m_pausedFrame is the last frame on which m_paused was true, and Paused() compares against it.
  /// Starting at -2 keeps Paused() false until a paused frame has been recorded.
  /// </summary>
  int m_pausedFrame = -2;
  int m_pausedFrames = 0;
  /// <summary>
  /// Frame exempt from pause accounting: Paused() is false on it, and Update adds no paused time or
  /// paused frame for it.
  /// </summary>
  int m_stepFrame = -2;
  /// <summary>
  /// Advances by a fixed 1/30 on each unpaused play frame, whatever the real frame rate.
  /// </summary>
  float m_gameTime = 0f;

  const float kDemoTimeout = 120f;    // seconds til demo reverts to splash
  const float kShowSplashTime = 3f; // seconds incl fadeout
  const float kFadeSplashTime = 1f;

  /// <summary>
  /// Set once DoLoad completes, whether or not the project loaded. It also stops later visits to
  /// SHOWING_SPLASH from starting DoLoad again.
  /// </summary>
  bool m_isLoadFinished = false;
  bool m_doLoad = true;
  bool m_firstPause = false;
  // each listener in this list needs to handle the state of the board before it is loaded
  private _MilestoneListener m_milestoneListener = new _MilestoneListener();

  /// <summary>
  /// Returns the mixer of the first entry in m_mixers, in array order, whose name is a prefix of
  /// id, so a short name listed earlier shadows longer ones. Example: with entries "SFX" then
  /// "SFX_Master", the id "SFX_Master" matches "SFX". Logs an error and returns null when nothing
  /// matches. Requires Start to have run.
  /// </summary>
  public static AudioMixerGroup GetAudioMixer(string id)
  {
    foreach (MixerGroup mix in s_startup.m_mixers)
    {
      if (id.StartsWith(mix.m_name))
      {
        return mix.m_mixer;
      }
    }

    Debug.LogError("Missing audio group " + id);
    return null;
  }

  /// <summary>
  /// Uses the same prefix matching as GetAudioMixer, and reports through isDelayed whether the
  /// pause should go through DelayedPauseAudio. Unmatched ids log an error and are treated as not
  /// pausing.
  /// </summary>
  public static bool ShouldIPause(string id, out bool isDelayed)
  {
    foreach (MixerGroup mix in s_startup.m_mixers)
    {
      if (id.StartsWith(mix.m_name))
      {
        isDelayed = mix.m_delayPause;
        return mix.m_shouldIPause;
      }
    }

    Debug.LogError("Missing audio group " + id);
    isDelayed = false;
    return false;
  }

  /// <summary>
  /// Pending delayed pauses, keyed by source. A second request for a source that already has one
  /// pending is ignored, so the first delay stands. NotifyUnpauseAudio cancels the pending pause so
  /// that a resumed source is not paused afterwards.
  /// </summary>
  static Dictionary<AudioSource, Coroutine> s_delayedPauseMap = new Dictionary<AudioSource, Coroutine>();
  public static void DelayedPauseAudio(AudioSource source, float delay)
  {
    if (s_delayedPauseMap.ContainsKey(source))
    {
      return;
    }
    s_delayedPauseMap[source] = Get().StartCoroutine(Get().DoDelayedPauseAudio(source, delay));
  }
  public static void NotifyUnpauseAudio(AudioSource source)
  {
    if (s_delayedPauseMap.ContainsKey(source))
    {
      Get().StopCoroutine(s_delayedPauseMap[source]);
      s_delayedPauseMap.Remove(source);
    }
  }

  /// <summary>
  /// Waits delay seconds of scaled time and pauses the source. It then drops the source from the
  /// map so a later request can schedule a new pause.
  /// </summary>
  IEnumerator DoDelayedPauseAudio(AudioSource source, float delay)
  {
    yield return new WaitForSeconds(delay);
    source.Pause();
    s_delayedPauseMap.Remove(source);
  }

  // Auxiliary methods
  public static Startup Get()
  {
    return s_startup;
  }

  public static void ShowMouseCursor(bool show)
  {
    s_showMouse = show;
  }

  public static void ShowJoystickCursor(bool show)
  {
    s_showJoystick = show;
  }

  //--------------------------
  // load various files
  [DllImport("user32.dll")]
  private static extern IntPtr GetActiveWindow();

  /// <summary>
  /// Used by OnApplicationQuit, with the handle from GetActiveWindow, to raise the game window
  /// before the quit confirmation appears. These user32 imports exist only on Windows.
  /// </summary>
  [DllImport("user32.dll")]
  private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);
  /// <summary>
  /// Reads the "soundtrack" resource as a Directory listing, then loads each listed
  /// "soundtrack/&lt;name&gt;" text asset, one per yield. The array goes to the project, and an
  /// asset that fails to load leaves a null slot. LoadClips and the panel's soundtrack refresh run
  /// even when the listing is missing, so m_project must already exist.
  /// </summary>
  IEnumerator DoLoadAudio()
  {
    ResourceRequest request;
    request = Resources.LoadAsync("soundtrack");
    yield return request;

    TextAsset list = request.asset as TextAsset;
    if (list)
    {
      Stream s = new MemoryStream(list.bytes);
      XmlSerializer xmls = new XmlSerializer(typeof(Directory));
      Directory dir = xmls.Deserialize(s) as Directory;
      TextAsset[] audioXML = new TextAsset[dir.m_entries.Count];
      int index = 0;

      foreach (string filename in dir.m_entries)
      {
        request = Resources.LoadAsync("soundtrack/" + filename);
        yield return request;
        audioXML[index] = request.asset as TextAsset;
        index++;
      }
      Resources.UnloadAsset(list);

      m_project.LoadAudio(audioXML);
    }
    m_project.LoadClips();

    if (null != m_panel)
    {
      m_panel.updateSoundtrack();
    }
  }

  /// <summary>
  /// Restarts the soundtrack load on this object. Usable only after DoLoad has created m_project.
  /// </summary>
  public void ReloadAudio()
  {
    StartCoroutine(DoLoadAudio());
  }

  /// <summary>
  /// Started from Update in SHOWING_SPLASH. It imports the packed texture sheets listed in the
  /// "list" resource, then the project XML and the soundtrack, and finally builds the grid panel.
  /// Each Resources.LoadAsync is awaited, so loading spreads across frames while the splash
  /// animates. m_isLoadFinished is set at the end even if the project import failed.
  /// </summary>
  IEnumerator DoLoad()
  {
    float startTime = Time.realtimeSinceStartup;
    ResourceRequest request = Resources.LoadAsync("list");  // holds list of directories to load
    yield return request;

    TextAsset list = request.asset as TextAsset;
    if (list)
    {
      // PackedTextures is created only when the list exists; otherwise m_textures stays null.
      m_textures = new PackedTextures();

      Stream s = new MemoryStream(list.bytes);
      XmlSerializer xmls = new XmlSerializer(typeof(Directory));
      Directory dir = xmls.Deserialize(s) as Directory;

      foreach (string filename in dir.m_entries)
      {
        // Each listed name is looked up under Packed/final/xml/, and its sheet is registered under
        // Packed/final/ plus the asset's own name.
        request = Resources.LoadAsync("Packed/final/xml/" + filename);
        yield return request;
        TextAsset xml = request.asset as TextAsset;
        if (xml)
        {
          using (StringReader r = new StringReader(xml.text))
          {
            m_textures.Import(r, "Packed/final/" + xml.name);
          }
          Resources.UnloadAsset(xml);
        }
        else
        {
          Debug.LogError("Load failed for file: " + filename);
        }
      }
      Resources.UnloadAsset(list);
    }

    if (m_projectXML != null)           // allow for loading performance
    {
      using (StringReader reader = new StringReader(m_projectXML.text))
      {
        float stepStartTime = Time.realtimeSinceStartup;
        // Added as a component so DoImport can run as a coroutine; this coroutine resumes only
        // once the import has finished.
        XmlImporter importer = gameObject.AddComponent<XmlImporter>();

        // In a separate Update call.
        yield return new WaitForEndOfFrame();

        yield return StartCoroutine(importer.DoImport(reader));

        // In a separate Update call.
        yield return new WaitForEndOfFrame();

        m_project = importer.GetProject();

        // When the project is null, no audio, panel or input wiring is set up, but loading still
        // counts as finished.
        if (m_project != null)
        {
          yield return StartCoroutine(DoLoadAudio());

          // At this point we can continue with loading as the loading
          // splash animation is done, but we don't want the game fade-in
          // to procced until the splash image finishes displaying.
          while (!m_splashController.IsHoldingLastImage())
          {
            yield return new WaitForEndOfFrame();
          }

          // The panel is created only here, after audio has loaded and the splash is holding its
          // last image. Until then, the later states and the static helpers that use m_panel see
          // null.
          m_panel = m_grid.AddComponent<GridViewerPanel>();
          m_panel.SetGridViewerPanel(PatchworkProject.CARD_DIMENSION);

          // The input sensor is refreshed and attached to the panel before the project is set. It
          // gets the panel back once the board has been built.
          m_mouseInputSensor.updateStatus();
          m_panel.setPointerInputDevice(m_mouseInputSensor);
          m_panel.setProject(m_project);

          // Registered before newGame, so milestone changes made while the new game is set up
          // already reach onMilestoneChanged.
          m_panel.getMilestoneManager().addMilestoneListener(m_milestoneListener);
          m_panel.updateSoundtrack();

          m_panel.newGame(true);

          // Reset the game and pause the cards
          // until the current state is explicitly set.
          m_panel.setPaused(true);

          m_mouseInputSensor.SetGridViewerPanel(m_panel);

          UpdateMilestoneButtons();
        }
        else
        {
          Debug.Log("FAILURE! @" + Time.realtimeSinceStartup);
        }
      }
      // Releasing and nulling the project XML means a later DoLoad would skip this whole block.
      Resources.UnloadAsset(m_projectXML);
      m_projectXML = null;
    }

    Debug.Log("Finished loading in " + (Time.realtimeSinceStartup - startTime) + " s");
    m_isLoadFinished = true;
  }

  /// <summary>
  /// Applies the saved SFX and music volumes to the mixer, converting the stored linear levels with
  /// Settings.Linear2Decibel, then starts the opening music. Called from Start before the splash.
  /// </summary>
  public void StartMusic()
  {
    // Get the volume setting
    m_masterMixer.audioMixer.SetFloat("volume_SFX",
        Settings.Linear2Decibel(Settings.GetVolume(Settings.VolumeCategory.SFX)));

    m_masterMixer.audioMixer.SetFloat("volume_Music",
        Settings.Linear2Decibel(Settings.GetVolume(Settings.VolumeCategory.MUSIC)));
    m_openingMusic.Play();
  }

  /// <summary>
  /// Keeps only the first Startup: any later one destroys its own component and stops. The rest
  /// wires up statics, audio and input. m_grid, m_masterMixer and m_openingMusic must be assigned.
  /// State-machine work waits for Update, since m_gameState already holds SHOW_SPLASH.
  /// </summary>
  void Start()
  {
    if (s_startup != null)
    {
      Destroy(this);
      return;
    }
    s_startup = this;

    // base mouse behavior on this window
    m_myWindow = GetActiveWindow();

    // Captures the AudioSources present at this point as the SFX pool. Their order in the
    // GetComponents result decides which idle source PlaySFX uses first.
    m_sfxSourcePool = GetComponents<AudioSource>();

    _s_hazeColorId = Shader.PropertyToID("_HazeColor");
    _s_maskTexId = Shader.PropertyToID("_MaskTex");

    //start steam up early
    Achievements.Init();
    SteamSave.Init();
    TextTable.Get().Init();

    // Start 'em all out at zero
    m_masterMixer.audioMixer.SetFloat("volume_Master", 0);

    StartMusic();

    if (m_splash != null)
    {
      m_splashController = m_splash.GetComponent<SplashController>();
    }

    // create an awt button image around a Unity Sprite.
    HS_DIR_BUTTON_IMAGE_OVER = new awt_BufferedImage(m_DirButtonImageOver);
    HS_DIR_BUTTON_IMAGE = new awt_BufferedImage(m_DirButtonImage);
    HS_BACK_BUTTON_IMAGE = new awt_BufferedImage(m_BackButtonImage);
    HS_BACK_BUTTON_IMAGE_OVER = new awt_BufferedImage(m_BackButtonImageOver);
    HS_CENTER_IMAGE = new awt_BufferedImage(m_CenterImage);
    HS_RING_IMAGE = new awt_BufferedImage(m_Ring);
    INSTRUCTION_DEFAULT_CURSOR = new awt_BufferedImage(m_InstructionDefaultCursorImage);
    INSTRUCTION_MOVE_CURSOR = new awt_BufferedImage(m_InstructionMoveCursor);

    UnityEngine.Cursor.visible = m_showRealCursor;

    Debug.Log("Starting...");

    m_rectTransform = m_grid.GetComponent<RectTransform>();

    if (m_mousePointer != null)
    {
      m_mousePointerRect = m_mousePointer.rectTransform;
    }

    if (m_magnetPointer != null)
    {
      m_magnetPointerRect = m_magnetPointer.GetComponent<RectTransform>();
    }

    Filter<awt_MouseEvent> mouseEventFilter =
      new Filter_MouseEvent();

    PatchworkMouseInput mouseInput = m_grid.AddComponent<PatchworkMouseInput>();
    mouseInput.Init(2, 200, mouseEventFilter);

    m_mouseInputSensor = mouseInput;

    // Hack for the start game to work the first time for the demo
    StartCoroutine(DelayedUnpause());
  }

  /// <summary>
  /// Waits for the end of the first frame, then calls PauseGame(false). Because m_firstPause is
  /// still false, this first call plays no menu sound, but it marks later calls to play one, and it
  /// calls m_menuController.Show(false).
  /// </summary>
  IEnumerator DelayedUnpause()
  {
    yield return new WaitForEndOfFrame();
    PauseGame(false);
  }

  /// <summary>
  /// Counts delay down by Time.deltaTime once per frame, then unpauses the board unless the game
  /// has been paused again first. Example: a delay of 0.5 at 60 fps takes about 30 frames; a pause
  /// at 0.3 s ends the loop and the board stays paused. Needs m_panel set.
  /// </summary>
  IEnumerator DelayedUnpauseGame(float delay)
  {
    while (delay > 0f && !m_paused)
    {
      delay -= Time.deltaTime;
      yield return new WaitForEndOfFrame();
    }

    if (!m_paused)
    {
      m_panel.setPaused(false);
    }
  }

  /// <summary>
  /// Tests bit (int)debug of m_debugOptions; for PREDICATES, value 0, the mask is 1. It reflects
  /// keypad 0 as of the most recent LateUpdate.
  /// </summary>
  public static bool DebugSet(DEBUG debug)
  {
    ulong bit = 1UL << (int)debug;
    return ((s_startup.m_debugOptions & bit) != 0);
  }

  /// <summary>
  /// Raw pause flag. It reports true when no instance exists, unlike Paused(), which reports false.
  /// </summary>
  public static bool paused
  {
    get { return (s_startup == null) ? true : s_startup.m_paused; }
  }

  /// <summary>
  /// Toggles the book's interactivity (when a book is assigned) together with the pause button.
  /// m_pauseButton must be assigned.
  /// </summary>
  void EnableButtons(bool on)
  {
    if (null != m_book)
    {
      m_book.interactable = on;
    }

    m_pauseButton.Enable(on);
  }

  /// <summary>
  /// Hides the credits and starts the win screen's title fade. It also clears s_confirmQuit, so
  /// closing the application no longer asks for confirmation.
  /// </summary>
  void EndGame(bool restart)
  {
    s_confirmQuit = false;

    m_creditsController.Show(false);

    m_winScreen.FadeTitle();
  }

  /// <summary>
  /// Final step of both fade-in paths: it enables quit confirmation, unpauses, enables the buttons
  /// and on-screen pointer, and enters PLAY_GAME. SetPause runs before the state change, while
  /// m_gameState is still FADEIN_GAME, so the board is unpaused at once rather than through
  /// DelayedUnpauseGame.
  /// </summary>
  private void BeginGame()
  {
    s_confirmQuit = true;
    s_reallyQuit = false;

    SetPause(false);
    EnableButtons(true);

    m_mousePointerRect.gameObject.SetActive(true);

    m_gameState = GameState.PLAY_GAME;
  }

  // Update is called once per frame
  void Update()
  {
    // Take care of fullscreen on/off
    if (Input.GetKeyDown(KeyCode.Return)
      && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
      )
    {
      // Alt+Enter toggles fullscreen through the options menu. Otherwise the current mode is
      // reasserted: a fullscreen window whose size differs from the display resolution is set
      // fullscreen again, and a window larger than the display is forced windowed.
      m_menuController.OnFullScreen(!Screen.fullScreen);
    }
    else
    {
      if (Screen.fullScreen)
      {
        if (Screen.width != Screen.currentResolution.width || Screen.height != Screen.currentResolution.height)
        {
          m_menuController.OnFullScreen(true);
        }
      }
      else
      {
        if (Screen.width > Screen.currentResolution.width || Screen.height > Screen.currentResolution.height)
        {
          m_menuController.OnFullScreen(false);
        }
      }
    }

    // The states below are tested with separate if statements in this order, so one frame can pass
    // through several. From SHOW_SPLASH a single frame reaches LOADING. Once loading has finished,
    // LOADING, LOADED and FADEIN_GAME can all follow in the same frame if the splash is already
    // off.
    if (m_gameState == GameState.FADEOUT_GAME)
    {
      // Fades the backdrop in over kFadeSplashTime: at 0.25 s its alpha is 0.25. The frame after
      // the fade completes snaps alpha to 1, and only the frame after that restarts and saves the
      // board, so the restart happens behind a fully opaque backdrop.
      float dt = Time.time - m_gameStateTime;
      if (dt < kFadeSplashTime)
      {
        float scale = dt / kFadeSplashTime;

        m_movieBG.color = new Color(1f, 1f, 1f, scale);
      }
      else if (m_movieBG.color.a < 1.0f)
      {
        m_movieBG.color = new Color(1f, 1f, 1f, 1f);
      }
      else
      {
        m_panel.restart();
        m_panel.NeedSave();
        m_gameState = GameState.HOLD_AFTER_LOAD;
        m_gameStateTime = Time.time;
      }
    }

    if (m_gameState == GameState.HOLD_AFTER_LOAD)
    {
      float dt = Time.time - m_gameStateTime;
      // After half a second of hold, m_restart selects fading back into play; otherwise the
      // end-game splash is shown. The flag is cleared either way.
      if (dt > 0.5f)
      {
        if (m_restart)
        {
          m_gameState = GameState.FADEIN_GAME;
          m_gameStateTime = Time.time;
        }
        else
        {
          m_gameState = GameState.SHOW_END_GAME;
        }
        m_restart = false;
      }
    }

    if (m_gameState == GameState.SHOW_END_GAME)
    {
      // Pauses, covers the board with an opaque backdrop, and starts the splash's end-game
      // sequence. SHOWING_END_GAME then waits for the splash to report off before returning to
      // SHOW_SPLASH.
      SetPause(true);

      m_movieBG.color = new Color(1f, 1f, 1f, 1f);
      m_movieBG.gameObject.SetActive(true);
      m_splashController.gameObject.SetActive(true);
      m_splashController.StartEndGame(kFadeSplashTime, kShowSplashTime);
      m_gameState = GameState.SHOWING_END_GAME;
    }
    if (m_gameState == GameState.SHOWING_END_GAME && m_splashController.off)
    {
      m_gameState = GameState.SHOW_SPLASH;
    }

    // One time startup (immediately after first frame).
    if (m_gameState == GameState.SHOW_SPLASH)
    {
      // The TransitionTo to the unpaused snapshot comes right after SetPause(true) has started the
      // paused one and replaces it, so audio keeps its unpaused mix during the splash. The splash
      // itself runs with kFadeSplashTime and kShowSplashTime.
      SetPause(true);

      m_unPausedSnapshot.TransitionTo(m_audioTransitionTime);
      m_gameStateTime = Time.time;
      EnableButtons(false);
      m_movieBG.color = new Color(1f, 1f, 1f, 1f);
      m_movieBG.gameObject.SetActive(true);
      m_splashController.StartSplash(kFadeSplashTime, kShowSplashTime);
      m_splashController.gameObject.SetActive(true);
      m_gameState = GameState.SHOWING_SPLASH;
    }

    // Asynchronously load everything else...
    if (m_gameState == GameState.SHOWING_SPLASH)
    {
      // DoLoad starts only on the first pass. When a new game returns here, loading is already
      // finished and the next check moves straight on to LOADED.
      if (!m_isLoadFinished)
      {
        StartCoroutine(DoLoad());
      }
      m_gameState = GameState.LOADING;
    }

    // When both loading is done and the splash has shown for its
    // minimum time, stop the splash control object  (and the fade-out
    // animation that goes with it).
    if (m_gameState == GameState.LOADING && m_isLoadFinished)
    {
      // LOADED waits for the splash to report off, and the splash object is then deactivated, so
      // FADEIN_GAME takes its timed branch.
      m_splashController.AllowToFinish();
      m_gameState = GameState.LOADED;
    }

    if (m_gameState == GameState.LOADED && m_splashController.off)
    {
      m_gameStateTime = Time.time;
      m_gameState = GameState.FADEIN_GAME;
      m_splashController.gameObject.SetActive(false);
    }

    // There are two fade-in paths. While the splash object is still active, the backdrop copies
    // the splash image's alpha and play begins when the splash is off. Otherwise the backdrop
    // alpha and the music volume fall together from 1 to 0 over kFadeSplashTime (at 0.4 s both are
    // 0.6), and the music stops before play begins.
    if (m_gameState == GameState.FADEIN_GAME)
    {
      s_confirmQuit = true;

      if (m_splashController.isActiveAndEnabled)
      {
        m_movieBG.color = new Color(1f, 1f, 1f, m_splash.color.a);

        if (m_splashController.off)
        {
          m_splashController.gameObject.SetActive(false);
          m_movieBG.gameObject.SetActive(false);
          BeginGame();
        }
      }
      else
      {
        float dt = Time.time - m_gameStateTime;
        if (dt < kFadeSplashTime)
        {
          float scale = 1f - dt / kFadeSplashTime;

          m_movieBG.color = new Color(1f, 1f, 1f, scale);

          if (null != m_openingMusic)
          {
            m_openingMusic.volume = scale;
          }
        }
        else
        {
          if (null != m_openingMusic)
          {
            m_openingMusic.Stop();
          }

          m_splashController.gameObject.SetActive(false);
          m_movieBG.gameObject.SetActive(false);
          BeginGame();
        }
      }
    }

    if (m_gameState == GameState.PLAY_GAME)
    {
      // m_gameTime gains a fixed step per frame, while m_gameTimer accumulates real unscaled
      // seconds. Escape is checked only while unpaused, so here it can pause but not resume.
      if (!m_paused)
      {
        m_gameTime += 1f / 30f;
        m_gameTimer += Time.unscaledDeltaTime;

        if (Input.GetKeyDown(KeyCode.Escape))
        {
          PauseClicked();
        }
      }

      UpdatePauseIcon();
    }

    // Every paused frame records its number and, unless it is m_stepFrame, adds its deltaTime and
    // one frame to the totals that GameTime and GameFrames subtract.
    if (m_paused)
    {
      m_pausedFrame = Time.frameCount;
      if (m_stepFrame != Time.frameCount)
      {
        m_pausedTime += Time.deltaTime;
        ++m_pausedFrames;
      }
    }

    UnityEngine.Cursor.visible = m_showRealCursor;

    // The on-screen pointer is hidden while the mouse is outside the window and follows
    // s_showMouse over the credits. It is hidden during unpaused epilogue or ending phases, and
    // otherwise shows only in PLAY_GAME when s_showMouse is set. Its position is updated every
    // frame either way.
    if (m_mousePointerRect != null && m_rectTransform != null)
    {
      if (Input.mousePosition.x < 0
          || Input.mousePosition.x >= Screen.width
          || Input.mousePosition.y < 0
          || Input.mousePosition.y >= Screen.height)
      {
        s_startup.m_mousePointer.gameObject.SetActive(false);

      }
      else if (m_creditsController.isActiveAndEnabled)
      {
        s_startup.m_mousePointer.gameObject.SetActive(s_showMouse);
      }
      else
      {
        if (null != m_panel && (m_panel.getStoryPhase() == GridViewerPanel.StoryPhase.EPILOGUE || m_panel.getStoryPhase() == GridViewerPanel.StoryPhase.ENDING))
        {
          if (!paused)
          {
            s_startup.m_mousePointer.gameObject.SetActive(false);
          }
          else
          {
            s_startup.m_mousePointer.gameObject.SetActive(s_showMouse && m_gameState == GameState.PLAY_GAME);
          }
        }
        else
        {
          s_startup.m_mousePointer.gameObject.SetActive(s_showMouse && m_gameState == GameState.PLAY_GAME);
        }
      }
      // The mouse pointer lines up with the panel,
      // regardless of the screen's resolution or the user's playing area dimensions.
      m_mousePointerRect.anchoredPosition3D = GeomUtils.ScreenToPanelPosition(m_mousePointerRect.parent as RectTransform, Input.mousePosition, false);
    }

    // Do the animation update of everything in the game.
    if (!Startup.Paused())
    {
      // Paused() stays true for one frame after unpausing, so animations resume one frame after
      // m_paused changes.
      AbstractAnimation.UpdateAnimations();
    }
  }

  /// <summary>
  /// Rebuilds m_debugOptions every frame from the keyboard: bit 0 is set while keypad 0 is held.
  /// </summary>
  private void LateUpdate()
  {
    m_debugOptions = 0L;
    if (Input.GetKey(KeyCode.Keypad0))
    {
      m_debugOptions |= 1L << 0;
    }
  }

  /// <summary>
  /// Also true on the frame after the last paused frame, since m_pausedFrame is written only while
  /// m_paused is set. Example: paused through frame 100 and unpaused in frame 101, Paused() is
  /// still true during frame 101 and false from frame 102. m_stepFrame always reports unpaused.
  /// With no instance, this returns false.
  /// </summary>
  public static bool Paused()
  {
    if (s_startup != null)
    {
      return Time.frameCount != s_startup.m_stepFrame
        && Time.frameCount <= s_startup.m_pausedFrame + 1;
    }
    else
      return false;
  }

  /// <summary>
  /// Time.time minus the accumulated paused time. Example: at 100 s with 30 s spent paused, it
  /// returns 70.
  /// </summary>
  public static float GameTime()
  {
    float time = Time.time;
    if (s_startup != null)
    {
      time -= s_startup.m_pausedTime;
    }
    return time;
  }

  /// <summary>
  /// Frame count minus the frames counted as paused. Example: frame 500 with 120 paused frames
  /// gives 380.
  /// </summary>
  public static int GameFrames()
  {
    int frames = Time.frameCount;
    if (s_startup != null)
    {
      frames -= s_startup.m_pausedFrames;
    }
    return frames;
  }

  /// <summary>
  /// Zero whenever Paused() reports true, including the frame just after unpausing.
  /// </summary>
  public static float GameDeltaTime()
  {
    return Paused() ? 0f : Time.deltaTime;
  }


  public enum CURSOR
  {
    DEFAULT,
    WAIT,
    MOVE,
    HOTSPOT
  }

  /// <summary>
  /// While Paused() is true, the default sprite is kept whatever cursor is asked for, and unknown
  /// values also fall to the default case. The pointer is sized to its sprite's full texture. Its
  /// pivot is the sprite's pivot divided by the sprite rect: a 64x64 sprite pivoted at (8, 56) gets
  /// pivot (0.125, 0.875).
  /// </summary>
  void _SetMouse(CURSOR cursor)
  {
    Sprite sprite = m_cursorDefault;
    if (!Paused())
    {
      switch (cursor)
      {
        default:
        case CURSOR.DEFAULT:
          sprite = m_cursorDefault;
          break;

        case CURSOR.WAIT:
          sprite = m_waitCursor;
          break;

        case CURSOR.MOVE:
          sprite = m_moveCursor;
          break;

        case CURSOR.HOTSPOT:
          sprite = m_hotSpotCursor;
          break;
      }
    }

    if (m_mousePointer != null)
    {
      m_mousePointer.sprite = sprite;
      m_mousePointer.rectTransform.sizeDelta =
        new Vector2(m_mousePointer.sprite.texture.width, m_mousePointer.sprite.texture.height);
      m_mousePointer.rectTransform.pivot =
        new Vector2(sprite.pivot.x / sprite.rect.width, sprite.pivot.y / sprite.rect.height);
    }
  }

  /// <summary>
  /// Static entry point for cursor changes; ignored when no instance exists.
  /// </summary>
  public static void SetCursor(CURSOR cursor)
  {
    if (s_startup != null)
    {
      s_startup._SetMouse(cursor);
    }
  }

  /// <summary>
  /// This accessor and the ones below return null before Start has registered the instance.
  /// </summary>
  public static Material SpriteMaterial()
  {
    return (s_startup != null) ? s_startup.m_spriteMaterial : null;
  }


  public static Material InverseMaskMaterial()
  {
    return (s_startup != null) ? s_startup.m_inverseMaskMaterial : null;
  }

  public static Material MeshMaterial()
  {
    return (s_startup != null) ? s_startup.m_meshMaterial : null;
  }

  public static Sprite MissingImage()
  {
    return (s_startup != null) ? s_startup.m_missingImage : null;
  }

  public static Material BlurMaterial()
  {
    return (s_startup != null) ? s_startup.m_blurMaterial : null;
  }

  public static Material ShadowMaterial()
  {
    return (s_startup != null) ? s_startup.m_shadowMaterial : null;
  }

  public static Shader BlurShader()
  {
    return (s_startup != null) ? s_startup.m_blurShader : null;
  }

  /// <summary>
  /// Looks up a texture registered by DoLoad's PackedTextures import, so it works only after
  /// loading has created m_textures.
  /// </summary>
  public static VirtualTexture GetVirtualTexture(string resourcePath)
  {
    return (s_startup != null) ? s_startup.m_textures.GetVirtualTexture(resourcePath) : null;
  }

  /// <summary>
  /// Adds a fresh AudioSource to this object on every call. These sources are not part of the SFX
  /// pool captured in Start.
  /// </summary>
  public static AudioSource GetAudioSource()
  {
    if (s_startup != null)
    {
      return s_startup.gameObject.AddComponent<AudioSource>();
    }
    return null;
  }

  public static Image GetInstructionPointer()
  {
    return (s_startup != null) ? s_startup.m_instructionPointer : null;
  }

  public static RectTransform GetZoomCanvas()
  {
    return (s_startup != null) ? s_startup.m_zoomCanvas : null;
  }

  public static RectTransform GetShrinkParent()
  {
    return (s_startup != null) ? s_startup.m_shrinkParent : null;
  }

  public static CardZoom GetZoomImage()
  {
    return (s_startup != null) ? s_startup.m_zoomImage : null;
  }

  public static RectTransform GetZoomMiniImage()
  {
    return (s_startup != null) ? s_startup.m_zoomMiniImage : null;
  }

  // -----------------------
  public void SetPause(bool pause)
  {
    // Central pause switch, used by PauseGame, BeginGame and the splash and end-game states. It
    // updates the board, cursor and audio snapshot, but not the menu, which PauseGame handles.
    m_paused = pause;
    // In play the board is unpaused by DelayedUnpauseGame, half a second later (PauseGame).
    if (m_panel != null && (pause || m_gameState != GameState.PLAY_GAME))
    {
      m_panel.setPaused(pause);
    }

    // Mouse cursor update
    if (m_paused)
    {
      // Sets the pointer to the default sprite on pausing.
      _SetMouse(CURSOR.DEFAULT);
    }

    if (pause)
    {
      m_pausedSnapshot.TransitionTo(m_audioTransitionTime);
    }
    else
    {
      m_unPausedSnapshot.TransitionTo(m_audioTransitionTime);
    }
  }

  /// <summary>
  /// Shows the play icon while paused and the pause icon otherwise. The pause button's target
  /// graphic must be an Image.
  /// </summary>
  void UpdatePauseIcon()
  {
    ((Image)m_pauseButton.targetGraphic).sprite = m_paused ? m_play : m_pause;
  }

  /// <summary>
  /// Ignored while the win screen is active, so the menu cannot be toggled over it.
  /// </summary>
  public void PauseClicked()
  {
    if (m_winScreen.isActiveAndEnabled)
    {
      return;
    }

    PauseGame(!m_paused);
  }

  /// <summary>
  /// Pauses or resumes along with the menu, sound and slider. The first call ever plays no menu
  /// sound. Pausing switches the slider to page mode and resuming switches it to swipe mode.
  /// Resuming with a board present schedules the board's unpause half a second later through
  /// DelayedUnpauseGame.
  /// </summary>
  public void PauseGame(bool set)
  {
    SetPause(set);

    if (m_menuController != null)
    {
      if (m_firstPause)
      {
        PlaySFX(set ? m_sfxMenuOpen : m_sfxMenuClose);
      }
      else
      {
        m_firstPause = true;
      }
      m_menuController.Show(set);
    }

    if (null != m_slider)
    {
      m_slider.SetMode(set ? PageSlider.Mode.PageSlider : PageSlider.Mode.SwipeSlider);
    }

    if (!set && null != m_panel)
    {
      StartCoroutine(DelayedUnpauseGame(0.5f));  // has delay
    }

  }

  /// <summary>
  /// Asks for confirmation first; OnNewGame runs only if the dialog confirms, with argument 0.
  /// </summary>
  public void NewGameClicked()
  {
    m_menuController.ConfirmDialog(TextTable.Translate("Begin New Game?") + "\n" + TextTable.Translate("This will erase your current progress."), OnNewGame, 0);
  }

  /// <summary>
  /// Restarts the opening music from the beginning at full volume, and resets the board, the action
  /// and rock-fail counters and the play timer. It then sends the state machine back to SHOW_SPLASH
  /// with an opaque backdrop. Because loading has already finished, the splash leads straight to
  /// fade-in, and s_confirmQuit stays false until FADEIN_GAME sets it again.
  /// </summary>
  public void OnNewGame(int arg)
  {
    if (null != m_openingMusic)
    {
      m_openingMusic.time = 0f;
      m_openingMusic.volume = 1f;
      m_openingMusic.Play();
    }
    m_panel.restart();
    m_panel.NeedSave();
    Achievements.SetRockFailCount(0);
    Achievements.SetActionCount(0);
    m_gameTimer = 0f;
    PauseGame(false);         // immediate unpause
    StartCoroutine(DelayedUnpauseGame(0.5f));  // delayed unpause

    m_gameState = GameState.SHOW_SPLASH;
    m_movieBG.color = new Color(1f, 1f, 1f, 1f);
    m_movieBG.gameObject.SetActive(true);

    s_confirmQuit = false;
  }

  /// <summary>
  /// The chapter number travels through the dialog's integer argument to OnLoadChapter.
  /// </summary>
  public void LoadChapter(int chapter)
  {
    m_menuController.ConfirmDialog(
      TextTable.Translate("Load Chapter?") + "\n" + TextTable.Translate("This will erase your current progress."),
      OnLoadChapter,
      chapter
    );
  }

  /// <summary>
  /// Loads the chapter, refreshes the board and marks it for saving, and unpauses. It then closes
  /// the menu with a sound: Show receives m_paused, which PauseGame has just cleared.
  /// </summary>
  private void OnLoadChapter(int chapter)
  {
    m_panel.loadGame(chapter);
    m_panel.DoUpdate();
    m_panel.NeedSave();

    PauseGame(false);         // immediate unpause
    StartCoroutine(DelayedUnpauseGame(0.5f));  // delayed unpause

    if (m_menuController != null)
    {
      PlaySFX(m_sfxMenuClose);
      m_menuController.Show(m_paused);
    }
  }

  public void OnQuitClicked()
  {
    m_menuController.ConfirmDialog(
      TextTable.Translate("Quit Game?"), OnQuit, 0);
  }

  /// <summary>
  /// Quitting goes ahead when confirmation is off (outside play) or has already been granted by
  /// OnQuit. Otherwise the quit is cancelled: this window is raised, the game is paused if running,
  /// the menu credits are closed, and the quit dialog appears. Confirming it calls OnQuit, which
  /// sets s_reallyQuit so the next quit passes.
  /// </summary>
  void OnApplicationQuit()
  {
    Debug.Log("OnApplicationQuit");
    if (!s_confirmQuit)
    {
      s_reallyQuit = true;
    }

    if (!s_reallyQuit)
    {
      SwitchToThisWindow(m_myWindow, true);
      if (!m_paused)
      {
        PauseClicked();
      }
      if (m_creditsController_Menu.isActiveAndEnabled)
      {
        m_creditsController_Menu.Close();
      }

      Application.CancelQuit();
      m_menuController.ConfirmDialog(
        TextTable.Translate("Quit Game?"),
        OnQuit,
        0
      );
    }
  }

  /// <summary>
  /// Marks the quit as confirmed before calling Application.Quit, so OnApplicationQuit does not
  /// cancel it.
  /// </summary>
  private void OnQuit(int unused)
  {
    Debug.Log("Quit!");
    s_reallyQuit = true;
    Application.Quit();
  }

  /// <summary>
  /// Clears settings and achievements, then quits without a confirmation prompt.
  /// </summary>
  public void OnResetAll()
  {
    Settings.ResetAll();
    Achievements.ResetAll();
    s_reallyQuit = true;
    Application.Quit();
  }

  /// <summary>
  /// Records milestone 6 as the highest reached, loads the board state for id -1, then resumes as
  /// after any other load.
  /// </summary>
  public void OnEndGame()
  {
    Settings.SetMaxMilestone(6);
    m_panel.loadGame(-1);
    m_panel.DoUpdate();
    m_panel.NeedSave();

    PauseGame(false);         // immediate unpause
    StartCoroutine(DelayedUnpauseGame(0.5f));  // delayed unpause

    if (m_menuController != null)
    {
      PlaySFX(m_sfxMenuClose);
      m_menuController.Show(m_paused);
    }
  }

  /// <summary>
  /// Same load sequence as OnLoadChapter, but by milestone ID and without marking the board for
  /// saving.
  /// </summary>
  public void LoadMilestoneClicked(Milestone milestone)
  {
    m_panel.loadGame(milestone.getID());
    m_panel.DoUpdate();

    PauseGame(false);         // immediate unpause
    StartCoroutine(DelayedUnpauseGame(0.5f));  // delayed unpause

    if (s_startup.m_menuController != null)
    {
      PlaySFX(m_sfxMenuClose);
      m_menuController.Show(m_paused);
    }
  }

  /// <summary>
  /// Swaps the options menu for the menu's credits screen and triggers a heavy rumble.
  /// </summary>
  public void ShowCreditsClicked()
  {
    m_creditsController_Menu.Show(true);

    PlaySFX(m_sfxMenuClose);
    m_menuController.Show(false);
    Rumble.Heavy();
  }

  /// <summary>
  /// Loads a preset resource onto the board and resumes; does nothing without an instance. Unlike
  /// LoadManualClicked, it starts no second DelayedUnpauseGame, since PauseGame(false) already
  /// schedules one when the panel exists.
  /// </summary>
  public static void LoadPresetClicked(string file)
  {
    if (s_startup != null)
    {
      Debug.Log("loading preset " + file);
      s_startup.m_panel.loadGameFromResource(file);
      s_startup.m_panel.DoUpdate();

      s_startup.PauseGame(false);         // immediate unpause

      if (s_startup.m_menuController != null)
      {
        s_startup.PlaySFX(s_startup.m_sfxMenuClose);
        s_startup.m_menuController.Show(s_startup.m_paused);
      }
    }
  }

  public static void LoadManualClicked(string file)
  {
    if (s_startup != null)
    {
      s_startup.m_panel.loadGame(file);
      s_startup.m_panel.DoUpdate();

      s_startup.PauseGame(false);         // immediate unpause
      s_startup.StartCoroutine(s_startup.DelayedUnpauseGame(0.5f));  // delayed unpause

      if (s_startup.m_menuController != null)
      {
        s_startup.PlaySFX(s_startup.m_sfxMenuClose);
        s_startup.m_menuController.Show(s_startup.m_paused);
      }
    }
  }

  /// <summary>
  /// Saves under the given name, then refreshes the load menu so the new save is listed.
  /// </summary>
  public static void SaveManualClicked(string file)
  {
    if (s_startup != null)
    {
      s_startup.m_panel.saveGame(file, true);
      s_startup.m_menuController.UpdateLoadMenu();
    }
  }

  /// <summary>
  /// False when no instance exists.
  /// </summary>
  public static bool SaveExists(string name)
  {
    if (s_startup != null)
    {
      return s_startup.m_panel.SaveExists(name);
    }
    return false;
  }

  /// <summary>
  /// Forwards a milestone sequence and the panel to the options menu; does nothing without an
  /// instance or menu.
  /// </summary>
  public static void SetMilestones(MilestoneSequence sequence)
  {
    if (s_startup != null && s_startup.m_menuController != null)
    {
      s_startup.m_menuController.SetMilestones(sequence, s_startup.m_panel);
    }
  }

  void UpdateMilestoneButtons()
  {
    if (m_menuController != null)
    {
      m_menuController.UpdateMilestoneButtons();
    }
  }

  /// <summary>
  /// Turns a chapter milestone ID into a number: "chapter3" gives 3, read from the text after its
  /// 7-letter prefix; "finale" gives 6; anything else gives -1. Numbers 2 and up earn achievement
  /// type num - 2 (chapter3 earns type index 1), and the highest number is kept through Settings. A
  /// "chapter" ID whose suffix is not an integer makes int.Parse throw.
  /// </summary>
  void SaveMilestone(Milestone milestone)
  {
    string mName = milestone.getID();
    int num = -1;

    if (mName.StartsWith("chapter"))
    {
      num = int.Parse(mName.Substring(7));
    }
    else if (mName == "finale")
    {
      num = 6;
    }

    // Check for new achievement milestone
    if (num >= 2)
    {
      Achievements.Earn((Achievements.Type)(num - 2));
    }

    // Record as max
    int max = Settings.GetMaxMilestone();
    if (num > max)
    {
      Settings.SetMaxMilestone(num);
    }
  }

  /// <summary>
  /// Handles both tracked sequences. For chapters, it saves the active milestone. When credits
  /// become active during PLAY_GAME, it ends the game and awards completion, plus the click
  /// achievement for at most 500 clicks and the speed achievement for at most 1800 seconds (30
  /// minutes) of m_gameTimer. For the achievements sequence, it awards the clock, counts rock
  /// failures, and awards the rock solve only when no failures have been recorded.
  /// </summary>
  public static void onMilestoneChanged(MilestoneManager source, MilestoneSequence sequence)
  {
    if (s_startup != null)
    {
      if (sequence.getID() == kSaveMilestoneSequence)
      {
        Milestone active = source.getActiveMilestone(sequence);
        if (active != null)
        {
          s_startup.SaveMilestone(active);

          if (s_startup.m_gameState == GameState.PLAY_GAME && active.getID() == kCreditsMilestone)
          {
            // Reached the end.
            s_startup.EndGame(false);
            Debug.Log("Game Over");

            // game achievements
            Achievements.Earn(Achievements.Type.GAME_0);
            Debug.Log("Game completed in " + Achievements.GetActionCount() + " clicks");
            if (Achievements.GetActionCount() <= 500)
            {
              Achievements.Earn(Achievements.Type.CLICKS_0);
            }

            Debug.Log("Game completed in " + s_startup.GetGameTime() / 60f + " minutes");
            if (s_startup.GetGameTime() <= 1800)
            {
              Achievements.Earn(Achievements.Type.SPEED_0);
            }
          }

          s_startup.UpdateMilestoneButtons();
        }
        else
        {
          Debug.Log("Save: No active milestone for sequence " + sequence.getID());
        }
      }
      else if (sequence.getID() == kAchievementMilestoneSequence)
      {
        Milestone active = source.getActiveMilestone(sequence);
        if (active != null)
        {
          // board achievement tracking
          if (active.getID() == kAchievementClockSolve)
          {
            Achievements.Earn(Achievements.Type.CLOCK_0);
          }
          else if (active.getID() == kAchievementRockFail)
          {
            Achievements.AddRockFail();
          }
          else if (active.getID() == kAchievementRockSolve && Achievements.GetRockFailCount() == 0)
          {
            Achievements.Earn(Achievements.Type.ROCK_0);
          }
        }
      }
    }
  }

  public static Transform GetTransform()
  {
    return (s_startup != null) ? s_startup.transform : null;
  }

  public static WinScreenController GetWinScreen()
  {
    return (s_startup == null) ? null : s_startup.m_winScreen;
  }

  public static RectTransform CardGridRenderer()
  {
    return (s_startup == null) ? null : s_startup.m_CardGridRender;
  }

  /// <summary>
  /// Plays on the first pool source that is not playing, routed to the mixer whose name is a prefix
  /// of "Music_Master" or "SFX_Master". If every pooled source is busy, the sound is dropped. Null
  /// effects are ignored.
  /// </summary>
  public void PlaySFX(SoundEffect sfx, bool isMusic)
  {
    if (null != sfx)
    {
      foreach (AudioSource src in m_sfxSourcePool)
      {
        if (!src.isPlaying)
        {
          sfx.Play(src, GetAudioMixer(isMusic ? "Music_Master" : "SFX_Master"));
          return;
        }
      }
    }
  }
  public void PlaySFX(SoundEffect sfx)
  {
    PlaySFX(sfx, false);
  }

  /// <summary>
  /// Play time in seconds from m_gameTimer. SetGameTime lets callers restore it, and OnNewGame
  /// resets it to zero.
  /// </summary>
  public float GetGameTime()
  {
    return m_gameTimer;
  }

  public void SetGameTime(float timer)
  {
    m_gameTimer = timer;
  }

  /// <summary>
  /// XmlSerializer shape of the "list" and "soundtrack" index files: a Directory root whose
  /// m_entries element holds one string element per resource name.
  /// </summary>
  [System.Xml.Serialization.XmlRoot("Directory")]
  public class Directory
  {
    public List<string> m_entries;
  }
}
