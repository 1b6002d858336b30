using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// Job: every kind of graphic, script and viewpoint a location can hold draws. From the start, the
// starting card's top-left hotspot leads (animated) to the gallery location locA3, whose layers hold
// one graphic of each kind (their images come from the unreachable "library" location); its
// bottom-right hotspot leads on (animated) to locA4 (offset viewpoint), then locA5 (interpolated
// viewpoint), then home. Each kind is found in the host's screen listing by its image's name.
public class GraphicsTests
{
  // The listings of a log, each starting at the grid painter's line.
  static string[] Listings(string log)
  {
    return Regex.Split(log, "(?m)^(?= *Canvas/Game/Grid/PlayingGridPainter )").Skip(1).ToArray();
  }

  // The line showing the image named name in a listing ("" if none), and its "(x,y wxh)".
  static string Line(string listing, string name)
  {
    return listing.Split('\n').FirstOrDefault(l => l.Contains("/" + name + " ")) ?? "";
  }

  static string Place(string listing, string name)
  {
    return Regex.Match(Line(listing, name), "\\(-?\\d+,-?\\d+ \\d+x\\d+\\)").Value;
  }

  [Fact]
  public void EveryKindOfGraphicScriptAndViewpointDrawsWhereItIsAndAnimates()
  {
    using (HostRun run = new HostRun())
    {
      string log = run.Play("wait 10", "press ENGLISH", "wait 4",
        "click 480 520", "wait 1.25", "screen", "wait 1", "screen",
        "wait 7", "click 780 220", "wait 0.3", "screen", "wait 0.4", "screen",
        "wait 3", "click 780 220", "wait 0.5", "screen",
        "click 780 220", "wait 1", "click 640 360", "wait 3", "screen");
      string[] l = Listings(log);
      Assert.Equal(6, l.Length);
      string a = l[0], b = l[1];

      // Static graphics, each at its margins region of the card (card at 465,185 350x350).
      Assert.Equal("(570,272 70x70)", Place(a, "linked.png"));                    // LinkedGraphic
      Assert.Equal("(482,360 70x70)", Place(a, "cardA/reveal.png"));                    // ProgressiveRevealGraphic
      Assert.Equal("(658,448 70x70)", Place(a, "cardA/conditional.png"));               // ConditionalGraphic
      Assert.Equal("(728,412 70x70)", Place(a, "cardA/offset.png"));                    // ConditionalOffsetGraphic, moved 0.1 card up
      Assert.Equal("(658,272 70x70)", Place(a, "cardA/hole.png"));                      // HoleGraphic: a mask over what lies behind
      Assert.Contains(a.Split('\n'), x => x.Contains("cardA/hole.png/location.png "));
      // ShadowGraphic: its caster is drawn off-screen (the panel's camera rig, CARD_SIZE texture)
      // and shown as a half-alpha render texture over the card.
      Assert.Contains("InvertableRawImage [shadow] (465,185 350x350) a=0.5", Line(a, "project.cardA.sceneA.locA3.gallery.shadow"));
      Assert.Equal("(113,183 70x70)", Place(a, "canvas/scaler/shadow.png"));
      Assert.Equal("(0,0 350x350)", Place(a, "canvas/scaler"));
      // NeedleScript draws its needle (and its shadow image) about the card centre.
      Assert.Equal("(658,360 70x70)", Place(a, "cardA/needle.png"));
      Assert.Equal("(570,356 70x70)", Place(a, "cardA/shadow.png"));

      // Animated graphics move (or change) between two listings a second apart.
      Assert.NotEqual(Place(a, "motion.png"), Place(b, "motion.png"));                  // MotionKeyframesGraphic
      Assert.NotEqual("", Place(b, "motion.png"));
      Assert.NotEqual("", Line(a, "playlist_a.png"));                                   // PlayListGraphic: a, then b
      Assert.NotEqual("", Line(b, "playlist_b.png"));
      Assert.NotEqual("", Line(a, "cardA/spin_0.png"));                                 // SpriteSequenceGraphic
      Assert.NotEqual("", Line(b, "cardA/spin_2.png"));
      Assert.Contains("a=0.42", Line(a, "cardA/reveal.png"));                           // ProgressiveRevealGraphic fades in
      Assert.Contains("a=1 ", Line(b, "cardA/reveal.png"));
      Assert.Contains("CanvasRenderer [FlameMesh]", Line(b, "cardA/Flame"));            // FireScript's flame mesh grows
      Assert.NotEqual(Line(a, "cardA/Flame"), Line(b, "cardA/Flame"));
      // The parallax layer at its home viewpoint (StandardViewpoint of locA3).
      Assert.Equal("(605,325 70x70)", Place(a, "cardA/parallax.png"));

      // Animated transition locA3 -> locA4: the non-background (parallax) layer moves and scales
      // as the camera goes to the OffsetViewpoint; the background stays.
      Assert.NotEqual(Place(l[2], "cardA/parallax.png"), Place(l[3], "cardA/parallax.png"));
      Assert.Equal("(465,185 350x350)", Place(l[3], "cardA/location.png"));
      // locA5 (InterpViewpoint between locA3 and locA4) shows its own background and the layer.
      Assert.Equal("(465,185 350x350)", Place(l[4], "cardA/viewpoint.png"));
      Assert.Equal("(605,325 70x70)", Place(l[4], "cardA/parallax.png"));

      // The project's margin graphics around the board once the field is open (locA2).
      Assert.Contains("Image [margin_left] (-420,10 700x700)", Line(l[5], "Game/MarginLEFT"));
      Assert.Contains("Image [margin_right] (1000,10 700x700)", Line(l[5], "Game/MarginRIGHT"));
      Assert.NotEqual("", Line(l[5], "Game/MarginTOP"));
      Assert.NotEqual("", Line(l[5], "Game/MarginBOTTOM"));
    }
  }

