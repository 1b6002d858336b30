using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

// Job: settings persist. A setting changed through Settings is written to settings.xml in the save
// folder a second after the change, and the next run reads it back.
[Collection("Game")]
public class SettingsTests : IDisposable
{
  readonly string m_dir = Path.Combine(Path.GetTempPath(), "patchwork-settings-" + Guid.NewGuid().ToString("N"));

  public void Dispose()
  {
    StandIn.Reset();
    if (Directory.Exists(m_dir))
    {
      Directory.Delete(m_dir, true);
    }
  }

  // Settings as a new run of the program finds them: nothing loaded, no save pending.
  static void FreshRun()
  {
    BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
    typeof(Settings).GetField("s_isLoaded", flags).SetValue(null, false);
    typeof(Settings).GetField("s_data", flags).SetValue(null, new Settings.Data());
    typeof(Settings).GetField("s_delayedSave", flags).SetValue(null, null);
  }

  [Fact]
  public void ThePingSwitchIsSavedASecondAfterTheChangeAndReadBackInTheNextRun()
  {
    StandIn.Reset();
    StandIn.PersistentDataPath = m_dir;
    FreshRun();
    GameScene.Build(null);
    StandIn.Frame();
    Assert.True(Settings.GetIsPingEnabled());

    string file = SteamSave.GetSaveDir() + "settings.xml";
    Settings.SetIsPingEnabled(false);
    StandIn.RunSeconds(0.5f);
    Assert.False(File.Exists(file));
    StandIn.RunSeconds(0.6f);
    Assert.True(File.Exists(file));
    Assert.Contains("<pingEnable>false</pingEnable>", File.ReadAllText(file));

    FreshRun();
    Assert.False(Settings.GetIsPingEnabled());
  }
}
