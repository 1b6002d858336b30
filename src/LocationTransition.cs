using System;
using System.Xml;
using System.Collections.Generic;
using UnityEngine;

/**
 * Represents a "tab"/transition along the side of the screen which
 * leads to another location/viewpoint.  Once clicked, there is a transition
 * animation to that other location./viewpoint
 */
public class LocationTransition : ProjectComponent {
    public const Icon ICON = null;

    public enum AccelerationType {
        NONE,
        SIMULATED_INERTIA
    };

    public enum HotspotStyle {
        NONE,
        REGION,
        BACK_BUTTON,
        LEFT_BUTTON,
        RIGHT_BUTTON,
        UP_BUTTON,
        DOWN_BUTTON,
        RING,
        AUTO
    };

    /// <summary>
    /// Base duration in milliseconds before scaling by the speed setting.
    /// </summary>
    public const int DEFAULT_TRANSITION_DURATION = 800; // in ms
    public const string ELEMENT_NAME = "LocationTransition";
    private const string ATTR_HOTSPOT_STYLE = "hotspotStyle";
    private const string ATTR_BUTTON_LOCATION = "buttonLocation";
    private const string ATTR_HOTSPOT_REGION = "hotspotRegion";
    // Used to determine where the button gets shown, even if we are in "REGION" style.
    private const string ATTR_HOTSPOT_FOCAL_POINT = "hotspotFocalPoint";
    private const string ATTR_HOTSPOT_FOCAL_RADIUS = "hotspotFocalRadius";
    private const string ATTR_DEST = "destLocation";
    private const string ATTR_ANIM_START_VP = "animStartViewpoint";
    private const string ATTR_ANIM_END_VP = "animEndViewpoint";
    private const string ATTR_ANIM_START_LOC = "animStartLocation";
    private const string ATTR_ANIM_END_LOC = "animEndLocation";
    private const string ATTR_DURATION = "transitionDuration";
    private const string ATTR_INTERP_FUNCTION = "interpFunction";
    private const string ATTR_ANIM_FILENAME = "animationFilename";
    private const string ATTR_ANIM_NODE_NAME = "animationNodeName";
    private const string ATTR_ANIM_START_FRAME = "animationStartFrame";
    private const string ATTR_ANIM_REVERSED = "animationReversed";

    private const string FIELD_PREDICATE = "predicate";
    private const string FIELD_AMBIENT_SOUND_ENTRIES = "ambientSoundEntries";
    private const string FIELD_POSITION_BY_KEYFRAME = "positionByKeyframe";

    /** Hotspot region. */
    private Rectangle4d m_hotspotRegion = Rectangle4d.INVALID;
    private Vector2 m_hotspotFocalPoint;
    private float m_hotspotFocalRadius;
    /** Destination location. */
    private Reference<SceneLocation> m_destLocation;
    /** Destination animate viewpoint to use.*/
    private Reference<AbstractViewpoint> m_animStartViewpoint;
    /** Destination animate viewpoint to use.*/
    private Reference<AbstractViewpoint> m_animEndViewpoint;
    /** Destination animate viewpoint to start with.*/
    private Reference<SceneLocation> m_animStartLocation;
    /** Destination animate viewpoint to end with.*/
    private Reference<SceneLocation> m_animEndLocation;
    /** Transition duration (in ms). */
    private int m_transitionDuration = DEFAULT_TRANSITION_DURATION;
    /** Ambient sounds to use for this transition. */
    private Dictionary<string, AmbientSoundEntry> m_ambientSoundEntries;
    private HotspotStyle m_hotspotStyle;
    private CompassDirection m_buttonLocation;
    /** Animation interpolation function name.*/
    private InterpFunction m_interpFunction = InterpFunction.SINE;
    /** Name of input COLLADA file.*/
    private string m_animationColladaFile;
    /** Name of input COLLADA node name to animate for this transition. */
    private string m_animationNodeName;
    /** COLLADA start frame to display for animation. */
    private int m_animationStartFrame;
    /** Play COLLADA animation backwards. */
    private bool m_animationReversed;
    /** Predicate to test for visibility. */
    private CompoundPredicate m_predicate;
    /** Scene graph, cached. */
    private SceneGraph m_sceneGraph;
    private LocationTransitionAnimation m_transitionAnimation;
    /* Keyframed display positions from the "positionByKeyframe" element. */
    private TransformAnimator m_transformAnimator;

