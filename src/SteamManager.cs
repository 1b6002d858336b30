using UnityEngine;

/// <summary>
/// Holds the connection to the Steam client. No Steam client runs with this build, so it never
/// initializes: Initialized stays false and the game takes its non-Steam paths (local saves,
/// achievements kept in the game, language from the settings).
/// </summary>
public class SteamManager : MonoBehaviour
{
  private static bool s_initialized = false;

  public static bool Initialized
  {
    get { return s_initialized; }
  }
}
