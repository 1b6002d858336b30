// Stand-in for part of the Unity engine, written for this project: GameObject, holding components
// and sending Awake/OnEnable/OnDisable as its active-in-hierarchy state changes.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
  /// <summary>
  /// Unlike Unity's GameObject, this stub has no CompareTag, Find, FindWithTag or SendMessage.
  /// </summary>
  public sealed class GameObject : Object
  {
    internal List<Component> m_components = new List<Component>();
    internal Transform m_transform;
    internal bool m_activeSelf = true;
    internal bool m_activeInHierarchy = true;

    /// <summary>
    /// Any string is accepted here, unlike Unity, whose tag setter throws for a tag that is not
    /// defined in the project.
    /// </summary>
    public string tag { get; set; } = "Untagged";

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name)
    {
      this.name = name;
      StandIn.Register(this);
      m_transform = new Transform();
      Attach(m_transform);
      m_transform.m_awoken = true;
      StandIn.s_roots.Add(m_transform);
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
      foreach (Type t in components)
      {
        AddComponent(t);
      }
    }

    public GameObject gameObject
    {
      get { return this; }
    }

    public Transform transform
    {
      get { return m_transform; }
    }

    public bool activeSelf
    {
      get { return m_activeSelf; }
    }

    public bool activeInHierarchy
    {
      get { return m_activeInHierarchy; }
    }

    public void SetActive(bool value)
    {
      if (m_activeSelf == value || m_destroyed)
      {
        return;
      }
      m_activeSelf = value;
      RefreshActive();
    }

    public T AddComponent<T>() where T : Component
    {
      return (T)AddComponent(typeof(T));
    }

    public Component AddComponent(Type componentType)
    {
      if (m_destroyed)
      {
        return null;
      }
      if (typeof(Transform).IsAssignableFrom(componentType))
      {
        if (componentType == typeof(RectTransform) && !(m_transform is RectTransform))
        {
          ReplaceTransform(new RectTransform());
        }
        return componentType.IsInstanceOfType(m_transform) ? m_transform : null;
      }
      // Only RequireComponent is honoured here; a type marked DisallowMultipleComponent is added
      // again when one is already present, which Unity refuses.
      foreach (object attribute in componentType.GetCustomAttributes(typeof(RequireComponent), true))
      {
        foreach (Type required in RequiredTypes(attribute))
        {
          if (GetComponent(required) == null)
          {
            AddComponent(required);
          }
        }
      }
      Component c = (Component)Activator.CreateInstance(componentType, true);
      Attach(c);
      if (m_activeInHierarchy)
      {
        StandIn.Wake(c);
      }
      return c;
    }

    // The types a RequireComponent names, whatever its fields are called.
    private static IEnumerable<Type> RequiredTypes(object attribute)
    {
      foreach (FieldInfo f in attribute.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
      {
        if (f.FieldType == typeof(Type) && f.GetValue(attribute) != null)
        {
          yield return (Type)f.GetValue(attribute);
        }
      }
    }

    internal void Attach(Component c)
    {
      c.m_gameObject = this;
      m_components.Add(c);
      if (!(c is Transform))
      {
        StandIn.Register(c);
      }
    }

    // AddComponent<RectTransform>() on a plain object: the RectTransform takes the Transform's place.
    internal void ReplaceTransform(RectTransform rt)
    {
      Transform old = m_transform;
      old.CopyLocalTo(rt);
      rt.m_parent = old.m_parent;
      List<Transform> siblings = old.m_parent == null ? StandIn.s_roots : old.m_parent.m_children;
      siblings[siblings.IndexOf(old)] = rt;
      rt.m_children = old.m_children;
      foreach (Transform child in rt.m_children)
      {
        child.m_parent = rt;
      }
      old.m_children = new List<Transform>();
      rt.SetLocalPosition(old.m_localPosition);
      m_components[m_components.IndexOf(old)] = rt;
      rt.m_gameObject = this;
      rt.m_awoken = true;
      old.m_destroyed = true;
      m_transform = rt;
    }

    // Recomputes activeInHierarchy and sends the messages its change calls for, down the hierarchy.
    internal void RefreshActive()
    {
      if (m_destroyed)
      {
        return;
      }
      Transform p = m_transform.m_parent;
      bool now = m_activeSelf && (p == null || p.m_gameObject.m_activeInHierarchy);
      if (now == m_activeInHierarchy)
      {
        return;
      }
      m_activeInHierarchy = now;
      foreach (Component c in m_components.ToArray())
      {
        if (c.m_destroyed || m_activeInHierarchy != now)
        {
          continue;
        }
        if (now)
        {
          if (!c.m_awoken)
          {
            StandIn.Wake(c);
          }
          else if (c is Behaviour)
          {
            StandIn.UpdateEnabled((Behaviour)c);
          }
        }
        else
        {
          if (c is Behaviour)
          {
            StandIn.UpdateEnabled((Behaviour)c);
          }
          StandIn.StopCoroutinesOf(c);
        }
      }
      foreach (Transform child in m_transform.m_children.ToArray())
      {
        child.m_gameObject.RefreshActive();
      }
    }

    public T GetComponent<T>()
    {
      foreach (Component c in m_components)
      {
        if (c is T && !c.m_destroyed)
        {
          return (T)(object)c;
        }
      }
      return default(T);
    }

    public Component GetComponent(Type type)
    {
      foreach (Component c in m_components)
      {
        if (type.IsInstanceOfType(c) && !c.m_destroyed)
        {
          return c;
        }
      }
      return null;
    }

    public T[] GetComponents<T>()
    {
      List<T> found = new List<T>();
      foreach (Component c in m_components)
      {
        if (c is T && !c.m_destroyed)
        {
          found.Add((T)(object)c);
        }
      }
      return found.ToArray();
    }

    public T GetComponentInChildren<T>()
    {
      return GetComponentInChildren<T>(false);
    }

    // The object asked is searched whatever its own state (the game asks a hidden dialog for its
    // text); below it, a child that is switched off is passed over unless includeInactive.
    public T GetComponentInChildren<T>(bool includeInactive)
    {
      T found = GetComponent<T>();
      if (found != null)
      {
        return found;
      }
      foreach (Transform child in m_transform.m_children)
      {
        if (!includeInactive && !child.m_gameObject.m_activeSelf)
        {
          continue;
        }
        found = child.m_gameObject.GetComponentInChildren<T>(includeInactive);
        if (found != null)
        {
          return found;
        }
      }
      return default(T);
    }

    public T GetComponentInParent<T>()
    {
      for (Transform t = m_transform; t != null; t = t.m_parent)
      {
        if (t.m_gameObject.m_activeInHierarchy)
        {
          T found = t.m_gameObject.GetComponent<T>();
          if (found != null)
          {
            return found;
          }
        }
      }
      return default(T);
    }

    internal override void DestroyNow()
    {
      if (m_destroyed)
      {
        return;
      }
      List<GameObject> subtree = new List<GameObject>();
      AddSubtree(subtree);
      foreach (GameObject go in subtree)
      {
        foreach (Component c in go.m_components.ToArray())
        {
          if (c.m_enableSent)
          {
            c.m_enableSent = false;
            StandIn.Send(c, "OnDisable");
          }
        }
      }
      foreach (GameObject go in subtree)
      {
        foreach (Component c in go.m_components.ToArray())
        {
          if (c.m_awoken && !c.m_destroyed && !(c is Transform))
          {
            StandIn.Send(c, "OnDestroy");
          }
          c.m_destroyed = true;
          StandIn.StopCoroutinesOf(c);
        }
      }
      m_transform.Detach();
      foreach (GameObject go in subtree)
      {
        go.m_destroyed = true;
        go.m_activeInHierarchy = false;
      }
    }

    private void AddSubtree(List<GameObject> subtree)
    {
      subtree.Add(this);
      foreach (Transform child in m_transform.m_children)
      {
        child.m_gameObject.AddSubtree(subtree);
      }
    }
  }
}
