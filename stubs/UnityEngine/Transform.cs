// Stand-in for part of the Unity engine, written for this project: Transform, the position,
// rotation, scale and place in the hierarchy of a GameObject.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
  public class Transform : Component, IEnumerable
  {
    internal Vector3 m_localPosition;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Vector3 m_localScale = new Vector3(1f, 1f, 1f);
    internal Transform m_parent;
    internal List<Transform> m_children = new List<Transform>();

    internal Transform()
    {
    }

    public Vector3 localPosition
    {
      get { return GetLocalPosition(); }
      set { SetLocalPosition(value); }
    }

    internal virtual Vector3 GetLocalPosition()
    {
      return m_localPosition;
    }

    internal virtual void SetLocalPosition(Vector3 value)
    {
      m_localPosition = value;
    }

    public Vector3 localScale
    {
      get { return GetLocalScale(); }
      set { m_localScale = value; }
    }

    internal virtual Vector3 GetLocalScale()
    {
      return m_localScale;
    }

    public Quaternion localRotation
    {
      get { return m_localRotation; }
      set { m_localRotation = value; }
    }

    public Vector3 localEulerAngles
    {
      get { return m_localRotation.eulerAngles; }
      set { m_localRotation = Quaternion.Euler(value.x, value.y, value.z); }
    }

    public Vector3 position
    {
      get { return m_parent == null ? localPosition : m_parent.localToWorldMatrix.MultiplyPoint(localPosition); }
      set { localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint(value); }
    }

    public Quaternion rotation
    {
      get { return m_parent == null ? m_localRotation : Mul(m_parent.rotation, m_localRotation); }
      set { m_localRotation = m_parent == null ? value : Mul(Quaternion.Inverse(m_parent.rotation), value); }
    }

    /// <summary>
    /// Multiplies local scales up the parent chain axis by axis, ignoring rotation; under a rotated
    /// parent with unequal axis scales, Unity's value, read from the world matrix, can differ.
    /// </summary>
    public Vector3 lossyScale
    {
      get
      {
        Vector3 s = localScale;
        if (m_parent != null)
        {
          Vector3 p = m_parent.lossyScale;
          s = new Vector3(s.x * p.x, s.y * p.y, s.z * p.z);
        }
        return s;
      }
    }

    public Matrix4x4 localToWorldMatrix
    {
      get
      {
        Matrix4x4 m = Matrix4x4.TRS(localPosition, m_localRotation, localScale);
        return m_parent == null ? m : m_parent.localToWorldMatrix * m;
      }
    }

    public Matrix4x4 worldToLocalMatrix
    {
      get { return localToWorldMatrix.inverse; }
    }

    private static Quaternion Mul(Quaternion a, Quaternion b)
    {
      Quaternion q = Quaternion.identity;
      q.x = a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y;
      q.y = a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z;
      q.z = a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x;
      q.w = a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z;
      return q;
    }

    // --- hierarchy ---

    public Transform parent
    {
      get { return m_parent; }
      set { SetParent(value); }
    }

    public void SetParent(Transform p)
    {
      SetParent(p, true);
    }

    public void SetParent(Transform parent, bool worldPositionStays)
    {
      SetParentQuiet(parent, worldPositionStays);
      m_gameObject.RefreshActive();
    }

    internal void SetParentQuiet(Transform parent, bool worldPositionStays)
    {
      if (parent == m_parent && (parent != null || StandIn.s_roots.Contains(this)))
      {
        return;
      }
      Vector3 wp = position;
      Quaternion wr = rotation;
      Vector3 ws = lossyScale;
      Detach();
      m_parent = parent;
      if (parent == null)
      {
        StandIn.s_roots.Add(this);
      }
      else
      {
        parent.m_children.Add(this);
      }
      if (worldPositionStays)
      {
        rotation = wr;
        if (parent != null)
        {
          Vector3 ps = parent.lossyScale;
          m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
        }
        else
        {
          m_localScale = ws;
        }
        position = wp;
      }
    }

    private static float Div(float a, float b)
    {
      return b == 0f ? 0f : a / b;
    }

    internal void Detach()
    {
      if (m_parent != null)
      {
        m_parent.m_children.Remove(this);
      }
      else
      {
        StandIn.s_roots.Remove(this);
      }
      m_parent = null;
    }

    private List<Transform> Siblings()
    {
      return m_parent == null ? StandIn.s_roots : m_parent.m_children;
    }

    public int childCount
    {
      get { return m_children.Count; }
    }

    /// <summary>
    /// An index out of range throws the list's ArgumentOutOfRangeException here, while Unity throws
    /// a UnityException for a child out of bounds.
    /// </summary>
    public Transform GetChild(int index)
    {
      return m_children[index];
    }

    public void SetSiblingIndex(int index)
    {
      List<Transform> siblings = Siblings();
      siblings.Remove(this);
      siblings.Insert(System.Math.Max(0, System.Math.Min(index, siblings.Count)), this);
    }

    public void SetAsFirstSibling()
    {
      SetSiblingIndex(0);
    }

    public void SetAsLastSibling()
    {
      SetSiblingIndex(int.MaxValue);
    }

    /// <summary>
    /// Enumerates a copy of the children taken at the call, so reparenting during a foreach does
    /// not change this loop; Unity's enumerator reads the live children by index.
    /// </summary>
    public IEnumerator GetEnumerator()
    {
      return m_children.ToArray().GetEnumerator();
    }

    // The local values, as Instantiate and AddComponent<RectTransform>() carry them over.
    internal virtual void CopyLocalTo(Transform to)
    {
      to.m_localPosition = m_localPosition;
      to.m_localRotation = m_localRotation;
      to.m_localScale = m_localScale;
    }
  }
}