    private HotspotButton m_hotspotButton;

    public LocationTransition() {
    }

    // ------------------------------

    public bool HotspotStyleIsButton(HotspotStyle style)
    {
        return (style != LocationTransition.HotspotStyle.NONE
              && style != LocationTransition.HotspotStyle.REGION);
    }

    public void RemoveButton(HotspotButton button)
    {
        if (m_hotspotButton == button)
        {
            m_hotspotButton = null;
        }
    }

    /// <summary>
    /// Starts far in the past so a transition that was never pinged is not pinging.
    /// </summary>
    private float m_pingTime = -100f;
    private float m_pingResponseTime;
    private float m_pingFadeTime = 0.25f;
    /// <summary>
    /// Alpha reaches 1 after 0.1 s but is not clamped, so with a longer response time it rises
    /// above 1 during attack.
    /// </summary>
    private const float kAttackTime = 0.1f;
    public void StartPing(float responseTime, float fadeTime)
    {
        m_pingTime = Startup.GameTime();
        m_pingResponseTime = responseTime;
        m_pingFadeTime = fadeTime;
    }

    /// <summary>
    /// Pinging lasts responseTime plus fadeTime seconds from StartPing.
    /// </summary>
    public bool isPinging()
    {
        float pingInterval = Startup.GameTime() - m_pingTime;
        return pingInterval < m_pingResponseTime + m_pingFadeTime;
    }

    public void UpdatePing(RectTransform parentRect, awt_BufferedImage buttonImage,
        Vector2 center, double maxAlpha, double maxScale,
        double rotation)
    {
        // Example: response 0.5, fade 0.25, interval 0.6 gives alpha 1 - 0.1/0.25 = 0.6 and scale
        // 1.2.
        float pingInterval = Startup.GameTime() - m_pingTime; // compute change within period

        // Outside the ping window both stay 0, so the button is set fully transparent and
        // zero-sized.
        float alpha = 0;
        float scale = 0;
        if (pingInterval < m_pingResponseTime)
        {   // attack
            alpha = pingInterval / kAttackTime;
            scale = pingInterval / m_pingResponseTime;
        }
        else if (pingInterval < m_pingResponseTime + m_pingFadeTime)
        {   // fadeout
            alpha = 1.0f - (pingInterval - m_pingResponseTime) / m_pingFadeTime;
            // Scale keeps growing past 1 through the fade because it divides by the response time
            // only.
            scale = pingInterval / m_pingResponseTime;
        }

        Sprite sprite = buttonImage.GetSprite();
        if (m_hotspotButton == null)
        {
            // Get may return null, which the check below guards against.
            m_hotspotButton = HotspotButton.Get(getID(), this, parentRect);
        }

        if (null != m_hotspotButton)
            m_hotspotButton.Set(sprite, center, (float)maxAlpha * alpha, (float)maxScale * scale, rotation);
    }

    public void DisplayButton(RectTransform parentRect, awt_BufferedImage buttonImage,
        Vector2 center, double alpha, double scale, double rotation)
    {
        // With no parent the button is neither created nor updated.
        if (parentRect == null)
        {
            return;
        }
        Sprite sprite = buttonImage.GetSprite();
        if (m_hotspotButton == null)
        {
            m_hotspotButton = HotspotButton.Get(getID(), this, parentRect);
        }
        m_hotspotButton.Set(sprite, center, alpha, scale, rotation);
    }

    public void DisplayRegion()
    {
    }

