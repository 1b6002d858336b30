using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// What a card draws: the pooled image records, the layered image and sprite sheet forms the
// project and the animations are written in, the shapes the border and grid painters draw, the
// locations a card shows, and its viewer and panel in the game as the start builds it.
[Collection("Game")]
public class CardImageTests
{
  [Fact]
  public void PooledRecordsComeBackClearedAfterAResetAndOthersAreNotRecycled()
  {
    ActiveGraphicImage.CanGet(true);
    ActiveGraphicImage.ResetPool();
    ActiveGraphicImage first = ActiveGraphicImage.Get();
    first.m_alpha = 0.25f;
    first.m_matrix = Matrix4x4.TRS(new Vector3(5, 5, 0), Quaternion.identity, Vector3.one);
    first.m_children = ActiveGraphicImage.GetList();
    first.m_children.Add(ActiveGraphicImage.s_dummy);
    List<ActiveGraphicImage> firstList = first.m_children;

    ActiveGraphicImage.ResetPool();
    ActiveGraphicImage again = ActiveGraphicImage.Get();
    Assert.Same(first, again);
    Assert.Equal(1f, again.m_alpha);
    Assert.Equal(Matrix4x4.identity, again.m_matrix);
    Assert.Null(again.m_children);
    Assert.Same(firstList, ActiveGraphicImage.GetList());
    Assert.Empty(firstList);

    // Outside the drawing window a record is the caller's own.
    ActiveGraphicImage.CanGet(false);
    ActiveGraphicImage kept = ActiveGraphicImage.Get();
    ActiveGraphicImage.ResetPool();
    ActiveGraphicImage.CanGet(true);
    Assert.NotSame(kept, ActiveGraphicImage.Get());
    ActiveGraphicImage.CanGet(false);
    Assert.True(ActiveGraphicImage.s_dummy.dummy);
  }

  static bool ImportLayeredImage(string xml, out LayeredImage image)
  {
    image = new LayeredImage();
    return ProjectImportTests.Import(image, xml);
  }

  [Fact]
  public void ALayeredImageReadsItsLayersAndRejectsALayerWithoutTexture()
  {
    LayeredImage image;
    Assert.True(ImportLayeredImage("<LayeredImage><layer texture=\"cards\\location.png\"/><layer texture=\"cards\\layer.png\"/></LayeredImage>", out image));
    Assert.False(image.IsReallyEmpty());
    Assert.True(ImportLayeredImage("<LayeredImage></LayeredImage>", out image));
    Assert.True(image.IsReallyEmpty());
    Assert.False(ImportLayeredImage("<LayeredImage><layer/></LayeredImage>", out image));
    Assert.False(ImportLayeredImage("<LayeredImage><frame texture=\"a\"/></LayeredImage>", out image));
  }

  [Fact]
  public void ASpriteSheetCountsFramesFromZeroUntilOneIsMissing()
  {
    SpriteSheet sheet = SpriteSheet.loadSprite(new TextAsset("# spin\nframe.0=cards\\spin_0.png\n\n frame.1 = cards\\spin_1.png\nframe.3=cards\\spin_3.png\n"), "animations", "spin");
    Assert.Equal(2, sheet.getFrameCount());
    Assert.Null(SpriteSheet.loadSprite(new TextAsset("# no frames\nfps=12\n"), "animations", "none"));
  }

  static List<Vector3> Positions(VertexHelper vbo)
  {
    List<Vector3> result = new List<Vector3>();
    UIVertex vertex = UIVertex.simpleVert;
    for (int i = 0; i < vbo.currentVertCount; i++)
    {
      vbo.PopulateUIVertex(ref vertex, i);
      result.Add(vertex.position);
    }
    return result;
  }

  [Fact]
  public void LinesGrowTowardTheirOffsetAndOutlinesStayInsideTheirRect()
  {
    VertexHelper vbo = new VertexHelper();
    VBOUtil.DrawLine(vbo, new Vector2(0, 10), new Vector2(20, 10), Color.white, new Vector2(0, -2));
    Assert.Equal(4, vbo.currentVertCount);
    Assert.Equal(6, vbo.currentIndexCount);
    foreach (Vector3 p in Positions(vbo))
    {
      Assert.InRange(p.y, 8f, 10f);
    }

    vbo.Clear();
    VBOUtil.DrawRect(vbo, 10, 20, 30, 40, Color.white, 2f);
    List<Vector3> outline = Positions(vbo);
    Assert.Equal(16, outline.Count);
    foreach (Vector3 p in outline)
    {
      Assert.InRange(p.x, 10f, 40f);
      Assert.InRange(p.y, 20f, 60f);
    }
    // No part covers the middle.
    Assert.DoesNotContain(outline, p => p.x > 12f && p.x < 38f && p.y > 22f && p.y < 58f);
  }

