// Stand-in for Unity's UI MaskableGraphic, written for this project from the callers in src/: a
// graphic under Mask components renders with a stencil copy of its material, whose depth is the
// number of masks above it (see MaskUtilities, StencilMaterial).
using UnityEngine.Rendering;

namespace UnityEngine.UI
{
  public abstract class MaskableGraphic : Graphic
  {
    [System.NonSerialized] protected bool m_ShouldRecalculateStencil = true;
    [System.NonSerialized] protected Material m_MaskMaterial;
    [System.NonSerialized] protected int m_StencilValue;

    [SerializeField] private bool m_Maskable = true;

    public bool maskable
    {
      get { return m_Maskable; }
      set
      {
        if (m_Maskable != value)
        {
          m_Maskable = value;
          m_ShouldRecalculateStencil = true;
          SetMaterialDirty();
        }
      }
    }

    public override Material materialForRendering
    {
      get { return GetModifiedMaterial(base.materialForRendering); }
    }

    public virtual Material GetModifiedMaterial(Material baseMaterial)
    {
      var toUse = baseMaterial;

      if (m_ShouldRecalculateStencil)
      {
        var rootCanvas = MaskUtilities.FindRootSortOverrideCanvas(transform);
        m_StencilValue = maskable ? MaskUtilities.GetStencilDepth(transform, rootCanvas) : 0;
        m_ShouldRecalculateStencil = false;
      }

      if (m_StencilValue > 0)
      {
        int bits = (1 << m_StencilValue) - 1;
        var maskMat = StencilMaterial.Add(toUse, bits, StencilOp.Keep, CompareFunction.Equal, ColorWriteMask.All, bits, 0);
        StencilMaterial.Remove(m_MaskMaterial);
        m_MaskMaterial = maskMat;
        toUse = m_MaskMaterial;
      }
      return toUse;
    }

    public virtual void RecalculateMasking()
    {
      StencilMaterial.Remove(m_MaskMaterial);
      m_MaskMaterial = null;
      m_ShouldRecalculateStencil = true;
      SetMaterialDirty();
    }

    // Only Mask components clip here (no rect clipping), so there is nothing to work out again.
    public virtual void RecalculateClipping()
    {
    }

    protected override void OnEnable()
    {
      base.OnEnable();
      m_ShouldRecalculateStencil = true;
    }

    protected override void OnDisable()
    {
      base.OnDisable();
      StencilMaterial.Remove(m_MaskMaterial);
      m_MaskMaterial = null;
    }
  }
}
