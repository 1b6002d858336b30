/*
 * Holds a camera and viewport directly, set through the constructor or the setters. The
 * parameterless constructor uses the identity camera and the app's default viewport.
 * DEFAULT_VIEWPOINT uses the canonical rectangle instead.
 */
using UnityEngine;

public class SimpleViewpoint : Viewpoint
{
    public SimpleViewpoint() : this(_Camera.IDENTITY, PatchworkComposerApp.BLENDER_VIEWPORT) {
    }

    private _Camera m_camera = _Camera.INVALID;
    private Rectangle4d m_viewport = Rectangle4d.INVALID;

    public SimpleViewpoint(_Camera camera, Rectangle4d viewport) {
        m_camera = camera;
        m_viewport = viewport;
    }

    public void setCamera(_Camera camera) {
        m_camera = camera;
    }

    public void setViewport(Rectangle4d viewport) {
        m_viewport = viewport;
    }

    public _Camera getCamera() {
        return m_camera;
    }

    public Rectangle4d getViewport() {
        return m_viewport;
    }

    public double getClipDistance() {
        // Fixed at 1 whatever camera or viewport is set.
        return 1;//default clip distance
    }

    public static SimpleViewpoint DEFAULT_VIEWPOINT
        = new SimpleViewpoint(_Camera.IDENTITY, PatchworkComposerApp.CANONICAL_RECT);
}
