/*
 * Reads a viewpoint from XML attributes: a camera ID, an explicit camera transform, a frame-mesh
 * ID, a viewport, and two offsets. getCamera shifts the base camera when the camera offset is
 * nonzero. getBaseCamera replaces an invalid imported camera with the identity camera and stores
 * it. The static helpers build the frame-mesh ID prefix and a regex for it, and derive a location
 * ID from a camera ID and a frame-mesh ID.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class StandardViewpoint : AbstractViewpoint
{
    public const string FRAME_PREFIX = "FRAME";
    public const string CAMERA_PREFIX = "CAM";
    public const string ELEMENT_NAME = "StandardViewpoint";
    private const string ATTR_CAMERA_ID = "cameraId";
    private const string ATTR_CAMERA = "camera";
    private const string ATTR_FRAME_ID = "frameId";
    private const string ATTR_VIEWPORT = "viewport";
    private const string ATTR_CAMERA_OFFSET = "cameraOffset";
    private const string ATTR_FRAME_MESH_OFFSET = "frameMeshOffset";
    
    private string m_cameraID = null;
    private string m_frameMeshID = null;
    private Vector3 m_cameraOffset;
    private Vector3 m_frameMeshOffset;

    private Rectangle4d m_viewport = Rectangle4d.INVALID;
    private _Camera m_camera = _Camera.INVALID;

    public StandardViewpoint() {
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes) {
        // Only the two offsets affect the result; the ID, camera, frame and viewport attributes
        // are optional.
        bool ok = base._ImportAttributes(attributes);
        _Component.GetAttribute(attributes, ATTR_CAMERA_ID, out m_cameraID);
        Transform3D camXform = new Transform3D(false);
        _Component.GetAttribute(attributes, ATTR_CAMERA, out camXform);
        // An invalid camera built here is replaced on first use by getBaseCamera.
        m_camera = new _Camera(camXform);
        _Component.GetAttribute(attributes, ATTR_FRAME_ID, out m_frameMeshID);
        _Component.GetAttribute(attributes, ATTR_VIEWPORT, out m_viewport);
        ok &= _Component.GetAttribute(attributes, ATTR_CAMERA_OFFSET, out m_cameraOffset);
        ok &= _Component.GetAttribute(attributes, ATTR_FRAME_MESH_OFFSET, out m_frameMeshOffset);
        return ok;
    }

    public override bool _Import(XmlTextReader reader) {
        return base._Import(reader);
    }

    public override string Type() {
        return ELEMENT_NAME;
    }

   
   public static string getFrameMeshPrefix(string cameraID) {
        // For example, cameraID "CAM3" gives the prefix "CAM3;FRAME".
        return cameraID + ";" + FRAME_PREFIX;
    }

    public static string getFrameMeshPattern(string cameraID) {
        // "[^;]*" accepts any run of characters without a semicolon after the prefix, so
        // "CAM3;FRAME_7" matches.
        return getFrameMeshPrefix(cameraID) + "[^;]*";
    }

    /// <summary>
    /// frameMeshID must be at least as long as the prefix, or Substring throws. "CAM3" with
    /// "CAM3;FRAME_3" gives camNum "3" and sceneNum "3", returning "3". With "CAM3;FRAME_7" it
    /// returns "7".
    /// </summary>
    public static string toLocationID(string cameraID, string frameMeshID) {
        string camNum = cameraID;
        if (camNum.StartsWith(CAMERA_PREFIX))
            camNum = camNum.Substring(CAMERA_PREFIX.Length);

        string sceneNum = frameMeshID.Substring(getFrameMeshPrefix(cameraID).Length);
        if (sceneNum.StartsWith("_"))
            sceneNum = sceneNum.Substring(1);

        if (camNum.Equals(sceneNum))
            return camNum;

        return sceneNum;
    }

    public string getCameraID() {
        return m_cameraID;
    }

    public string getFrameMeshID() {
        return m_frameMeshID;
    }

    public Vector3 getCameraOffset() {
        return m_cameraOffset;
    }

    public Vector3 getFrameMeshOffset() {
        return m_frameMeshOffset;
    }

    public override _Camera getCamera() {
        // A zero offset returns the base camera unchanged.
        if (m_cameraOffset.magnitude > 0) {
            return getBaseCamera().createOffsetCamera(m_cameraOffset, true);
        } else {
            return getBaseCamera();
        }
    }

    public override Rectangle4d getViewport() {
        return m_viewport;
    }

    public override double getClipDistance() {
        return base.getClipDistance(); 
    }

    public _Camera getBaseCamera() {
        if (m_camera.Invalid()) {
            SceneGraph sceneGraph = this.getAncestorByType<Scene>().getSceneGraph();
            if (sceneGraph != null && m_cameraID != null) {
            }
            // The identity camera is stored in the field, so later calls skip this branch.
            if (m_camera.Invalid())
                m_camera = _Camera.IDENTITY;
        }
        return m_camera;
    }
}
