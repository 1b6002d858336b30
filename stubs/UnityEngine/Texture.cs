// Stand-in for part of the Unity engine, written for this project: textures and sprites. They keep
// their size and pixels written to them; nothing is drawn.
using System;

namespace UnityEngine
{
  public class Texture : Object
  {
    internal int m_width;
    internal int m_height;

    public virtual int width
    {
      get { return m_width; }
    }

    public virtual int height
    {
      get { return m_height; }
    }
  }

  public sealed class Texture2D : Texture
  {
    private Color[] m_pixels;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
    {
    }

    /// <summary>
    /// This stub ignores the format and mipChain arguments, whereas Unity allocates the texture in
    /// that format, with mipmaps when mipChain is true.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
      m_width = width;
      m_height = height;
    }

    public void SetPixel(int x, int y, Color color)
    {
      if (m_pixels == null)
      {
        m_pixels = new Color[m_width * m_height];
      }
      if (x >= 0 && y >= 0 && x < m_width && y < m_height)
      {
        m_pixels[y * m_width + x] = color;
      }
    }

    /// <summary>
    /// Does nothing in this stub; in Unity, Apply uploads the pixels set since the last call to the
    /// GPU.
    /// </summary>
    public void Apply()
    {
    }

    // The size comes from the IHDR chunk; the pixels are not decoded.
    internal static Texture2D FromPng(byte[] b)
    {
      int w = 0, h = 0;
      if (b.Length >= 24 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
      {
        w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
        h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
      }
      return new Texture2D(w, h);
    }
  }

  public class RenderTexture : Texture
  {
    private bool m_created;

    public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
    {
      m_width = width;
      m_height = height;
    }

    public bool Create()
    {
      m_created = true;
      return true;
    }
  }

  public sealed class Sprite : Object
  {
    private Texture2D m_texture;
    private Rect m_rect;
    private Vector2 m_pivot;

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
    {
      return Create(texture, rect, pivot, 100f);
    }

    // pivot is given as a fraction of rect and kept in pixels, as Unity does.
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
    {
      Sprite sprite = new Sprite();
      sprite.m_texture = texture;
      sprite.m_rect = rect;
      sprite.m_pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
      sprite.name = texture == null ? "" : texture.name;
      return sprite;
    }

    public Texture2D texture
    {
      get { return m_texture; }
    }

    public Rect rect
    {
      get { return m_rect; }
    }

    public Rect textureRect
    {
      get { return m_rect; }
    }

    public Vector2 pivot
    {
      get { return m_pivot; }
    }
  }

  public sealed class Font : Object
  {
    public Font()
    {
    }

    public Font(string name)
    {
      this.name = name;
    }
  }
}
