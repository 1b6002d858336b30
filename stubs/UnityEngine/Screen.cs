// Stand-in for part of the Unity engine, written for this project: the window (1280x720 unless
// changed), the display it is on, and the cursor. As in the engine, a change of resolution or mode
// takes effect when the frame ends.
namespace UnityEngine
{
  public sealed class Screen
  {
    private static int s_width = 1280;
    private static int s_height = 720;
    private static bool s_fullScreen;
    private static Resolution s_display = new Resolution { width = 1920, height = 1080, refreshRate = 60 };
    private static int s_pendingWidth = 1280;
    private static int s_pendingHeight = 720;
    private static bool s_pendingFullScreen;

    public static int width
    {
      get { return s_width; }
    }

    public static int height
    {
      get { return s_height; }
    }

    public static bool fullScreen
    {
      get { return s_fullScreen; }
      set { s_pendingFullScreen = value; }
    }

    // The display's mode, or the window's when it is full screen.
    public static Resolution currentResolution
    {
      get { return s_fullScreen ? new Resolution { width = s_width, height = s_height, refreshRate = s_display.refreshRate } : s_display; }
    }

    public static void SetResolution(int width, int height, bool fullscreen)
    {
      s_pendingWidth = width;
      s_pendingHeight = height;
      s_pendingFullScreen = fullscreen;
    }

    // The end of the frame: the requested size and mode take effect.
    internal static void EndFrame()
    {
      s_width = s_pendingWidth;
      s_height = s_pendingHeight;
      s_fullScreen = s_pendingFullScreen;
    }

    internal static void Reset()
    {
      SetResolution(1280, 720, false);
      EndFrame();
    }
  }

  public class Cursor
  {
    public static bool visible { get; set; } = true;
  }
}
