using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Jobs: the soundtrack and the interface sounds, seen through the host's `audio` listing (one line a
// sound source: path, clip, mixer group, playing/paused/stopped, time, volume; then the snapshot).
public class AudioTests
{
  // Up to the starting card on the grid in the prologue, at locA1 (the ambient `room`).
  static readonly string[] s_start = { "wait 10", "press ENGLISH", "wait 4" };
  // The hotspot takes cardA to locA2 (state open: milestone chapter1, chapters phase); then cardA is
  // dragged from cell (0,0) to (1,1), which pulls cardB out and brings cardA back to locA1.
  static readonly string[] s_drag = { "click 640 360", "wait 4", "drag 400 600 825 175" };

  // Each `audio` listing of a run, in order (a listing ends with its snapshot line).
  static List<string[]> Listings(string log)
  {
    List<string[]> result = new List<string[]>();
    List<string> current = new List<string>();
    foreach (string line in log.Split('\n'))
    {
      if (line.StartsWith("Startup"))
      {
        current.Add(line);
      }
      else if (line.StartsWith("snapshot: "))
      {
        current.Add(line);
        result.Add(current.ToArray());
        current = new List<string>();
      }
    }
    return result;
  }

  static string[] Play(params string[][] parts)
  {
    using (HostRun run = new HostRun())
    {
      string log = run.Play(parts.SelectMany(p => p).ToArray());
      Assert.DoesNotContain("Missing audio group", log);
      Assert.DoesNotContain("exception", log);
      return Listings(log).Select(l => string.Join("\n", l)).ToArray();
    }
  }

  [Fact]
  public void TheOpeningMusicFadesOutAsPlayBegins()
  {
    string[] l = Play(new[] { "wait 10", "audio", "press ENGLISH", "wait 0.5", "audio", "wait 2", "audio" });
    Assert.Contains("Startup/OpeningMusic clip=opening group=Music_Master playing time=1.00 volume=1.00", l[0]);
    Assert.Matches(@"OpeningMusic clip=opening group=Music_Master playing time=\S+ volume=0\.[1-9]", l[1]);
    Assert.Contains("Startup/OpeningMusic clip=opening group=Music_Master stopped time=0.00 volume=0.00", l[2]);
  }

  // DoLoadAudio read the soundtrack; the card's location plays its ambient entry on "Ambient".
  [Fact]
  public void TheStartingLocationPlaysItsAmbientSound()
  {
    string[] l = Play(s_start, new[] { "audio" });
    Assert.Matches(@"\nStartup clip=room group=Ambient playing ", l[0]);
    Assert.Contains("snapshot: Unpaused", l[0]);
  }

  [Fact]
  public void TheMilestoneMusicPlaysWhenItBecomesActive()
  {
    string[] l = Play(s_start, new[] { "audio", "click 640 360", "wait 0.5", "audio" });
    Assert.DoesNotContain("clip=theme", l[0]);
    Assert.Contains("clip=theme group=Score playing time=0.5", l[1]);
    // locA2 has no ambient entry.
    Assert.DoesNotContain("clip=room group=Ambient playing", l[1]);
  }

  [Fact]
  public void LiftingAndDroppingACardPlayTheInterfaceSounds()
  {
    string[] l = Play(s_start, s_drag, new[] { "audio", "wait 1", "audio" });
    Assert.Contains("clip=lift group=Interface playing", l[0]);
    Assert.Contains("clip=drop group=Interface", l[1]);
  }

  // Ambient pauses after its group's delay; Interface does not pause: the lift plays on to its end.
  [Fact]
  public void PausingPausesTheGroupsThatSaySoAndResumingResumes()
  {
    string[] l = Play(s_start, s_drag, new[] { "key Escape", "audio", "frames 10", "audio", "press Resume", "wait 1", "audio" });
    Assert.Contains("clip=room group=Ambient playing", l[0]);
    Assert.Contains("clip=lift group=Interface playing", l[0]);
    Assert.Contains("snapshot: Paused", l[0]);
    Assert.Contains("clip=room group=Ambient paused", l[1]);
    Assert.Contains("clip=lift group=Interface stopped", l[1]);
    Assert.Contains("clip=room group=Ambient playing", l[2]);
    Assert.Contains("snapshot: Unpaused", l[2]);
  }

