using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;
using Object = UnityEngine.Object;

/**
* A collection of scene locations, a set of objects, 
* and a set of 3D input gesture to output controller
* message mappings and their constraints.
* Subsumes the functionality of the previous SceneGraph.
*/
public class Scene : ProjectComponent
{

    //-----------------------------------------------------------------------------------------
    // Constants
    //-----------------------------------------------------------------------------------------

    public const String REFERENCE_MESH_PREFIX = "REF";

    /**
    * XML element name.
    */
    public new const String ELEMENT_NAME = "Scene";

    private const String FIELD_SCENE_LAYERS = "sceneLayers";
    private const String FIELD_FIELDS = "fields";
    private const String FIELD_SCENE_LOCATIONS = "sceneLocations";
    private const String FIELD_SCRIPT_OBJECTS = "scriptObjects";

    private const string ATTR_INPUT_FILENAME = "inputFilename";

    //-----------------------------------------------------------------------------------------
    // Member Variables
    //-----------------------------------------------------------------------------------------

    private String m_inputColladaFilename;

    private SceneGraph m_sceneGraph;

    private List<SceneLocation> m_locations;

    private List<SceneLayer> m_sceneLayers;

    private List<SceneField> m_fields;
    private List<Script> m_scripts;
    private GameObject m_go;

    //-----------------------------------------------------------------------------------------
    // Constructors
    //-----------------------------------------------------------------------------------------

    /**
    * Constructor
    */
    public Scene() : base()
    {
        m_scripts = new List<Script>();
        m_sceneLayers = new List<SceneLayer>();
    }

    //-----------------------------------------------------------------------------------------
    // Import/Export methods
    //-----------------------------------------------------------------------------------------

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool shallSucceed = base._ImportAttributes(attributes);

        // The input filename is optional: its result is not folded into shallSucceed, so a scene
        // without it still imports.
        _Component.GetAttribute(attributes, ATTR_INPUT_FILENAME, out m_inputColladaFilename);

