/*
 * Builds a camera and viewport that sit partway between two scene locations. The settings come
 * from XML attributes: two location references and a fraction. getCamera moves the "from" camera's
 * position toward the "to" camera's position by that fraction. getViewport blends the two
 * viewports by the same fraction. If either reference does not resolve, or either side reports an
 * invalid camera or viewport, the result falls back to the identity camera or the app's default
 * viewport.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class InterpolatedViewpoint : AbstractViewpoint
{
    public const string ELEMENT_NAME = "InterpViewpoint";
    private const string ATTR_FROM = "fromLocation";
    private const string ATTR_TO = "toLocation";
    private const string ATTR_FRACTION = "interpFraction";

    private Reference<SceneLocation> m_fromLocation = null;
    private Reference<SceneLocation> m_toLocation = null;
    private double m_interpFraction;
    
    public InterpolatedViewpoint() {
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes) {
        bool ok = base._ImportAttributes(attributes);
        // Because `&=` does not short-circuit, every attribute is still read after one fails, and
        // ok ends up false if any of the three fails.
        ok &= _Component.GetAttribute<SceneLocation>(attributes, ATTR_FROM, this, out m_fromLocation);
        ok &= _Component.GetAttribute<SceneLocation>(attributes, ATTR_TO, this, out m_toLocation);
        ok &= _Component.GetAttribute(attributes, ATTR_FRACTION, out m_interpFraction);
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

    public SceneLocation getToLocation() {
        return m_toLocation.resolve();
    }

    public double getInterpFraction() {
        return m_interpFraction;
    }

    /// <summary>
    /// A null location and an invalid camera are checked separately; either one makes the result
    /// the identity camera.
    /// </summary>
    public override _Camera getCamera() {
        SceneLocation from = getFromLocation();
        SceneLocation to = getToLocation();
        if (from == null || to == null)
            return _Camera.IDENTITY;

        _Camera fromCam = from.getCamera();
        _Camera toCam = to.getCamera();
        if (fromCam.Invalid() || toCam.Invalid())
            return _Camera.IDENTITY;

        // Only the position is blended, and the new camera is built from fromCam. For example,
        // from (0,0,0) to (10,0,0) with fraction 0.25 gives an offset of (2.5,0,0). A fraction of
        // 0 keeps fromCam's position and 1 reaches toCam's.
        Vector3 offset = (toCam.getGlobalPosition() - fromCam.getGlobalPosition()) * (float)m_interpFraction;
        return fromCam.createOffsetCamera(offset, false);
    }

    public override Rectangle4d getViewport() {
        SceneLocation from = getFromLocation();
        SceneLocation to = getToLocation();
        if (from == null || to == null)
            return PatchworkComposerApp.BLENDER_VIEWPORT;

        Rectangle4d fromRect = from.getViewport(false);
        Rectangle4d toRect = to.getViewport(false);
        if (fromRect.Invalid() || toRect.Invalid())
            return PatchworkComposerApp.BLENDER_VIEWPORT;
        // Uses the same fraction as getCamera, so the camera position and the viewport move
        // together.
        return fromRect.interpolate(toRect, m_interpFraction);
    }
}
