using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Type = PointerInputEvent.Type;

// Pointer input reaching the game: the engine's mouse, read through InputModule by the
// PatchworkMouseInput that Startup adds to the grid, comes out as the PointerInputEvents that
// GridViewerPanel listens to. Then the panel coordinates those events and the card bounds share, and
// the frame-driven animations.
public class PointerInputTests
{
  class Recorder : PointerInputListener, AnimationListener
  {
    public List<PointerInputEvent> m_events = new List<PointerInputEvent>();
    public int m_stopped;

    public void eventOccurred(PointerInputDevice source, PointerInputEvent e) { m_events.Add(e); }
    public void statusChanged(PointerInputDevice source, _PointerInputDevice.Status status, string message) { }
    public void animationStarted(_Animation source) { }
    public void animationStopped(_Animation source) { ++m_stopped; }
    public void elapsedFractionChanged(_Animation source, float elapsedFraction) { }

    public Type[] Types() { return m_events.Select(e => e.getType()).ToArray(); }
  }

  class Probe : AbstractAnimation
  {
    protected override void elapsedFractionChanged(float elapsedFraction) { }
  }

  // A screen-sized overlay canvas with the grid filling it, as in the scene.
  static GameObject Grid()
  {
    StandIn.Reset();
    GameObject canvasGo = new GameObject("Canvas");
    RectTransform canvas = canvasGo.AddComponent<RectTransform>();
    canvasGo.AddComponent<Canvas>();
    canvas.anchorMin = Vector2.zero;
    canvas.anchorMax = Vector2.zero;
    canvas.pivot = Vector2.zero;
    canvas.sizeDelta = new Vector2(Screen.width, Screen.height);
    GameObject grid = new GameObject("Grid");
    RectTransform rt = grid.AddComponent<RectTransform>();
    rt.SetParent(canvas, false);
    rt.anchorMin = Vector2.zero;
    rt.anchorMax = Vector2.one;
    rt.sizeDelta = Vector2.zero;
    return grid;
  }

  static void Mouse(float x, float y)
  {
    StandIn.SetMousePosition(new Vector2(x, y));
    StandIn.Frame();
  }

  static void Button(bool down)
  {
    StandIn.SetMouseButton(0, down);
    StandIn.Frame();
  }

  [Fact]
  public void MouseClicksAndDragsArriveAsPointerInputEvents()
  {
    PatchworkMouseInput mouse = Grid().AddComponent<PatchworkMouseInput>();
    mouse.Init(2, 200, null);
    Recorder recorder = new Recorder();
    mouse.addListener(recorder);

    // Panel y runs down from the top of the 720-high screen: screen (100, 620) is panel (100, 100).
    // A move under the drag threshold (30) while held stays a click, reported where the press was.
    Mouse(100, 620);
    Button(true);
    Mouse(120, 620);
    Button(false);
    Assert.Equal(new[] { Type.ENTERED, Type.MOVED, Type.MOVED, Type.CLICKED }, recorder.Types());
    Assert.Equal(new Vector2(100, 100), recorder.m_events[3].getPointerLocation());

    // Past the threshold it is a drag: started and updated where the pointer is, with the offset
    // from the press, and ended at the last drag position.
    Mouse(300, 420);
    recorder.m_events.Clear();
    Button(true);
    Mouse(340, 420);
    Mouse(400, 400);
    Button(false);
    Assert.Equal(new[] { Type.DRAG_STARTED, Type.DRAG_UPDATED, Type.DRAG_UPDATED, Type.DRAG_ENDED }, recorder.Types());
    Assert.Equal(new Vector2(40, 0), recorder.m_events[1].getDelta());
    Assert.Equal(new Vector2(100, 20), recorder.m_events[2].getDelta());
    Assert.Equal(new Vector2(400, 320), recorder.m_events[3].getPointerLocation());

    // Where a double click zooms (phone mode), a quick drag is still no click once the double-click
    // window has passed.
    TweakerMenu.s_forcePhone = true;
    try
    {
      StandIn.RunFrames(30);
      recorder.m_events.Clear();
      Button(true);
      Mouse(500, 420);
      Button(false);
      StandIn.RunFrames(30);
      Assert.Equal(new[] { Type.DRAG_STARTED, Type.DRAG_UPDATED, Type.DRAG_ENDED }, recorder.Types());
    }
    finally
    {
      TweakerMenu.s_forcePhone = false;
    }
  }

