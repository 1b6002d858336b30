using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Issue 9: playing the cards, typed in through the host as a player would, with the shipped
// project (NOTES.md, J9): cardA's middle is a hotspot to locA2 (the prologue's end); lifting cardA
// there pulls cardB out; cardB dropped onto cardA reaches the credits.
public class PlayTests
{
  static readonly string[] Start = { "wait 10", "press ENGLISH", "wait 4" };
  // Places on the 1280x720 screen: the prologue's single cell, then the 2x2 grid of the chapters.
  const string OpenA = "click 640 360";           // cardA's middle hotspot (instant)
  const string PullB = "drag 465 535 815 535";    // lift cardA at (0,0): cardB comes out, lands at (0,1)
  const string JoinB = "drag 815 535 465 535";    // cardB from (0,1) onto cardA
  const string CellA = "(290,360 350x350)";       // cell (0,0)
  const string CellB = "(640,360 350x350)";       // cell (0,1)
  const string CellD = "(640,10 350x350)";        // cell (1,1)

  static string Play(HostRun run, params string[] commands)
  {
    return run.Play(Start.Concat(commands).ToArray());
  }

  // The screen listings in the log, in order: each from the grid's painter line on.
  static string[] Screens(string log)
  {
    return log.Split("Canvas/Game/Grid/PlayingGridPainter ").Skip(1).ToArray();
  }

  // The `audio` listings, in order.
  static string[] Audio(string log)
  {
    return log.Split("snapshot: ").SkipLast(1).ToArray();
  }

  static bool Shows(string screen, string card, string image, string cell)
  {
    return screen.Contains("Grid/" + card + "/" + image + " InvertableImage [cards.0] " + cell);
  }

  static string Save(HostRun run, string name = "SaveGame.sav.xml")
  {
    return File.ReadAllText(run.SaveFile(name));
  }

  // Job 1. A click on cardA away from its hotspot pings (the card has a region hotspot); a click on
  // the hotspot moves cardA to locA2 at once; there, with no region hotspot, a click pings empty.
  // cardB's hotspot has a duration: the card is busy (wait cursor) while it moves, then saved at
  // locB2. With ping switched off in the menu, a click sounds nothing.
  [Fact]
  public void HotspotClicksMoveTheCardAndOtherClicksPingAsSettingsSay()
  {
    using (HostRun run = new HostRun())
    {
      string log = Play(run, "click 780 360", "audio", OpenA, "wait 3", "screen", "click 600 535", "audio",
        PullB, "wait 3", "click 815 535", "frames 5", "screen", "wait 2", "screen",
        "press PauseButton", "wait 1", "press Ping", "press Resume", "wait 2", "click 600 535", "audio");
      string[] audio = Audio(log);
      string[] screens = Screens(log);
      Regex ping = new Regex(@"clip=ping group=SFX_Master playing"), empty = new Regex(@"clip=ping_empty group=SFX_Master playing");

      Assert.Matches(ping, audio[0]);
      Assert.True(Shows(screens[0], "cardA", "layer.png", CellA), screens[0]);
      Assert.Matches(empty, audio[1]);
      Assert.DoesNotMatch(ping, audio[1]);

      Assert.Contains("MousePointer Image [cursor_wait]", screens[1]);
      Assert.DoesNotContain("MousePointer Image [cursor_wait]", screens[2]);
      Assert.Contains("cardGUID=\"gB\" locationGUID=\"gB_L2\"", Save(run));

      Assert.DoesNotMatch(ping, audio[2]);
      Assert.DoesNotMatch(empty, audio[2]);
    }
  }

  // Job 2. Lifting cardA (linked OVER cardB) pulls cardB out; cardB dropped on an empty cell moves
  // there; cardA dropped on cardB (no link) swaps them; cardB dropped on cardA (linked UNDER it)
  // stacks: cardA is captured under cardB and no longer shown.
  [Fact]
  public void LiftingAndDroppingPullsOutMovesSwapsAndStacksCards()
  {
    using (HostRun run = new HostRun())
    {
      string log = Play(run, OpenA, "wait 3", PullB, "wait 2", "screen", "drag 815 535 815 185", "wait 2", "screen",
        "drag 465 535 815 185", "wait 2", "screen", "drag 465 535 815 185", "wait 2", "screen");
      string[] s = Screens(log);
      Assert.True(Shows(s[0], "cardA", "location.png", CellA) && Shows(s[0], "cardB", "layer.png", CellB), s[0]);
      Assert.True(Shows(s[1], "cardA", "location.png", CellA) && Shows(s[1], "cardB", "layer.png", CellD), s[1]);
      Assert.True(Shows(s[2], "cardB", "layer.png", CellA) && Shows(s[2], "cardA", "location.png", CellD), s[2]);
      Assert.True(Shows(s[3], "cardB", "layer.png", CellD), s[3]);
      Assert.DoesNotContain("Grid/cardA/", s[3]);
    }
  }

