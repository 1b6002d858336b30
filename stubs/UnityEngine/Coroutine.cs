// Stand-in for part of the Unity engine, written for this project: what a coroutine can yield, and
// the handle StartCoroutine returns. StandIn's player loop resumes them.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
  public class YieldInstruction
  {
  }

  public sealed class WaitForSeconds : YieldInstruction
  {
    internal float m_seconds;

    public WaitForSeconds(float seconds)
    {
      m_seconds = seconds;
    }
  }

  public sealed class WaitForEndOfFrame : YieldInstruction
  {
  }

  public sealed class Coroutine : YieldInstruction
  {
    internal MonoBehaviour m_owner;
    internal IEnumerator m_routine;
    internal bool m_done;
    internal int m_frame;
    internal int m_phase;
    internal bool m_endOfFrame;
    internal float m_until;
    internal Coroutine m_waitingOn;
    internal List<Coroutine> m_waiters = new List<Coroutine>();

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
      m_owner = owner;
      m_routine = routine;
    }
  }

  // Loading here is done at once, so an operation is always finished.
  public class AsyncOperation : YieldInstruction
  {

    public float progress
    {
      get { return 1f; }
    }
  }

  public class ResourceRequest : AsyncOperation
  {
    internal Object m_asset;

    public Object asset
    {
      get { return m_asset; }
    }
  }
}
