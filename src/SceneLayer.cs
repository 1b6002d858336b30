using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/**
* The logical description of a scene layer. Does not specify any of the
* imagery associated with the layer.
*/
public class SceneLayer : StateContainer
{
    //-----------------------------------------------------------------------------------------
    // Constants
    //-----------------------------------------------------------------------------------------

    /**
    * Returns the icon for a scene layer
    */
    public static Icon LOGICAL_ICON;

    public static Icon ICON = null;


    /**
    * XML element name.
    */
    public new const String ELEMENT_NAME = "SceneLayer";

    private const String ATTR_IS_BACKGROUND = "isBackground";
    private const String ATTR_REF_POINT = "refPoint";
    private const String ATTR_OFFSET = "offset";
    private const String ATTR_REF_MESH_ID = "refMeshID";

    //-----------------------------------------------------------------------------------------
    // Member Variables
    //-----------------------------------------------------------------------------------------

    // Is this background imagery?
    private bool m_isBackground;

    // The reference point, used to position this scene layer in relation to others
    private Vector3 m_refPoint;

    // The offset, used for positioning in scene, added to refPoint
    private Vector3 m_offset;

    // ID of reference mesh, expected to be of the form REFx, where REF means reference mesh and x is the 
    //  sceneLayer ID (but abbreviated from XXXX to x).
    private String m_refMeshID;

    //-----------------------------------------------------------------------------------------
    // Constructors
    //-----------------------------------------------------------------------------------------

    /**
    * Constructor
    */
    public SceneLayer()
        : base()
    {

    }

    //-----------------------------------------------------------------------------------------
    // Import/Export methods
    //-----------------------------------------------------------------------------------------

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool shallSucceed = base._ImportAttributes(attributes);
        // isBackground, refPoint and offset must all be present for the import to succeed;
        // refMeshID is optional.
        shallSucceed &= _Component.GetAttribute(attributes, ATTR_IS_BACKGROUND, out m_isBackground);
        shallSucceed &= _Component.GetAttribute(attributes, ATTR_REF_POINT, out m_refPoint);
        shallSucceed &= _Component.GetAttribute(attributes, ATTR_OFFSET, out m_offset);
        _Component.GetAttribute(attributes, ATTR_REF_MESH_ID, out m_refMeshID);
        return shallSucceed;
    }

    public override bool _Import(XmlTextReader reader)
    {
        return base._Import(reader);
    }

    public override string Type()
    {
        return ELEMENT_NAME;
    }

    //-----------------------------------------------------------------------------------------
    // API
    //-----------------------------------------------------------------------------------------

    /**
    * Returns the scene layer ID corresponding to the specified reference mesh ID by
    * removing the REF prefix if there is one or by returning the specified string if there
    * is no REF prefix
    */
    public static string toSceneLayerID(string refMeshID)
    {
        // Throws if refMeshID is null. For example, "REFA" gives "A" and "A" stays "A".
        if (refMeshID.StartsWith(Scene.REFERENCE_MESH_PREFIX))
        {
            // Only one prefix is removed: "REFREFx" becomes "REFx".
            return refMeshID.Substring(Scene.REFERENCE_MESH_PREFIX.Length);
        }
        else
        {
            return refMeshID;
        }
    }

    /**
    * Returns true if this scene layer represents a background layer
    */
    public bool isBackground()
    {
        return m_isBackground;
    }

    /**
    * Returns the layer's reference point in scene (world) coordinates
    */
    public Vector3 getRefPoint()
    {
        return m_refPoint;
    }

    /**
    * Returns the layer's reference point in scene (world) coordinates offsetted by
    * the layer offset
    */
    public Vector3 getOffsetRefPoint()
    {
        // Sum of the two vectors, e.g. refPoint (1,0,2) plus offset (0,0,-1) gives (1,0,1).
        return m_refPoint + m_offset;
    }

    /**
    * Returns the layer's offset in world space units.
    */
    public Vector3 getOffset()
    {
        return m_offset;
    }

    /**
    * Returns the ID of the layer's reference mesh, or null if ID not defined.
    * The reference mesh for a scene layer is the polygon parallel to the
    * portrait photographs of that layer plus defining the back-clip plane
    * for that layer.
    */
    public string getRefMeshID()
    {
        return m_refMeshID;
    }
}
