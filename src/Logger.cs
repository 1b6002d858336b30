using System;
using UnityEngine;

/// <summary>
/// A named logger writing through Debug.Log. Debug output is off; warnings always go out.
/// </summary>
public class Logger
{
    private static bool s_debugEnabled = false;

    private string m_name;

    private Logger(string name)
    {
        m_name = name;
    }

    public static Logger getLogger(Type type)
    {
        return new Logger(type.Name);
    }

    public bool isDebugEnabled()
    {
        return s_debugEnabled;
    }

    public void debug(object message)
    {
        if (isDebugEnabled())
        {
            Debug.Log("DEBUG " + m_name + ": " + message);
        }
    }

    public void warn(object message)
    {
        Debug.Log("WARN " + m_name + ": " + message);
    }
}
