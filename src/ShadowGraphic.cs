/*
 * Renders one shadow image from a casting graphic, optionally paired with the images of a
 * receiving graphic. Import requires the casting reference, offset, alpha and fill flag but lets
 * the receiving reference fail. Animation, emptiness and duration are derived from the two
 * referenced graphics. GetGraphicsImpl packs the caster's and receiver's rendered images into a
 * single ActiveGraphicImage, drawing the caster through a matrix shifted by the shadow offset
 * after that offset is turned by the matrix's rotation and scale.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/** A graphic that draws a shadow made from a casting graphic, and optionally receiving the shadow with a
 *  receiving graphic.
 *
 *  Generally speaking, the shadow is drawn as a skewed and possibly semitransparent black version of the source's
 *  rendered graphics, overlaid atop the visually beneath receiving layer.
 */
public class ShadowGraphic : LocationLayerGraphic
{
    public const string ELEMENT_NAME = "ShadowGraphic";

    private const string ATTR_CASTING_GRAPHIC = "castingGraphic";
    private const string ATTR_RECEIVING_GRAPHIC = "receivingGraphic";
    private const string ATTR_SHADOW_OFFSET = "shadowOffset";
    private const string ATTR_SHADOW_ALPHA = "shadowAlpha";
    private const string ATTR_FILL_WITH_BLACK = "fillWithBlack";

    private Reference<LocationLayerGraphic> m_castingGraphic;
    private Reference<LocationLayerGraphic> m_receivingGraphic;
    private Vector2 m_shadowOffset;
    private double m_shadowAlpha = 0.5;
    private bool m_fillWithBlack = true;

    public ShadowGraphic()
    {
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool success = base._ImportAttributes(attributes);

        success &= _Component.GetAttribute(attributes, ATTR_CASTING_GRAPHIC, this, out m_castingGraphic);

        // The receiving graphic is optional: its result is left out of success.
        _Component.GetAttribute(attributes, ATTR_RECEIVING_GRAPHIC, this, out m_receivingGraphic);

        success &= _Component.GetAttribute(attributes, ATTR_SHADOW_OFFSET, out m_shadowOffset);
        success &= _Component.GetAttribute(attributes, ATTR_SHADOW_ALPHA, out m_shadowAlpha);
        success &= _Component.GetAttribute(attributes, ATTR_FILL_WITH_BLACK, out m_fillWithBlack);

        return success;
    }


    public override bool _Import(XmlTextReader reader)
    {
        return base._Import(reader);
    }


    public override string Type() { return ELEMENT_NAME; }

    public LocationLayerGraphic getCastingGraphic() { return m_castingGraphic.resolve(); }

    public LocationLayerGraphic getReceivingGraphic() { return m_receivingGraphic.resolve(); }

    public Vector2 getShadowOffset() { return m_shadowOffset; }

    public float getShadowAlpha() { return (float)m_shadowAlpha; }

    public bool isFillWithBlack() { return m_fillWithBlack; }

    public void refresh()
    {
    }

    public override bool isAnimated()
    {
        LocationLayerGraphic casting = getCastingGraphic();
        if (casting != null && casting.isAnimated())
        {
            return true;
        }
        LocationLayerGraphic receiving = getReceivingGraphic();
        if (receiving != null && receiving.isAnimated())
        {
            return true;
        }
        return false;
    }

    public override bool isEmpty()
    {
        LocationLayerGraphic casting = getCastingGraphic();
        // Emptiness depends on the caster alone; a receiver without a caster still counts as
        // empty.
        if (casting == null || casting.isEmpty())
        {
            return true;
        }

        return false;
    }

    public override int _getDurationInMillis()
    {
        int duration = 0;

        LocationLayerGraphic casting = getCastingGraphic();
        if (casting != null)
        {
            duration = casting.getDurationInMillis();
        }
        LocationLayerGraphic receiving = getReceivingGraphic();
        if (receiving != null)
        {
            // Duration is the longer of the two: a 2000 ms caster and a 3000 ms receiver give
            // 3000.
            duration = System.Math.Max(receiving.getDurationInMillis(), duration);
        }

        return duration;
    }

    // Private Methods

    protected override List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale, GridCoords gridCoords, Matrix4x4 mat)
    {
        LocationLayerGraphic castingGraphic = getCastingGraphic();
        if (castingGraphic == null)
        {
            // No caster means no shadow image at all, not even the receiver's graphics.
            return ActiveGraphicImage.GetList();
        }

        List<ActiveGraphicImage> result = ActiveGraphicImage.GetList();

        ActiveGraphicImage shadowImage = ActiveGraphicImage.Get();

        shadowImage.m_id = getIDPath(10);
        shadowImage.m_shadowHeight = 0.25f;
        // The shadow image gets an identity matrix of its own; the caller's matrix is applied to
        // the caster and receiver images instead.
        shadowImage.m_matrix = Matrix4x4.identity;
        shadowImage.m_alpha = (float)m_shadowAlpha;

        if (m_fillWithBlack)
        {
            // Opaque black haze when fill is on; otherwise the haze stays as
            // ActiveGraphicImage.Get supplied it.
            shadowImage.m_haze = new Color(0f, 0f, 0f, 1f);
        }

        LocationLayerGraphic receiving = getReceivingGraphic();
        if (receiving != null)
        {
            // The receiver is rendered with the caller's unmodified matrix, so this must happen
            // before the translation is changed below.
            shadowImage.m_shadowReceiver = receiving.GetGraphics(elapsedFraction,
                gridCoords, mat, false);
        }

        // Saves the matrix's x and y translation. Matrix4x4 is a struct, so these edits affect
        // only this local copy.
        var offsetFromZeroAsSet = new Vector2(mat.m03, mat.m13);

        mat.m03 = 0f;
        mat.m13 = 0f;
        // With the translation cleared, only rotation and scale act on the offset; the Vector2 to
        // Vector4 conversion also gives w = 0.
        var rotatedShadowOffset = (Vector2)(mat * (Vector4)m_shadowOffset);

        // Example: a 90 degree counterclockwise rotation turns offset (1, 0) into (0, 1), so
        // translation (5, 5) becomes (5, 6).
        mat.m03 = offsetFromZeroAsSet.x + rotatedShadowOffset.x;
        mat.m13 = offsetFromZeroAsSet.y + rotatedShadowOffset.y;

        shadowImage.m_shadowCaster = castingGraphic.GetGraphics(elapsedFraction,
            gridCoords, mat, false);

        result.Add(shadowImage);

        return result;
    }

    public static Icon ICON = null;
}