  // The menu's opening and closing sounds each take an idle source of the pool on Startup (the
  // first is still playing when the second starts).
  [Fact]
  public void TheMenuSoundsPlayThroughThePool()
  {
    string[] l = Play(s_start, new[] { "key Escape", "frames 10", "press Resume", "audio" });
    Assert.Equal(2, l[0].Split('\n').Count(s => s.StartsWith("Startup clip=click group=SFX_Master playing")));
  }

  // ------------------------------------------------------------------ the rules they rest on

  internal static void WithScene(System.Action body)
  {
    string saves = Path.Combine(Path.GetTempPath(), "patchwork-test-" + System.Guid.NewGuid().ToString("N"));
    try
    {
      StandIn.Reset();
      StandIn.PersistentDataPath = saves;
      StandIn.ResourcesPath = HostRun.ResourcesDir();
      GameScene.Build(new SceneOptions());
      HostConsole.RunFrames(1);
      body();
    }
    finally
    {
      StandIn.Reset();
      if (Directory.Exists(saves))
      {
        Directory.Delete(saves, true);
      }
    }
  }

  // The grid's panel once play has begun, cardA at locA1. The players' pool of tracks is static, as
  // in a fresh start it begins empty: tracks pooled by an earlier scene of this process hold that
  // scene's destroyed sources.
  internal static GridViewerPanel InPlay()
  {
    ((System.Collections.IList)typeof(AudioPlayer).GetNestedType("Track", System.Reflection.BindingFlags.NonPublic)
      .GetField("s_tracks", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null)).Clear();
    HostConsole.RunSeconds(10);
    new HostConsole(TextWriter.Null).Execute("press ENGLISH");
    HostConsole.RunSeconds(4);
    return Startup.Get().m_grid.GetComponent<GridViewerPanel>();
  }

  static SoundClipSettings Clip(string name)
  {
    return new SoundClipSettings(name, new AudioInputStream(Resources.Load<AudioClip>("sound/music/" + name)), 1, 0.5f, true);
  }

  static int Playing(string clip)
  {
    return Startup.Get().GetComponents<AudioSource>().Count(s => s.isPlaying && s.clip != null && s.clip.name == clip);
  }

  // A layer plays the clip it was given last: one stopped at once and given again before the next
  // tick plays on; one stopped with a fade while still silent stops; a delayed clip waits its own
  // delay, counted from the tick after it was scheduled.
  [Fact]
  public void ALayerPlaysWhatItWasGivenLast()
  {
    WithScene(() =>
    {
      GridViewerPanel panel = InPlay();
      LayeredAudioPlayer player = panel.getAudioPlayer();

      SoundtrackManager soundtrack = panel.getSoundtrackManager();
      soundtrack.playInterfaceSound(SoundtrackEntry.SoundType.int_lift_card);
      soundtrack.playInterfaceSound(SoundtrackEntry.SoundType.int_drop_card);
      soundtrack.playInterfaceSound(SoundtrackEntry.SoundType.int_lift_card);
      HostConsole.RunFrames(3);
      Assert.True(player.isPlaying("Interface", "lift"));

      player.playClip("Ambient2", Clip("opening"), 1000);
      player.playClip("Ambient2", null, 1000);
      HostConsole.RunSeconds(2);
      Assert.Equal(0, Playing("opening"));

      SoundClipSettings later = Clip("theme");
      later.setStartDelayMillis(1000);
      player.scheduleClip("Score Local1", later, true);
      HostConsole.RunSeconds(0.5f);
      player.scheduleClip("Score Local1", Clip("opening"), true);
      HostConsole.RunSeconds(0.5f);
      player.scheduleClip("Score Local1", later, true);
      HostConsole.RunSeconds(0.5f);
      Assert.True(player.isScheduled("Score Local1", "theme"));
      HostConsole.RunSeconds(0.6f);
      Assert.True(player.isPlaying("Score Local1", "theme"));
    });
  }

