using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;
using Matrix4x4 = UnityEngine.Matrix4x4;

/// <summary>
/// Abstract base class for script objects which populates the simple utility methods and fields.
/// </summary>
public abstract class AbstractScriptObject : ScriptObject, PredicateEvaluator
{
    // utility methods
    public abstract Dictionary<string, System.Type> getVariableTypes();
    public abstract void reset(Card card);
    public abstract void update(GridViewerPanel panel);

    // data members
    private Dictionary<string, ProjectComponent> m_variableTable = new Dictionary<string, ProjectComponent>();
    private Script m_script;
    private Dictionary<SceneLocationLayer, List<LocationLayerGraphic>> m_locationLayerGraphics =
        new Dictionary<SceneLocationLayer, List<LocationLayerGraphic>>();
    private HashSet<SceneLocationLayer> m_changedLocationLayers = new HashSet<SceneLocationLayer>();
    private bool m_changedStateContainers;
    private bool m_showNotImplemented = true;

    protected AbstractScriptObject() {}

    // api
    public ProjectComponent getVariableValue(string variableName)
    {
        ProjectComponent value;
        m_variableTable.TryGetValue(variableName, out value);

        return value;
    }

    /// <summary>
    /// False if any declared variable is unbound, bound to null, or bound to a value that is not
    /// assignable to its declared type.
    /// </summary>
    public bool variablesAreSatisfied()
    {
        Dictionary<string, System.Type> varTypes = getVariableTypes();
        foreach (string varName in varTypes.Keys)
        {
            ProjectComponent varValue;
            m_variableTable.TryGetValue(varName, out varValue);
            if (varValue == null)
            {
                return false;
            }
            System.Type type;
            varTypes.TryGetValue(varName, out type);
            // The type comes from the same dictionary whose keys are being iterated, so the lookup
            // always succeeds.
            if (!type.IsAssignableFrom(varValue.GetType()))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Gets the current card.
    /// </summary>
    /// <returns>The current card.</returns>
    public Card getCard()
    {
        // Requires initialize to have run first, since m_script is null until then.
        return m_script.getAncestorByType<Card>();
    }

    /// <summary>
    /// Gets the CardViewer associated with the given GridViewerPanel.
    /// </summary>
    /// <returns>The CardViewer.</returns>
    /// <param name="gridViewer">Grid viewer.</param>
    public CardViewer getCardViewer(GridViewerPanel gridViewer)
    {
        return gridViewer.getCardViewer(getCard());
    }

    /// <summary>
    /// Gets the CardViewer associated with the given GridViewerPanel and ProjectComponent.
    /// </summary>
    /// <returns>The CardViewer.</returns>
    /// <param name="gridViewer">Grid viewer.</param>
    public CardViewer getCardViewer(GridViewerPanel gridViewer, ProjectComponent descendant)
    {
        return gridViewer.getCardViewer(descendant.getAncestorByType<Card>());
    }

    /// <summary>
    /// Determines whether the given state is active.
    /// </summary>
    /// <returns><c>true</c> if the given state is active.</returns>
    /// <param name="state">State.</param>
    public bool isStateActive(GridViewerPanel gridViewer, SceneLayerState state)
    {
        // A state that is not inside any container counts as inactive instead of throwing.
        StateContainer container = state.getAncestorByType<StateContainer>();
        if (container == null)
        {
            return false;
        }
        CardViewer cardViewer = getCardViewer(gridViewer, state);
        return state.Equals(cardViewer.getCurrentState(container));
    }

    /// <summary>
    /// Initializes this instance with the specified Script and variableValues.
    /// </summary>
    /// <param name="script">Script this object is the runtime implementation for.</param>
    /// <param name="variableValues">Variable values.</param>
    public virtual void initialize(Script script, Dictionary<string, ProjectComponent> variableValues)
    {
        m_script = script;
        // Copies the table, so later changes to the caller's dictionary do not reach this object.
        m_variableTable = new Dictionary<string, ProjectComponent>(variableValues);
    }

    /// <summary>
    /// Gets the changed location layers of a particular scene.
    /// </summary>
    /// <returns>The changed location layers.</returns>
    /// <param name="scene">Scene.</param>
    public HashSet<SceneLocationLayer> getChangedLocationLayers(Scene scene)
    {
        // Reading has a side effect: the returned layers are removed from the pending set, so a
        // second call for the same scene returns nothing new.
        HashSet<SceneLocationLayer> layers = new HashSet<SceneLocationLayer>();
        foreach (SceneLocationLayer layer in m_changedLocationLayers)
        {
            if (scene.Equals(layer.getAncestorByType<Scene>()))
            {
                layers.Add(layer);
            }
        }
        // Removal is done in a second pass because the set cannot be changed while it is being
        // enumerated.
        foreach (SceneLocationLayer layer in layers)
        {
            m_changedLocationLayers.Remove(layer);
        }
        return layers;
    }

    /// <summary>
    /// Gets a value indicating whether the script changed the layout of card/deck state containers.
    /// </summary>
    /// <value><c>true</c> if changed state containers; otherwise, <c>false</c>.</value>
    public bool getChangedStateContainers()
    {
        // Read-and-clear: each change is reported only once.
        bool changed = m_changedStateContainers;
        m_changedStateContainers = false;
        return changed;
    }

    /// <summary>
    /// Gets the graphics for a particular SceneLocationLayer.
    /// </summary>
    /// <returns>The graphics.</returns>
    /// <param name="locLayer">Loc layer.</param>
    public List<LocationLayerGraphic> getGraphics(SceneLocationLayer locLayer)
    {
        List<LocationLayerGraphic> result;
        m_locationLayerGraphics.TryGetValue(locLayer, out result);
        if (result == null)
        {
            // A shared empty list is returned to avoid allocating; callers must not add to it, or
            // every later lookup would see those items.
            return s_empty;
        }
        return result;
    }

    public CheapSortedList getKeyframeMap(MotionKeyframes keyframes, int channel)
    {
        return CheapSortedList.empty;
    }

    public Vector3 getKeyframesShapeOrigin(MotionKeyframes motionKeyframes)
    {
        return Vector3.zero;
    }

    public Vector3 getKeyframesBaseScale(MotionKeyframes motionKeyframes)
    {
        return new Vector3(1, 1, 1);
    }

    public Rectangle4d getKeyframesCutoutBounds(MotionKeyframes motionKeyframes)
    {
        return new Rectangle4d(0d, 0d, 1f, 1f);
    }

    public LocationLayerGraphic chooseConditionalGraphic(ConditionalGraphic conditionalGraphic, List<LocationLayerGraphic> graphics)
    {
        return CollectionUtils.first(graphics);
    }

    // PredicateEvaluator

    public virtual bool isSatisfied(Predicate predicate)
    {
        return false;
    }

    // ScriptObject - boiler plate implementations are all false and empty

    public virtual bool isAnimated(ScriptedGraphic graphic)
    {
        return false;
    }

    public virtual bool isEmpty(ScriptedGraphic graphic)
    {
        return true;
    }

    public virtual int getDurationInMillis(ScriptedGraphic graphic)
    {
        return 0;
    }

    public LocationLayerGraphic.CachePolicy getCachePolicy(ScriptedGraphic graphic)
    {
        return LocationLayerGraphic.CachePolicy.NO_CACHE;
    }

    public virtual bool isDynamic(ScriptedGraphic graphic)
    {
        return false;
    }

    public virtual bool isGraphicChanged(ScriptedGraphic graphic)
    {
        return false;
    }

    // protected methods
    protected void graphicsDelivered()
    {
    }

    protected void addChangedLocationLayer(SceneLocationLayer layer)
    {
        m_changedLocationLayers.Add(layer);
    }

    protected void addChangedLocationLayers(HashSet<SceneLocationLayer> layers)
    {
        m_changedLocationLayers.UnionWith(layers);
    }

    /// <summary>
    /// Only a single flag is kept, so the container argument is not recorded.
    /// </summary>
    protected void addChangedStateContainer(StateContainer container)
    {
        m_changedStateContainers = true;
    }

    public virtual List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale, GridCoords gridCoords, Matrix4x4 mat)
    {
        // Logs only on the first call for each instance so the per-frame log is not flooded.
        if (m_showNotImplemented)
        {
            UnityEngine.Debug.Log("AbstractScriptObject.GetGraphicsImpl not implemented");
            m_showNotImplemented = false;
        }
        return ActiveGraphicImage.GetList();
    }

    private static List<LocationLayerGraphic> s_empty = new List<LocationLayerGraphic>();
}