    /// <summary>
    /// Hide the button.
    /// </summary>
    public void Hide()
    {
        // Release is given this transition, and the field stays set until RemoveButton clears it.
        if (m_hotspotButton != null)
        {
            m_hotspotButton.Release(this);
        }
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool worked = base._ImportAttributes(attributes);
        worked &= GetAttribute(attributes, ATTR_HOTSPOT_STYLE, out m_hotspotStyle);
        worked &= GetAttribute(attributes, ATTR_BUTTON_LOCATION, out m_buttonLocation);
        worked &= GetAttribute(attributes, ATTR_HOTSPOT_REGION, out m_hotspotRegion);
        if (!GetAttribute(attributes, ATTR_HOTSPOT_FOCAL_POINT, out m_hotspotFocalPoint))
        {
            m_hotspotFocalPoint = new Vector2(0.5f, 0.5f);
        }
        // A missing radius leaves 0, which disables the focal circle in getHotspotHighlightRegion.
        GetAttribute(attributes, ATTR_HOTSPOT_FOCAL_RADIUS, out m_hotspotFocalRadius);
        worked &= GetAttribute(attributes, ATTR_DEST, this, out m_destLocation);
        GetAttribute(attributes, ATTR_ANIM_START_VP, this, out m_animStartViewpoint);
        GetAttribute(attributes, ATTR_ANIM_END_VP, this, out m_animEndViewpoint);
        GetAttribute(attributes, ATTR_ANIM_START_LOC, this, out m_animStartLocation);
        GetAttribute(attributes, ATTR_ANIM_END_LOC, this, out m_animEndLocation);
        worked &= GetAttribute(attributes, ATTR_DURATION, out m_transitionDuration);
        worked &= GetAttribute(attributes, ATTR_INTERP_FUNCTION, out m_interpFunction);
        GetAttribute(attributes, ATTR_ANIM_FILENAME, out m_animationColladaFile);
        GetAttribute(attributes, ATTR_ANIM_NODE_NAME, out m_animationNodeName);
        worked &= GetAttribute(attributes, ATTR_ANIM_START_FRAME, out m_animationStartFrame);
        worked &= GetAttribute(attributes, ATTR_ANIM_REVERSED, out m_animationReversed);
        return worked;
    }

    // ----------------------------------------------------
    /**
     * Imports tags from XML.
     *
     * @param reader
     *            the reader to pull data from.
     * @return true if load succeeds.
     */
    public override bool _Import(XmlTextReader reader) {
        bool worked = base._Import(reader);
        if (worked) {
            return true;
        }
        if (reader.NodeType != XmlNodeType.Element) {
            Debug.Log("Unexpected element - " + reader.NodeType + " : "
                    + reader.Name);
            return false;
        }
        switch (reader.Name) {
            case FIELD_PREDICATE:
                List<CompoundPredicate> predicates = ComponentList<CompoundPredicate>.Import(reader);
                if (predicates.Count > 0) {
                    setPredicate(predicates[0]);
                }
                worked = true;
                break;
            case FIELD_AMBIENT_SOUND_ENTRIES:
                m_ambientSoundEntries = new Dictionary<string, AmbientSoundEntry>();
                List<AmbientSoundEntry> ambientSoundEntries = ComponentList<AmbientSoundEntry>.Import(reader);
                foreach (AmbientSoundEntry entry in ambientSoundEntries) {
                    addAmbientSoundEntry(entry);
                }
                worked = true;
                break;
            case FIELD_POSITION_BY_KEYFRAME:
                XmlMap<double, UnityEngine.Vector3>[] keyframeValues = ComponentArray<XmlMap<double, Vector3>>.Import(reader);
                if (keyframeValues.Length > 0) {
                    m_transformAnimator = new Vector3dAnimator(keyframeValues[0].getDictionary(), false);
                }
                worked = true;
                break;
        }
        return worked;
    }

    // ----------------------------------------------------
    /**
     * Returns the nice name of this element type.
     *
     * @return the element type name.
     */
    public override string Type()
    {
        return ELEMENT_NAME;
    }

    /**
     * Gets the hotspot region (of the style 'HotspotStyle.REGION').
     *
     * @return the hotspot region
     */
    public Rectangle4d getHotspotRegion()
    {
        switch (getHotspotStyle())
        {
            case HotspotStyle.BACK_BUTTON:
            case HotspotStyle.LEFT_BUTTON:
            case HotspotStyle.RIGHT_BUTTON:
            case HotspotStyle.UP_BUTTON:
            case HotspotStyle.DOWN_BUTTON:
                // Arrow and back buttons get a fixed 40-pixel square scaled to card units,
                // anchored at the region origin.
                return new Rectangle4d(m_hotspotRegion.getX(), m_hotspotRegion.getY(),
                        40f / PatchworkProject.CARD_SIZE, 40f / PatchworkProject.CARD_SIZE);
            default:
                return m_hotspotRegion;
        }
    }

