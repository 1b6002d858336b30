// Stand-in for part of the Unity engine, written for this project: the base of every engine object,
// with Unity's null semantics for destroyed objects, Destroy and Instantiate (a deep copy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
  public class Object
  {
    private static int s_nextInstanceID = 0;

    internal int m_instanceID;
    internal bool m_destroyed;
    internal bool m_destroyPending;
    private string m_name = "";

    public Object()
    {
      m_instanceID = ++s_nextInstanceID;
    }

    public string name
    {
      get { return GetName(); }
      set { SetName(value); }
    }

    internal virtual string GetName()
    {
      return m_name;
    }

    internal virtual void SetName(string value)
    {
      m_name = value;
    }

    public override string ToString()
    {
      return name + " (" + GetType().FullName + ")";
    }

    public override bool Equals(object other)
    {
      Object o = other as Object;
      if (other != null && o == null)
      {
        return false;
      }
      return this == o;
    }

    public override int GetHashCode()
    {
      return m_instanceID;
    }

    internal static bool IsNull(Object o)
    {
      return ReferenceEquals(o, null) || o.m_destroyed;
    }

    public static bool operator ==(Object x, Object y)
    {
      if (IsNull(x))
      {
        return IsNull(y);
      }
      if (IsNull(y))
      {
        return false;
      }
      return ReferenceEquals(x, y);
    }

    public static bool operator !=(Object x, Object y)
    {
      return !(x == y);
    }

    public static implicit operator bool(Object exists)
    {
      return !IsNull(exists);
    }

    // Destruction is deferred to the end of the frame (or the start of the next one when called
    // between frames), as Unity does.
    public static void Destroy(Object obj)
    {
      Destroy(obj, 0f);
    }

    public static void Destroy(Object obj, float t)
    {
      if (IsNull(obj))
      {
        return;
      }
      StandIn.QueueDestroy(obj, Time.time + t);
    }

    internal virtual void DestroyNow()
    {
      m_destroyed = true;
    }

    public static T Instantiate<T>(T original) where T : Object
    {
      return (T)Clone(original, null, false);
    }

    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
      return (T)Clone(original, parent, false);
    }

    public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
    {
      return (T)Clone(original, parent, instantiateInWorldSpace);
    }

    // --- copying ---

    private static Object Clone(Object original, Transform parent, bool worldSpace)
    {
      if (IsNull(original))
      {
        throw new ArgumentException("The Object you want to instantiate is null.");
      }
      GameObject sourceRoot = original as GameObject;
      if (sourceRoot == null && original is Component)
      {
        sourceRoot = ((Component)original).gameObject;
      }
      if (sourceRoot == null)
      {
        // Objects that are neither a GameObject nor a Component are copied shallowly in this stub,
        // whereas Unity gives the copy its own data. Array, list and other reference fields stay
        // shared between the original and the copy. For a Mesh, this includes its vertex, uv and
        // triangle arrays.
        Object copy = (Object)original.MemberwiseClone();
        copy.m_instanceID = ++s_nextInstanceID;
        copy.m_name = original.name + "(Clone)";
        return copy;
      }

      Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
      List<GameObject> sources = new List<GameObject>();
      GameObject root = CreateCopies(sourceRoot, map, sources);
      foreach (GameObject source in sources)
      {
        foreach (Component c in source.m_components)
        {
          if (!(c is Transform) && !c.m_destroyed)
          {
            CopyFields(c, (Component)map[c], map);
          }
        }
      }
      root.name = sourceRoot.name + "(Clone)";
      if (parent != null)
      {
        root.transform.SetParentQuiet(parent, worldSpace);
      }
      foreach (GameObject source in sources)
      {
        ((GameObject)map[source]).m_activeSelf = source.m_activeSelf;
      }
      root.RefreshActive();
      return map[original];
    }

    // Builds the copies of a GameObject, its components and children, all still inactive.
    private static GameObject CreateCopies(GameObject source, Dictionary<Object, Object> map, List<GameObject> sources)
    {
      GameObject copy = new GameObject(source.name);
      copy.m_activeSelf = false;
      copy.m_activeInHierarchy = false;
      copy.tag = source.tag;
      map[source] = copy;
      sources.Add(source);
      foreach (Component c in source.m_components)
      {
        if (c.m_destroyed)
        {
          continue;
        }
        Component cc;
        if (c is Transform)
        {
          if (c is RectTransform)
          {
            copy.ReplaceTransform(new RectTransform());
          }
          cc = copy.transform;
          ((Transform)c).CopyLocalTo(copy.transform);
        }
        else
        {
          cc = (Component)Activator.CreateInstance(c.GetType(), true);
          copy.Attach(cc);
        }
        map[c] = cc;
      }
      foreach (Transform child in source.transform.m_children)
      {
        GameObject childCopy = CreateCopies(child.gameObject, map, sources);
        childCopy.transform.SetParentQuiet(copy.transform, false);
      }
      return copy;
    }

    private static readonly Assembly s_standInAssembly = typeof(Object).Assembly;

    // Stand-in classes hold their engine state in private fields: all of them are copied. Project
    // classes get what Unity serializes: public and [SerializeField] fields.
    private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
    {
      for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
      {
        if (t == typeof(Behaviour))
        {
          ((Behaviour)to).m_enabled = ((Behaviour)from).m_enabled;
          continue;
        }
        if (t == typeof(MonoBehaviour))
        {
          continue;
        }
        bool standIn = t.Assembly == s_standInAssembly;
        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
          if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false))
          {
            continue;
          }
          if (!standIn && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
          {
            continue;
          }
          object value;
          if (CopyValue(f.GetValue(from), f.FieldType, standIn, map, 0, out value))
          {
            f.SetValue(to, value);
          }
        }
      }
    }

    private static bool CopyValue(object value, Type type, bool standIn, Dictionary<Object, Object> map, int depth, out object result)
    {
      result = value;
      if (value == null || type.IsValueType || value is string)
      {
        return true;
      }
      if (value is Object)
      {
        Object mapped;
        if (map.TryGetValue((Object)value, out mapped))
        {
          result = mapped;
        }
        return true;
      }
      if (depth > 10 || typeof(Delegate).IsAssignableFrom(type))
      {
        return false;
      }
      if (value is Array)
      {
        Array a = (Array)value;
        Type et = a.GetType().GetElementType();
        if (a.Rank != 1)
        {
          return false;
        }
        Array copy = Array.CreateInstance(et, a.Length);
        for (int i = 0; i < a.Length; ++i)
        {
          object v;
          if (CopyValue(a.GetValue(i), et, standIn, map, depth + 1, out v))
          {
            copy.SetValue(v, i);
          }
        }
        result = copy;
        return true;
      }
      Type vt = value.GetType();
      if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
      {
        Type et = vt.GetGenericArguments()[0];
        IList copy = (IList)Activator.CreateInstance(vt);
        foreach (object e in (IList)value)
        {
          object v;
          if (CopyValue(e, et, standIn, map, depth + 1, out v))
          {
            copy.Add(v);
          }
        }
        result = copy;
        return true;
      }
      if (!standIn && vt.IsDefined(typeof(SerializableAttribute), false) && vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
      {
        object copy = Activator.CreateInstance(vt, true);
        foreach (FieldInfo f in vt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
          if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null))
          {
            continue;
          }
          object v;
          if (CopyValue(f.GetValue(value), f.FieldType, false, map, depth + 1, out v))
          {
            f.SetValue(copy, v);
          }
        }
        result = copy;
        return true;
      }
      return false;
    }
  }
}
