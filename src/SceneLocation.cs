using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/**
* Definition of a scene location. Defines a location on a scene graph that
* is associated with photographic imagery.
*/
public class SceneLocation : ProjectComponent
{

    //-----------------------------------------------------------------------------------------
    // Constants
    //-----------------------------------------------------------------------------------------

    /**
    * XML element name.
    */
    public new const String ELEMENT_NAME = "SceneLocation";

    private const String FIELD_LOCATION_LAYERS = "sceneLocationLayers";
    private const String FIELD_TRANSITIONS = "transitions";
    private const String FIELD_CARD_LINKS = "cardLinks";
    private const String FIELD_SOUND_SEQUENCES = "soundSequences";
    private const String FIELD_VIEWPOINT = "viewpoint";
    private const String FIELD_FILENAME_FORMATS = "filenameFormats";

    private const String ATTR_BG_LOCATION = "backgroundLocation";
    private const String ATTR_SHOW_BORDER = "showBorder";
    private const String ATTR_OTHER_LOCATIONS = "otherLocations";
    private const String ATTR_OTHER_LOCATION_LAYERS = "otherLocationLayers";
    private const String ATTR_MARGINS_REGION = "marginsRegion";
    private const String ATTR_INHERIT_SOUND_FROM_LOCATION = "inheritSoundFromLocation";

    //-----------------------------------------------------------------------------------------
    // Member variables
    //-----------------------------------------------------------------------------------------

    // The viewpoint for this location
    private AbstractViewpoint m_viewpoint;

    // The layers at this location
    private List<SceneLocationLayer> m_locationLayers;

    // Map from type to pattern used to match filenames for images and soundtracks
    private Dictionary<string, string> m_filenameFormats;

    // Reference to SceneLocation, optionally ... used to display other locations
    private Reference<SceneLocation> m_backgroundLocation;

    // Reference to SceneLocation, optionally ... used to display other locations
    private ReferenceList<SceneLocation> m_showOtherLocations;

    // Reference to SceneLocation, optionally ... used to display other locations
    private ReferenceList<SceneLocationLayer> m_showOtherLocationLayers;

    // Reference to SceneLocation from which sound is heard (for the case where no sound
    // associated with this location) ... used to display other locations
    private Reference<SceneLocation> m_inheritSoundFromLocation;

    // Outgoing transitions from this location
    private List<LocationTransition> m_transitions;

    // Optional card triggers at this location
    private List<CardLink> m_cardLinks;

    // To show or not to mark as big screen
    private bool m_showBorder = true;


    private Rectangle4d m_marginsRegion = Rectangle4d.INVALID;


    private GameObject m_go;

    //-----------------------------------------------------------------------------------------
    // Constructors
    //-----------------------------------------------------------------------------------------

    /**
     * Constructor
     */
    public SceneLocation()
        : base()
    {
        m_cardLinks = new List<CardLink>();
        m_transitions = new List<LocationTransition>();
        m_locationLayers = new List<SceneLocationLayer>();
    }

    //-----------------------------------------------------------------------------------------
    // Import/Export methods
    //-----------------------------------------------------------------------------------------

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool shallSucceed = base._ImportAttributes(attributes);

