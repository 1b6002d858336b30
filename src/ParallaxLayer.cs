/*
 * Holds one location layer's graphics and draws them with parallax as the current camera moves
 * away from the layer's home camera. The constructor records the home camera (optionally composed
 * with a coordinate transform), the home viewport and a reference point. Background layers get a
 * NaN reference point, which means infinitely far away and always displayable. GetGraphics builds
 * a ParallaxTransform from the home and current views around the reference point and applies it to
 * each graphic's images. It scales each image by the layer alpha and appends a haze marker. After
 * dispose, GetGraphics adds nothing.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public class ParallaxLayer
{
    /// <summary>
    /// A NaN x marks a background layer. Every distance and visibility check tests only x.
    /// </summary>
    private Vector3 m_refPoint;

    private _Camera m_homeCamera = _Camera.INVALID;
    private Rectangle4d m_homeViewport = Rectangle4d.INVALID;

    private Rectangle4d m_outputBounds = Rectangle4d.INVALID;



    private _Camera m_currentCamera = _Camera.INVALID;
    private Rectangle4d m_currentViewport = Rectangle4d.INVALID;
    /// <summary>
    /// Camera space looks along negative z, so the reference point is displayable only when its
    /// camera z is below -0.1.
    /// </summary>
    private double m_clipDistance = 0.1;
    private SceneLocationLayer m_layer;
    private Vector2 m_outputSize;
    private List<ActiveGraphic> m_graphics;
    private float m_alpha = 1;
    private Color m_hazeColor;
    private bool m_disposed;

    public ParallaxLayer(SceneLocationLayer layer, Vector2 outputSize, Transform3D coordTransform) {
        m_layer = layer;

        _Camera cam = layer.getParentComponent<SceneLocation>().getCamera();
        // A parent location without a valid camera gets the identity camera. With a valid
        // coordTransform, the home camera is coordTransform multiplied by the camera's cumulative
        // transform.
        if (cam.Invalid()) {
            m_homeCamera = _Camera.IDENTITY;
        } else if (coordTransform.Valid()) {
            Transform3D cameraTransform = new Transform3D(coordTransform);
            cameraTransform.mul(cam.getCumulativeTransform());
            m_homeCamera = new _Camera(cameraTransform);
        } else {
            m_homeCamera = cam;
        }
        m_homeViewport = layer.getParentComponent<SceneLocation>().getViewpoint().getViewport();
        m_outputBounds = new Rectangle4d(outputSize);
        m_refPoint = (layer.isBackground() ? new Vector3(float.NaN, float.NaN, float.NaN) : layer.getRefPoint());
        m_outputSize = outputSize;
        // Moves the reference point into the same coordinates as the home camera. Background
        // layers skip this step.
        if (coordTransform.Valid() && !float.IsNaN(m_refPoint.x)) {
            coordTransform.transform(ref m_refPoint);
        }
        m_graphics = new List<ActiveGraphic>();
        // Until setCurrentViewpoint is called, the layer is viewed from its home camera.
        m_currentCamera = getHomeCamera();
    }

    public string getID() {
        return m_layer.getParentComponent<SceneLocation>().getID() + "." + m_layer.getID();
    }

    public void setShowBoundaries(bool showBoundaries) {
    }

    public void setShowRef(bool showRef) {
    }

    public void addGraphic(ActiveGraphic graphic) {
        m_graphics.Add(graphic);
        graphic.SetActive(true);
    }

    /// <summary>
    /// A graphic with holes must be alone in the layer. An empty layer accepts anything. Two plain
    /// graphics are compatible; if either the first existing graphic or the new one has holes, they
    /// are not.
    /// </summary>
    public bool isCompatibleGraphic(ActiveGraphic newGraphic) {
        if (m_graphics.Count == 0) {
            return true;
        } else if (m_graphics[0].containsHoles() || newGraphic.containsHoles()) {
            return false;
        } else {
            return true;
        }
    }

    public bool containsHoles() {
        if (m_graphics.Count == 0)
            return false;

        // Only the first graphic is tested, in line with the rule in isCompatibleGraphic.
        return m_graphics[0].containsHoles();
    }

    public void setCurrentViewpoint(_Camera currentCamera, Rectangle4d viewport) {
        m_currentCamera = currentCamera;
        m_currentViewport = viewport;
    }

    public void setAlpha(float alpha) {
        m_alpha = alpha;
    }

    public float getAlpha() {
        return m_alpha;
    }

    public void setHazeColor(Color hazeColor) {
        m_hazeColor = hazeColor;
    }

    public Color getHazeColor() {
        return m_hazeColor;
    }


    public Vector2 getCurrentImageSize() {
        return m_outputSize;
    }

    public Rectangle4d getRenderBounds() {
        return m_outputBounds;
    }
    public int getXOffset() {
        return 0;
    }
    public int getYOffset() {
        return 0;
    }

    public awt_AlphaComposite getAlphaComposite() {
        if (m_graphics.Count == 0) {
            return awt_AlphaComposite.SrcOver;
        } else {
            // The composite comes from the first graphic; an empty layer uses SrcOver.
            return m_graphics[0].getGraphic().getAlphaComposite();
        }
    }

    public Vector3 getRefPoint() {
        return m_refPoint;
    }

    public double getCameraDistance(_Camera camera) {
        if (float.IsNaN(m_refPoint.x)) {
            // Infinity makes background layers sort as the farthest.
            return double.PositiveInfinity;
        } else {
            return (m_refPoint - camera.getGlobalPosition()).magnitude;
        }
    }

    public double getCameraZDistance(_Camera camera) {
        if (float.IsNaN(m_refPoint.x)) {
            return double.PositiveInfinity;
        } else {
            // Negated because the camera looks along -z, so points in front of the camera give
            // positive values.
            return -camera.globalToCamera(m_refPoint).z;
        }
    }

    public _Camera getHomeCamera() {
        return m_homeCamera;
    }

    public Vector3 getHomeCameraPosition() {
        return getHomeCamera().getGlobalPosition();
    }

    public Rectangle4d getHomeViewport() {
        return m_homeViewport;
    }

    public bool isEmpty() {
        foreach (ActiveGraphic graphic in m_graphics) {
            if (!graphic.isEmpty())
                return false;
        }
        return true;
    }

    public bool isDisplayable() {
        return isDisplayableFrom(m_currentCamera);
    }

    public bool isDisplayableFrom(_Camera camera) {
        if (getHomeCamera().Invalid() || camera.Invalid())
            return false;

        if (float.IsNaN(m_refPoint.x))
            return true;

        // Camera z of -5 is displayable. Camera z of -0.05 is not, because it lies within the 0.1
        // clip distance, and positive z is behind the camera.
        return (camera.globalToCamera(m_refPoint).z < -m_clipDistance);
    }

	  public void dispose() {
        // Graphics are deactivated and removed, and the flag makes later GetGraphics calls add
        // nothing.
        m_disposed = true;

        foreach (ActiveGraphic graphic in m_graphics) {
            graphic.SetActive(false);
        }
        m_graphics.Clear();
    }



    public override string ToString() {
        return getID();
    }

    /// <summary>
    /// Builds a square of half-size rectSize around the reference point in camera space and
    /// projects its upper-left and lower-right corners to display space. The rectangle starts at
    /// the upper-left corner with width lr.x - ul.x. Background layers return INVALID.
    /// </summary>
    private Rectangle4d getRefRect(_Camera camera, Rectangle4d viewport, Vector2 outputSize, float rectSize) {
        if (float.IsNaN(m_refPoint.x))
            return Rectangle4d.INVALID;

        Vector3 c = camera.globalToCamera(m_refPoint);
        Vector3 ul = new Vector3(c.x - rectSize, c.y + rectSize, c.z);
        Vector3 lr = new Vector3(c.x + rectSize, c.y - rectSize, c.z);
        ul = camera.cameraToDisplay(ul, viewport, outputSize);
        lr = camera.cameraToDisplay(lr, viewport, outputSize);
        return new Rectangle4d(ul.x, ul.y, lr.x - ul.x, lr.y - ul.y);
    }

    private Rectangle4d getCurrentViewport() {
        return m_currentViewport;
    }

    private Vector2 getOutputSize() {
        return m_outputSize;
    }

    public List<VirtualTexture> GetTextures() {
        List<VirtualTexture> textures = new List<VirtualTexture>();
        foreach (ActiveGraphic graphic in m_graphics) {
            textures.AddRange(graphic.GetTextures());
        }
        return textures;
    }

    public void GetGraphics(Matrix4x4 mat, ref List<ActiveGraphicImage> graphics) {
        // Nothing is added when the layer is not displayable from the current camera or every
        // graphic is empty.
        if (!isDisplayable() || isEmpty())
            return;

        if (m_disposed)
            return;

        ParallaxTransform parallaxTransform;

        // A positioned layer maps its home view to the current view around the reference point. A
        // background layer uses the ParallaxTransform(true) form, which has no cameras.
        if (!float.IsNaN(m_refPoint.x)) {
            _Camera camera = this.getHomeCamera();
            Rectangle4d viewport = this.getHomeViewport();
            Rectangle4d currentViewport = this.getCurrentViewport();

            parallaxTransform = new ParallaxTransform(camera, viewport, m_currentCamera, currentViewport, m_outputSize, m_refPoint);
        } else {
            parallaxTransform = new ParallaxTransform(true);
        }

        if (!parallaxTransform.Valid())
            return;

        // With Unity's column-vector convention, the parallax matrix is applied to points before
        // the caller's matrix.
        Matrix4x4 newmat = mat * parallaxTransform.mat();



        foreach (ActiveGraphic graphic in m_graphics) {
            List<ActiveGraphicImage> newgraphics;
            // Graphics that track the camera skip the parallax and receive only the caller's
            // matrix.
            if (graphic.tracksCamera()) {
                newgraphics = graphic.GetGraphics(mat);
            } else {
                newgraphics = graphic.GetGraphics(newmat);
            }

            foreach (ActiveGraphicImage agi in newgraphics) {
                // Multiplies rather than replaces, so an image alpha of 0.8 in a layer with alpha
                // 0.5 ends at 0.4.
                agi.m_alpha *= m_alpha;
            }

            graphics.AddRange(newgraphics);
        }

        // The marker image carries only the haze colour and its flag. It comes after this layer's
        // images, so later merging can tint everything drawn before it.
        if (m_hazeColor.a != 0) {
            ActiveGraphicImage agi = ActiveGraphicImage.Get();
            agi.m_isLayerHaze = true;
            agi.m_layerHaze = m_hazeColor;
            graphics.Add(agi);
        }

    }

    public ActiveGraphic GetGraphic(int index) {
        // An index past the end returns null instead of throwing.
        if (index < m_graphics.Count) {
            return m_graphics[index];
        } else {
            return null;
        }
    }

    public int GraphicCount {
        get {
            return m_graphics.Count;
        }
    }

}
