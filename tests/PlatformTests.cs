/*
 * Checks the save folder helpers and the achievements store against a throwaway folder. Each test
 * instance resets the StandIn host and points its persistent data path at a new temp directory.
 * Dispose deletes that directory afterwards. The save tests write, reread and overwrite one file
 * under SteamSave.GetSaveDir. The achievement test counts the earn messages it hears on the log
 * around ResetAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

// The save folder and the achievements store: what save games, settings and the end-game awards
// rest on.
[Collection("Game")]
public class PlatformTests : IDisposable
{
  /// <summary>
  /// The "N" format gives a GUID of 32 hex digits without hyphens, so every instance, and so every
  /// test, gets its own folder.
  /// </summary>
  readonly string m_dir = Path.Combine(Path.GetTempPath(), "patchwork-platform-" + Guid.NewGuid().ToString("N"));

  public PlatformTests()
  {
    StandIn.Reset();
    StandIn.PersistentDataPath = m_dir;
  }

  public void Dispose()
  {
    // The folder only exists once a test has saved, and Directory.Delete throws on a missing
    // folder; passing true also removes the save subfolder and its files.
    if (Directory.Exists(m_dir))
    {
      Directory.Delete(m_dir, true);
    }
  }

  [Fact]
  public void SavesGoToAFolderUnderPersistentDataAndReadBackWhole()
  {
    string file = SteamSave.GetSaveDir() + "manual3.sav.xml";
    Assert.StartsWith(m_dir, file);
    Assert.False(SteamSave.FileExists(file));

    // The folder does not exist yet: Save makes it.
    string text = "<?xml version=\"1.0\" encoding=\"utf-16\"?><!--0123456789abcdef88--><GameSaveData clicks=\"3\">é</GameSaveData>";
    SteamSave.Save(text, file);
    Assert.True(SteamSave.FileExists(file));
    string read = "";
    // The text holds a non-ASCII character, so the equality also checks that the encoding survives
    // the round trip.
    Assert.True(SteamSave.Load(ref read, file));
    Assert.Equal(text, read);

    // A second save replaces the first.
    SteamSave.Save("<x/>", file);
    Assert.True(SteamSave.Load(ref read, file));
    Assert.Equal("<x/>", read);
  }

  [Fact]
  public void LoadingAMissingFileFailsAndLeavesTheDataAlone()
  {
    string data = "unchanged";
    Assert.False(SteamSave.Load(ref data, SteamSave.GetSaveDir() + "SaveGame.sav.xml"));
    Assert.Equal("unchanged", data);
  }

  [Fact]
  public void AchievementsAreLoggedOnceUntilResetAndCountersClear()
  {
    List<string> lines = new List<string>();
    Action<string> listener = line => { lock (lines) lines.Add(line); };
    StandIn.LogMessage += listener;
    try
    {
      Achievements.ResetAll();
      Achievements.Earn(Achievements.Type.GAME_0);
      Achievements.Earn(Achievements.Type.GAME_0);
      // The second Earn of the same type adds no log line.
      Assert.Single(lines.FindAll(l => l.Contains("Achievement earned: GAME_0")));

      // The clicks count comes back from a save game, then every action adds one.
      Achievements.SetActionCount(499);
      Achievements.AddAction();
      // The count restored from a save, 499, plus one action gives 500.
      Assert.Equal(500, Achievements.GetActionCount());
      Achievements.AddRockFail();
      Assert.Equal(1, Achievements.GetRockFailCount());

      Achievements.ResetAll();
      Assert.Equal(0, Achievements.GetActionCount());
      Assert.Equal(0, Achievements.GetRockFailCount());
      Achievements.Earn(Achievements.Type.GAME_0);
      // After ResetAll the same award logs again, so two lines match in all.
      Assert.Equal(2, lines.FindAll(l => l.Contains("Achievement earned: GAME_0")).Count);
    }
    finally
    {
      StandIn.LogMessage -= listener;
    }
  }
}
