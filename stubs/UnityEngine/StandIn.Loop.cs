// Part of the driver of the Unity engine stand-in written for this project (not engine API): the
// player loop that host and tests run frame by frame, the messages it sends by name, coroutines,
// deferred destruction, quitting, and the setters of Input's state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
  public static partial class StandIn
  {
    // Time advances by this each frame.
    public static float FrameStep = 1f / 60f;

    private static string s_resourcesPath;
    private static string s_persistentDataPath;

    // The Assets/Resources folder that Resources.Load reads.
    public static string ResourcesPath
    {
      get
      {
        if (s_resourcesPath == null)
        {
          for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
          {
            string candidate = Path.Combine(d.FullName, "Assets", "Resources");
            if (Directory.Exists(candidate))
            {
              s_resourcesPath = candidate;
              break;
            }
          }
        }
        return s_resourcesPath;
      }
      set
      {
        s_resourcesPath = value;
        Resources.ClearCache();
      }
    }

    // What Application.persistentDataPath returns.
    public static string PersistentDataPath
    {
      get { return s_persistentDataPath ?? Path.Combine(AppContext.BaseDirectory, "persistent"); }
      set { s_persistentDataPath = value; }
    }

    internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
    internal static readonly List<Component> s_components = new List<Component>();
    internal static readonly List<Transform> s_roots = new List<Transform>();
    private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
    private static readonly List<KeyValuePair<Object, float>> s_destroyQueue = new List<KeyValuePair<Object, float>>();
    private static int s_phase;
    private static bool s_quitting;
    internal static bool s_quitCancelled;

    // True once Application.Quit went through: the loop should stop.
    public static bool QuitRequested { get; private set; }

    // Live GameObjects, in creation order.
    public static IEnumerable<GameObject> AllGameObjects
    {
      get
      {
        foreach (GameObject go in s_gameObjects.ToArray())
        {
          if (!go.m_destroyed)
          {
            yield return go;
          }
        }
      }
    }

    internal static void Register(GameObject go)
    {
      s_gameObjects.Add(go);
    }

    internal static void Register(Component c)
    {
      s_components.Add(c);
    }

    // Destroys every object and clears Time, Input, coroutines, quit state and loaded assets.
    public static void Reset()
    {
      foreach (Transform root in s_roots.ToArray())
      {
        root.m_gameObject.DestroyNow();
      }
      foreach (GameObject go in s_gameObjects)
      {
        go.m_destroyed = true;
      }
      s_gameObjects.Clear();
      s_components.Clear();
      s_roots.Clear();
      s_coroutines.Clear();
      s_destroyQueue.Clear();
      s_quitting = false;
      s_quitCancelled = false;
      QuitRequested = false;
      Time.Reset();
      Input.Reset();
      Screen.Reset();
      Cursor.visible = true;
      Resources.ClearCache();
    }

    // --- the frame ---

    public static void Frame()
    {
      Time.BeginFrame(FrameStep);
      FlushDestroys();
      foreach (Component c in s_components.ToArray())
      {
        Behaviour b = c as Behaviour;
        if (b != null && !b.m_started && b.m_awoken && b.isActiveAndEnabled)
        {
          b.m_started = true;
          Send(b, "Start");
        }
      }
      // Only Start, Update and LateUpdate are sent in a frame; unlike Unity's player loop, this
      // loop sends no FixedUpdate and runs no physics step or rendering.
      SendToStarted("Update");
      RunCoroutines(false);
      SendToStarted("LateUpdate");
      RunCoroutines(true);
      FlushDestroys();
      Compact();
      Time.EndFrame();
      Input.EndFrame();
      Screen.EndFrame();
    }

    public static void RunFrames(int n)
    {
      for (int i = 0; i < n; ++i)
      {
        Frame();
      }
    }

    public static void RunSeconds(float seconds)
    {
      RunFrames((int)Math.Ceiling(seconds / FrameStep - 1e-4));
    }

    private static void SendToStarted(string message)
    {
      foreach (Component c in s_components.ToArray())
      {
        Behaviour b = c as Behaviour;
        if (b != null && b.m_started && b.isActiveAndEnabled)
        {
          Send(b, message);
        }
      }
    }

    private static void Compact()
    {
      s_components.RemoveAll(c => c.m_destroyed);
      s_gameObjects.RemoveAll(go => go.m_destroyed);
    }

    // --- messages ---

    private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

    // The parameterless method of that name on the class or its bases, of any access level.
    private static MethodInfo FindMessage(Type type, string message)
    {
      Dictionary<string, MethodInfo> perType;
      if (!s_messages.TryGetValue(type, out perType))
      {
        perType = new Dictionary<string, MethodInfo>();
        s_messages[type] = perType;
      }
      MethodInfo m;
      if (!perType.TryGetValue(message, out m))
      {
        for (Type t = type; t != null && m == null; t = t.BaseType)
        {
          m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        }
        perType[message] = m;
      }
      return m;
    }

    internal static void Send(Component c, string message)
    {
      MethodInfo m = FindMessage(c.GetType(), message);
      if (m == null)
      {
        return;
      }
      try
      {
        object result = m.Invoke(c, null);
        if (result is IEnumerator && c is MonoBehaviour)
        {
          ((MonoBehaviour)c).StartCoroutine((IEnumerator)result);
        }
      }
      catch (TargetInvocationException e)
      {
        LogException(e.InnerException ?? e);
      }
    }

    internal static void LogException(Exception e)
    {
      Debug.LogError(e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace);
    }

    // Awake, then OnEnable if enabled: when a component is added to an active object, or its
    // object first becomes active.
    internal static void Wake(Component c)
    {
      c.m_awoken = true;
      Send(c, "Awake");
      if (c is Behaviour && !c.m_destroyed)
      {
        UpdateEnabled((Behaviour)c);
      }
    }

    // Sends OnEnable or OnDisable when the component's enabled-and-active state changes.
    internal static void UpdateEnabled(Behaviour b)
    {
      bool on = b.m_enabled && !b.m_destroyed && b.m_gameObject.m_activeInHierarchy;
      if (on == b.m_enableSent)
      {
        return;
      }
      b.m_enableSent = on;
      Send(b, on ? "OnEnable" : "OnDisable");
    }

    // --- destruction ---

    internal static void QueueDestroy(Object obj, float when)
    {
      if (obj.m_destroyPending)
      {
        return;
      }
      obj.m_destroyPending = true;
      s_destroyQueue.Add(new KeyValuePair<Object, float>(obj, when));
    }

    private static void FlushDestroys()
    {
      List<KeyValuePair<Object, float>> due = s_destroyQueue.FindAll(p => p.Value <= Time.time);
      s_destroyQueue.RemoveAll(p => p.Value <= Time.time);
      foreach (KeyValuePair<Object, float> p in due)
      {
        p.Key.DestroyNow();
      }
    }

    // --- coroutines ---

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
      Coroutine co = new Coroutine(owner, routine);
      s_coroutines.Add(co);
      Step(co);
      return co;
    }

    internal static void StopCoroutine(MonoBehaviour owner, Coroutine co, IEnumerator routine)
    {
      foreach (Coroutine c in s_coroutines.ToArray())
      {
        if (c.m_owner == owner && (c == co || (routine != null && c.m_routine == routine)))
        {
          Stop(c);
        }
      }
    }

    internal static void StopCoroutinesOf(Component owner)
    {
      foreach (Coroutine c in s_coroutines.ToArray())
      {
        if (c.m_owner == (object)owner)
        {
          Stop(c);
        }
      }
    }

    private static void Stop(Coroutine co)
    {
      co.m_done = true;
      s_coroutines.Remove(co);
    }

    // Runs the coroutine to its next yield and notes what it waits for.
    private static void Step(Coroutine co)
    {
      while (!co.m_done)
      {
        bool more;
        try
        {
          more = co.m_routine.MoveNext();
        }
        catch (Exception e)
        {
          LogException(e);
          more = false;
        }
        if (co.m_done)
        {
          return;
        }
        if (!more)
        {
          Finish(co);
          return;
        }
        object current = co.m_routine.Current;
        co.m_frame = Time.frameCount;
        co.m_phase = s_phase;
        co.m_waitingOn = null;
        co.m_endOfFrame = false;
        co.m_until = -1f;
        if (current is IEnumerator)
        {
          current = StartCoroutine(co.m_owner, (IEnumerator)current);
        }
        if (current is Coroutine)
        {
          Coroutine child = (Coroutine)current;
          if (child.m_done)
          {
            continue;
          }
          co.m_waitingOn = child;
          child.m_waiters.Add(co);
        }
        else if (current is WaitForEndOfFrame)
        {
          co.m_endOfFrame = true;
        }
        else if (current is WaitForSeconds)
        {
          co.m_until = Time.time + ((WaitForSeconds)current).m_seconds;
        }
        return;
      }
    }

    private static void Finish(Coroutine co)
    {
      co.m_done = true;
      s_coroutines.Remove(co);
      foreach (Coroutine waiter in co.m_waiters)
      {
        if (!waiter.m_done && waiter.m_waitingOn == co)
        {
          waiter.m_waitingOn = null;
          Step(waiter);
        }
      }
    }

    // Resumes the coroutines whose wait is over: yield null, WaitForSeconds and AsyncOperations
    // in the frame after they yielded, WaitForEndOfFrame at the end of the frame.
    private static void RunCoroutines(bool endOfFrame)
    {
      int phase = ++s_phase;
      foreach (Coroutine co in s_coroutines.ToArray())
      {
        if (co.m_done || co.m_waitingOn != null || co.m_phase >= phase || co.m_endOfFrame != endOfFrame)
        {
          continue;
        }
        if (!endOfFrame && (co.m_frame >= Time.frameCount || co.m_until > Time.time))
        {
          continue;
        }
        Step(co);
      }
    }

    // --- quitting ---

    internal static void Quit()
    {
      if (s_quitting)
      {
        return;
      }
      s_quitting = true;
      s_quitCancelled = false;
      try
      {
        foreach (Component c in s_components.ToArray())
        {
          if (c is MonoBehaviour && !c.m_destroyed && c.m_gameObject.m_activeInHierarchy)
          {
            Send(c, "OnApplicationQuit");
          }
        }
      }
      finally
      {
        s_quitting = false;
      }
      if (!s_quitCancelled)
      {
        QuitRequested = true;
      }
    }

    // The player closes the window.
    public static void CloseWindow()
    {
      Quit();
    }

    // --- input ---

    public static void SetMousePosition(Vector2 screenPos)
    {
      Input.s_mousePosition = new Vector3(screenPos.x, screenPos.y, 0f);
    }

    public static void SetMouseButton(int b, bool down)
    {
      Input.Set(Input.s_mouse, b, down);
    }

    public static void SetKey(KeyCode k, bool down)
    {
      Input.Set(Input.s_keys, (int)k, down);
    }

  }
}
