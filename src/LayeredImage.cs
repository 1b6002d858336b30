using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// <summary>
/// The picture of a LayeredImageGraphic: layers drawn bottom first, each a packed texture named by
/// its source path (the key Startup.GetVirtualTexture takes). Every layer covers the whole card
/// quad; a layer packed with its transparent border trimmed sits at its offset inside its original
/// size.
///
/// XML, inside the graphic's layeredImage field (layer elements are empty):
///   &lt;LayeredImage&gt;&lt;layer texture="cards\location.png"/&gt;&lt;layer texture="cards\layer.png"/&gt;&lt;/LayeredImage&gt;
///
/// The textures are looked up on first use, on the main thread, since PostLoad runs on the import
/// thread and a lookup may load a sheet.
/// </summary>
public class LayeredImage : _Component
{
  public const string ELEMENT_NAME = "LayeredImage";

  private const string FIELD_LAYER = "layer";

  private const string ATTR_TEXTURE = "texture";

  private List<string> m_layerPaths = new List<string>();

  private List<VirtualTexture> m_textures;

  private Dictionary<VirtualTexture, Sprite> m_sprites = new Dictionary<VirtualTexture, Sprite>();

  public LayeredImage()
  {
  }

  public override string Type()
  {
    return ELEMENT_NAME;
  }

  public override bool _Import(XmlTextReader reader)
  {
    if (base._Import(reader))
    {
      return true;
    }
    if (reader.NodeType == XmlNodeType.Element && reader.Name == FIELD_LAYER)
    {
      string path = reader.GetAttribute(ATTR_TEXTURE);
      if (string.IsNullOrEmpty(path) || !reader.IsEmptyElement)
      {
        Debug.Log("@" + reader.LineNumber + ": a layer needs a texture and no content");
        return false;
      }
      m_layerPaths.Add(path);
      return true;
    }
    Debug.Log("Unexpected element - " + reader.NodeType.ToString() + " : " + reader.Name);
    return false;
  }

  public bool IsReallyEmpty()
  {
    return m_layerPaths.Count == 0;
  }

  public bool PostLoadImpl()
  {
    return true;
  }

  /// <summary>
  /// The layers' textures, bottom first; a texture the packed sheets do not hold is left out once
  /// its miss has been logged.
  /// </summary>
  public List<VirtualTexture> GetTextures()
  {
    if (m_textures == null)
    {
      m_textures = new List<VirtualTexture>();
      foreach (string path in m_layerPaths)
      {
        VirtualTexture texture = Startup.GetVirtualTexture(path);
        if (texture != null)
        {
          m_textures.Add(texture);
        }
      }
    }
    return m_textures;
  }

  /// <summary>
  /// One image per layer, bottom first, placed by mat (card space). A layer whose sheet is not
  /// loaded gets no sprite, which the panel shows as the missing image.
  /// </summary>
  public List<ActiveGraphicImage> GetGraphics(Matrix4x4 mat)
  {
    List<ActiveGraphicImage> result = ActiveGraphicImage.GetList();
    foreach (VirtualTexture texture in GetTextures())
    {
      texture.Touch();
      if (texture.width <= 0 || texture.height <= 0)
      {
        continue;
      }
      float originalW = texture.originalW > 0 ? texture.originalW : texture.width;
      float originalH = texture.originalH > 0 ? texture.originalH : texture.height;
      // The trimmed part is scaled to its share of the card and moved down from the top by the
      // rows trimmed above it (offsetY counts from the bottom, as texture rows do).
      Vector3 offset = new Vector3(texture.offsetX / originalW * PatchworkProject.CARD_DIMENSION.x,
                                   (originalH - texture.offsetY - texture.height) / originalH * PatchworkProject.CARD_DIMENSION.y,
                                   0);
      Vector3 scale = new Vector3(texture.width / originalW, texture.height / originalH, 1);

      ActiveGraphicImage image = ActiveGraphicImage.Get();
      image.m_name = texture.name;
      image.m_sprite = GetSprite(texture);
      image.m_aspect = texture.height / (float)texture.width;
      image.m_apparentSize = new Vector2(originalW, originalH);
      image.m_matrix = mat;
      image.m_spriteMatrix = Matrix4x4.TRS(offset, Quaternion.identity, scale);
      image.m_alpha = 1f;
      result.Add(image);
    }
    return result;
  }

  private Sprite GetSprite(VirtualTexture texture)
  {
    return (texture.texture == null) ? null : GetSprite(m_sprites, texture);
  }

  /// <summary>
  /// The sprite is made once per sheet load and made again after the sheet was released and loaded
  /// anew; SpriteSheet keeps its frames' sprites the same way.
  /// </summary>
  public static Sprite GetSprite(Dictionary<VirtualTexture, Sprite> sprites, VirtualTexture texture)
  {
    Sprite sprite;
    sprites.TryGetValue(texture, out sprite);
    if (sprite == null || sprite.texture != texture.texture)
    {
      sprite = Sprite.Create(texture.texture, new Rect(texture.u, texture.v, texture.width, texture.height), new Vector2(0.5f, 0.5f));
      sprites[texture] = sprite;
    }
    return sprite;
  }
}
