// Stand-in for part of the Unity engine, written for this project: input state that the host sets
// through StandIn; the Down/Up flags last one frame.
using System.Collections.Generic;

namespace UnityEngine
{
  /// <summary>
  /// Unlike Unity's Input, this stub has no GetKeyUp, GetAxis, anyKey or touch members; its state
  /// comes only from what the host sets.
  /// </summary>
  public class Input
  {
    internal static Vector3 s_mousePosition;
    internal static Vector2 s_mouseScrollDelta;
    internal static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();
    internal static readonly Buttons s_mouse = new Buttons();
    internal static readonly Buttons s_keys = new Buttons();

    internal sealed class Buttons
    {
      internal readonly HashSet<int> m_held = new HashSet<int>();
      internal readonly HashSet<int> m_down = new HashSet<int>();
      internal readonly HashSet<int> m_up = new HashSet<int>();

      internal void Clear(bool all)
      {
        m_down.Clear();
        m_up.Clear();
        if (all)
        {
          m_held.Clear();
        }
      }
    }

    internal static void Set(Buttons buttons, int id, bool down)
    {
      if (down && buttons.m_held.Add(id))
      {
        buttons.m_down.Add(id);
      }
      else if (!down && buttons.m_held.Remove(id))
      {
        buttons.m_up.Add(id);
      }
    }

    internal static void EndFrame()
    {
      s_mouse.Clear(false);
      s_keys.Clear(false);
      s_mouseScrollDelta = Vector2.zero;
    }

    internal static void Reset()
    {
      s_mouse.Clear(true);
      s_keys.Clear(true);
      s_axes.Clear();
      s_mousePosition = Vector3.zero;
      s_mouseScrollDelta = Vector2.zero;
    }

    public static Vector3 mousePosition
    {
      get { return s_mousePosition; }
    }

    public static Vector2 mouseScrollDelta
    {
      get { return s_mouseScrollDelta; }
    }

    public static bool GetMouseButton(int button)
    {
      return s_mouse.m_held.Contains(button);
    }

    public static bool GetMouseButtonDown(int button)
    {
      return s_mouse.m_down.Contains(button);
    }

    public static bool GetMouseButtonUp(int button)
    {
      return s_mouse.m_up.Contains(button);
    }

    public static bool GetKey(KeyCode key)
    {
      return s_keys.m_held.Contains((int)key);
    }

    public static bool GetKeyDown(KeyCode key)
    {
      return s_keys.m_down.Contains((int)key);
    }

  }
}
