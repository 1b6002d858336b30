// Stand-in for part of the Unity engine, written for this project: the window (1280x720 unless
// changed), the display it is on, and the cursor.
namespace UnityEngine
{
  public sealed class Screen
  {
    private static int s_width = 1280;
    private static int s_height = 720;
    private static bool s_fullScreen;
    private static Resolution s_display = new Resolution { width = 1920, height = 1080, refreshRate = 60 };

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
      set { s_fullScreen = value; }
    }

    // The display's mode, or the window's when it is full screen.
    public static Resolution currentResolution
    {
      get { return s_fullScreen ? new Resolution { width = s_width, height = s_height, refreshRate = s_display.refreshRate } : s_display; }
    }

    public static void SetResolution(int width, int height, bool fullscreen)
    {
      s_width = width;
      s_height = height;
      s_fullScreen = fullscreen;
    }

    internal static void Reset()
    {
      s_width = 1280;
      s_height = 720;
      s_fullScreen = false;
    }
  }

  public class Cursor
  {
    public static bool visible { get; set; } = true;
  }
}
