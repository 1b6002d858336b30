// Stand-in for Unity's UI Image, RawImage and Text, written for this project from the callers in
// src/. They hold what they show (sprite, texture, text) and build a plain mesh for it; nothing is
// drawn.
using System;

namespace UnityEngine.UI
{
  public class Image : MaskableGraphic
  {
    [SerializeField] private Sprite m_Sprite;

    public Sprite sprite
    {
      get { return m_Sprite; }
      set
      {
        if (m_Sprite != value)
        {
          m_Sprite = value;
          SetAllDirty();
        }
      }
    }

    public override Texture mainTexture
    {
      get { return (m_Sprite != null && m_Sprite.texture != null) ? m_Sprite.texture : s_WhiteTexture; }
    }

    // The rect as one quad showing the sprite's part of its texture.
    protected override void OnPopulateMesh(VertexHelper vh)
    {
      // Only the simple image type is drawn here: there is no sliced, tiled or filled mode and no
      // preserveAspect, unlike Unity's Image.
      Rect uv = new Rect(0, 0, 1, 1);
      if (m_Sprite != null && m_Sprite.texture != null && m_Sprite.texture.width > 0 && m_Sprite.texture.height > 0)
      {
        Rect tr = m_Sprite.textureRect;
        float w = m_Sprite.texture.width;
        float h = m_Sprite.texture.height;
        uv = new Rect(tr.x / w, tr.y / h, tr.width / w, tr.height / h);
      }
      AddQuad(vh, GetPixelAdjustedRect(), uv, color);
    }
  }

  public class RawImage : MaskableGraphic
  {
    [SerializeField] private Texture m_Texture;
    [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

    public Texture texture
    {
      get { return m_Texture; }
      set
      {
        if (m_Texture != value)
        {
          m_Texture = value;
          SetAllDirty();
        }
      }
    }

    public Rect uvRect
    {
      get { return m_UVRect; }
      set
      {
        if (m_UVRect != value)
        {
          m_UVRect = value;
          SetVerticesDirty();
        }
      }
    }

    public override Texture mainTexture
    {
      get { return (m_Texture != null) ? m_Texture : s_WhiteTexture; }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
      AddQuad(vh, GetPixelAdjustedRect(), m_UVRect, color);
    }
  }

  public class Text : MaskableGraphic
  {
    [SerializeField] private Font m_Font;
    [SerializeField] private int m_FontSize = 14;
    [SerializeField] protected string m_Text = String.Empty;

    public Font font
    {
      get { return m_Font; }
      set
      {
        if (m_Font != value)
        {
          m_Font = value;
          SetAllDirty();
        }
      }
    }

    public int fontSize
    {
      get { return m_FontSize; }
      set
      {
        if (m_FontSize != value)
        {
          m_FontSize = value;
          SetVerticesDirty();
        }
      }
    }

    public virtual string text
    {
      get { return m_Text; }
      set
      {
        value = value ?? String.Empty;
        if (m_Text != value)
        {
          m_Text = value;
          SetVerticesDirty();
        }
      }
    }

    // No font metrics here: each line is fontSize high.
    public virtual float preferredHeight
    {
      get
      {
        if (m_Text.Length == 0)
        {
          return 0f;
        }
        return m_FontSize * m_Text.Split('\n').Length;
      }
    }

    // One quad per visible character, half a font size wide, lines from the top left of the rect.
    protected override void OnPopulateMesh(VertexHelper vh)
    {
      // Quads are built even with no font set, and lines never wrap. Unity's Text builds nothing
      // without a font and, by default, wraps lines to the rect.
      vh.Clear();
      Rect r = GetPixelAdjustedRect();
      Color32 c = color;
      float advance = m_FontSize * 0.5f;
      string[] lines = m_Text.Split('\n');
      for (int l = 0; l < lines.Length; l++)
      {
        float top = r.yMax - l * m_FontSize;
        for (int i = 0; i < lines[l].Length; i++)
        {
          if (Char.IsWhiteSpace(lines[l][i]))
          {
            continue;
          }
          float left = r.xMin + i * advance;
          int start = vh.currentVertCount;
          vh.AddVert(new Vector3(left, top - m_FontSize), c, Vector2.zero);
          vh.AddVert(new Vector3(left, top), c, new Vector2(0f, 1f));
          vh.AddVert(new Vector3(left + advance, top), c, new Vector2(1f, 1f));
          vh.AddVert(new Vector3(left + advance, top - m_FontSize), c, new Vector2(1f, 0f));
          vh.AddTriangle(start, start + 1, start + 2);
          vh.AddTriangle(start + 2, start + 3, start);
        }
      }
    }
  }
}
