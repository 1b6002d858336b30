// Stand-in for part of the Unity engine, written for this project: the frame clock. Time moves by
// StandIn.FrameStep each frame, so runs repeat exactly.
namespace UnityEngine
{
  public class Time
  {
    private static float s_time;
    private static float s_unscaledTime;
    private static float s_deltaTime = 1f / 60f;
    private static float s_unscaledDeltaTime = 1f / 60f;
    private static int s_frameCount;

    public static float timeScale { get; set; } = 1f;

    public static float time
    {
      get { return s_time; }
    }

    public static float deltaTime
    {
      get { return s_deltaTime; }
    }

    public static float unscaledDeltaTime
    {
      get { return s_unscaledDeltaTime; }
    }

    public static float realtimeSinceStartup
    {
      get { return s_unscaledTime; }
    }

    public static int frameCount
    {
      get { return s_frameCount; }
    }

    // A frame lasts one step: its deltaTime is the step, and the clock moves on by it at its end.
    internal static void BeginFrame(float step)
    {
      s_unscaledDeltaTime = step;
      s_deltaTime = step * timeScale;
    }

    internal static void EndFrame()
    {
      s_unscaledTime += s_unscaledDeltaTime;
      s_time += s_deltaTime;
      ++s_frameCount;
    }

    internal static void Reset()
    {
      s_time = 0f;
      s_unscaledTime = 0f;
      s_deltaTime = StandIn.FrameStep;
      s_unscaledDeltaTime = StandIn.FrameStep;
      s_frameCount = 0;
      timeScale = 1f;
    }
  }
}
