using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The frames of a SpriteSequenceGraphic's animation. Its descriptor is a text resource at
/// &lt;dir&gt;/&lt;animation name&gt;, in properties form: "key=value" lines, '#' comments and blank
/// lines ignored, values taken literally (no escapes). Keys frame.0, frame.1, ... (counted from 0
/// until one is absent) each name a frame's packed texture by its source path, the key
/// Startup.GetVirtualTexture takes:
///   frame.0=cards\spin_0.png
///   frame.1=cards\spin_1.png
/// A frame packed with its transparent border trimmed sits at its offset inside its original size,
/// which spans the graphic's viewport.
/// </summary>
public class SpriteSheet
{
  private const string KEY_FRAME = "frame.";

  private string m_name;

  private List<VirtualTexture> m_frames = new List<VirtualTexture>();

  private Dictionary<VirtualTexture, Sprite> m_sprites = new Dictionary<VirtualTexture, Sprite>();

  private SpriteSheet(string name)
  {
    m_name = name;
  }

  /// <summary>
  /// Loads at once from the first directory that holds the descriptor; null if neither does.
  /// </summary>
  public static SpriteSheet load(string dir1, string dir2, string name)
  {
    string dir = dir1;
    TextAsset asset = Resources.Load<TextAsset>(dir + "/" + name);
    if (asset == null)
    {
      dir = dir2;
      asset = Resources.Load<TextAsset>(dir + "/" + name);
    }
    if (asset == null)
    {
      Debug.Log("No sprite sheet " + name + " in " + dir1 + " or " + dir2);
      return null;
    }
    SpriteSheet result = loadSprite(asset, dir, name);
    Resources.UnloadAsset(asset);
    return result;
  }

  /// <summary>
  /// Starts loading the descriptor; the request's asset is its TextAsset, or null.
  /// </summary>
  public static ResourceRequest loadProp(string dir, string name)
  {
    return Resources.LoadAsync(dir + "/" + name);
  }

  /// <summary>
  /// Builds the sheet from a loaded descriptor; null when it names no frame.
  /// </summary>
  public static SpriteSheet loadSprite(TextAsset asset, string dir, string name)
  {
    Dictionary<string, string> properties = new Dictionary<string, string>();
    using (StringReader reader = new StringReader(asset.text))
    {
      string line;
      while ((line = reader.ReadLine()) != null)
      {
        line = line.Trim();
        int equals = line.IndexOf('=');
        if (line.Length == 0 || line.StartsWith("#") || equals < 0)
        {
          continue;
        }
        properties[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
      }
    }

    SpriteSheet sheet = new SpriteSheet(dir + "/" + name);
    string source;
    while (properties.TryGetValue(KEY_FRAME + sheet.m_frames.Count, out source))
    {
      sheet.m_frames.Add(Startup.GetVirtualTexture(source));
    }
    if (sheet.m_frames.Count == 0)
    {
      Debug.Log("Sprite sheet " + sheet.m_name + " names no frames");
      return null;
    }
    return sheet;
  }

  public int getFrameCount()
  {
    return m_frames.Count;
  }

  /// <summary>
  /// The sprite of frame idx, or null if it has none. mat is post-multiplied by the frame's place
  /// inside its original size, in viewport units (the caller then scales the card quad to the
  /// viewport), and name becomes the frame's texture name.
  /// </summary>
  public Sprite GetFrame(uint idx, Rectangle4d viewport, ref Matrix4x4 mat, ref string name)
  {
    if (idx >= m_frames.Count || m_frames[(int)idx] == null)
    {
      return null;
    }
    VirtualTexture frame = m_frames[(int)idx];
    frame.Touch();
    if (frame.texture == null || frame.width <= 0 || frame.height <= 0)
    {
      return null;
    }

    Sprite sprite = LayeredImage.GetSprite(m_sprites, frame);

    float originalW = frame.originalW > 0 ? frame.originalW : frame.width;
    float originalH = frame.originalH > 0 ? frame.originalH : frame.height;
    // offsetY counts from the bottom, as texture rows do; the matrix measures Y downward.
    Vector3 offset = new Vector3(frame.offsetX / originalW * (float)viewport.getWidth(),
                                 (originalH - frame.offsetY - frame.height) / originalH * (float)viewport.getHeight(),
                                 0);
    Vector3 scale = new Vector3(frame.width / originalW, frame.height / originalH, 1);
    mat *= Matrix4x4.TRS(offset, Quaternion.identity, scale);
    name = frame.name;
    return sprite;
  }
}
