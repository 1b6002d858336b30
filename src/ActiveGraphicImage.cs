using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One drawn item of a card for one frame: a sprite (or a mesh, a clip shape or a blurred shadow)
/// placed by a matrix in card space, where the item covers the card's CARD_DIMENSION quad before
/// m_matrix * m_spriteMatrix is applied and Y runs downward. Every GetGraphics returns lists of
/// these and CardViewerPanel turns them into UI images.
///
/// Records and lists are pooled: while CanGet(true) is in force (CardViewerPanel's LateUpdate) Get
/// and GetList hand out pooled ones, and ResetPool, called once a frame before the card states
/// update, takes them all back. Outside that window they are made fresh and never recycled, so a
/// caller keeping one is safe.
/// </summary>
public class ActiveGraphicImage
{
  /// <summary>
  /// Stands in for "nothing visible"; CardViewerPanel skips it. Never pooled.
  /// </summary>
  public static ActiveGraphicImage s_dummy = new ActiveGraphicImage(true);

  public bool dummy;

  public string m_id;
  public string m_name;

  public Sprite m_sprite;
  /// <summary>
  /// Height over width of the sprite's rect.
  /// </summary>
  public float m_aspect;
  public Vector2 m_apparentSize;
  public Matrix4x4 m_matrix;
  /// <summary>
  /// Places the sprite inside the card quad before m_matrix (crops, cut-outs); its inverse is
  /// undone for m_children.
  /// </summary>
  public Matrix4x4 m_spriteMatrix;
  public float m_alpha;
  /// <summary>
  /// Tint toward a haze colour; alpha 0 means none.
  /// </summary>
  public Color m_haze;

  public bool m_flipHorizontal;
  public bool m_flipVertical;
  public bool m_flipOrRotate;

  public Mesh m_mesh;
  public Color m_meshColor;

  /// <summary>
  /// A clip shape: the record becomes a polygon mask within m_bounds that m_children draw inside
  /// (or outside, with m_invertMask).
  /// </summary>
  public awt_Polygon m_clip;
  public Rect m_bounds;
  public bool m_invertMask;
  public bool m_hole;
  public List<ActiveGraphicImage> m_children;

  /// <summary>
  /// A marker that follows a parallax layer's graphics: farther layers take m_layerHaze.
  /// </summary>
  public bool m_isLayerHaze;
  public Color m_layerHaze;

  /// <summary>
  /// Above zero, m_shadowCaster is drawn blurred by this height, masked by m_shadowReceiver.
  /// </summary>
  public float m_shadowHeight;
  public bool m_cardShadow;
  public List<ActiveGraphicImage> m_shadowCaster;
  public List<ActiveGraphicImage> m_shadowReceiver;

  private static List<ActiveGraphicImage> s_pool = new List<ActiveGraphicImage>();
  private static int s_poolIndex = 0;
  private static List<List<ActiveGraphicImage>> s_listPool = new List<List<ActiveGraphicImage>>();
  private static int s_listPoolIndex = 0;
  private static bool s_canGet = false;

  private ActiveGraphicImage(bool isDummy)
  {
    Clear();
    dummy = isDummy;
  }

  private void Clear()
  {
    dummy = false;
    m_id = null;
    m_name = null;
    m_sprite = null;
    m_aspect = 1f;
    m_apparentSize = Vector2.zero;
    m_matrix = Matrix4x4.identity;
    m_spriteMatrix = Matrix4x4.identity;
    m_alpha = 1f;
    m_haze = new Color(0f, 0f, 0f, 0f);
    m_flipHorizontal = false;
    m_flipVertical = false;
    m_flipOrRotate = false;
    m_mesh = null;
    m_meshColor = new Color(1f, 1f, 1f, 1f);
    m_clip = null;
    m_bounds = new Rect(0, 0, 0, 0);
    m_invertMask = false;
    m_hole = false;
    m_children = null;
    m_isLayerHaze = false;
    m_layerHaze = new Color(0f, 0f, 0f, 0f);
    m_shadowHeight = 0f;
    m_cardShadow = false;
    m_shadowCaster = null;
    m_shadowReceiver = null;
  }

  /// <summary>
  /// A record with every field at its default: identity matrices, full alpha, no haze.
  /// </summary>
  public static ActiveGraphicImage Get()
  {
    if (!s_canGet)
    {
      return new ActiveGraphicImage(false);
    }
    ActiveGraphicImage result;
    if (s_poolIndex < s_pool.Count)
    {
      result = s_pool[s_poolIndex];
      result.Clear();
    }
    else
    {
      result = new ActiveGraphicImage(false);
      s_pool.Add(result);
    }
    s_poolIndex++;
    return result;
  }

  /// <summary>
  /// An empty list.
  /// </summary>
  public static List<ActiveGraphicImage> GetList()
  {
    if (!s_canGet)
    {
      return new List<ActiveGraphicImage>();
    }
    List<ActiveGraphicImage> result;
    if (s_listPoolIndex < s_listPool.Count)
    {
      result = s_listPool[s_listPoolIndex];
      result.Clear();
    }
    else
    {
      result = new List<ActiveGraphicImage>();
      s_listPool.Add(result);
    }
    s_listPoolIndex++;
    return result;
  }

  /// <summary>
  /// Takes back every pooled record and list handed out since the last reset.
  /// </summary>
  public static void ResetPool()
  {
    s_poolIndex = 0;
    s_listPoolIndex = 0;
  }

  public static void CanGet(bool canGet)
  {
    s_canGet = canGet;
  }
}
