using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/**
* A specification of the imagery to be displayed orthogonally at a particular location
* in the context of a particular scene.
*/
public class SceneLocationLayer : ProjectComponent
{
    /**
     * Returns the icon for a multi-plane
     */
    public static Icon MULTI_ICON = null;

    //-----------------------------------------------------------------------------------------
    // Constants
    //-----------------------------------------------------------------------------------------

    /**
    * XML element name.
    */
    public new const String ELEMENT_NAME = "LocationLayer";

    private const string FIELD_IMAGES = "layeredImages";
    private const string FIELD_GRAPHICS = "graphics";

    private const string ATTR_SCENE_LAYER = "sceneLayer";
    private const string ATTR_SCRIPT = "script";
    private const string ATTR_APPROACH_TRANSITION = "approachTransition";
    private const string ATTR_HAZE_COLOR = "hazeColor";
    private const string ATTR_HAZE_AMOUNT = "hazeAmount";

    //-----------------------------------------------------------------------------------------
    // Member Variables
    //-----------------------------------------------------------------------------------------

    // The geometry of the location layer
    private List<LocationLayerGraphic> m_graphics;

    // For sorting the graphics
    private class Comparer : IComparer<ProjectComponent>
    {
        private SceneLocationLayer m_owner;

        public Comparer(SceneLocationLayer owner)
        {
            m_owner = owner;
        }

        public int Compare(ProjectComponent c1, ProjectComponent c2)
        {
            LocationLayerGraphic g1 = c1 as LocationLayerGraphic;
            LocationLayerGraphic g2 = c2 as LocationLayerGraphic;
            // Any non-graphic first argument sorts before the second, so graphics end up after
            // other children. A non-graphic second argument gives IndexOf(null), which is -1.
            if (g1 == null) return -1;
            // Graphics keep the order in which they appear in m_graphics.
            return m_owner.m_graphics.IndexOf(g1).CompareTo(m_owner.m_graphics.IndexOf(g2));
        }
    }

    // Reference (via the scene layer) to the mesh parallel to the virtual textures and to
    // the position of the background camera
    private Reference<SceneLayer> m_sceneLayer;

    // Duration for transition from neighboring locations
    private float m_approachTransition;

    // The haze color to use for fog
    private Color m_hazeColor;

    // The haze amount to use for fog
    private float m_hazeAmount;

    // The script to run when the location comes into view
    private Reference<Script> m_script;

    private bool m_graphicsInitialized;

    private GameObject m_go;

    //-----------------------------------------------------------------------------------------
    // Constructors
    //-----------------------------------------------------------------------------------------

    /**
    * Constructor
    */
    public SceneLocationLayer() : base()
    {
        m_graphics = new List<LocationLayerGraphic>();
        // Installed in the constructor so the order is in place before import registers any
        // children.
        setChildComparator(new Comparer(this));
    }

    //-----------------------------------------------------------------------------------------
    // Import/Export methods
    //-----------------------------------------------------------------------------------------

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool shallSucceed = base._ImportAttributes(attributes);
        _Component.GetAttribute(attributes, ATTR_SCENE_LAYER, this, out m_sceneLayer);
        _Component.GetAttribute(attributes, ATTR_SCRIPT, this, out m_script);
        _Component.GetAttribute(attributes, ATTR_APPROACH_TRANSITION, out m_approachTransition);
        _Component.GetAttribute(attributes, ATTR_HAZE_COLOR, out m_hazeColor);
        _Component.GetAttribute(attributes, ATTR_HAZE_AMOUNT, out m_hazeAmount);
        return shallSucceed;
    }

    public override bool _Import(XmlTextReader reader)
    {
        bool shallSucceed = base._Import(reader);
        if (!shallSucceed)
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element: // The node is an element.

                    switch (reader.Name)
                    {
                        case FIELD_GRAPHICS:
                            m_graphics = ComponentList<LocationLayerGraphic>.Import(reader, LocationLayerGraphic.LocationLayerGraphicFactory);
                            RegisterChildren<LocationLayerGraphic>(m_graphics);
                            shallSucceed = true;
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    Debug.Log("Unexpected element - " + reader.NodeType + " : " + reader.Name);
                    shallSucceed = false;
                    break;
            }
        }
        return shallSucceed;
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
    public static string toLocationLayerID(string refMeshID)
    {
        string answer = refMeshID;
        // Behaves like SceneLayer.toSceneLayerID: only one leading REF is removed.
        if (refMeshID.StartsWith(Scene.REFERENCE_MESH_PREFIX))
        {
            answer = refMeshID.Substring(Scene.REFERENCE_MESH_PREFIX.Length);
        }
        return answer;
    }

    /**
    * Returns the scene layer at this location.
    */
    public SceneLayer getSceneLayer()
    {
        SceneLayer answer = m_sceneLayer.resolve();
        if (answer == null)
        {
            Debug.LogError("sceneLayer is null");
            // A dangling or missing reference is logged and replaced by a new empty SceneLayer, so
            // callers never get null and the null checks below never fire.
            answer = new SceneLayer();
        }
        return answer;
    }

    public Script getScript()
    {
        return m_script.resolve();
    }

    public ScriptObject getScriptObject()
    {
        Script script = this.getScript();
        if (script == null) return null;
        return script.getScriptObject();
    }

    /**
    * Returns the approach transition for this scene layer 
    */
    public float getApproachTransition()
    {
        return m_approachTransition;
    }

    /**
    * Returns the haze color for this scene layer
    */
    public Color getHazeColor()
    {
        return m_hazeColor;
    }

    public Color getHazeBlendColor()
    {
        // Haze amount goes into alpha: colour (0.5,0.5,0.6) with amount 0.3 gives RGBA
        // (0.5,0.5,0.6,0.3).
        return new Color(m_hazeColor.r, m_hazeColor.g, m_hazeColor.b, m_hazeAmount);
    }

    /**
    * Returns the haze amount for this scene layer
    */
    public float getHazeAmount()
    {
        return m_hazeAmount;
    }

    /**
    * Returns the ID of the scene layer
    */
    public string getSceneLayerID()
    {
        SceneLayer sceneLayer = getSceneLayer();
        return (sceneLayer == null) ? null : sceneLayer.getID();
    }

    /**
    * Returns the reference for this scene layer (for when it is the foreground)
    */
    public Vector3 getRefPoint()
    {
        SceneLayer sceneLayer = getSceneLayer();
        return (sceneLayer == null) ? Vector3.zero : sceneLayer.getOffsetRefPoint();
    }

    /**
    * True iff this scene layer is the background layer for the scene
    */
    public bool isBackground()
    {
        SceneLayer sceneLayer = getSceneLayer();
        return (sceneLayer == null) ? true : sceneLayer.isBackground();
    }

    /**
    * Returns the graphics associated with this location layer
    */
    public List<LocationLayerGraphic> getGraphics()
    {
        return m_graphics;
    }

    public Rectangle4d getMarginsRegion()
    {
        // Needs a SceneLocation parent; throws a null reference otherwise.
        return getParentComponent<SceneLocation>().getMarginsRegion();
    }


    /**
    * Returns a string representation of this object
    */
    public override string ToString()
    {
        return getParentComponent().getDisplayName(false) + "." + getDisplayName(false);
    }

    /**
    * Return all textures used at this layer
    */
    public List<VirtualTexture> GetTextures()
    {
        List<VirtualTexture> answer = new List<VirtualTexture>();
        foreach (LocationLayerGraphic g in m_graphics)
        {
            answer.AddRange(g.GetTextures());
        }
        return answer;
    }
}