        // The background location, border flag, margins and inherited-sound location are optional;
        // the two "other" reference lists are required for a successful import.
        _Component.GetAttribute(attributes, ATTR_BG_LOCATION, this, out m_backgroundLocation);
        _Component.GetAttribute(attributes, ATTR_SHOW_BORDER, out m_showBorder);
        shallSucceed &= _Component.GetAttribute(attributes, ATTR_OTHER_LOCATIONS, this, out m_showOtherLocations);
        shallSucceed &= _Component.GetAttribute(attributes, ATTR_OTHER_LOCATION_LAYERS, this, out m_showOtherLocationLayers);
        _Component.GetAttribute(attributes, ATTR_MARGINS_REGION, out m_marginsRegion);
        _Component.GetAttribute(attributes, ATTR_INHERIT_SOUND_FROM_LOCATION, this, out m_inheritSoundFromLocation);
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
                        case FIELD_LOCATION_LAYERS:
                            m_locationLayers = ComponentList<SceneLocationLayer>.Import(reader, null);
                            RegisterChildren<SceneLocationLayer>(m_locationLayers);
                            shallSucceed = true;
                            break;
                        case FIELD_TRANSITIONS:
                            m_transitions = ComponentList<LocationTransition>.Import(reader, null);
                            RegisterChildren<LocationTransition>(m_transitions);
                            shallSucceed = true;
                            break;
                        case FIELD_CARD_LINKS:
                            m_cardLinks = ComponentList<CardLink>.Import(reader, null);
                            RegisterChildren<CardLink>(m_cardLinks);
                            shallSucceed = true;
                            break;
                        // Sound sequences are recognised but left unread, and shallSucceed stays
                        // false for this element.
                        case FIELD_SOUND_SEQUENCES:
                            break;
                        case FIELD_VIEWPOINT:
                            // Only the first imported viewpoint is used; any further ones are
                            // ignored. An empty list leaves m_viewpoint null, so the defaults
                            // below apply.
                            List<AbstractViewpoint> viewpointHolder = ComponentList<AbstractViewpoint>.Import(reader, AbstractViewpoint.ViewpointFactory);
                            if (viewpointHolder.Count > 0)
                            {
                                setViewpoint(viewpointHolder[0]);
                            }
                            shallSucceed = true;
                            break;
                        case FIELD_FILENAME_FORMATS:
                            // Only the first map is used as the format table.
                            List<EnumMap> mapHolder = ComponentList<EnumMap>.Import(reader, null);
                            if (mapHolder.Count > 0)
                            {
                                m_filenameFormats = mapHolder[0].getDictionary();
                            }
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
    * Returns the icon for a location
    */
    public static Icon LOCATION_ICON = null;

    /**
    * Returns the layers at this scene location
    */
    public List<SceneLocationLayer> getLayers()
    {
        return m_locationLayers;
    }

    /**
    * Returns all layers that should be displayed in composing prior to loading
    * the rest of the project.
    */
    public List<SceneLocationLayer> getDisplayedLocationLayers()
    {
        List<SceneLocationLayer> answer = new List<SceneLocationLayer>();
        // Layers borrowed from other locations come first, before this location's own layers.
        answer.AddRange(getShowOtherLocationLayers());
        answer.AddRange(m_locationLayers);
        return answer;
    }

    /**
    * Returns the SceneLocationLayers at this location for the specified scene layer
    */
    public HashSet<SceneLocationLayer> getLocationLayers(SceneLayer sceneLayer)
    {
        HashSet<SceneLocationLayer> answer = new HashSet<SceneLocationLayer>();
        foreach (SceneLocationLayer sll in getLayers())
        {
            // Matching uses the resolved scene layer. getSceneLayer never returns null, so an
            // unresolved reference compares against a new, empty SceneLayer.
            if (sceneLayer.Equals(sll.getSceneLayer()))
            {
                answer.Add(sll);
            }
        }
        return answer;
    }

    /**
    * Returns the transitions from this location
    */
    public List<LocationTransition> getTransitions()
    {
        return m_transitions;
    }

    /**
    * Returns the cardLinks from this location
    */
    public List<CardLink> getCardLinks()
    {
        return m_cardLinks;
    }

    /**
    * Returns the viewpoint
    */
    public Viewpoint getViewpoint()
    {
        if (m_viewpoint == null)
        {
            // A missing viewpoint gives the shared default instead of null, but getCamera and
            // getViewport use their own fallbacks.
            return SimpleViewpoint.DEFAULT_VIEWPOINT;
        }
        return m_viewpoint;
    }

    /**
    * Returns the location whose sound should be used at this location (example of inheritsFrom).
    * Many of the same things you can do with a backgroundLocation, you can do with a
    * inheritSoundFromLocation except that inheritSoundFromLocation refers specifically to the
    * sound settings for the location. If not specified,
    * the background sound configuration of this scene location is used
    */
    public SceneLocation getInheritSoundFromLocation()
    {
        // Throws if the attribute-import step never assigned this reference.
        return m_inheritSoundFromLocation.resolve();
    }

    /**
    * Should border be shown when this location is displayed
    */
    public bool isShowBorder()
    {
        return m_showBorder;
    }

    /**
    * Returns the location whose background imagery should be used at this location (example of inheritsFrom).
    */
    public SceneLocation getBackgroundLocation()
    {
        return m_backgroundLocation.resolve();
    }

    /**
    * Returns the locations, other than this location, for which layers are to be displayed for this location
    */
    public List<SceneLocation> getShowOtherLocations()
    {
        return m_showOtherLocations.resolve();
    }

