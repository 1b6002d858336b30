// Stand-in for Unity's UI mesh effects (BaseMeshEffect, Shadow, Outline), written for this project
// from the callers in src/. They add offset copies of a graphic's mesh in the effect colour.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
  public abstract class BaseMeshEffect : UIBehaviour
  {
    public abstract void ModifyMesh(VertexHelper vh);
  }

  public class Shadow : BaseMeshEffect
  {
    [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
    [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);
    [SerializeField] private bool m_UseGraphicAlpha = true;

    public Color effectColor
    {
      get { return m_EffectColor; }
      set { m_EffectColor = value; }
    }

    public Vector2 effectDistance
    {
      get { return m_EffectDistance; }
      set { m_EffectDistance = value; }
    }

    public override void ModifyMesh(VertexHelper vh)
    {
      AddCopies(vh, new Vector2[] { m_EffectDistance });
    }

    // Each offset adds a copy of the graphic's vertices and triangles in the effect colour.
    protected void AddCopies(VertexHelper vh, Vector2[] offsets)
    {
      int count = vh.currentVertCount;
      UIVertex[] verts = new UIVertex[count];
      for (int i = 0; i < count; i++)
      {
        vh.PopulateUIVertex(ref verts[i], i);
      }
      int[] indices = vh.GetIndices();
      foreach (Vector2 offset in offsets)
      {
        int start = vh.currentVertCount;
        foreach (UIVertex v in verts)
        {
          UIVertex copy = v;
          copy.position = new Vector3(v.position.x + offset.x, v.position.y + offset.y, v.position.z);
          Color32 c = m_EffectColor;
          if (m_UseGraphicAlpha)
          {
            c.a = (byte)(c.a * v.color.a / 255);
          }
          copy.color = c;
          vh.AddVert(copy);
        }
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
          vh.AddTriangle(start + indices[i], start + indices[i + 1], start + indices[i + 2]);
        }
      }
    }
  }

  public class Outline : Shadow
  {
    public override void ModifyMesh(VertexHelper vh)
    {
      Vector2 d = effectDistance;
      AddCopies(vh, new Vector2[] { d, new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), new Vector2(-d.x, -d.y) });
    }
  }
}
