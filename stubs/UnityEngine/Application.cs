// Stand-in for part of the Unity engine, written for this project: quitting (through StandIn's
// loop), the folders, and the player settings store (kept in memory).
using System.IO;

namespace UnityEngine
{
  public class Application
  {
    // Sends OnApplicationQuit; the quit goes through unless one of them calls CancelQuit.
    public static void Quit()
    {
      StandIn.Quit();
    }

    public static void CancelQuit()
    {
      StandIn.s_quitCancelled = true;
    }

    public static string persistentDataPath
    {
      get
      {
        string path = StandIn.PersistentDataPath;
        Directory.CreateDirectory(path);
        return path;
      }
    }
  }

  public class PlayerPrefs
  {
    // Nothing is written to disk here.
    public static void Save()
    {
    }
  }
}