    /// <summary>
    /// Square around the region centre with radius half the smaller side; with a focal radius it
    /// moves to the focal point.
    /// </summary>
    public Rectangle4d getHotspotHighlightRegion()
    {
        // Compute radius
        float radius = Mathf.Min((float)m_hotspotRegion.getWidth(), (float)m_hotspotRegion.getHeight()) / 2.0f;
        float x = (float)m_hotspotRegion.getXCenter();
        float y = (float)m_hotspotRegion.getYCenter();
        // focal circle
        if (m_hotspotFocalRadius > 0)
        {
            // Example: a 0.2 x 0.4 region gives radius 0.1; focal radius 0.5 keeps it at 0.1, 1.0
            // doubles it.
            radius *= m_hotspotFocalRadius * 2.0f;
            // Compute x, y in screen coordinates
            Vector2 focalLoc = m_hotspotRegion.fromProportional(m_hotspotFocalPoint);
            x = focalLoc.x;
            y = focalLoc.y;
        }
        return new Rectangle4d(x - radius, y - radius, 2.0f * radius, 2.0f * radius);
    }

    public Vector2 getHotspotFocalPoint()
    {
        return m_hotspotFocalPoint;
    }

    public float getHotspotFocalRadius()
    {
        return m_hotspotFocalRadius;
    }

    /**
     * Gets the destination location.
     *
     * @return the destination location
     */
    public SceneLocation getDestLocation()
    {
        return m_destLocation.resolve();
    }

    /**
     * Destination animate viewpoint to use.
     *
     * @return the animate viewpoint
     */
    public AbstractViewpoint getAnimStartViewpoint()
    {
        return m_animStartViewpoint.resolve();
    }

    /**
     * Destination animate viewpoint to use.
     *
     * @return the animate viewpoint
     */
    public AbstractViewpoint getAnimEndViewpoint()
    {
        return m_animEndViewpoint.resolve();
    }


    public SceneLocation getAnimStartLocation()
    {
        return m_animStartLocation.resolve();
    }

    public SceneLocation getAnimEndLocation()
    {
        return m_animEndLocation.resolve();
    }

    /**
     * Gets the origin location.
     *
     * @return the origin location
     */
    public SceneLocation getOriginLocation()
    {
		return getAncestorByType<SceneLocation>();
    }

    public HotspotStyle getHotspotStyle()
    {
        return m_hotspotStyle;
    }

    public bool IsButtonHotspot()
    {
        return (m_hotspotStyle != LocationTransition.HotspotStyle.NONE
            && m_hotspotStyle != LocationTransition.HotspotStyle.RING
            && m_hotspotStyle != LocationTransition.HotspotStyle.REGION);
    }

    public CompassDirection getButtonLocation()
    {
        return m_buttonLocation;
    }

    /**
     * Transition duration (in ms).
     *
     * @return the transition duration
     */
    public int getTransitionDuration() {
        // Scale according to user preferences
        return (int) (100.0f * m_transitionDuration / Settings.GetTransitionSpeed());
    }

    /**
     * Gets the interpolation function.
     *
     * @return the interpolation function
     */
    public InterpFunction getInterpFunction() {
        return m_interpFunction;
    }

    /**
     * Builds the location transition animation;
     *
     * @return the location transition animation
     */
    public LocationTransitionAnimation getTransitionAnimation() {
        // Built once on first request; later changes to settings or references are not picked up.
        if (m_transitionAnimation == null) {
            updateTransitionAnimation();
        }
        return m_transitionAnimation;
    }
    /**
     * Gets the ambient sound entry map.
     *
     * @return the ambient sound entry map
     */
    public Dictionary<string, AmbientSoundEntry> getAmbientSoundEntryMap() {
        return m_ambientSoundEntries;
    }


    /**
     * Gets the input COLLADA file.
     *
     * @return the string version of the filename
     */
    public string getInputFilename() {
        return m_animationColladaFile;
    }

    /**
     * Gets the name of the input COLLADA node to display for animation.
     *
     * @return the animation node name
     */
    public string getAnimationNodeName() {
        return m_animationNodeName;
    }

    /**
     * true if play COLLADA animation backwards.
     *
     * @return the bool
     */
    public bool isAnimationReversed() {
        return m_animationReversed;
    }

    /**
     * Gets the frame to start COLLADA animation at.
     *
     * @return an int representing the frame
     */
    public int getAnimationStartFrame() {
        return m_animationStartFrame;
    }

    public CompoundPredicate getPredicate()
    {
        return m_predicate;
    }

    private void setPredicate(CompoundPredicate predicate)
    {
        m_predicate = predicate;
        if (m_predicate != null)
            registerChild(m_predicate);
    }