  // The grid's clock, updated each frame, counts ticks of 20 ms and milliseconds of game time,
  // leaving out a pause, and its regular ticks carry on from the same time.
  [Fact]
  public void TheSimulationClockCountsGameTimeWithoutPausesInTicksAndMillis()
  {
    StandIn.Reset();
    SimulationClock clock = new SimulationClock(GridViewerPanel.MILLIS_PER_TICK);
    clock.start();
    for (int i = 0; i < 60; ++i)
    {
      StandIn.Frame();
      clock.update();
    }
    Assert.InRange(clock.getElapsedTicks(), 49, 50);
    Assert.InRange(clock.getElapsedMillis(), 999, 1000);

    // A second paused, then resumed by start, adds nothing.
    clock.setPaused(true);
    StandIn.RunFrames(60);
    clock.start();
    clock.update();
    Assert.InRange(clock.getElapsedTicks(), 49, 50);
    Assert.InRange(clock.getElapsedMillis(), 999, 1000);

    // Regular ticks keep the time where it was, then count on at one tick a period.
    clock.setForceRegularTicks(true);
    Assert.InRange(clock.getElapsedMillis(), 999, 1000);
    for (int i = 0; i < 60; ++i)
    {
      StandIn.Frame();
      clock.update();
    }
    Assert.InRange(clock.getElapsedTicks(), 99, 100);
    Assert.InRange(clock.getElapsedMillis(), 1980, 2000);
  }

  [Fact]
  public void CardBoundsAndPointerPositionsShareThePanelCoordinates()
  {
    GameObject grid = Grid();
    JPanel panel = grid.AddComponent<JPanel>();
    GameObject cardGo = new GameObject("Card");
    cardGo.AddComponent<RectTransform>().SetParent(grid.transform, false);
    JPanel card = cardGo.AddComponent<JPanel>();

    // A card laid out in the cell at panel (350, 0) takes the top of the screen from x = 350.
    card.setBounds(new Rect(350, 0, 350, 350));
    Assert.Equal(new Rect(350, 0, 350, 350), card.getBounds());
    Vector3[] corners = new Vector3[4];
    card.GetRectTransform().GetWorldCorners(corners);
    Assert.Equal(new Vector3(350, 370, 0), corners[0]);
    Assert.Equal(new Vector3(700, 720, 0), corners[2]);
    Assert.Equal(1280, panel.getWidth());

    // A click on the card's centre is reported inside its bounds, and the way back gives the screen.
    Vector2 panelPos, screenPos;
    panel.ScreenToPanelPosition(new Vector2(525, 545), out panelPos);
    Assert.Equal(new Vector2(525, 175), panelPos);
    panel.PanelToScreenPosition(panelPos, out screenPos);
    Assert.Equal(new Vector2(525, 545), screenPos);
  }

  [Fact]
  public void FrameAnimationsRunOnGameTimeAndStopAtTheirEndUnlessLooping()
  {
    StandIn.Reset();
    Recorder recorder = new Recorder();
    Probe once = new Probe();
    Probe loop = new Probe();
    once.addListener(recorder);
    once.setDurationInMillis(1000);
    loop.setDurationInMillis(1000);
    loop.setLoop(true);
    once.start();
    loop.start();

    // The first update after start is time zero; 1.5 s on, the single run has ended once and the
    // loop has wrapped to halfway.
    for (int i = 0; i <= 90; ++i)
    {
      AbstractAnimation.UpdateAnimations();
      StandIn.Frame();
    }
    Assert.False(once.isRunning());
    Assert.Equal(1f, once.getElapsedFraction());
    Assert.Equal(1, recorder.m_stopped);
    Assert.True(loop.isRunning());
    Assert.Equal(0.5f, loop.getElapsedFraction(), 2);

    // A stopped animation stays where it was; started again, it counts from zero.
    loop.stop();
    once.start();
    AbstractAnimation.UpdateAnimations();
    StandIn.RunFrames(30);
    AbstractAnimation.UpdateAnimations();
    Assert.Equal(0.5f, once.getElapsedFraction(), 2);
    Assert.Equal(0.5f, loop.getElapsedFraction(), 2);
    Assert.True(once.isRunning());
  }
}