  // A soundtrack set while a card is in play plays the one-shot score of the card's location once:
  // leaving the location and coming back (s_drag) does not play it again.
  [Fact]
  public void AOneShotScorePlaysOnceAfterTheSoundtrackIsSet()
  {
    WithScene(() =>
    {
      GridViewerPanel panel = InPlay();
      panel.getProject().LoadAudio(new[] { new TextAsset("<Soundtrack><SoundtrackEntry id=\"once\" type=\"music\" locPath=\"cardA/sceneA/locA1\" soundFile=\"music/theme.wav\" volume=\"1\" pan=\"0.5\" loop=\"false\"/></Soundtrack>") });
      panel.getProject().LoadClips();
      panel.updateSoundtrack();
      HostConsole.RunFrames(2);
      Assert.Equal(1, Playing("theme"));
      HostConsole console = new HostConsole(TextWriter.Null);
      foreach (string command in s_drag)
      {
        console.Execute(command);
      }
      Assert.Equal(0, Playing("theme"));
    });
  }

  // A track goes to the first group that prefixes its id ("SFX_Master" before "SFX"); that group
  // says whether it pauses, and whether after a delay; an id no group prefixes is logged.
  [Fact]
  public void TheFirstGroupThatPrefixesTheTrackDecides()
  {
    WithScene(() =>
    {
      Assert.Equal("SFX_Master", Startup.GetAudioMixer("SFX_Master").name);
      Assert.Equal("SFX", Startup.GetAudioMixer("SFX2-bang").name);
      Assert.Equal("Score", Startup.GetAudioMixer("Score Local1-theme").name);

      bool delayed;
      Assert.True(Startup.ShouldIPause("Ambient3-room", out delayed) && delayed);
      Assert.True(Startup.ShouldIPause("Transition-door", out delayed) && !delayed);
      Assert.False(Startup.ShouldIPause("Interface-lift", out delayed));

      List<string> log = new List<string>();
      System.Action<string> seen = log.Add;
      StandIn.LogMessage += seen;
      try
      {
        Assert.Null(Startup.GetAudioMixer("Bogus-x"));
      }
      finally
      {
        StandIn.LogMessage -= seen;
      }
      Assert.Contains("Error: Missing audio group Bogus-x", log);
    });
  }

  // A delayed pause lands after its delay, once however often asked; resuming first cancels it;
  // once landed the source can be delayed-paused again.
  [Fact]
  public void ADelayedPauseLandsAfterItsDelayUnlessResumedFirst()
  {
    WithScene(() =>
    {
      AudioSource source = new GameObject("Probe").AddComponent<AudioSource>();
      source.clip = Resources.Load<AudioClip>("sound/music/theme");
      source.Play();

      Startup.DelayedPauseAudio(source, 0.11f);
      HostConsole.RunFrames(3);
      Startup.DelayedPauseAudio(source, 0.11f);
      Assert.True(source.isPlaying);
      HostConsole.RunFrames(5);
      Assert.True(source.IsPaused);

      source.UnPause();
      Startup.DelayedPauseAudio(source, 0.11f);
      HostConsole.RunFrames(8);
      Assert.True(source.IsPaused);

      source.UnPause();
      Startup.DelayedPauseAudio(source, 0.11f);
      HostConsole.RunFrames(2);
      Startup.NotifyUnpauseAudio(source);
      HostConsole.RunSeconds(0.5f);
      Assert.True(source.isPlaying);
    });
  }
}