    private void addAmbientSoundEntry(AmbientSoundEntry entry) {
        string layer = entry.getLayerID();
        if (layer == null) {
            return;
        }
        m_ambientSoundEntries[entry.getLayerID()] = entry;
        registerChild(entry);
    }

    /**
     * Gets the input file.
     *
     * @return the input file
     */
    private string getInputFile() {
        if (m_animationColladaFile != null) {
            return m_animationColladaFile;
        }
        Scene scene = getAncestorByType<Scene>();
        return scene != null ? scene.getInputFile() : null;
    }

    /**
     * Gets the scene graph for this location.
     *
     * @return the scene graph
     */
    private SceneGraph getSceneGraph() {
        string sceneFile = getInputFile();
        Scene scene = getAncestorByType<Scene>();
        // Without any input file the scene's own graph is used; otherwise the cached field is
        // returned.
        if (sceneFile == null) {
            return scene.getSceneGraph();
        }
        return m_sceneGraph;
    }

    private void updateTransitionAnimation()
    {
        if (m_transitionAnimation == null)
            m_transitionAnimation = new LocationTransitionAnimation(getID());

        SceneLocation animStartLocation = getAnimStartLocation();
        SceneLocation animEndLocation = getAnimEndLocation();
        // Defaults are the enclosing location and the destination; explicit animation locations
        // override them.
        SceneLocation fromLocation = getAncestorByType<SceneLocation>();  // defaults
        if (animStartLocation != null) { // fromLoc (distant) overrides default loc
            fromLocation = animStartLocation;
        }
        SceneLocation toLocation = getDestLocation(); // defaults
        if (animEndLocation != null) { // toLoc (distant) overrides default destination
            toLocation = animEndLocation;
        }
        // but if animStart/End locations are not in this location/node, then we need to take them from the right props in the current node.
        if (fromLocation != null && toLocation != null){
            Scene fromScene = fromLocation.getParentComponent<Scene>();
            Scene toScene = toLocation.getParentComponent<Scene>();
            // When the ends lie in different scenes, one end is swapped for the location whose
            // background is the other end.
            if (!ReferenceEquals(fromScene, toScene))
            {
                // A back button replaces the start with its counterpart in the destination scene;
                // other styles replace the end with its counterpart in the origin scene.
                if (m_hotspotStyle == LocationTransition.HotspotStyle.BACK_BUTTON)
                {
                    SceneLocation equivalentInLocation = null;
                    // The first match wins; with no match the location stays unchanged.
                    foreach (SceneLocation candidate in toScene.getLocations())
                    {
                        if (fromLocation.Equals(candidate.getBackgroundLocation()))
                        {
                            equivalentInLocation = candidate;
                            break;
                        }
                    }
                    if (equivalentInLocation != null)
                        fromLocation = equivalentInLocation;
                }
                else
                {
                    SceneLocation equivalentInLocation = null;
                    foreach (SceneLocation candidate in fromScene.getLocations())
                    {
                        if (toLocation.Equals(candidate.getBackgroundLocation()))
                        {
                            equivalentInLocation = candidate;
                            break;
                        }
                    }
                    if (equivalentInLocation != null)
                        toLocation = equivalentInLocation;
                }
            }
        }

        m_transitionAnimation.setPositionKeyframes(m_transformAnimator);
        m_transitionAnimation.setStartKeyframe(m_animationStartFrame);
        m_transitionAnimation.setReverseKeyframes(m_animationReversed);
        m_transitionAnimation.setFromLocation(fromLocation);
        m_transitionAnimation.setToLocation(toLocation);
        m_transitionAnimation.setFromViewpoint(m_animStartViewpoint.resolve());
        m_transitionAnimation.setToViewpoint(m_animEndViewpoint.resolve());
        m_transitionAnimation.setInterpFunction(m_interpFunction);

        // Duration - Take length of animation if present, else take supplied duration.
        if (m_transformAnimator != null)
            m_transitionAnimation.setDurationInMillis((int)(m_transformAnimator.getLastKeyframe() * 1000.0));
        else
            m_transitionAnimation.setDurationInMillis(getTransitionDuration());
    }

    private void OnDestroy()
    {
        if (m_hotspotButton != null)
        {
            m_hotspotButton.Release(this);
        }
    }
}
