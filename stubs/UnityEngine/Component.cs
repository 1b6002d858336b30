// Stand-in for part of the Unity engine, written for this project: Component, Behaviour and
// MonoBehaviour (with coroutines).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
  public class Component : Object
  {
    internal GameObject m_gameObject;
    internal bool m_awoken;
    internal bool m_started;
    internal bool m_enableSent;

    public GameObject gameObject
    {
      get { return m_gameObject; }
    }

    public Transform transform
    {
      get { return m_gameObject == null ? null : m_gameObject.transform; }
    }

    internal override string GetName()
    {
      return m_gameObject == null ? base.GetName() : m_gameObject.name;
    }

    internal override void SetName(string value)
    {
      if (m_gameObject == null)
      {
        base.SetName(value);
      }
      else
      {
        m_gameObject.name = value;
      }
    }

    public T GetComponent<T>()
    {
      return m_gameObject.GetComponent<T>();
    }

    public Component GetComponent(Type type)
    {
      return m_gameObject.GetComponent(type);
    }

    public T[] GetComponents<T>()
    {
      return m_gameObject.GetComponents<T>();
    }

    public T GetComponentInChildren<T>()
    {
      return m_gameObject.GetComponentInChildren<T>(false);
    }

    public T GetComponentInChildren<T>(bool includeInactive)
    {
      return m_gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public T GetComponentInParent<T>()
    {
      return m_gameObject.GetComponentInParent<T>();
    }

    internal override void DestroyNow()
    {
      if (m_destroyed)
      {
        return;
      }
      if (m_enableSent)
      {
        m_enableSent = false;
        StandIn.Send(this, "OnDisable");
      }
      if (m_awoken)
      {
        StandIn.Send(this, "OnDestroy");
      }
      m_destroyed = true;
      StandIn.StopCoroutinesOf(this);
      if (m_gameObject != null)
      {
        m_gameObject.m_components.Remove(this);
      }
    }
  }

  public class Behaviour : Component
  {
    internal bool m_enabled = true;

    public bool enabled
    {
      get { return m_enabled; }
      set
      {
        if (m_enabled == value)
        {
          return;
        }
        m_enabled = value;
        if (m_gameObject != null && m_gameObject.m_activeInHierarchy && m_awoken)
        {
          StandIn.UpdateEnabled(this);
        }
      }
    }

    public bool isActiveAndEnabled
    {
      get { return m_enabled && m_gameObject != null && m_gameObject.m_activeInHierarchy && !m_destroyed; }
    }
  }

  /// <summary>
  /// Unlike Unity's MonoBehaviour, this stub has no StopAllCoroutines, Invoke or string-named
  /// StartCoroutine; a coroutine starts only from an IEnumerator and stops only through the two
  /// StopCoroutine overloads.
  /// </summary>
  public class MonoBehaviour : Behaviour
  {
    public Coroutine StartCoroutine(IEnumerator routine)
    {
      if (routine == null)
      {
        throw new NullReferenceException("routine is null");
      }
      if (m_gameObject == null || !m_gameObject.m_activeInHierarchy || m_destroyed)
      {
        Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
        return null;
      }
      return StandIn.StartCoroutine(this, routine);
    }

    public void StopCoroutine(Coroutine routine)
    {
      StandIn.StopCoroutine(this, routine, null);
    }

    public void StopCoroutine(IEnumerator routine)
    {
      StandIn.StopCoroutine(this, null, routine);
    }

  }
}
