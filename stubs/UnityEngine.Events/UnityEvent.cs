// Stand-in for part of Unity's UI event types (UnityAction, UnityEvent), written for this project
// from the callers in src/: listeners added in code, invoked when a control is pressed or changed.
using System.Collections.Generic;

namespace UnityEngine.Events
{
  public delegate void UnityAction();

  public delegate void UnityAction<T0>(T0 arg0);

  public abstract class UnityEventBase
  {
    public abstract void RemoveAllListeners();
  }

  public class UnityEvent : UnityEventBase
  {
    private List<UnityAction> m_Calls = new List<UnityAction>();

    public void AddListener(UnityAction call)
    {
      m_Calls.Add(call);
    }

    public void RemoveListener(UnityAction call)
    {
      m_Calls.Remove(call);
    }

    public override void RemoveAllListeners()
    {
      m_Calls.Clear();
    }

    // Calls a snapshot of the listeners, so a listener may add or remove listeners.
    public void Invoke()
    {
      foreach (UnityAction call in m_Calls.ToArray())
      {
        call();
      }
    }
  }

  public class UnityEvent<T0> : UnityEventBase
  {
    private List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();

    public void AddListener(UnityAction<T0> call)
    {
      m_Calls.Add(call);
    }

    public void RemoveListener(UnityAction<T0> call)
    {
      m_Calls.Remove(call);
    }

    public override void RemoveAllListeners()
    {
      m_Calls.Clear();
    }

    public void Invoke(T0 arg0)
    {
      foreach (UnityAction<T0> call in m_Calls.ToArray())
      {
        call(arg0);
      }
    }
  }
}
