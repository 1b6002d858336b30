// Stand-in for Unity's UI Graphic (the base of everything the UI draws), written for this project
// from the callers in src/. It holds colour, material and dirty state and builds its mesh in
// OnPopulateMesh when asked (StandIn.ListScreen); nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
  [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
  public abstract class Graphic : UIBehaviour
  {
    protected static Material s_DefaultUI = null;
    protected static Texture2D s_WhiteTexture = null;

    [SerializeField] protected Material m_Material;
    [SerializeField] private Color m_Color = Color.white;
    [SerializeField] private bool m_RaycastTarget = true;

    private bool m_VertsDirty = true;
    private bool m_MaterialDirty = true;

    protected Graphic()
    {
      if (s_WhiteTexture == null)
      {
        s_WhiteTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        s_WhiteTexture.name = "UnityWhite";
      }
    }

    public static Material defaultGraphicMaterial
    {
      get
      {
        if (s_DefaultUI == null)
        {
          s_DefaultUI = new Material(Shader.Find("UI/Default"));
          s_DefaultUI.name = "Default UI Material";
        }
        return s_DefaultUI;
      }
    }

    public virtual Color color
    {
      get { return m_Color; }
      set
      {
        if (!m_Color.Equals(value))
        {
          m_Color = value;
          SetVerticesDirty();
        }
      }
    }

    public virtual bool raycastTarget
    {
      get { return m_RaycastTarget; }
      set { m_RaycastTarget = value; }
    }

    public RectTransform rectTransform
    {
      get { return transform as RectTransform; }
    }

    public Canvas canvas
    {
      get { return GetComponentInParent<Canvas>(); }
    }

    public CanvasRenderer canvasRenderer
    {
      get { return GetComponent<CanvasRenderer>(); }
    }

    public virtual Material defaultMaterial
    {
      get { return defaultGraphicMaterial; }
    }

    public virtual Material material
    {
      get { return (m_Material != null) ? m_Material : defaultMaterial; }
      set
      {
        if (m_Material != value)
        {
          m_Material = value;
          SetMaterialDirty();
        }
      }
    }

    // The material after the components that modify it (masks, stencils) have had their say.
    public virtual Material materialForRendering
    {
      get { return material; }
    }

    public virtual Texture mainTexture
    {
      get { return s_WhiteTexture; }
    }

    public virtual void SetAllDirty()
    {
      SetVerticesDirty();
      SetMaterialDirty();
    }

    public virtual void SetVerticesDirty()
    {
      m_VertsDirty = true;
    }

    public virtual void SetMaterialDirty()
    {
      m_MaterialDirty = true;
    }

    protected override void OnEnable()
    {
      base.OnEnable();
      SetAllDirty();
    }

    public Rect GetPixelAdjustedRect()
    {
      return rectTransform.rect;
    }

    // Builds the mesh and hands the canvas renderer its material now, as the canvas would before
    // drawing, and clears the dirty flags.
    internal void Rebuild(VertexHelper vh)
    {
      OnPopulateMesh(vh);
      foreach (BaseMeshEffect effect in GetComponents<BaseMeshEffect>())
      {
        if (effect.enabled)
        {
          effect.ModifyMesh(vh);
        }
      }
      CanvasRenderer cr = canvasRenderer;
      if (cr != null)
      {
        cr.SetMaterial(materialForRendering, mainTexture);
      }
      m_VertsDirty = false;
      m_MaterialDirty = false;
    }

    // The rect as one quad in the graphic's colour.
    protected virtual void OnPopulateMesh(VertexHelper vh)
    {
      Rect r = GetPixelAdjustedRect();
      AddQuad(vh, r, new Rect(0, 0, 1, 1), color);
    }

    internal static void AddQuad(VertexHelper vh, Rect r, Rect uv, Color32 c)
    {
      vh.Clear();
      vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(uv.xMin, uv.yMin));
      vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(uv.xMin, uv.yMax));
      vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(uv.xMax, uv.yMax));
      vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(uv.xMax, uv.yMin));
      vh.AddTriangle(0, 1, 2);
      vh.AddTriangle(2, 3, 0);
    }
  }
}