  const string Graphic = "lastModified=\"0\" id=\"g\" enabled=\"true\" attrGraphicTrackingMode=\"TRACK_TILE\" preferredCachePolicy=\"CACHE_CROPPED\" interpFunction=\"NONE\"";

  static string Part(string id, string shapeOrigin, string cutoutBounds)
  {
    return "<MotionKeyframes guid=\"t_" + id + "\" lastModified=\"0\" id=\"" + id + "\" inputMode=\"MANUAL\" baseScale=\"1,1,1\" baseTranslation=\"0,0,0\""
      + " overrideDuration=\"false\" overrideDurationValue=\"0\" overrideShapeSettings=\"false\" translationValueMode=\"RELATIVE_TO_CARD\" shapeOriginValueMode=\"RELATIVE_TO_CARD\""
      + " shapeOrigin=\"" + shapeOrigin + "\" cutoutBounds=\"" + cutoutBounds + "\"><positionByKeyframe><map><entry key=\"0\" value=\"0,0,0\"/><entry key=\"2\" value=\"0,0,0\"/></map></positionByKeyframe>"
      + "<scaleByKeyframe><map><entry key=\"0\" value=\"1,1,1\"/><entry key=\"2\" value=\"1,1,1\"/></map></scaleByKeyframe><rotationByKeyframe><map/></rotationByKeyframe><elapsedFractionByKeyframe><map/></elapsedFractionByKeyframe></MotionKeyframes>";
  }

  static ActiveGraphic Active(string guid, int displayIndex)
  {
    return new ActiveGraphic((LocationLayerGraphic)ProjectComponent.Find(guid), displayIndex, null, 20);
  }

  // The names and alphas of what a blender draws.
  static string Drawn(ParallaxLayerBlender blender)
  {
    return string.Join(" ", blender.GetGraphics(Matrix4x4.identity).Select(g => g.m_name + "@" + g.m_alpha));
  }

