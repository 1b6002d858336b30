using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

// A copy of UnityEngine.UI.Image with an interface to get the stencil mask
// so we can restore it from texture if it is deleted.
public class InvertableImage : Image
{
    public int m_stencilId;

    public CachedData m_cachedData = new CachedData();

    /// <summary>
    /// Follows Image's stencil handling but uses m_stencilId as the stencil reference. It builds a
    /// mask material only while m_cachedData has no mask.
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
            // The read mask covers all depth bits; depth 2 gives 3.
            var maskMat = StencilMaterial.Add(toUse, m_stencilId, StencilOp.Keep, CompareFunction.Equal, ColorWriteMask.All, (1 << m_StencilValue) - 1, 0);
            // Releases the previous mask material so StencilMaterial reference counts stay
            // balanced.
            StencilMaterial.Remove(m_MaskMaterial);
            m_MaskMaterial = maskMat;
            m_cachedData.m_maskMaterial = maskMat;
            toUse = m_MaskMaterial;
        }
        return toUse;
    }
}