        return shallSucceed;
    }

    public override bool _Import(XmlTextReader reader)
    {
        // The base class gets the first chance at each node; only nodes it does not consume are
        // handled here.
        bool shallSucceed = base._Import(reader);
        if (!shallSucceed)
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element: // The node is an element.

                    switch (reader.Name)
                    {
                        // Each child list replaces any earlier one and must be registered so its
                        // members know this scene as their parent.
                        case FIELD_SCENE_LOCATIONS: // Subordinate component
                            m_locations = ComponentList<SceneLocation>.Import(reader, null);
                            RegisterChildren<SceneLocation>(m_locations);
                            shallSucceed = true;
                            break;
                        case FIELD_SCENE_LAYERS:
                            m_sceneLayers = ComponentList<SceneLayer>.Import(reader, null);
                            RegisterChildren<SceneLayer>(m_sceneLayers);
                            shallSucceed = true;
                            break;
                        case FIELD_FIELDS:
                            m_fields = ComponentList<SceneField>.Import(reader, null);
                            RegisterChildren<SceneField>(m_fields);
                            shallSucceed = true;
                            break;
                        case FIELD_SCRIPT_OBJECTS:
                            m_scripts = ComponentList<Script>.Import(reader, null);
                            RegisterChildren<Script>(m_scripts);
                            shallSucceed = true;
                            break;
                        // Unknown element names fall through with shallSucceed still false,
                        // leaving the caller to treat them as unhandled.
                        default:
                            break;
                    }
                    break;
                default:
                    // Any non-element node that the base did not take is logged and reported as a
                    // failure.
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

     /// <summary>
     /// Orders in-between locations along a move. Every location compared must have an
     /// InterpolatedViewpoint, or the casts throw.
     /// </summary>
     private class Comparer : IComparer<SceneLocation>
     {
         private SceneLocation m_fromLocation;

         public Comparer(SceneLocation from)
         {
             m_fromLocation = from;
         }


         public int Compare(SceneLocation o1, SceneLocation o2)
         {
             InterpolatedViewpoint v1 = (InterpolatedViewpoint)o1.getViewpoint();
             InterpolatedViewpoint v2 = (InterpolatedViewpoint)o2.getViewpoint();

             double m1 = v1.getInterpFraction();
             double m2 = v2.getInterpFraction();

             // Each is placed by how far along the move it lies: a location recorded in the other
             // direction (from the move's end) lies at 1 - fraction.
             if (!v1.getFromLocation().Equals(m_fromLocation))
             {
                 m1 = 1 - m1;
             }
             if (!v2.getFromLocation().Equals(m_fromLocation))
             {
                 m2 = 1 - m2;
             }
             return m1.CompareTo(m2);
         }
     }

     // For ordering children, scripts before other components
     private class ChildComparer : IComparer<ProjectComponent>
     {
         public ChildComparer()
         {
         }

         public int Compare(ProjectComponent o1, ProjectComponent o2)
         {
             Script s1 = o1 as Script;
             Script s2 = o2 as Script;
             // A script paired with a non-script sorts first; two scripts or two non-scripts fall
             // back to the default ordering.
             if (s1 != null && s2 == null) return -1;
             if (s1 == null && s2 != null) return 1;
             return ProjectComponent.DEFAULT_CHILD_COMPARATOR.Compare(o1, o2);
         }
     }

    //-----------------------------------------------------------------------------------------
    // API
    //-----------------------------------------------------------------------------------------

    /**
    * Returns the icon for a scene
    */
    public static Icon SCENE_ICON = null;

    /**
    * Returns all scene locations
    */
    public List<SceneLocation> getLocations()
    {
        // Null until a sceneLocations element has been imported; callers such as
        // getInterpLocations and autoLoadImages iterate it without a null check.
        return m_locations;
    }

    /**
    * Returns all scene layer descriptors
    */
    public List<SceneLayer> getSceneLayers()
    {
        // Starts as an empty list from the constructor, so it is never null unless an import
        // replaces it.
        return m_sceneLayers;
    }

    /**
    * Returns all scene fields
    */
    public List<SceneField> getFields()
    {
        // Null until a fields element has been imported.
        return m_fields;
    }

    public List<Script> getScripts()
    {
        return m_scripts;
    }

    /**
    * Returns the ID of each defined scene layer 
    */
    public List<string> getSceneLayerIDs()
    {
        // IDs come out in layer order, one per layer, with duplicates kept.
        List<string> answer = new List<string>();
        foreach (SceneLayer sl in m_sceneLayers)
        {
            answer.Add(sl.getID());
        }
        return answer;
    }

    /**
    * Returns the SceneLayer with the specified ID or
    * null if no such layer.
    */
    public SceneLayer getSceneLayer(string id)
    {
        foreach (SceneLayer sl in m_sceneLayers)
        {
            // Returns the first match, so a repeated ID hides later layers. A layer whose ID is
            // null makes this throw.
            if (sl.getID().Equals(id)) return sl;
        }
        return null;
    }

    /**
    * Returns the LocationLayers for the specified scene layer at all locations in this scene
    */
    public HashSet<SceneLocationLayer> getLocationLayers(SceneLayer sceneLayer)
    {
        HashSet<SceneLocationLayer> answer = new HashSet<SceneLocationLayer>();
        List<SceneLocation> locations = this.getLocations();
        // A scene whose locations were never imported gives an empty set here rather than
        // throwing.
        if (locations != null)
        {
            foreach (SceneLocation sceneLocation in locations)
            {
                answer.UnionWith(sceneLocation.getLocationLayers(sceneLayer));
            }
        }
        return answer;
    }

    /**
    * Returns all Locations with viewpoints interpolated between the specified locations plus
    * the from location at index 0 and to location at the end of the list.
    */
    public List<SceneLocation> getInterpLocations(SceneLocation fromLocation, SceneLocation toLocation)
    {
        List<SceneLocation> answer = new List<SceneLocation>();
        foreach (SceneLocation sl in getLocations())
        {
            Viewpoint viewpoint = sl.getViewpoint();
            if (viewpoint is InterpolatedViewpoint)
            {
                InterpolatedViewpoint interp = (InterpolatedViewpoint)viewpoint;
                // A location counts whether it was defined going forward or backward between the
                // two ends; the Comparer then puts both kinds in travel order.
                bool forward = fromLocation.Equals(interp.getFromLocation())
                        && toLocation.Equals(interp.getToLocation());
                bool backward = fromLocation.Equals(interp.getToLocation())
                        && toLocation.Equals(interp.getFromLocation());
                if (forward || backward)
                {
                    answer.Add(sl);
                }
            }
        }
        // The sort must come before the end locations are added, because those usually lack an
        // InterpolatedViewpoint and would break the Comparer's casts. With no in-between locations
        // the result is just [from, to].
        answer.Sort(new Comparer(fromLocation));
        answer.Insert(0, fromLocation);
        answer.Add(toLocation);

        return answer;
    }

    /**
    * Returns the Collada (.dae) file containing this scene's scene graph
    * or null if there is no input file
    */
    public String getInputFile()
    {
        if (m_inputColladaFilename == null) return null;
        return m_inputColladaFilename;
    }

    /**
    * Returns the filename of the file from which this scene is built
    */
    public string getInputFilename()
    {
        return m_inputColladaFilename;
    }

    /**
    * Recomputes the scene graph next time it is accessed. The scene
    * graph is not updated immediately (because the scene graph
    * should not be built until it's actually needed and the user
    * should not have to wait for the scene graph to be built unless
    * it is needed.)
    */
    public void reloadSceneGraph()
    {
        // Only clears the cache; the mesh is loaded again on the next getSceneGraph call.
        m_sceneGraph = null;
    }

    /**
    * Returns the scene graph built from the input mesh resource or null
    * if no such resource. (Builds one if necessary or out of date.)
    */
    public SceneGraph getSceneGraph()
    {
        return getSceneGraph(false);
    }

    /**
    * Returns the scene graph built from the input mesh resource or null
    * if no such resource. (Builds one if necessary or out of
    * date or if the specified forceReload is true.)
    */
    public SceneGraph getSceneGraph(bool forceReload)
    {
        // A failed load leaves m_sceneGraph null, so every later call tries to load again.
        if (m_sceneGraph == null || forceReload)
        {
            // The filename is a Resources path; anything loaded that is not a Mesh leaves the
            // graph unchanged.
            Object o = Resources.Load(m_inputColladaFilename);
            if (o != null)
            {
                Mesh mesh = o as Mesh;
                if (mesh != null)
                {
                    m_sceneGraph = new SceneGraph(mesh);
                }
            }
        }
        return m_sceneGraph;
    }

    /**
    * Returns the IDs of all mesh nodes with ids matching the REF pattern specified by
    * the SceneLayer class
    */
    public List<string> getRefMeshIDs()
    {
        List<string> answer = new List<string>();
        SceneGraph sceneGraph = getSceneGraph();
        if (sceneGraph != null)
        {
            Regex pattern_re = new Regex("^" + REFERENCE_MESH_PREFIX + "[^;]*");
            // Calls getSceneGraph again rather than using the local, which returns the same cached
            // graph.
            foreach (String meshID in getSceneGraph().getMeshIDs())
            {
                if (pattern_re.IsMatch(meshID)) answer.Add(meshID);
            }
        }
        return answer;
    }

    /**
    * Returns a list of all the IDs of the cameras in the specified scene
    */
    public static List<string> getCameraIDs(SceneGraph sceneGraph)
    {
        List<string> answer = new List<string>();
        if (sceneGraph != null)
        {
        }
        return answer;
    }

    /**
    * Returns a list of the IDs of the meshes (planes) in the specified scene graph that
    * are within the view frustum of the camera with the specified ID
    */
    public static List<string> getFrameMeshIDs(SceneGraph sceneGraph, String cameraID)
    {
        List<string> answer = new List<string>();
        if (sceneGraph != null)
        {
        }
        return answer;
    }

    /**
    * Returns a list of all the IDs of the cameras in this scene. Returns an
    * empty list if there are no cameras.
    */
    public List<string> getCameraIDs()
    {
        return getCameraIDs(getSceneGraph());
    }

    /**
    * Returns a list of the IDs of the meshes (planes) in this scene graph that
    * are within the view frustum of the camera with the specified ID
    */
    public List<string> getFrameMeshIDs(String cameraID)
    {
        return getFrameMeshIDs(getSceneGraph(), cameraID);
    }

    /**
    * Asks each location to load its images.
    */
    public void autoLoadImages()
    {
        foreach (SceneLocation sceneLocation in getLocations())
        {
            sceneLocation.autoLoadImages();
        }
    }

    /**
    * Returns a string representation of this object
    */
    public override string ToString()
    {
        // Used in debug output and logs; this is the component ID, not a display name.
        return getID();
    }
}
