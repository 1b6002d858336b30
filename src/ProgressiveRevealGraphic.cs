/*
 * An always-animated graphic with a fixed 1000 ms duration that draws a referenced revealed
 * graphic and scales each image's alpha by the elapsed fraction, so it fades in from transparent
 * at 0 to its own alpha at 1. Coarse and fine gradient graphics are read as references on import,
 * which also marks the transient state as stale. refresh marks it stale again, and
 * updateTransientState clears the flag only after the fine gradient resolves.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/** An animated graphic that progressively reveals a graphic, configured with coarse and fine
 *  gradient graphics.
 *
 *  The revealed graphic currently fades in over the elapsed fraction.
 */
public class ProgressiveRevealGraphic : LocationLayerGraphic
{
    public const string ELEMENT_NAME = "ProgressiveRevealGraphic";

    private const string ATTR_COARSE_GRADIENT_GRAPHIC = "coarseGradientGraphic";
    private const string ATTR_FINE_GRADIENT_GRAPHIC = "fineGradientGraphic";
    private const string ATTR_REVEALED_GRAPHIC = "revealedGraphic";

    private Reference<LocationLayerGraphic> m_coarseGradientGraphic;
    private Reference<LocationLayerGraphic> m_fineGradientGraphic;
    private Reference<LocationLayerGraphic> m_revealedGraphic;

    // Cached transient state derived from identification information.
    private bool m_transientStateNeedsUpdate;

    public ProgressiveRevealGraphic()
    {
    }


    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool success = base._ImportAttributes(attributes);

        success &= _Component.GetAttribute(attributes, ATTR_COARSE_GRADIENT_GRAPHIC, this, out m_coarseGradientGraphic);
        success &= _Component.GetAttribute(attributes, ATTR_FINE_GRADIENT_GRAPHIC, this, out m_fineGradientGraphic);
        success &= _Component.GetAttribute(attributes, ATTR_REVEALED_GRAPHIC, this, out m_revealedGraphic);

        // Import always leaves the transient state stale, whatever the attributes held.
        m_transientStateNeedsUpdate = true;

        return success;
    }


    public override bool _Import(XmlTextReader reader)
    {
        return base._Import(reader);
    }


    public override string Type() { return ELEMENT_NAME; }

    public LocationLayerGraphic getCoarseGradientGraphic() { return m_coarseGradientGraphic.resolve();  }
    public LocationLayerGraphic getFineGradientGraphic() { return m_fineGradientGraphic.resolve(); }
    public LocationLayerGraphic getRevealedGraphic() { return m_revealedGraphic.resolve(); }

    public void refresh()
    {
        clearTransientState();
    }

    public override bool isAnimated() { return true; }

    public override bool isEmpty()
    {
        // Never reports empty, even when the revealed graphic does not resolve.
        return false;
    }

    public override int _getDurationInMillis()
    {
        return 1000;
    }

    // Private Methods

    private void clearTransientState()
    {
        m_transientStateNeedsUpdate = true;
    }

    private void updateTransientState()
    {
        if (!m_transientStateNeedsUpdate)
        {
            return;
        }

        Debug.Log("ProgressiveRevealGraphic.updateTransientState Not implemented");

        LocationLayerGraphic graphic = getFineGradientGraphic();
        // When the fine gradient is missing, the flag stays set, so the next call repeats the
        // work.
        if (graphic == null)
        {
            return;
        }

        graphic = getCoarseGradientGraphic();

        graphic = getFineGradientGraphic();

        m_transientStateNeedsUpdate = false;
    }

    protected override List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale, GridCoords gridCoords, Matrix4x4 mat)
    {
        Debug.Log("ProgressiveRevealGraphic.GetGraphicsImpl not implemented");

        LocationLayerGraphic revealed = getRevealedGraphic();
        if (revealed == null)
        {
            // A missing revealed graphic yields an empty list rather than null.
            return ActiveGraphicImage.GetList();
        }
        // The same elapsed fraction drives both the revealed graphic's own animation and the fade.
        List<ActiveGraphicImage> graphics = revealed.GetGraphics(elapsedFraction, gridCoords, mat, false);
        // Example: at elapsed 0.25, an image with alpha 0.8 is drawn at 0.2.
        foreach (ActiveGraphicImage g in graphics) { g.m_alpha *= elapsedFraction; }
        return graphics;
    }

    public static Icon ICON = null;
}