  // Graphics read from their own elements and drawn in-process once the scene has loaded the
  // packed textures: a part of a motion graphic is cut out of its graphic's image and turns about
  // the cutout's centre, parts are drawn farthest (larger shape-origin z) first, a graphic missing
  // its image or its offsets or predicates draws nothing, and the blender of a scene layer merges
  // two locations' images by name, each after its counterpart.
  [Fact]
  public void GraphicsDrawTheirPartsInDepthOrderAndTheBlenderMergesTwoLocationsInDrawOrder()
  {
    AudioTests.WithScene(() =>
    {
      HostConsole.RunSeconds(2);

      MotionKeyframesGraphic motion = new MotionKeyframesGraphic();
      Assert.True(ProjectImportTests.Import(motion, "<MotionKeyframesGraphic guid=\"t_motion\" " + Graphic + " graphic=\"gA_L3_G0\" rotationKeyframeMode=\"ABSOLUTE\""
        + " translationKeyframeMode=\"ABSOLUTE\" durationMode=\"FROM_KEYFRAMES\" pixelSnapEnabled=\"false\" scaleToOtuput=\"false\"><motionKeyframes>"
        + Part("near", "0,0,0", "0,0,0.5,0.5") + Part("far", "0,0,1", "0.5,0,0.5,0.5") + "</motionKeyframes></MotionKeyframesGraphic>"));
      motion.getDurationInMillis();
      List<ActiveGraphicImage> parts = motion.GetGraphics(0f, new GridCoords(0, 0), Matrix4x4.identity);
      // location.png is 32x32: "far" is its top-right quarter, then "near" its top-left one.
      Assert.Equal(new Rect(16, 16, 16, 16), parts[0].m_sprite.rect);
      Assert.Equal(new Vector2(8, 8), parts[0].m_sprite.pivot);
      Assert.Equal(new Rect(0, 16, 16, 16), parts[1].m_sprite.rect);

      LayeredImageGraphic noImage = new LayeredImageGraphic();
      Assert.True(ProjectImportTests.Import(noImage, "<LayeredImageGraphic guid=\"t_noimage\" " + Graphic + " isSourcePreCropped=\"true\"/>"));
      Assert.True(noImage.isEmpty());
      Assert.Empty(noImage.GetGraphics(0f, new GridCoords(0, 0), Matrix4x4.identity));
      Assert.False(ProjectImportTests.Import(new ConditionalOffsetGraphic(), "<ConditionalOffsetGraphic guid=\"t_nooffsets\" " + Graphic + " targetGraphic=\"gA_G_offset\"/>"));
      ConditionalOffsetGraphic noPredicates = new ConditionalOffsetGraphic();
      Assert.True(ProjectImportTests.Import(noPredicates, "<ConditionalOffsetGraphic guid=\"t_nopredicates\" " + Graphic + " targetGraphic=\"gA_G_offset\" offsetValues=\"0,0.1\"><predicates/></ConditionalOffsetGraphic>"));
      Assert.Empty(noPredicates.getEntries());

      // The background layers of locA3 and locA4, seen from locA5 half way between them, each
      // holding the location and the tree images.
      SceneLocationLayer back3 = (SceneLocationLayer)ProjectComponent.Find("gA_L3_LL0"), back4 = (SceneLocationLayer)ProjectComponent.Find("gA_L4_LL0");
      SceneLocation locA5 = (SceneLocation)ProjectComponent.Find("gA_L5");
      ParallaxLayerBlender blender = new ParallaxLayerBlender(back3.getSceneLayer(), PatchworkProject.CARD_DIMENSION, new Transform3D(true));
      blender.addLocationLayer(back3);
      blender.addLocationLayer(back4);
      blender.setLayerGraphics(back3, new List<ActiveGraphic> { Active("gA_L3_G0", 0), Active("gA_L3_G2", 1) });
      blender.setLayerGraphics(back4, new List<ActiveGraphic> { Active("gA_L4_G0", 0), Active("gA_L4_G2", 1) });
      blender.setCurrentViewpoint(locA5.getCamera(), locA5.getViewpoint().getViewport());
      Assert.Equal("location.png@0.5 location.png@1 parallax.png@0.5 parallax.png@1", Drawn(blender));
    });
  }
}
