/*
 * Derives a viewpoint from a single scene location. Its camera is shifted by a fixed 3D offset,
 * and its viewport is translated and then scaled. The "from" location and the camera offset are
 * required attributes; the viewport offset and scale are optional. If the location does not
 * resolve, the result falls back to the identity camera and the app's default viewport.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class OffsetViewpoint : AbstractViewpoint
{
    public const string ELEMENT_NAME = "OffsetViewpoint";
    private const string ATTR_FROM = "fromLocation";
    private const string ATTR_OFFSET = "offset";
    private const string ATTR_VIEWPORT_OFFSET = "viewportOffset";
    private const string ATTR_VIEWPORT_SCALE = "viewportScale";
    
    private Reference<SceneLocation> m_fromLocation = null;
    private Vector3 m_cameraOffset;
    private Vector2 m_viewportOffset = Vector2.zero;
    /// <summary>
    /// 1 means the viewport keeps its size. This initializer is overwritten by the out argument
    /// during import, which is why the import resets it.
    /// </summary>
    private float m_viewportScale = 1f;

    public OffsetViewpoint() {
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes) {
        bool ok = base._ImportAttributes(attributes);
        ok &= _Component.GetAttribute<SceneLocation>(attributes, ATTR_FROM, this, out m_fromLocation);
        ok &= _Component.GetAttribute(attributes, ATTR_OFFSET, out m_cameraOffset);
        // offset and scale are optional:
        _Component.GetAttribute(attributes, ATTR_VIEWPORT_OFFSET, out m_viewportOffset);
        // An out argument always overwrites the field, so when the attribute is missing the scale
        // is set back to 1 here to mean no scaling.
        if (!_Component.GetAttribute(attributes, ATTR_VIEWPORT_SCALE, out m_viewportScale))
            m_viewportScale = 1f;
        return ok;
    }

    public override bool _Import(XmlTextReader reader) {
        return base._Import(reader);
    }

    public override string Type() {
        return ELEMENT_NAME;
    }

    public SceneLocation getFromLocation() {
        return m_fromLocation.resolve();
    }

    public Vector3 getCameraOffset() {
        return m_cameraOffset;
    }

    public Vector2 getViewportOffset() {
        return m_viewportOffset;
    }

    public float getViewportScale() {
        return m_viewportScale;
    }

    public override _Camera getCamera() {
        SceneLocation from = getFromLocation();
        if (from == null)
            return _Camera.IDENTITY;

        _Camera fromCam = from.getCamera();
        // The location's own camera is shifted by the fixed m_cameraOffset.
        return fromCam.createOffsetCamera(m_cameraOffset, false);
    }

    public override Rectangle4d getViewport() {
        SceneLocation from = getFromLocation();
        if (from == null)
            return PatchworkComposerApp.BLENDER_VIEWPORT;

        Rectangle4d fromRect = from.getViewport(false);
        if (fromRect.Invalid())
            return PatchworkComposerApp.BLENDER_VIEWPORT;

        // The offset is applied first, then shrink receives (1 - scale) / 2. A scale of 1 passes
        // 0, and a scale of 0.6 passes 0.2.
        return fromRect.offset(m_viewportOffset.x, m_viewportOffset.y).shrink((1 - m_viewportScale) / 2f);
    }
}