    /**
    * Returns the layers, other than layers at this location, to be always be displayed at this location
    */
    public List<SceneLocationLayer> getShowOtherLocationLayers()
    {
        return m_showOtherLocationLayers.resolve();
    }

    /**
    * Returns the transform from the coordinate space of the camera at this location to the camera of the
    * specified location (probably a background location).  ... not sure these are right
    */
    public Transform3D getBackgroundCoordTransform()
    {
        SceneLocation backgroundLocation = getBackgroundLocation();
        if (backgroundLocation == null)
        {
            // With no background location, the INVALID sentinel is returned instead of null.
            return Transform3D.INVALID;
        }
        _Camera bgCamera = backgroundLocation.getCamera();
        // Copies this camera's cumulative transform, then multiplies it by the inverse of the
        // background camera's transform, mapping this camera's space into the background camera's
        // space.
        Transform3D answer = new Transform3D(getCamera().getCumulativeTransform());
        answer.mul(bgCamera.getInverseTransform());
        return answer;
    }

    /**
    * Returns a map from media type to format
    */
    public Dictionary<string, string> getFilenameFormats()
    {
        return m_filenameFormats;
    }

    /**
    * Returns the format (containing wildcards to be used to match files) for the specified file type
    */
    public string getFilenameFormat(string fileType)
    {
        string answer = null;
        if (m_filenameFormats != null && m_filenameFormats.ContainsKey(fileType))
        {
            answer = m_filenameFormats[fileType];
        }
        // A missing table, a missing key or a null entry all fall back to the match-anything
        // pattern "*.*".
        return (answer == null) ? "*.*" : answer;
    }

    /**
    * Returns the camera, see AbstractViewpoint.getCamera()
    */
    public _Camera getCamera()
    {
        return ((m_viewpoint == null) ? _Camera.IDENTITY : m_viewpoint.getCamera());
    }

    /**
    * Returns the viewport, see AbstractViewpoint.getViewport()
    */
    public Rectangle4d getViewport(bool includeMargins)
    {
        Rectangle4d answer = ((m_viewpoint == null) ? PatchworkComposerApp.BLENDER_VIEWPORT : m_viewpoint.getViewport());
        // The margins region is given in proportional units (0..1) of the viewport, so the
        // whole-frame default (0,0,1,1) returns the viewport unchanged.
        return (includeMargins ? answer.fromProportional(getMarginsRegion()) : answer);
    }

    /**
    * Returns the viewport, see AbstractViewpoint.getViewport() in patchwork coordinates
    */
    public Rectangle4d getViewportProportional(bool includeMargins)
    {
        Rectangle4d viewport = getViewport(includeMargins);
        // Maps the viewport into proportional coordinates of the default viewport.
        return PatchworkComposerApp.BLENDER_VIEWPORT.toProportional(viewport);
    }

    /**
    * Returns the region which defines this location's preferred layout within the
    * patchwork.
    */
    public Rectangle4d getMarginsRegion()
    {
        // An explicit margins region takes priority. Otherwise an in-between location inherits
        // from its from-location, and that chain recurses until some location has a valid region
        // or is not interpolated.
        if (m_marginsRegion.Valid())
        {
            return m_marginsRegion;
        }

        Viewpoint viewpoint = getViewpoint();
        if (viewpoint is InterpolatedViewpoint)
        {
            InterpolatedViewpoint interp = (InterpolatedViewpoint) viewpoint;
            SceneLocation fromLocation = interp.getFromLocation();
            if (fromLocation != null)
            {
                return fromLocation.getMarginsRegion();
            }
        }
        // The fallback is the whole frame in proportional units.
        return new Rectangle4d(0.0, 0.0, 1.0, 1.0);
    }

    public void autoLoadImages()
    {
    }

    /**
    * Sets the viewpoint at this location
    */
    private void setViewpoint(AbstractViewpoint viewpoint)
    {
        m_viewpoint = viewpoint;
        if (m_viewpoint != null)
        {
            // Registering makes the viewpoint a child of this location, so it can resolve its own
            // references.
            registerChild(viewpoint);
        }
    }

    /**
    * Returns all textures configured at this location
    */
    public List<VirtualTexture> GetTextures()
    {
        List<VirtualTexture> answer = new List<VirtualTexture>();
        foreach (SceneLocationLayer sceneLocationLayer in m_locationLayers)
        {
            answer.AddRange(sceneLocationLayer.GetTextures());
        }
        return answer;
    }

}
