using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The player's achievements and the counters behind two of them. Without a Steam client they are
/// kept in the game for the run and logged when first earned; nothing is sent anywhere. The action
/// count travels with the save games (GameSaveData's clicks).
/// </summary>
public static class Achievements
{
  /// <summary>
  /// The chapter awards come first, in order, as Startup casts them: chapter N gives N - 2, so
  /// chapter2 is CHAPTER_2 and the finale (number 6) FINALE.
  /// </summary>
  public enum Type
  {
    CHAPTER_2,
    CHAPTER_3,
    CHAPTER_4,
    CHAPTER_5,
    FINALE,
    GAME_0,
    CLICKS_0,
    SPEED_0,
    CLOCK_0,
    ROCK_0
  }

  private static HashSet<Type> s_earned = new HashSet<Type>();

  private static int s_actionCount = 0;

  private static int s_rockFailCount = 0;

  public static void Init()
  {
    if (!SteamManager.Initialized)
    {
      Debug.Log("No Steam client: achievements are kept in the game");
    }
  }

  /// <summary>
  /// Earning one already held changes nothing.
  /// </summary>
  public static void Earn(Type type)
  {
    if (s_earned.Add(type))
    {
      Debug.Log("Achievement earned: " + type);
    }
  }

  /// <summary>
  /// Takes back every achievement and clears the counters.
  /// </summary>
  public static void ResetAll()
  {
    s_earned.Clear();
    s_actionCount = 0;
    s_rockFailCount = 0;
    Debug.Log("Achievements reset");
  }

  public static void AddAction()
  {
    s_actionCount++;
  }

  public static int GetActionCount()
  {
    return s_actionCount;
  }

  public static void SetActionCount(int count)
  {
    s_actionCount = count;
  }

  public static void AddRockFail()
  {
    s_rockFailCount++;
  }

  public static int GetRockFailCount()
  {
    return s_rockFailCount;
  }

  public static void SetRockFailCount(int count)
  {
    s_rockFailCount = count;
  }
}
