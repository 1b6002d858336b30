/*
 * Each test runs the host program through HostRun.Play with the commands from Then, so every run
 * is a fresh process that starts past the splash with English chosen. The log is then cut at the
 * echoed marks by Section, and the listings in each piece are checked. Several tests call Play
 * twice on the same HostRun, so the second run starts from the save folder the first one left.
 * Some edit or cut the saved files in between to see how the next start reads them back.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// Jobs: the pause menu and its options, new game, chapters, save and load slots, presets, credits,
// quit, reset all and the tweaker, each played through the start program as a player would: the
// scene's controls pressed by name, the log, `screen`/`controls`/`audio` listings and the saved files
// checked. A line "mark <name>" (an unknown command) is echoed into the log to cut it in sections.
public class MenuTests
{
  // The start with English chosen after the splash, then play.
  static readonly string[] Start = { "wait 10", "press ENGLISH", "wait 4" };

  /// <summary>
  /// Puts Start before the given commands, so Then("key Escape") yields the four commands "wait
  /// 10", "press ENGLISH", "wait 4", "key Escape".
  /// </summary>
  static string[] Then(params string[] commands)
  {
    return Start.Concat(commands).ToArray();
  }

  // The log between "mark <from>" and the next mark (or the end).
  static string Section(string log, string from)
  {
    // The trailing space stops one mark from matching a longer one that starts with it: "mark load
    // " does not find "mark loaded", and "mark lsm " does not find "mark lsmloaded".
    int i = log.IndexOf("unknown command: mark " + from + " ", StringComparison.Ordinal);
    // A missing mark fails the test here with the mark's name, instead of failing later on an odd
    // Substring index.
    Assert.True(i >= 0, "no mark " + from);
    // Searching from i + 1 skips the section's own mark and finds the next one, if any.
    int j = log.IndexOf("unknown command: mark ", i + 1, StringComparison.Ordinal);
    // The last section runs to the end of the log, which also takes in the standard error that
    // Play appends.
    return (j < 0) ? log.Substring(i) : log.Substring(i, j - i);
  }

  /// <summary>
  /// The image path that shows in a listing once card A has taken the click at the board's centre
  /// (640,360); the tests use its absence to show that a click was not taken.
  /// </summary>
  const string Opened = "Grid/cardA/layer.png";

  [Fact]
  public void EscapePausesTheBoardAndResumingWaitsHalfASecondBeforeTheCardsTakeInput()
  {
    using (HostRun run = new HostRun())
    {
      // The "early" click comes 0.1 s after Resume, inside the half second, so it must be ignored.
      // The "late" click comes after a further second and opens the card.
      string log = run.Play(Then("key Escape", "wait 0.3", "mark paused", "screen", "controls", "audio",
        "press Resume", "click 640 360", "wait 0.1", "mark early", "screen", "audio",
        "wait 1", "click 640 360", "wait 0.5", "mark late", "screen"));
      string paused = Section(log, "paused");
      // The pause overlay covers the whole 1280x720 window at alpha 0.6.
      Assert.Contains("Canvas/PauseOverlay Image [-] (0,0 1280x720) a=0.6", paused);
      Assert.Contains("Canvas/PauseButton Image [play]", paused);
      // The "\n" requires the control's line to end right after its name. A control that cannot be
      // pressed has " (not interactable)" after its name, so this shows Resume can be pressed.
      Assert.Contains("Canvas/Menu/Options/Resume\n", paused);
      Assert.Contains("snapshot: Paused", paused);

      string early = Section(log, "early");
      Assert.Contains("snapshot: Unpaused", early);
      Assert.DoesNotContain(Opened, early);
      Assert.Contains(Opened, Section(log, "late"));
    }
  }

  [Fact]
  public void TheOptionsChangePingFullScreenLanguageAndVolumesAndAreSaved()
  {
    using (HostRun run = new HostRun())
    {
      // The first run's language choice after the splash: German.
      string log = run.Play("wait 10", "press GERMAN", "wait 4", "key Escape", "wait 0.5", "mark german", "screen",
        "press Ping", "press FullScreen", "wait 0.1", "mark full", "screen", "key Alt+Return", "wait 0.1", "mark window", "screen",
        "key Alt+Return", "wait 0.1", "key Alt+Return", "wait 0.1", "mark keys", "screen",
        "press Options/Language", "wait 0.1", "press ENGLISH", "wait 0.1", "mark english", "screen",
        "press SFXVolume 0.5", "press MusicVolume 0", "wait 1.5", "mark volume", "audio");
      Assert.Contains("Set Language to German", log);
      Assert.Contains("Options/Resume/Label Text [Arial] (240,614 200x32) a=1 \"Weiter\"", Section(log, "german"));
      // FullScreen switches the window to 1920x1080. One Alt+Return switches back to 1280x720, and
      // the next two cancel each other out.
      Assert.Contains("Canvas/PauseOverlay Image [-] (0,0 1920x1080)", Section(log, "full"));
      Assert.Contains("Canvas/PauseOverlay Image [-] (0,0 1280x720)", Section(log, "window"));
      Assert.Contains("Canvas/PauseOverlay Image [-] (0,0 1280x720)", Section(log, "keys"));
      Assert.Contains("Options/Resume/Label Text [Arial] (240,614 200x32) a=1 \"Resume\"", Section(log, "english"));
      Assert.Contains("Options/Ping/Check Image [ping_off]", Section(log, "english"));
      // Volume 0.5 shows as -6.02 dB, which matches 20·log10(0.5). Volume 0 shows as the floor
      // value of -80 dB.
      Assert.Contains("volume_SFX: -6.02 dB", Section(log, "volume"));
      Assert.Contains("volume_Music: -80.00 dB", Section(log, "volume"));

      string settings = File.ReadAllText(run.SaveFile("settings.xml"));
      // The saved volumes come SFX first, then Music (0.5, then 0), followed by the ping switch
      // and the chosen language.
      Assert.Contains("<volume><float>0.5</float><float>0</float></volume><pingEnable>false</pingEnable><language>ENGLISH</language>", settings);

      // The next start reads them back and asks for no language.
      log = run.Play("wait 10", "mark splash", "controls", "wait 4", "audio", "key Escape", "wait 0.5", "controls");
      // This run shares the save folder with the first one, so the settings are read back and the
      // language screen never appears.
      Assert.DoesNotContain("LanguageSelect", log);
      Assert.Contains("volume_SFX: -6.02 dB", log);
      Assert.Contains("Canvas/Menu/Options/Ping off", log);
      Assert.Contains("Canvas/Menu/Options/SFXVolume 0.5", log);

      // A cut-off settings file leaves the defaults: the start asks for the language again.
      File.WriteAllText(run.SaveFile("settings.xml"), settings.Substring(0, settings.Length / 2));
      // The settings file was cut to half its length, so it cannot be read and the defaults apply,
      // including the unknown language.
      log = run.Play("wait 10", "controls");
      Assert.Contains("Canvas/LanguageSelect/ENGLISH", log);
    }
  }

  [Fact]
  public void ANewGameAfterItsConfirmationRestartsTheBoardResetsTheCountersAndReplaysTheSplash()
  {
    using (HostRun run = new HostRun())
    {
      // Slot manual0 is saved after one click. The first NewGame is cancelled with No, and the
      // second is confirmed with Yes.
      string log = run.Play(Then("click 640 360", "wait 2", "key Escape", "wait 0.5", "press SaveTab", "press manual0",
        "press NewGame", "wait 0.1", "press No", "wait 0.1", "mark cancelled", "screen",
        "press NewGame", "wait 0.1", "press Yes", "wait 0.5", "mark splash", "screen", "wait 8", "mark play", "screen", "controls"));
      Assert.Contains(Opened, Section(log, "cancelled"));
      // The slot saved before the new game keeps its click count of 1; only the current save is
      // reset.
      Assert.Contains("clicks=\"1\"", File.ReadAllText(run.SaveFile("manual0.sav.xml")));

      string splash = Section(log, "splash");
      Assert.Contains("Canvas/Splash Image [logo]", splash);
      Assert.DoesNotContain(Opened, splash);
      string play = Section(log, "play");
      Assert.DoesNotContain("Canvas/Splash Image", play);
      Assert.Contains("Canvas/PauseButton\n", play);

      string save = File.ReadAllText(run.SaveFile("SaveGame.sav.xml"));
      // After the confirmed new game, the current save is back at the prologue, with no selected
      // card, zero time and zero clicks.
      Assert.Contains("storyPhase=\"PROLOGUE\" selectedCardGUID=\"\" time=\"0\" clicks=\"0\"", save);
      Assert.Contains("key=\"gA_F\" value=\"gA_S0\"", save);
    }
  }

  [Fact]
  public void ALoadedChapterSetsTheBoardAndTheChapterButtonsFollowTheSavedMaximum()
  {
    using (HostRun run = new HostRun())
    {
      string log = run.Play(Then("key Escape", "wait 0.5", "press ChaptersTab", "mark first", "controls",
        "press Chapter1", "wait 0.1", "mark confirm", "screen", "press Yes", "wait 1.5", "mark chapter1", "screen"));
      // On a first start only Chapter1 is listed, and it can be pressed.
      Assert.Contains("List/Chapter1\n", Section(log, "first"));
      Assert.DoesNotContain("List/Chapter2", Section(log, "first"));
      Assert.Contains("\"Load Chapter?\\nThis will erase your current progress.\"", Section(log, "confirm"));
      Assert.Contains("Canvas/Game/" + Opened, Section(log, "chapter1"));
      string settings = File.ReadAllText(run.SaveFile("settings.xml"));
      // After loading chapter 1, the settings hold a saved maximum of 1.
      Assert.Contains("<maxMilestone>1</maxMilestone>", settings);

      // A later start with chapter 2 reached shows its button, which loads it.
      File.WriteAllText(run.SaveFile("settings.xml"), settings.Replace("<maxMilestone>1<", "<maxMilestone>2<"));
      // The settings file was edited to a maximum of 2 before this start, which is enough to list
      // and load Chapter2.
      log = run.Play(Then("key Escape", "wait 0.5", "press ChaptersTab", "mark second", "controls",
        "press Chapter2", "press Yes", "wait 1.5", "mark chapter2", "screen"));
      Assert.Contains("List/Chapter2\n", Section(log, "second"));
      Assert.Contains("Canvas/Game/Grid/cardB/", Section(log, "chapter2"));
    }
  }

  [Fact]
  public void ThePresetButtonsListTheSavedStatesAndLoadOne()
  {
    using (HostRun run = new HostRun())
    {
      // The presets tab lists the states under save/, not the manual slots, and pressing one loads
      // it.
      string log = run.Play(Then("key Escape", "wait 0.5", "press PresetsTab", "mark presets", "controls",
        "press save/cardB_out", "wait 1.5", "mark loaded", "screen"));
      string presets = Section(log, "presets");
      Assert.Contains("Slots/save/cardB_out\n", presets);
      Assert.Contains("Slots/save/start\n", presets);
      Assert.DoesNotContain("Slots/manual", presets);
      Assert.Contains("loading preset save/cardB_out", log);
      Assert.Contains("Canvas/Game/Grid/cardB/", Section(log, "loaded"));
    }
  }

  [Fact]
  public void SavingAndLoadingASlotWorksThroughBothSlotMenus()
  {
    using (HostRun run = new HostRun())
    {
      // OptionMenu's tabs: save manual3 at the start, open the card, load manual3 back.
      string log = run.Play(Then("key Escape", "wait 0.5", "press SaveTab", "press Slots/manual3", "wait 0.1",
        "press LoadTab", "mark load", "controls", "press Slots/manual4",
        "press Resume", "wait 1", "click 640 360", "wait 1", "mark opened", "screen",
        "key Escape", "wait 0.5", "press LoadTab", "press Slots/manual3", "wait 1", "mark loaded", "screen",
        // LoadSaveMenuController through its options: "Save" saves, "Load" loads.
        "click 640 360", "wait 1", "key Escape", "wait 0.5", "press Options/Save", "press Content/manual7", "wait 0.1",
        "press Options/Save", "press Options/Load", "mark lsm", "controls", "press Content/manual3", "wait 1", "mark lsmloaded", "screen"));
      string load = Section(log, "load");
      Assert.Contains("Slots/manual3\n", load);
      // Slot manual4 is empty, so it is listed as not interactable, and pressing it is logged and
      // does nothing.
      Assert.Contains("Slots/manual4 (not interactable)", load);
      Assert.Contains("control not interactable: Canvas/Menu/Options/Files/Viewport/Slots/manual4", load);
      Assert.Contains(Opened, Section(log, "opened"));
      // Slot manual3 was saved before the card was opened, so loading it puts the board back
      // without the card's layer.
      Assert.DoesNotContain(Opened, Section(log, "loaded"));
      Assert.Contains("Grid/cardA/location.png", Section(log, "loaded"));

      Assert.Contains("Content/manual7\n", Section(log, "lsm"));
      Assert.Contains("Content/manual0 (not interactable)", Section(log, "lsm"));
      Assert.DoesNotContain(Opened, Section(log, "lsmloaded"));
      // manual3 (saved at the start) and manual7 (saved after opening the card) hold different
      // values for the same key, so each slot keeps the state it was saved in.
      Assert.Contains("key=\"gA_F\" value=\"gA_S0\"", File.ReadAllText(run.SaveFile("manual3.sav.xml")));
      Assert.Contains("key=\"gA_F\" value=\"gA_S1\"", File.ReadAllText(run.SaveFile("manual7.sav.xml")));
    }
  }

  // GameSaveData checks the hash sealed in the slot file's comment: an edited file is refused and
  // the board stays as it is.
  [Fact]
  public void ASlotFileWhoseChecksumIsWrongIsNotLoaded()
  {
    using (HostRun run = new HostRun())
    {
      run.Play(Then("key Escape", "wait 0.5", "press SaveTab", "press Slots/manual2", "wait 0.1"));
      string file = run.SaveFile("manual2.sav.xml");
      // Only the value is changed; the hash in the file's comment stays as it was, so the check
      // refuses the file.
      File.WriteAllText(file, File.ReadAllText(file).Replace("value=\"gA_S0\"", "value=\"gA_S1\""));

      string log = run.Play(Then("click 640 360", "wait 1", "key Escape", "wait 0.5", "press LoadTab", "press Slots/manual2",
        "wait 1", "mark after", "screen"));
      // The refused load leaves the opened card on the board.
      Assert.Contains("GameSave Data Wrong hash", log);
      Assert.Contains(Opened, Section(log, "after"));

      // An empty slot file is refused the same way, and the game plays on from the menu.
      File.WriteAllText(file, "");
      // An empty slot file gets the same treatment on the next start.
      log = run.Play(Then("click 640 360", "wait 1", "key Escape", "wait 0.5", "press LoadTab", "press Slots/manual2",
        "wait 1", "mark empty", "screen"));
      Assert.DoesNotContain("exception", log);
      // No pause overlay in this section shows that the menu was closed and play went on after the
      // refused load.
      Assert.DoesNotContain("Canvas/PauseOverlay", Section(log, "empty"));
      Assert.Contains(Opened, Section(log, "empty"));
    }
  }

  [Fact]
  public void TheCreditsFromTheMenuShowTheirPagesInTurnAndTheMenuReturns()
  {
    using (HostRun run = new HostRun())
    {
      // The first credits page shows in place of the menu. Next turns to the second page, and
      // after four more seconds the menu returns.
      string log = run.Play(Then("key Escape", "wait 0.5", "press Options/Credits", "wait 1", "mark page1", "screen", "controls",
        "press MenuCredits/Next", "wait 0.3", "mark page2", "screen", "wait 4", "mark back", "screen", "controls"));
      string page1 = Section(log, "page1");
      Assert.Contains("\"Placeholder Credits\"", page1);
      Assert.DoesNotContain("Canvas/Menu/Options/Resume\n", page1);
      string page2 = Section(log, "page2");
      Assert.Contains("\"Thank you for playing\"", page2);
      Assert.DoesNotContain("\"Placeholder Credits\"", page2);
      string back = Section(log, "back");
      // No cloned credit texts are left once the menu returns.
      Assert.DoesNotContain("Text(Clone)", back);
      Assert.Contains("Canvas/Menu/Options/Resume\n", back);
    }
  }

  [Fact]
  public void QuitAsksFirstDuringPlayButNotDuringTheSplash()
  {
    using (HostRun run = new HostRun())
    {
      // From the menu, after its confirmation: the game stops (the mark after it is never read).
      string log = run.Play(Then("key Escape", "wait 0.5", "press Quit", "wait 0.1", "press Yes", "mark after"));
      // "Quit!" is followed directly by OnApplicationQuit. The commands after it are never read,
      // so "mark after" is never echoed.
      Assert.Contains("Quit!\nOnApplicationQuit", log);
      Assert.DoesNotContain("mark after", log);

      // Closing the window during play asks; cancelling plays on; confirming quits.
      log = run.Play(Then("close", "wait 0.5", "mark asked", "screen", "press No", "wait 0.5", "close", "wait 0.2", "press Yes", "mark after"));
      string asked = Section(log, "asked");
      Assert.Contains("\"Quit Game?\"", asked);
      Assert.Contains("Canvas/PauseButton Image [play]", asked);
      Assert.Equal(3, log.Split('\n').Count(l => l == "OnApplicationQuit"));
      Assert.DoesNotContain("mark after", log);

      // During the splash the window closes at once.
      log = run.Play("wait 0.5", "close", "mark after");
      Assert.Contains("OnApplicationQuit", log);
      // The window closes half a second into the splash, before the game logs that loading has
      // finished.
      Assert.DoesNotContain("Finished loading", log);
      Assert.DoesNotContain("mark after", log);
    }
  }

  [Fact]
  public void ResetAllPutsTheSettingsBackResetsTheAchievementsAndQuits()
  {
    using (HostRun run = new HostRun())
    {
      run.Play(Then("click 640 360", "wait 1", "key Escape", "wait 0.5", "press Ping", "press MusicVolume 0.3", "wait 1.5"));
      // After Ping is turned off and Music is set to 0.3, the settings hold a maximum of 1,
      // volumes of 1 and 0.3, and ping off.
      Assert.Contains("<maxMilestone>1</maxMilestone><volume><float>1</float><float>0.3</float></volume><pingEnable>false</pingEnable>",
        File.ReadAllText(run.SaveFile("settings.xml")));

      string log = run.Play(Then("key Escape", "wait 0.5", "press ResetAll", "mark after"));
      Assert.Contains("Achievements reset\nOnApplicationQuit", log);
      Assert.DoesNotContain("mark after", log);
      // ResetAll asks for no confirmation. It writes the defaults (maximum 0, both volumes 1, ping
      // on, language UNKNOWN), resets the achievements and quits.
      Assert.Contains("<maxMilestone>0</maxMilestone><volume><float>1</float><float>1</float></volume><pingEnable>true</pingEnable><language>UNKNOWN</language>",
        File.ReadAllText(run.SaveFile("settings.xml")));
    }
  }

  [Fact]
  public void TheTweakerSwitchesTakeEffectWhereTheGameReadsThem()
  {
    using (HostRun run = new HostRun())
    {
      // A tap on the card's corner misses the middle hotspot until "closest hotspot" is on; forced
      // phone mode zooms a card on a double click; the version text hides.
      string log = run.Play(Then("click 470 190", "wait 1", "mark missed", "screen",
        "key Escape", "wait 0.5", "press Options/Tweaker", "mark tweaker", "controls",
        "press ClosestHotspot", "press ForcePhone", "press ShowVersion", "press Tweaker/Close", "press Resume", "wait 1",
        "click 640 360", "click 640 360", "wait 1", "mark zoomed", "screen", "click 640 360", "click 640 360", "wait 1",
        "click 470 190", "wait 1", "mark closest", "screen"));
      // The click at (470,190) is just inside the card's top-left corner, away from the middle
      // hotspot, so with default settings it opens nothing.
      Assert.DoesNotContain(Opened, Section(log, "missed"));
      string tweaker = Section(log, "tweaker");
      // The tweaker shows its default values: magnet power 1000, border colour 75 and closest
      // hotspot off.
      Assert.Contains("Canvas/Tweaker/MagnetPower 1000\n", tweaker);
      Assert.Contains("Canvas/Tweaker/BorderColor 75\n", tweaker);
      Assert.Contains("Canvas/Tweaker/ClosestHotspot off\n", tweaker);
      string zoomed = Section(log, "zoomed");
      // The double click with forced phone mode zooms the card to 720x720, centred in the
      // 1280-wide window at x = (1280 - 720) / 2 = 280. The zoomed click does not open the card.
      Assert.Contains("Canvas/Zoom/cardA/CardBorder CardBorder [UnityWhite] (280,0 720x720)", zoomed);
      Assert.DoesNotContain("Canvas/Version", zoomed);
      Assert.DoesNotContain(Opened, zoomed);
      // With the closest hotspot switched on, the same corner click now reaches the middle hotspot
      // and opens the card.
      Assert.Contains("Canvas/Game/" + Opened, Section(log, "closest"));
    }
  }
}
