// Part of the driver of the Unity engine stand-in written for this project (not engine API): where
// Debug's lines go, and an event that sees each of them.
using System;
using System.IO;

namespace UnityEngine
{
  public static partial class StandIn
  {
    static TextWriter s_logWriter;
    static readonly object s_logLock = new object();

    // Where Debug writes; the console's current output unless set.
    public static TextWriter LogWriter
    {
      get { return s_logWriter ?? Console.Out; }
      set { s_logWriter = value; }
    }

    // Raised with every line Debug writes (prefix included).
    public static event Action<string> LogMessage;

    internal static void writeLog(string prefix, object message)
    {
      string line = prefix + (message == null ? "Null" : message.ToString());
      Action<string> listeners;
      lock (s_logLock)
      {
        LogWriter.WriteLine(line);
        listeners = LogMessage;
      }
      if (listeners != null)
        listeners(line);
    }
  }
}
