using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

// A copy of UnityEngine.UI.RawImage with an interface to get the stencil mask
// so we can restore it from texture if it is deleted.
public class InvertableRawImage : RawImage
{
    public int m_stencilId;
    public CachedData m_cachedData = new CachedData();

    /// <summary>
    /// Same stencil handling as InvertableImage, except that the mask material is not stored in
    /// m_cachedData.
    /// </summary>
    public override Material GetModifiedMaterial(Material baseMaterial)
    {
        var toUse = baseMaterial;

        if (m_ShouldRecalculateStencil)
        {
            var rootCanvas = MaskUtilities.FindRootSortOverrideCanvas(transform);
            m_StencilValue = maskable ? MaskUtilities.GetStencilDepth(transform, rootCanvas) : 0;
            m_ShouldRecalculateStencil = false;
        }

        if (m_StencilValue > 0 && m_cachedData.m_mask == null)
        {
            // The read mask covers all depth bits; depth 3 gives 7.
            var maskMat = StencilMaterial.Add(toUse, m_stencilId, StencilOp.Keep, CompareFunction.Equal, ColorWriteMask.All, (1 << m_StencilValue) - 1, 0);
            StencilMaterial.Remove(m_MaskMaterial);
            m_MaskMaterial = maskMat;
            toUse = m_MaskMaterial;
        }
        return toUse;
    }
}