  // A location shows the layers of the locations it names, and theirs in turn; two locations that
  // show each other each show both.
  [Fact]
  public void LocationsThatShowEachOtherShowBoth()
  {
    string xml = File.ReadAllText(Path.Combine(HostRun.ResourcesDir(), "project.xml"))
      .Replace("id=\"locA1\" otherLocations=\"\"", "id=\"locA1\" otherLocations=\"gA_L2\"")
      .Replace("id=\"locA2\" otherLocations=\"\"", "id=\"locA2\" otherLocations=\"gA_L1\"");
    PatchworkProject project = XmlImporter.Import(new StringReader(xml));
    Card card = project.getStartingCard();
    List<SceneLocation> locations = card.getScenes()[0].getLocations();
    CardViewerRenderer renderer = new CardViewerRenderer(new Vector2(350, 350), card);
    renderer.setRenderTarget(locations[0]);
    Assert.Equal(new[] { "layerA1", "layerA2" }, renderer.getVisibleLocationLayers().Select(l => l.getID()).OrderBy(id => id));
  }

  // The game as the start builds it, played up to the starting card on the grid; body gets the
  // console and the grid.
  static void Playing(System.Action<HostConsole, GridViewerPanel> body)
  {
    AudioTests.WithScene(() => body(new HostConsole(TextWriter.Null), AudioTests.InPlay()));
  }

  // In the chapters, cardB pulled out to (0,1), then cardA dropped on it: they swap, both flying
  // with their card shadow, each rendered through an off-screen camera of its own panel, apart
  // from the other's.
  [Fact]
  public void CardsCastingShadowsTogetherRenderThemApart()
  {
    Playing((console, grid) =>
    {
      foreach (string command in new[] { "click 640 360", "wait 3", "drag 465 535 815 535", "wait 2", "drag 465 535 815 535", "frames 2" })
      {
        console.Execute(command);
      }
      Vector3[] cameras = StandIn.AllGameObjects.Where(g => g.activeInHierarchy && g.GetComponent<Camera>() != null && g.GetComponent<Camera>().targetTexture != null)
        .Select(g => g.transform.position).ToArray();
      Assert.Equal(2, cameras.Length);
      Assert.NotEqual(cameras[0], cameras[1]);
    });
  }

  // The starting location shows still graphics; the gallery that its top-left hotspot leads to
  // animates.
  [Fact]
  public void ACardsDisplayChangesWhileItsGraphicsAnimate()
  {
    Playing((console, grid) =>
    {
      CardViewer cardA = grid.getCardViewers().Single(v => v.getCard().getID() == "cardA");
      Assert.False(cardA.isDisplayChanging());
      console.Execute("click 480 520");
      console.Execute("wait 1.25");
      Assert.True(cardA.isDisplayChanging());
    });
  }

  // A new game from the menu makes new card viewers; the old ones leave the game's clock.
  [Fact]
  public void ANewGameLeavesNoOldCardViewerOnTheClock()
  {
    Playing((console, grid) =>
    {
      FieldInfo listeners = typeof(SimulationClock).GetField("m_listeners", BindingFlags.Instance | BindingFlags.NonPublic);
      int before = ((ICollection)listeners.GetValue(grid.getSimulationClock())).Count;
      CardViewer old = grid.getCardViewers()[0];
      foreach (string command in new[] { "press PauseButton", "wait 1", "press NewGame", "press Confirm/Yes", "wait 1" })
      {
        console.Execute(command);
      }
      Assert.NotSame(old, grid.getCardViewers()[0]);
      Assert.Equal(before, ((ICollection)listeners.GetValue(grid.getSimulationClock())).Count);
    });
  }

  // The epilogue fades the grid out through its alpha: the lines between the cells (grey, 2x2
  // in the chapters) and the border around them fade with it.
  [Fact]
  public void GridLinesFadeWithTheGrid()
  {
    Playing((console, grid) =>
    {
      console.Execute("click 640 360");
      console.Execute("wait 3");
      PlayingGridPainter painter = grid.GetComponentInChildren<PlayingGridPainter>();
      painter.setGridAlpha(0.5f);
      VertexHelper vbo = new VertexHelper();
      typeof(PlayingGridPainter).GetMethod("OnPopulateMesh", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(painter, new object[] { vbo });
      List<Color32> colors = new List<Color32>();
      UIVertex vertex = UIVertex.simpleVert;
      for (int i = 0; i < vbo.currentVertCount; i++)
      {
        vbo.PopulateUIVertex(ref vertex, i);
        colors.Add(vertex.color);
      }
      Assert.Equal(8, colors.Count(c => c.r == 200));
      Assert.All(colors, c => Assert.InRange(c.a, 127, 128));
    });
  }
}