  // Job 3. cardA reaching locA2 turns its field "open", the prologue's end state: the story passes
  // to the chapters (the grid grows to 2x2, cardA to its top left cell) and the instruction hint
  // shows; the autosave records the phase and the state.
  [Fact]
  public void TheProloguesEndStateTakesTheStoryToTheChapters()
  {
    using (HostRun run = new HostRun())
    {
      string log = Play(run, "screen", OpenA, "wait 7", "screen");
      string[] s = Screens(log);
      Assert.True(Shows(s[0], "cardA", "location.png", "(465,185 350x350)"), s[0]);
      Assert.DoesNotContain("Canvas/InstructionPointer", s[0]);
      Assert.True(Shows(s[1], "cardA", "layer.png", CellA), s[1]);
      Assert.Matches(@"Canvas/InstructionPointer Image \[instruction_(cursor|move)\]", s[1]);
      string save = Save(run);
      Assert.Contains("storyPhase=\"CHAPTERS\"", save);
      Assert.Contains("<entry key=\"gA_F\" value=\"gA_S1\" />", save);
    }
  }

  // Job 4. Reaching chapter1 then chapter2 raises the saved maximum chapter and earns CHAPTER_2;
  // the open state earns the clock achievement. cardB dropped on the grid before it joins cardA
  // is the rock puzzle's failure, so joining it then earns no ROCK_0 (job 6 earns it). The save
  // carries the clicks and the time.
  [Fact]
  public void ChapterMilestonesRaiseTheMaximumAndEarnAchievements()
  {
    using (HostRun run = new HostRun())
    {
      string log = Play(run, OpenA, "wait 3", PullB, "wait 3");
      Assert.Contains("<maxMilestone>2</maxMilestone>", Save(run, "settings.xml"));
      Assert.Contains("Achievement earned: CLOCK_0", log);
      Assert.Contains("Achievement earned: CHAPTER_2", log);
      Match m = Regex.Match(Save(run), "time=\"([0-9.]+)\" clicks=\"([0-9]+)\"");
      Assert.True(float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 4f, m.Value);
      Assert.Equal("2", m.Groups[2].Value);

      log = run.Play("wait 10", JoinB, "wait 1");
      Assert.Contains("Game Over", log);
      Assert.DoesNotContain("ROCK_0", log);
    }
  }

  // Job 5. A hotspot move saves SaveGame.sav.xml; the next start continues from it.
  [Fact]
  public void AMoveIsSavedAndTheNextStartContinuesFromIt()
  {
    using (HostRun run = new HostRun())
    {
      Play(run, OpenA, "wait 4");
      Assert.Contains("locationGUID=\"gA_L2\"", Save(run));

      string log = run.Play("wait 10", "screen");
      string screen = Screens(log).Last();
      Assert.True(Shows(screen, "cardA", "layer.png", CellA), screen);
      Assert.DoesNotContain("Canvas/LanguageSelect", screen);
    }
  }

  // Job 6. cardB pulled out and dropped straight onto cardA reaches the credits milestone: the
  // game ends with the end achievements (and ROCK_0, no failure), the win screen and the in-game
  // credits, then a new game starts in the prologue and is saved.
  [Fact]
  public void ReachingTheCreditsEndsTheGameThenANewOneStarts()
  {
    using (HostRun run = new HostRun())
    {
      string log = Play(run, OpenA, "wait 3", "drag 465 535 480 590", "wait 1", "screen", "wait 20", "screen");
      string[] s = Screens(log);
      Assert.Contains("Game Over", log);
      Assert.Contains("Game completed in 2 clicks", log);
      foreach (string a in new[] { "GAME_0", "CLICKS_0", "SPEED_0", "ROCK_0" })
      {
        Assert.Contains("Achievement earned: " + a, log);
      }
      Assert.Contains("Canvas/WinScreen/Title Image [end]", s[0]);
      Assert.Contains("Canvas/Credits/Text(Clone) Text", s[0]);

      Assert.True(Shows(s[1], "cardA", "location.png", "(465,185 350x350)"), s[1]);
      Assert.DoesNotContain("Canvas/WinScreen/Title", s[1]);
      Assert.Contains("storyPhase=\"PROLOGUE\"", Save(run));
    }
  }

  // The tweaker's End game loads the shipped Chapters/end, which passes the game's checksum and
  // ends the game.
  [Fact]
  public void TheShippedEndStateLoadsAndEndsTheGame()
  {
    using (HostRun run = new HostRun())
    {
      string log = Play(run, "press PauseButton", "wait 1", "press Tweaker", "press EndGame", "wait 1");
      Assert.DoesNotContain("Wrong hash", log);
      Assert.Contains("Game Over", log);
    }
  }
}
