using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Job: start. The start program shows the splash, parses the project, finishes loading and begins
// play with the starting card on the grid in the prologue; a mistyped command is told and ignored.
public class StartTests
{
  [Fact]
  public void TheStartCommandPlaysFromTheSplashToTheStartingCard()
  {
    using (HostRun run = new HostRun())
    {
      string log = run.Play("wait 0.5", "screen", "frobnicate 1", "wait 10", "controls", "press ENGLISH", "wait 4", "screen");
      string[] lines = log.Split('\n');
      int splash = System.Array.FindIndex(lines, l => l.Contains("Canvas/Splash Image [logo]"));
      int loaded = System.Array.FindIndex(lines, l => l.StartsWith("Finished loading"));
      Assert.True(System.Array.FindIndex(lines, l => l.StartsWith("Starting...")) < splash);
      Assert.True(System.Array.FindIndex(lines, l => l.StartsWith("Parsing project xml")) < loaded);
      Assert.True(splash < loaded);
      Assert.Contains("unknown command: frobnicate", log);
      // The language dialog after the splash offers no Close: the splash ends only on a choice.
      Assert.Contains("Canvas/LanguageSelect/ENGLISH", log);
      Assert.DoesNotContain("LanguageSelect/Close", log);

      string[] board = lines.Skip(loaded).ToArray();
      Assert.Contains(board, l => l.Contains("Grid/cardA/location.png InvertableImage [cards.0]"));
      Assert.DoesNotContain(board, l => l.Contains("Grid/cardB/"));
      Assert.DoesNotContain(board, l => l.Contains("Canvas/Splash Image"));
    }
  }

  // A slide show started over another one's held image fades that out, then shows its own first
  // image: the splash after the ending.
  [Fact]
  public void ASplashStartedOverTheHeldEndingShowsItsFirstImage()
  {
    StandIn.Reset();
    StandIn.ResourcesPath = HostRun.ResourcesDir();
    GameObject go = new GameObject("Splash");
    go.AddComponent<RectTransform>();
    Image image = go.AddComponent<Image>();
    SplashController splash = go.AddComponent<SplashController>();
    splash.m_splashFile = new[] { "splash/logo" };
    splash.m_endFile = new[] { "splash/end" };
    splash.StartEndGame(0.5f, 1f);
    StandIn.RunSeconds(1f);
    Assert.True(splash.ready);
    splash.StartSplash(0.5f, 1f);
    StandIn.RunSeconds(1.5f);
    Assert.True(splash.ready);
    Assert.Equal("logo", image.sprite.texture.name);
  }

  // Job: a card shows its graphics. The grid built by the scene holds the starting card's panel,
  // and the location's layered image is among its active UI images, covering the card's place.
  [Fact]
  public void TheStartingCardShowsItsLocationImageAtItsPlace()
  {
    string saves = Path.Combine(Path.GetTempPath(), "patchwork-test-" + System.Guid.NewGuid().ToString("N"));
    try
    {
      StandIn.Reset();
      StandIn.PersistentDataPath = saves;
      StandIn.ResourcesPath = HostRun.ResourcesDir();
      Startup startup = GameScene.Build(new SceneOptions());
      HostConsole.RunSeconds(12);

      Transform card = startup.m_grid.transform.Cast<Transform>().Single(t => t.name == "cardA");
      Image image = card.Cast<Transform>().Single(t => t.name == "location.png").GetComponent<Image>();
      Assert.True(image.isActiveAndEnabled);
      Assert.Equal("cards.0", image.sprite.texture.name);

      Vector3[] cardCorners = new Vector3[4], imageCorners = new Vector3[4];
      ((RectTransform)card).GetWorldCorners(cardCorners);
      image.rectTransform.GetWorldCorners(imageCorners);
      for (int i = 0; i < 4; ++i)
      {
        Assert.True(Vector3.Distance(cardCorners[i], imageCorners[i]) < 1f, cardCorners[i] + " " + imageCorners[i]);
      }
      Assert.True(((RectTransform)card).rect.width > 100);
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
}
