using System.IO;
using UnityEngine;

/// <summary>
/// Where the game's files live: settings.xml, the autosave SaveGame.sav.xml and the manual saves
/// manual0..9.sav.xml, all in one folder under Application.persistentDataPath. Without a Steam
/// client (SteamManager.Initialized false) this is the local folder "saves" and nothing is sent
/// to a cloud. Callers pass full paths built on GetSaveDir().
/// </summary>
public static class SteamSave
{
  private const string kLocalFolder = "saves";

  public static void Init()
  {
    Directory.CreateDirectory(GetSaveDir());
    Debug.Log("Saves in " + GetSaveDir());
  }

  /// <summary>
  /// The save folder, ending with a separator.
  /// </summary>
  public static string GetSaveDir()
  {
    return Path.Combine(Application.persistentDataPath, kLocalFolder) + Path.DirectorySeparatorChar;
  }

  /// <summary>
  /// Reads the whole file into data; false, with data untouched, when it is absent or unreadable.
  /// </summary>
  public static bool Load(ref string data, string file)
  {
    if (!File.Exists(file))
    {
      return false;
    }
    try
    {
      data = File.ReadAllText(file);
      return true;
    }
    catch (IOException e)
    {
      Debug.LogError("Could not read " + file + ": " + e.Message);
      return false;
    }
  }

  /// <summary>
  /// Replaces the file with data, making its folder if needed.
  /// </summary>
  public static void Save(string data, string file)
  {
    try
    {
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      File.WriteAllText(file, data);
    }
    catch (IOException e)
    {
      Debug.LogError("Could not write " + file + ": " + e.Message);
    }
  }

  public static bool FileExists(string file)
  {
    return File.Exists(file);
  }

  /// <summary>
  /// The language chosen in the Steam client; UNKNOWN without one.
  /// </summary>
  public static TextTable.Language GetPreferredLanguage()
  {
    return TextTable.Language.UNKNOWN;
  }
}
