// Stand-in for Unity's UIVertex and VertexHelper (the mesh a UI graphic builds in OnPopulateMesh),
// written for this project from the callers in src/. It keeps the vertices and triangle indices;
// nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
  public struct UIVertex
  {
    public Vector3 position;
    public Color32 color;
    public Vector4 uv0;

    public static UIVertex simpleVert = new UIVertex
    {
      position = Vector3.zero,
      color = new Color32(255, 255, 255, 255),
      uv0 = Vector4.zero,
    };
  }
}

namespace UnityEngine.UI
{
  public class VertexHelper : IDisposable
  {
    private List<Vector3> m_Positions = new List<Vector3>();
    private List<Color32> m_Colors = new List<Color32>();
    private List<Vector4> m_Uv0s = new List<Vector4>();
    private List<int> m_Indices = new List<int>();

    public int currentVertCount
    {
      get { return m_Positions.Count; }
    }

    public int currentIndexCount
    {
      get { return m_Indices.Count; }
    }

    internal int[] GetIndices()
    {
      return m_Indices.ToArray();
    }

    public void Clear()
    {
      m_Positions.Clear();
      m_Colors.Clear();
      m_Uv0s.Clear();
      m_Indices.Clear();
    }

    public void PopulateUIVertex(ref UIVertex vertex, int i)
    {
      vertex.position = m_Positions[i];
      vertex.color = m_Colors[i];
      vertex.uv0 = m_Uv0s[i];
    }

    public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
    {
      m_Positions.Add(position);
      m_Colors.Add(color);
      m_Uv0s.Add(uv0);
    }

    public void AddVert(UIVertex v)
    {
      m_Positions.Add(v.position);
      m_Colors.Add(v.color);
      m_Uv0s.Add(v.uv0);
    }

    public void AddTriangle(int idx0, int idx1, int idx2)
    {
      m_Indices.Add(idx0);
      m_Indices.Add(idx1);
      m_Indices.Add(idx2);
    }

    // Four vertices in order round the quad, as two triangles.
    public void AddUIVertexQuad(UIVertex[] verts)
    {
      int start = currentVertCount;
      for (int i = 0; i < 4; i++)
      {
        AddVert(verts[i]);
      }
      AddTriangle(start, start + 1, start + 2);
      AddTriangle(start + 2, start + 3, start);
    }

    // Indices count from the first vertex of the stream.
    public void AddUIVertexStream(List<UIVertex> verts, List<int> indices)
    {
      int start = currentVertCount;
      foreach (UIVertex v in verts)
      {
        AddVert(v);
      }
      if (indices != null)
      {
        foreach (int i in indices)
        {
          m_Indices.Add(start + i);
        }
      }
    }

    public void Dispose()
    {
      Clear();
    }
  }
}
