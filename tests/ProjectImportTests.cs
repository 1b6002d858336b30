/*
 * Reads the shipped project XML and small hand-written fragments through the game's importer, and
 * checks what comes out. The shipped file is found next to the tests through the caller's source
 * path. Single components are fed through an XmlTextReader positioned on their root element. The
 * tests cover how references between cards, locations, links, states and milestones resolve to the
 * same objects. They also cover how missing attributes, stray text and unknown references make an
 * element fail or be dropped, and how attribute values are parsed. Most tests clear the guid map
 * before importing so their short guids stand alone.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using UnityEngine;
using Xunit;

// The project XML the scene hands to Startup, read by the game's importer, and the rules that
// import rests on: required attributes, references by guid, text between elements and the text
// forms of attribute values.
[Collection("Game")]
public class ProjectImportTests
{
  /// <summary>
  /// CallerFilePath is filled in at compile time with this source file's path, so the project is
  /// found at ../Assets/Resources/project.xml relative to the tests folder, whatever the working
  /// directory.
  /// </summary>
  static string ShippedProjectXml([CallerFilePath] string here = "")
  {
    return File.ReadAllText(Path.Combine(Path.GetDirectoryName(here), "..", "Assets", "Resources", "project.xml"));
  }

  // One component read from its own element, as a list field reads each child.
  internal static bool Import(_Component component, string xml)
  {
    // MoveToContent skips the declaration and any whitespace so the reader stands on the root
    // element when the component's Import begins.
    using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)))
    {
      reader.MoveToContent();
      return component.Import(reader);
    }
  }

  [Fact]
  public void TheShippedProjectImportsWithItsCardsLocationsLinksStatesAndMilestonesResolved()
  {
    // XmlImporter.Import returns null when the project fails, as the later tests show, so NotNull
    // is the first check.
    PatchworkProject project = XmlImporter.Import(new StringReader(ShippedProjectXml()));

    Assert.NotNull(project);
    Assert.Equal(2, project.getCards().Count);
    // The starting card is the first of the two cards, and the second one is cardB.
    Card cardA = project.getStartingCard();
    Card cardB = project.getCards()[1];
    Assert.Equal("cardA", cardA.getID());

    List<SceneLocation> locations = cardA.getScenes()[0].getLocations();
    SceneLocation locA1 = locations[0], locA2 = locations[1];
    Assert.Same(locA1, cardA.getStartingLocation());
    LocationTransition hotspot = locA1.getTransitions()[0];
    Assert.Equal(LocationTransition.HotspotStyle.REGION, hotspot.getHotspotStyle());
    Assert.Same(locA2, hotspot.getDestLocation());
    // The region hotspot is centred across the card, matching the click on cardA's middle that the
    // play tests use.
    Assert.Equal(0.5, hotspot.getHotspotRegion().getXCenter());
    LocationTransition auto = locA2.getTransitions()[0];
    Assert.Equal(LocationTransition.HotspotStyle.AUTO, auto.getHotspotStyle());
    Assert.Same(locA1, auto.getDestLocation());
    // The automatic transition back from locA2 depends on cardB, through the first child of its
    // predicate.
    Assert.Same(cardB, ((AtomicPredicate)auto.getPredicate().getChildPredicates()[0]).getPredicateSubject());

    // The link pair is checked from both sides: OVER starts from locA2 and names cardB, and UNDER
    // in cardB's first location names cardA.
    CardLink over = locA2.getCardLinks()[0];
    CardLink under = cardB.getScenes()[0].getLocations()[0].getCardLinks()[0];
    Assert.Equal(Grid.Direction.OVER, over.getDirection());
    Assert.True(over.isOriginating());
    Assert.Same(cardB, over.getOtherCard());
    Assert.Equal(Grid.Direction.UNDER, under.getDirection());
    Assert.Same(cardA, under.getOtherCard());

    SceneField field = cardA.getScenes()[0].getFields()[0];
    SceneLayerState closed = field.getInitialState(), open = field.getStates()[1];
    // The field starts closed, and its first transition opens it when cardA is at locA2; that open
    // state is the prologue's end.
    StateTransition opening = closed.getTransitions()[0];
    Assert.Same(open, opening.getDestinationState());
    Assert.Same(locA2, ((AtomicPredicate)opening.getPredicates()[0]).getPredicateSubject());
    Assert.Same(open, project.getPrologueEndState());
    Assert.Null(project.getEpilogueBeginState());
    // A location layer points at the same scene layer object, not at a copy.
    Assert.Same(cardA.getScenes()[0].getSceneLayers()[0], locA1.getLayers()[0].getSceneLayer());
    // The graphic's layered image must have real content, not an empty image.
    Assert.False(((LayeredImageGraphic)locA2.getLayers()[0].getGraphics()[0]).getLayeredImage().IsReallyEmpty());

    List<string> chapters = new List<string>();
    foreach (Milestone milestone in project.getMilestoneSequence("chapters").getMilestones())
    {
      chapters.Add(milestone.getID());
    }
    // Milestones come back in the order they are written in the sequence.
    Assert.Equal(new[] { "chapter0", "chapter1", "chapter2", "credits" }, chapters);
    List<Milestone> achievements = project.getMilestoneSequence("achievements").getMilestones();
    Assert.Equal(new[] { "clock_achievement_solved", "rock_puzzle_failed", "rock_puzzle_solved" },
      achievements.ConvertAll(m => m.getID()));
    // The rock puzzle counts as solved by the same UNDER link object read above.
    Assert.Same(under, ((AtomicPredicate)achievements[2].getPredicate().getChildPredicates()[0]).getPredicateSubject());

    // locA4's offset viewpoint, with no viewportScale, keeps locA3's viewport at its size.
    SceneLocation locA3 = locations.Find(l => l.getID() == "locA3"), locA4 = locations.Find(l => l.getID() == "locA4");
    // With no viewportScale the offset viewpoint keeps the width of the viewport it starts from.
    Assert.Equal(locA3.getViewport(false).getWidth(), locA4.getViewport(false).getWidth());
  }

  /// <summary>
  /// Yields until the wrapped coroutine finishes, then calls done, so the test can poll a flag
  /// instead of following the coroutine.
  /// </summary>
  static IEnumerator Then(MonoBehaviour owner, IEnumerator routine, System.Action done)
  {
    yield return owner.StartCoroutine(routine);
    done();
  }

  // A project file cut short: the importer's worker thread fails and the load goes on with no project.
  [Fact]
  public void AProjectThatIsNotWellFormedEndsTheLoadWithNoProject()
  {
    StandIn.Reset();
    try
    {
      XmlImporter importer = new GameObject("Importer").AddComponent<XmlImporter>();
      bool done = false;
      // The XML stops inside cards, so the reader cannot finish it.
      importer.StartCoroutine(Then(importer, importer.DoImport(new StringReader("<project guid=\"p\"><cards>")), () => done = true));
      // Up to 1000 frames with a 5 ms sleep each, about five seconds, give the worker thread time
      // to fail before the assertion.
      for (int i = 0; i < 1000 && !done; ++i)
      {
        StandIn.RunFrames(1);
        System.Threading.Thread.Sleep(5);
      }
      Assert.True(done);
      Assert.Null(importer.GetProject());
    }
    finally
    {
      // Resetting again in finally keeps the importer object out of the tests that run after this
      // one.
      StandIn.Reset();
    }
  }

  [Fact]
  public void AMissingRequiredAttributeFailsItsElementAndAListLeavesThatElementOut()
  {
    ProjectComponent.ResetGuidMap();
    // Only startingLocation is left out here, and lastModified in the next line; each missing
    // required attribute makes Import return false.
    Assert.False(Import(new Card(), "<Card guid=\"c\" lastModified=\"0\" isPreloadEnabled=\"true\" isPublishEnabled=\"true\"/>"));
    Assert.False(Import(new Card(), "<Card guid=\"c\" startingLocation=\"l\" isPreloadEnabled=\"true\" isPublishEnabled=\"true\"/>"));
    // Optional ones may be left out, and booleans are only the lower-case words.
    Assert.True(Import(new Card(), "<Card guid=\"c\" lastModified=\"0\" startingLocation=\"l\" isPreloadEnabled=\"true\" isPublishEnabled=\"true\"/>"));
    // "True" with a capital letter is not accepted as a boolean.
    Assert.False(Import(new Card(), "<Card guid=\"c\" lastModified=\"0\" startingLocation=\"l\" isPreloadEnabled=\"True\" isPublishEnabled=\"true\"/>"));

    SceneLocation location = new SceneLocation();
    // t1 has no hotspotRegion, so it fails on its own. The location still imports, and its
    // transitions list keeps only t2.
    Assert.True(Import(location, "<SceneLocation guid=\"l\" lastModified=\"0\" otherLocations=\"\" otherLocationLayers=\"\"><transitions>"
      + "<LocationTransition guid=\"t1\" lastModified=\"0\" hotspotStyle=\"REGION\" buttonLocation=\"NORTH\" destLocation=\"l\" transitionDuration=\"0\" interpFunction=\"NONE\" animationStartFrame=\"0\" animationReversed=\"false\"/>"
      + "<LocationTransition guid=\"t2\" lastModified=\"0\" hotspotStyle=\"REGION\" buttonLocation=\"NORTH\" hotspotRegion=\"0,0,1,1\" destLocation=\"l\" transitionDuration=\"0\" interpFunction=\"NONE\" animationStartFrame=\"0\" animationReversed=\"false\"/>"
      + "</transitions></SceneLocation>"));
    Assert.Single(location.getTransitions());
    Assert.Equal("t2", location.getTransitions()[0].getGUID());

    // The project element itself failing leaves no project.
    string project = ShippedProjectXml();
    // Taking titleImageFilename off the project element makes the whole import return null.
    Assert.Null(XmlImporter.Import(new StringReader(project.Replace("titleImageFilename=\"title\"", ""))));
  }

  [Fact]
  public void TextBetweenTheElementsOfAComponentFailsItWhileAListPassesOverIt()
  {
    ProjectComponent.ResetGuidMap();
    MilestoneSequence sequence = new MilestoneSequence();
    // Whitespace and a comment between the items of a list are passed over, and both milestones
    // are read.
    Assert.True(Import(sequence, "<MilestoneSequence guid=\"s\" lastModified=\"0\"><milestones>\n  <Milestone guid=\"m0\" lastModified=\"0\"/>\n  <!-- a note -->\n  <Milestone guid=\"m1\" lastModified=\"0\"/>\n</milestones></MilestoneSequence>"));
    Assert.Equal(2, sequence.getMilestones().Count);
    // A comment between a component's own elements is accepted, but whitespace text between them
    // fails the component in the next line.
    Assert.True(Import(new MilestoneSequence(), "<MilestoneSequence guid=\"s\" lastModified=\"0\"><!-- a note --><milestones/></MilestoneSequence>"));
    Assert.False(Import(new MilestoneSequence(), "<MilestoneSequence guid=\"s\" lastModified=\"0\">\n  <milestones></milestones>\n</MilestoneSequence>"));

    string project = ShippedProjectXml();
    // One newline before <cards> is enough to fail the shipped project.
    Assert.Null(XmlImporter.Import(new StringReader(project.Replace("><cards", ">\n<cards"))));
  }

  [Fact]
  public void ReferencesNameTheGuidWhereverTheTargetStandsAndAGuidListIsCommaSeparated()
  {
    ProjectComponent.ResetGuidMap();
    Scene scene = new Scene();
    // g1's backgroundLocation names g2 before g2 has been read. inheritSoundFromLocation and the
    // middle entry of otherLocations use ids, not guids.
    Assert.True(Import(scene, "<Scene guid=\"s\" lastModified=\"0\"><sceneLocations>"
      + "<SceneLocation guid=\"g1\" lastModified=\"0\" id=\"first\" otherLocations=\"g2,first,g1\" otherLocationLayers=\"\" backgroundLocation=\"g2\" inheritSoundFromLocation=\"second\"/>"
      + "<SceneLocation guid=\"g2\" lastModified=\"0\" id=\"second\" otherLocations=\"\" otherLocationLayers=\"\"/>"
      + "</sceneLocations></Scene>"));
    SceneLocation first = scene.getLocations()[0], second = scene.getLocations()[1];

    // A reference written before its target is read still resolves; an id is not a guid.
    Assert.Same(second, first.getBackgroundLocation());
    // "second" is an id, so it resolves to nothing.
    Assert.Null(first.getInheritSoundFromLocation());
    // From "g2,first,g1", "first" resolves to nothing and is dropped, leaving g2 then g1.
    Assert.Equal(new[] { second, first }, first.getShowOtherLocations());
    Assert.Empty(second.getShowOtherLocations());
  }

  [Fact]
  public void AttributeValuesAreReadInTheTextFormsTheGameWrites()
  {
    Dictionary<string, string> attributes = new Dictionary<string, string>
    {
      { "point", "0.5,-2" }, { "vector", "1,2.5,-3" }, { "region", "0.25,0.5,0.5,0.25" }, { "colour", "1,0.5,0" },
      { "coords", new GridCoords(1, 2).encode() }, { "camera", "1,0,0,4,0,2,0,5,0,0,1,6,0,0,0,1" }
    };
    Vector2 point; Vector3 vector; Rectangle4d region; Color colour; GridCoords coords; Transform3D camera;
    Assert.True(_Component.GetAttribute(attributes, "point", out point));
    Assert.True(_Component.GetAttribute(attributes, "vector", out vector));
    Assert.True(_Component.GetAttribute(attributes, "region", out region));
    Assert.True(_Component.GetAttribute(attributes, "colour", out colour));
    Assert.True(_Component.GetAttribute(attributes, "coords", out coords));
    Assert.True(_Component.GetAttribute(attributes, "camera", out camera));
    // Each successful GetAttribute removes its key, so the dictionary is empty once all six are
    // read.
    Assert.Empty(attributes);
    Assert.Equal(new Vector2(0.5f, -2f), point);
    Assert.Equal(new Vector3(1f, 2.5f, -3f), vector);
    // A region is x,y,width,height: 0.25 + 0.5 gives xMax 0.75, and 0.5 + 0.25 gives yMax 0.75.
    Assert.Equal(0.75, region.getXMax());
    Assert.Equal(0.75, region.getYMax());
    // With three components the colour gets an alpha of 1.
    Assert.Equal(new Color(1f, 0.5f, 0f, 1f), colour);
    Assert.Equal(1, coords.getRow());
    Assert.Equal(2, coords.getCol());
    Vector3 moved;
    // The sixteen values are row-major, so the origin moves to the last column of the first three
    // rows: (4, 5, 6).
    camera.transform(Vector3.zero, out moved);
    Assert.Equal(new Vector3(4, 5, 6), moved);
    Assert.Equal(2.0, camera.getScale());

    // Left out, a region, coords or transform is INVALID.
    Assert.False(_Component.GetAttribute(attributes, "region", out region));
    Assert.False(_Component.GetAttribute(attributes, "coords", out coords));
    Assert.False(_Component.GetAttribute(attributes, "camera", out camera));
    Assert.True(region.Invalid() && coords.Invalid() && camera.Invalid());

    // A card's save data reads back what it writes.
    string saved = "<CardSaveData cardGUID=\"gB\" locationGUID=\"gB_L1\" isInPlay=\"true\" gridCoords=\"0,1\" underCardGUIDs=\"gA|gC\">"
      + "<stateGUIDMap><StringMap><entry key=\"gB_F\" value=\"gB_S1\" /></StringMap></stateGUIDMap></CardSaveData>";
    CardSaveData data = new CardSaveData();
    Assert.True(Import(data, saved));
    StringBuilder written = new StringBuilder();
    using (XmlWriter writer = XmlWriter.Create(written, new XmlWriterSettings { OmitXmlDeclaration = true }))
    {
      data.Export(writer);
    }
    // The export must match the input exactly, including attribute order and the space before "/>"
    // that XmlWriter writes for an empty element.
    Assert.Equal(saved, written.ToString());
    // gridCoords "0,1" is row 0, column 1.
    Assert.Equal(1, data.getGridCoords().getCol());
  }

  [Fact]
  public void AModificationLogIsPassedOverAndInBetweenLocationsComeInTheOrderOfTheMove()
  {
    ProjectComponent.ResetGuidMap();
    string end = "<SceneLocation guid=\"{0}\" lastModified=\"0\" otherLocations=\"\" otherLocationLayers=\"\"/>";
    string between = "<SceneLocation guid=\"{0}\" lastModified=\"0\" otherLocations=\"\" otherLocationLayers=\"\"><viewpoint>"
      + "<InterpViewpoint guid=\"v{0}\" lastModified=\"0\" fromLocation=\"{1}\" toLocation=\"{2}\" interpFraction=\"{3}\"/></viewpoint></SceneLocation>";
    Scene scene = new Scene();
    // The modification log and its entry are passed over, and the scene still imports.
    Assert.True(Import(scene, "<Scene guid=\"s\" lastModified=\"0\"><fieldModificationLog><entry/></fieldModificationLog><sceneLocations>"
      + string.Format(end, "a") + string.Format(end, "b")
      + string.Format(between, "half", "a", "b", "0.5") + string.Format(between, "nearB", "b", "a", "0.1")
      + "</sceneLocations></Scene>"));
    List<SceneLocation> l = scene.getLocations();

    // "nearB" was recorded from b: a tenth of the way from b is nine tenths of the way from a.
    Assert.Equal(new[] { l[0], l[2], l[3], l[1] }, scene.getInterpLocations(l[0], l[1]));
    Assert.Equal(new[] { l[1], l[3], l[2], l[0] }, scene.getInterpLocations(l[1], l[0]));
  }

  [Fact]
  public void AScriptWithoutVariablesMakesItsObjectAndOverriddenKeyframesKeepTheirCutout()
  {
    ProjectComponent.ResetGuidMap();
    Script script = new Script();
    // With a className and no variables, the script still creates an object of that class.
    Assert.True(Import(script, "<Script guid=\"sc\" lastModified=\"0\" className=\"TwinkleScript\"/>"));
    Assert.IsType<TwinkleScript>(script.getScriptObject());

    MotionKeyframes keyframes = new MotionKeyframes();
    Assert.True(Import(keyframes, "<MotionKeyframes guid=\"k\" lastModified=\"0\" inputMode=\"SCRIPT\" script=\"sc\" baseScale=\"1,1,1\" baseTranslation=\"0,0,0\""
      + " overrideDuration=\"false\" overrideDurationValue=\"0\" overrideShapeSettings=\"true\" cutoutBounds=\"0.25,0.25,0.5,0.5\""
      + " translationValueMode=\"RELATIVE_TO_CARD\" shapeOriginValueMode=\"RELATIVE_TO_CARD\"/>"));
    // Because overrideShapeSettings is true, the cutout is kept: 0.25 + 0.5 gives xMax 0.75.
    Assert.Equal(0.75, keyframes.getCutoutBounds().getXMax());
  }

  // The packed-texture list Startup reads before the project: every Texture of each sheet, whether
  // or not white space stands between the elements.
  [Fact]
  public void PackedTexturesReadEveryTextureOfEverySheet()
  {
    PackedTextures textures = new PackedTextures();
    // The second Texture closes with an end tag, and the second sheet has whitespace between its
    // elements; all four are still read, in order.
    textures.Import(new StringReader("<PackedTextures><PackedTexture index=\"0\"><Texture source=\"a\"/><Texture source=\"b\"></Texture><Texture source=\"c\"/></PackedTexture>"
      + "<PackedTexture index=\"1\">\n  <Texture source=\"d\"/>\n</PackedTexture></PackedTextures>"), "Packed/final/test");
    Assert.Equal(new[] { "a", "b", "c", "d" }, textures.Keys);
  }
}
