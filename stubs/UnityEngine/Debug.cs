// Stand-in for part of the Unity engine, written for this project: the log. Each message is one
// WriteLine on StandIn.LogWriter (standard output by default); errors and warnings carry a prefix.
namespace UnityEngine
{
  public static class Debug
  {
    public static void Log(object message) { StandIn.writeLog("", message); }
    public static void LogWarning(object message) { StandIn.writeLog("Warning: ", message); }
    public static void LogError(object message) { StandIn.writeLog("Error: ", message); }
  }
}
