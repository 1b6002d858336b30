/*
 * Displays one card and keeps its runtime view in step with the card's data. It holds the current
 * target (a location, a transition or a single graphic), the current state of each state
 * container, the active graphics of each location layer, and reference counts of card links per
 * direction. It pushes all of this into a CardViewerPanel and into one or more
 * CardViewerRenderers. State changes and script updates recompute the enabled graphics, which are
 * activated or deactivated across every renderer, and the simulation clock listener advances the
 * running animations on each tick. When an animation stops, the animation listener calls back into
 * animationComplete, which settles a finished transition on its destination. The constructor must
 * run first, and prepareForDisplay then builds the graphics, sets the starting target and resets
 * the states.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CardViewer
{
    /// <summary>
    /// Options are kept in m_enabledOptions by setOptionEnabled. Every option is passed to the
    /// primary renderer, and only the hotspot, slide, stack and join options are also forwarded to
    /// the panel.
    /// </summary>
    public enum Option
    {
        SHOW_HOTSPOTS,
        SHOW_REFS,
        SHOW_MARGINS,
        SHOW_BOUNDARIES,
        SHOW_STACK_INDICATORS,
        SHOW_JOIN_INDICATORS,
        SHOW_SLIDE_INDICATORS,
        ENABLE_BOUNCE
    }

    /// <summary>
    /// Height limit passed to the CardShadow that getShadow creates the first time it is asked for
    /// one.
    /// </summary>
    public const int MAX_SHADOW_HEIGHT = 6;

    private static Logger LOGGER = Logger.getLogger(typeof(CardViewer));

    /// <summary>
    /// Static, so every CardViewer instance shares this one set. updateScripts clears it, fills it
    /// and hands it straight to updateCurrentGraphics, so its contents only mean something during a
    /// single updateScripts call. It holds at most 50 entries.
    /// </summary>
    private static FixedCapacityHashSet<SceneLocationLayer> s_changedLocationLayers
            = new FixedCapacityHashSet<SceneLocationLayer>(50);

    /// <summary>
    /// Shared empty result that getCurrentCardLinks returns when there is no current location, so
    /// callers receive the same instance every time. Inside LinkedLocationRenderer, that class's
    /// own s_empty list of textures hides this field.
    /// </summary>
    private static List<CardLink> s_empty = new List<CardLink>();

    private GridViewerPanel m_gridViewerPanel;
    private Card m_card;
    private CardViewerPanel m_panel;

    /// <summary>
    /// Draws this card's own view. The constructor also stores it first in m_renderers, so it
    /// receives every graphic activation and deactivation.
    /// </summary>
    private CardViewerRenderer m_primaryRenderer;
    /// <summary>
    /// Holds the primary renderer plus one renderer for each LinkedGraphic that has a target
    /// location. activateGraphic and deactivateGraphic update every entry, so linked views show the
    /// same active graphics.
    /// </summary>
    private List<CardViewerRenderer> m_renderers;
    /// <summary>
    /// One listener instance is attached to the selected graphic, to the transition animation and
    /// to each animated graphic. Every stop it reports therefore goes through animationComplete.
    /// </summary>
    private AnimationListener m_animationListener;
    /// <summary>
    /// Registered on each under-captured card, so a state or location change in such a card makes
    /// this viewer recompute m_hasUnsealedHoles.
    /// </summary>
    private CardViewerListener m_underCardListener;
    /// <summary>
    /// Added to the simulation clock in the constructor and removed again in CleanUp.
    /// </summary>
    private SimulationClockListener m_clockListener;
    private CardShadow m_shadow;
    /// <summary>
    /// Set by prepareForDisplay and also by setTarget. Once either has run, prepareForDisplay does
    /// nothing more.
    /// </summary>
    private bool m_initialized;

    /// <summary>
    /// Forwards animation callbacks to the owning viewer, because the viewer itself does not
    /// implement AnimationListener.
    /// </summary>
    private class _AnimationListener : AnimationListener
    {
        public _AnimationListener(CardViewer owner)
        {
            m_owner = owner;
        }

        /// <summary>
        /// Only transition animations take part. Each progress step moves the primary renderer's
        /// camera to the viewpoint the animation reports, so the view glides between locations.
        /// Other animations are ignored here.
        /// </summary>
        public void elapsedFractionChanged
            (_Animation animation, float elapsedFraction)
        {
            LocationTransitionAnimation transitionAnimation =
                animation as LocationTransitionAnimation;
            if (transitionAnimation != null)
            {
                Viewpoint transitionViewpoint = transitionAnimation.getViewPoint();
                m_owner.m_primaryRenderer.setCurrentViewpoint(
                    transitionViewpoint.getCamera(), transitionViewpoint.getViewport());
            }
        }

        /// <summary>
        /// The debug message records the clock tick at which the stop happened. The real work is
        /// done in animationComplete.
        /// </summary>
        public void animationStopped(_Animation animation)
        {
            if (LOGGER.isDebugEnabled())
            {
                LOGGER.debug("Completing animation " + animation + " at: "
                             + m_owner.m_gridViewerPanel.getSimulationClock().getElapsedTicks());
            }

            m_owner.animationComplete(animation);
        }

        public void animationStarted(_Animation animation)
        { }

        private CardViewer m_owner;
    }

    /// <summary>
    /// Attached to under-captured cards. Only state and location changes matter here, since either
    /// can change the result of updateHoleGraphics. That method scans the owner's own current
    /// graphics.
    /// </summary>
    private class _CardViewerListener : CardViewerListener
    {
        private CardViewer m_owner;

        public _CardViewerListener(CardViewer owner)
        {
            m_owner = owner;
        }

        public void targetChanged(CardViewer source)
        { }

        public void stateChanged(CardViewer source)
        {
            m_owner.updateHoleGraphics();
        }

        public void locationChanged(CardViewer source)
        {
            m_owner.updateHoleGraphics();
        }

        public void infoChanged(CardViewer source)
        { }

        public void linksChanged(CardViewer source)
        { }

        public void audioFocusCaptured(CardViewer source)
        { }

        public void soundtrackAnimationStarted(CardViewer source, LocationLayerGraphic animation)
        { }
    }

    /// <summary>
    /// Drives every time-based element of the viewer from the shared simulation clock.
    /// </summary>
    private class _SimulationClockListener : SimulationClockListener
    {
        private CardViewer m_owner;

        public _SimulationClockListener(CardViewer owner)
        {
            m_owner = owner;
        }

        /// <summary>
        /// On each tick the elapsed ticks and milliseconds go to the selected graphic, to the
        /// transition animation and to every animated graphic, in that order.
        /// </summary>
        public void tick(int elapsedTicks, long elapsedMillis)
        {
            if (m_owner.m_selectedActiveGraphic != null)
            {
                m_owner.m_selectedActiveGraphic.setElapsedTicks(elapsedTicks, elapsedMillis);
            }
            if (m_owner.m_transitionAnimation != null)
            {
                m_owner.m_transitionAnimation.setElapsedTicks(elapsedTicks, elapsedMillis);
            }
            if (m_owner.m_animatedGraphicsBySceneLayer.Count > 0)
            {
                // make a copy because this method may modify m_animatedGraphicsBySceneLayer (indirectly)
                List<ActiveGraphic> animatedGraphics = new List<ActiveGraphic>();
                foreach (SceneLayer layer in m_owner.m_animatedGraphicsBySceneLayer.Keys)
                {
                    foreach (ActiveGraphic activeGraphic in m_owner.m_animatedGraphicsBySceneLayer[layer])
                    {
                        animatedGraphics.Add(activeGraphic);
                    }
                }

                foreach (ActiveGraphic animatedGraphic in animatedGraphics)
                {
                    animatedGraphic.setElapsedTicks(elapsedTicks, elapsedMillis);
                }
            }
        }
    }

    // -------------------------------------------------------------------------

    public CardViewer(Card card, Vector2 size, GridViewerPanel gridViewerPanel)
    {
        m_card = card;
        m_gridViewerPanel = gridViewerPanel;

        // Every collection is created before anything else runs. m_projectComponentsByType is
        // filled a few lines below.
        m_projectComponentsByType = new Dictionary<Type, List<ProjectComponent>>();
        m_enabledOptions = new HashSet<CardViewer.Option>();
        m_listeners = new List<CardViewerListener>();
        m_states = new Dictionary<StateContainer, SceneLayerState>();
        m_underCapturedCards = new List<CardViewer>();
        m_overCapturedCards = new List<CardViewer>();
        m_animatedGraphicsBySceneLayer = new Dictionary<SceneLayer, List<ActiveGraphic>>();
        m_dynamicGraphicsBySceneLayer = new Dictionary<SceneLayer, List<ActiveGraphic>>();
        m_activeGraphicByGUID = new Dictionary<string, ActiveGraphic>();
        m_currentGraphicsByLocationLayer = new Dictionary<SceneLocationLayer, List<LocationLayerGraphic>>();
        m_locationTransitions = new List<LocationTransition>();

        // The primary renderer is always the first entry of m_renderers, and linked renderers are
        // appended after it.
        m_primaryRenderer = new CardViewerRenderer(size, card);
        m_renderers = new List<CardViewerRenderer>();
        m_renderers.Add(m_primaryRenderer);
        // The card reports coordinates (0, 0) until setDisplayedGridCoords is first called.
        m_displayedGridCoords = new GridCoords(0, 0);
        m_activeCardLinks = new HashSet<CardLink>();
        m_activeLinkCountByDir = new Dictionary<Grid.Direction, int>();
        m_enabledCardLinks = new HashSet<CardLink>();
        m_enabledLinkCountByDir = new Dictionary<Grid.Direction, int>();
        // Seeding every direction with 0 means the count lookups in addActiveLink and the remove
        // methods always find their key.
        foreach (Grid.Direction dir in Grid.Directions())
        {
            m_activeLinkCountByDir[dir] = 0;
            m_enabledLinkCountByDir[dir] = 0;
        }

        // The map is filled only here, keyed by component type. It serves as the cache for
        // getCardDescendantsByType, for the HoleGraphic lookup in resetStates and for the
        // LinkedGraphic loop below, so components added to the card later are not seen.
        m_projectComponentsByType.Clear();
        m_card.getDescendantsByType(m_projectComponentsByType);

        // The same clock is handed to the panel and receives the clock listener, so the panel and
        // the viewer advance together.
        var simulationClock = gridViewerPanel.getSimulationClock();
        m_panel = CardViewerPanel.Create(m_gridViewerPanel, card.getID(),
            this, simulationClock, size);
        m_animationListener = new _AnimationListener(this);
        m_underCardListener = new _CardViewerListener(this);
        m_clockListener = new _SimulationClockListener(this);
        simulationClock.addListener(m_clockListener);

        // Each LinkedGraphic with a target location gets a renderer bound to the card that owns
        // that location. The graphic is told to use that renderer, and the renderer is added to
        // m_renderers so it shares the active graphics.
        if (m_projectComponentsByType.ContainsKey(typeof(LinkedGraphic)))
        {
            foreach (ProjectComponent component in m_projectComponentsByType[typeof(LinkedGraphic)])
            {
                LinkedGraphic linkedGraphic = (LinkedGraphic)component;
                SceneLocation targetLocation = linkedGraphic.getTargetLocation();
                // Linked graphics without a target location get no renderer at all.
                if (targetLocation != null)
                {
                    Card targetCard = targetLocation.getAncestorByType<Card>();
                    LinkedLocationRenderer linkedLocationRenderer =
                        new LinkedLocationRenderer(size, targetCard);
                    m_renderers.Add(linkedLocationRenderer.getRenderer());
                    linkedGraphic.setSceneLocationRenderer(linkedLocationRenderer);
                }
            }
        }
    }

    // -------------------------------------------------------------------------
    // public methods

    public void prepareForDisplay()
    {
        // The guard makes repeated calls harmless. The order matters: graphics for all layers are
        // built first, then the starting location is targeted, then resetStates applies the
        // initial states and refreshes the display.
        if (!m_initialized)
        {
            // Null means no filter, so every scene layer of every scene is processed.
            updateCurrentGraphicsForSceneLayers(null);
            setTarget(getCard().getStartingLocation());
            resetStates();
            this.m_initialized = true;
        }
    }

    public Card getCard()
    {
        return m_card;
    }

    public GridViewerPanel getGridViewerPanel()
    {
        return m_gridViewerPanel;
    }

    /// <summary>
    /// Returns null for any container that has never received a non-null state, including
    /// containers that have no states at all, because resetStates skips those.
    /// </summary>
    public SceneLayerState getCurrentState(StateContainer container)
    {
        SceneLayerState state;
        if (m_states.TryGetValue(container, out state))
        {
            return state;
        }
        return null;
    }

    /// <summary>
    /// Layer keys are removed once their list empties, so a missing key and an empty list both mean
    /// that nothing is still animating in that layer.
    /// </summary>
    public bool allAnimationsComplete(SceneLayer layer)
    {
        List<ActiveGraphic> graphics = null;
        m_animatedGraphicsBySceneLayer.TryGetValue(layer, out graphics);
        return graphics == null || graphics.Count == 0;
    }

    public bool isInteractionEnabled()
    {
        // Interaction is blocked for the whole length of a location transition.
        if (isInTransition())
        {
            return false;
        }

        // Fast path: with no animated graphics anywhere, nothing can block interaction.
        if (m_animatedGraphicsBySceneLayer.Count == 0)
        {
            return true;
        }

        // Only layers the primary renderer shows are checked, so animations in hidden layers never
        // block input.
        foreach (SceneLayer layer in m_primaryRenderer.getVisibleSceneLayers())
        {
            List<ActiveGraphic> animatedGraphicsInLayer;
            m_animatedGraphicsBySceneLayer.TryGetValue(layer, out animatedGraphicsInLayer);

            if (animatedGraphicsInLayer != null)
            {
                foreach (ActiveGraphic activeGraphic in animatedGraphicsInLayer)
                {
                    // A graphic blocks input only if it has a positive duration and does not allow
                    // interaction while animating. For example, a 0 ms graphic, or a 500 ms
                    // graphic marked interactive, leaves input enabled.
                    if (activeGraphic.getDurationInMillis() > 0
                        && !activeGraphic.getGraphic().isInteractiveWhenAnimating())
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    public bool isDisplayChanging()
    {
        // A key is present in either map only while its list holds at least one graphic, so the
        // presence of a key is enough to prove change.
        foreach (SceneLayer layer in m_primaryRenderer.getVisibleSceneLayers())
        {
            if (m_animatedGraphicsBySceneLayer.ContainsKey(layer)
                || m_dynamicGraphicsBySceneLayer.ContainsKey(layer))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Looks the graphic up by GUID. A graphic that is not currently active yields false.
    /// </summary>
    public bool isAnimating(LocationLayerGraphic graphic)
    {
        ActiveGraphic activeGraphic;
        m_activeGraphicByGUID.TryGetValue(graphic.getGUID(), out activeGraphic);
        return activeGraphic != null && activeGraphic.isRunning();
    }

    /// <summary>
    /// True if any current graphic in a visible location layer reports a moving window. The panel
    /// receives this flag from updateDisplay and setDisplayedGridCoords.
    /// </summary>
    public bool isMovingWindow()
    {
        foreach (SceneLocationLayer layer in m_primaryRenderer.getVisibleLocationLayers())
        {
            if (m_currentGraphicsByLocationLayer.ContainsKey(layer))
            {
                foreach (LocationLayerGraphic graphic in m_currentGraphicsByLocationLayer[layer])
                {
                    if (graphic.isMovingWindow())
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for a layer that has never passed through
    /// updateCurrentGraphics.
    /// </summary>
    public List<LocationLayerGraphic> getGraphicsForLocationLayer(SceneLocationLayer locLayer)
    {
        return m_currentGraphicsByLocationLayer[locLayer];
    }

    /// <summary>
    /// The renderer refreshes its graphics first and the hotspots are refreshed next, so the panel
    /// update at the end sees both.
    /// </summary>
    public void updateDisplay()
    {
        m_primaryRenderer.updateActiveGraphics();
        updateTransitions();
        m_panel.setDisplayedGridCoords(m_displayedGridCoords, m_onGrid, isMovingWindow() && !isInTransition());
    }

    /// <summary>
    /// Returns true if any script reported changed state containers during this pass.
    /// </summary>
    public bool updateScripts()
    {
        bool result = false;

        // Clears the set shared by all viewers before this card's scripts add to it.
        s_changedLocationLayers.Clear();
        foreach (Scene scene in m_card.getScenes())
        {
            foreach (Script script in scene.getScripts())
            {
                ScriptObject scriptObject = script.getScriptObject();

                if (scriptObject != null)
                {
                    // Each script object is advanced with the grid panel, then asked which
                    // containers and location layers it changed.
                    scriptObject.update(m_gridViewerPanel);
                    result |= scriptObject.getChangedStateContainers();
                    foreach (SceneLocationLayer locLayer
                             in scriptObject.getChangedLocationLayers(scene))
                    {
                        // Collecting into a set means a layer changed by several scripts is
                        // recomputed only once.
                        s_changedLocationLayers.Add(locLayer);
                    }
                }
            }
        }

        // Only the layers the scripts reported are recomputed, rather than the whole card.
        updateCurrentGraphics(s_changedLocationLayers);
        return result;
    }

    /// <summary>
    /// Reevaluates hole, conditional and conditional-offset graphics against the evaluator. The
    /// components come from the cache built in the constructor.
    /// </summary>
    public void updatePredicates(PredicateEvaluator evaluator)
    {
        foreach (HoleGraphic graphic in this.getCardDescendantsByType<HoleGraphic>())
        {
            graphic.update(evaluator);
        }
        foreach (ConditionalGraphic graphic in this.getCardDescendantsByType<ConditionalGraphic>())
        {
            graphic.update(evaluator);
        }
        foreach (ConditionalOffsetGraphic graphic
                 in this.getCardDescendantsByType<ConditionalOffsetGraphic>())
        {
            graphic.update(evaluator);
        }
    }

    /// <summary>
    /// m_locationTransitions holds only the satisfied transitions of the current location, as
    /// rebuilt by updateTransitions. Only the first AUTO transition fires. Returning at once also
    /// stops the loop from continuing, since activateTransition leads to setTarget, which rebuilds
    /// this list through updateTransitions.
    /// </summary>
    public bool activateAutoTransitions()
    {
        foreach (LocationTransition transition in m_locationTransitions)
        {
            if (transition.getHotspotStyle()
                == LocationTransition.HotspotStyle.AUTO)
            {
                activateTransition(transition);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Hands out the live map rather than a copy. Each call must be paired with
    /// releaseCurrentLayerStates, otherwise the next setStates logs an error.
    /// </summary>
    public Dictionary<StateContainer, SceneLayerState> getCurrentLayerStates()
    {
        ++m_statesInUse;
        return m_states;
    }

    public void releaseCurrentLayerStates()
    {
        --m_statesInUse;
    }

    /// <summary>
    /// Wraps a single entry and merges it, so other containers keep their states.
    /// </summary>
    public void setState(StateContainer layer, SceneLayerState state)
    {
        Dictionary<StateContainer, SceneLayerState> states = new Dictionary<StateContainer, SceneLayerState>();
        states[layer] = state;
        setStates(states, false);
    }

    public void setStates
        (Dictionary<StateContainer, SceneLayerState> newStates, bool replaceAllStates)
    {
        // Reports a call made while a caller still holds the map from getCurrentLayerStates, but
        // goes on regardless.
        if (m_statesInUse != 0)
        {
            UnityEngine.Debug.LogError("m_statesInUse");
        }

        // With replaceAllStates, containers that are absent from newStates lose their state
        // entirely.
        if (replaceAllStates)
        {
            m_states.Clear();
        }

        HashSet<SceneLayer> changedLayers = new HashSet<SceneLayer>();
        foreach (KeyValuePair<StateContainer, SceneLayerState> entry in newStates)
        {
            StateContainer layer = entry.Key;
            // Entries for containers outside this card are skipped with a warning and never touch
            // m_states.
            if (layer == null || !m_card.Equals(layer.getAncestorByType<Card>()))
            {
                LOGGER.warn("layer " + layer + " does not belong to card " + m_card);
                continue;
            }
            SceneLayerState state = entry.Value;

            SceneLayerState oldState = null;
            m_states.TryGetValue(layer, out oldState);
            // A null state is ignored, so m_states never maps to null. Setting the same state
            // again does not rewrite the entry or repeat the ending-state check.
            if (state != oldState && state != null)
            {
                m_states[layer] = state;
                Card card = getCard();
                // Reaching the card's ending state releases the card's resources.
                if (state.Equals(card.getEndingState()))
                {
                    card.freeResources();
                }
            }

            // Every accepted entry reaches this point whether or not its state changed, so its
            // layer's graphics are recomputed either way.
            SceneLayer sceneLayer = layer as SceneLayer;
            if (layer != null)
            {
                changedLayers.Add(sceneLayer);
            }
        }

        // Order of the updates: graphics of the changed layers are recomputed, every renderer
        // refreshes, listeners hear of the change, hotspots are rebuilt against the new
        // predicates, and finally any AUTO transition fires.
        updateCurrentGraphicsForSceneLayers(changedLayers);
        foreach (CardViewerRenderer renderer in m_renderers)
        {
            renderer.updateActiveGraphics();
        }
        fireStateChanged();
        updateTransitions();
        activateAutoTransitions();
    }

    public void resetStates()
    {
        Dictionary<StateContainer, SceneLayerState> newStates =
            new Dictionary<StateContainer, SceneLayerState>();
        // Containers with no states are left out, so they never get an entry in m_states.
        foreach (SceneLayer layer
                 in m_card.getDescendantsByType<SceneLayer>(new List<SceneLayer>()))
        {
            if (layer.getStates().Count > 0)
            {
                newStates[layer] = layer.getInitialState();
            }
        }

        foreach (SceneField sceneField
                 in m_card.getDescendantsByType<SceneField>(new List<SceneField>()))
        {
            if (sceneField.getStates().Count > 0)
            {
                newStates[sceneField] = sceneField.getInitialState();
            }
        }

        // Every script object is reset against this card before the new states are applied.
        foreach (Script script
                 in m_card.getDescendantsByType<Script>(new List<Script>()))
        {
            ScriptObject scriptObject = script.getScriptObject();
            if (scriptObject != null)
            {
                scriptObject.reset(m_card);
            }
        }

        // Gives each hole graphic a reference back to this viewer.
        if (m_projectComponentsByType.ContainsKey(typeof(HoleGraphic)))
        {
            foreach (ProjectComponent holeGraphic in m_projectComponentsByType[typeof(HoleGraphic)])
            {
                ((HoleGraphic)holeGraphic).setCardViewer(this);
            }
        }

        // Replaces all states, so any state left from earlier play is dropped.
        setStates(newStates, true);
        // Scripts run after the states are applied, so they see the initial states. Predicates are
        // then evaluated through the card state manager, and the display is refreshed last.
        updateScripts();
        updatePredicates(m_gridViewerPanel.getCardStateManager());
        updateDisplay();
    }

    /// <summary>
    /// A card that can already unload never loads. Otherwise the preload state may belong to any
    /// card: that card's viewer is looked up, and the result is true when its current state for the
    /// owning container equals the preload state.
    /// </summary>
    public bool shouldLoad()
    {
        if (canUnload()) return false;

        SceneLayerState preloadState = getCard().getPreloadState();
        if (preloadState == null)
        {
            return false;
        }
        StateContainer layer = preloadState.getAncestorByType<StateContainer>();
        Card card = preloadState.getAncestorByType<Card>();
        SceneLayerState thisState = m_gridViewerPanel.getCardViewer(card).getCurrentState(layer);
        return preloadState.Equals(thisState);
    }

    /// <summary>
    /// Same lookup as shouldLoad, but against the ending state. With no ending state the card can
    /// never unload.
    /// </summary>
    public bool canUnload()
    {
        SceneLayerState endingState = getCard().getEndingState();
        if (endingState == null)
        {
            return false;
        }
        StateContainer layer = endingState.getAncestorByType<StateContainer>();
        Card card = endingState.getAncestorByType<Card>();
        SceneLayerState thisState = m_gridViewerPanel.getCardViewer(card).getCurrentState(layer);
        return endingState.Equals(thisState);
    }

    public CardViewerPanel getPanel()
    {
        return m_panel;
    }

    /// <summary>
    /// The shadow is created the first time it is asked for, then reused.
    /// </summary>
    public CardShadow getShadow()
    {
        if (m_shadow == null)
        {
            m_shadow = new CardShadow(this, MAX_SHADOW_HEIGHT, true);
        }
        return m_shadow;
    }

    public ProjectComponent getTarget()
    {
        return m_target;
    }

    public Viewpoint getHomeViewpoint()
    {
        return m_homeViewpoint;
    }

    /// <summary>
    /// Only the primary renderer is moved. Linked renderers take their viewpoints from their own
    /// locations.
    /// </summary>
    public void setCurrentViewpoint(_Camera currentCamera, Rectangle4d viewport)
    {
        m_primaryRenderer.setCurrentViewpoint(currentCamera, viewport);
    }

    /// <summary>
    /// The panel is only called when the selection actually changes.
    /// </summary>
    public void setSelected(bool selected)
    {
        if (selected != m_panel.isSelected())
        {
            m_panel.setSelected(selected);
        }
    }

    public void setMouseOverPosition(Vector2 position)
    {
        m_panel.setMouseOverPosition(position);
    }

    public bool isInPlay()
    {
        return m_inPlay;
    }

    public bool isOnGrid()
    {
        return m_onGrid;
    }

    public void setInPlay(bool inPlay)
    {
        // Audio focus is claimed only on a change from not in play to in play, not on repeated
        // true calls.
        bool inPlayJustChanged = inPlay && !m_inPlay;
        m_inPlay = inPlay;
        if (inPlayJustChanged)
        {
            fireAudioFocusCaptured();
        }

        // Hotspots are hidden when the card leaves play, and the panel is switched on or off to
        // match.
        if (!inPlay)
        {
            m_panel.HideHotspots();
        }
        m_panel.SetActive(inPlay);
        updateTransitions();
    }

    public void setDisplayedGridCoords(GridCoords coords, bool onGrid)
    {
        if (LOGGER.isDebugEnabled())
        {
            LOGGER.debug(getCard().getID() + ": display grid coords = " + coords);
        }
        m_displayedGridCoords = coords;
        // Every active graphic and the selected graphic get the new coordinates. The selected
        // graphic needs its own call because setTarget creates it outside m_activeGraphicByGUID.
        foreach (ActiveGraphic activeGraphic in m_activeGraphicByGUID.Values)
        {
            activeGraphic.setCurrentGridCoords(coords);
        }
        if (m_selectedActiveGraphic != null)
        {
            m_selectedActiveGraphic.setCurrentGridCoords(m_displayedGridCoords);
        }
        m_panel.setDisplayedGridCoords(m_displayedGridCoords, onGrid,
                                       isMovingWindow() && !isInTransition());
        m_onGrid = onGrid;

        // Hotspots are refreshed and AUTO transitions fired only while the card is on the grid.
        if (m_onGrid)
        {
            updateTransitions();
            activateAutoTransitions();
        }
    }

    public void setCardBounds(GridCoords coords, Rect bounds, bool onGrid)
    {
        // The coordinates are applied first, so bounds and coordinates change together.
        setDisplayedGridCoords(coords, onGrid);
        m_panel.setBounds(bounds);
    }

    public GridCoords getDisplayedGridCoords()
    {
        return m_displayedGridCoords;
    }

    /// <summary>
    /// List.Add allows duplicates, so adding the same viewer twice stores two entries and registers
    /// the listener twice. Claiming audio focus happens on every add.
    /// </summary>
    public void addUnderCapturedCard(CardViewer cardViewer)
    {
        cardViewer.addCardListener(m_underCardListener);
        m_underCapturedCards.Add(cardViewer);
        updateHoleGraphics();
        fireAudioFocusCaptured();
    }

    public void removeUnderCapturedCard(CardViewer cardViewer)
    {
        cardViewer.removeCardListener(m_underCardListener);
        m_underCapturedCards.Remove(cardViewer);
        updateHoleGraphics();
    }

    /// <summary>
    /// Unsubscribes from every stored card before clearing the list, so no stale listener is left
    /// behind.
    /// </summary>
    public void clearUnderCapturedCards()
    {
        foreach (CardViewer cardViewer in m_underCapturedCards)
        {
            cardViewer.removeCardListener(m_underCardListener);
        }
        m_underCapturedCards.Clear();
        updateHoleGraphics();
    }

    public bool isUnderCapturedCard(CardViewer cardViewer)
    {
        return m_underCapturedCards.Contains(cardViewer);
    }

    public List<CardViewer> getUnderCapturedCards()
    {
        return m_underCapturedCards;
    }

    public void addOverCapturedCard(CardViewer cardViewer)
    {
        m_overCapturedCards.Add(cardViewer);
    }

    /// <summary>
    /// Removal claims audio focus again, while adding an over-captured card does not.
    /// </summary>
    public void removeOverCapturedCard(CardViewer cardViewer)
    {
        m_overCapturedCards.Remove(cardViewer);
        fireAudioFocusCaptured();
    }

    public void clearOverCapturedCards()
    {
        m_overCapturedCards.Clear();
    }

    public bool isOverCapturedCard(CardViewer cardViewer)
    {
        return m_overCapturedCards.Contains(cardViewer);
    }

    public List<CardViewer> getOverCapturedCards()
    {
        return m_overCapturedCards;
    }

    /// <summary>
    /// Goes straight to the panel and bypasses the reference counts that
    /// updateActiveAndEnabledLinks keeps.
    /// </summary>
    public void addActiveLinkDir(Grid.Direction dir)
    {
        m_panel.addActiveLinkDir(dir);
    }

    public void removeActiveLinkDir(Grid.Direction dir)
    {
        m_panel.removeActiveLinkDir(dir);
    }

    public HashSet<Grid.Direction> getActiveLinkDirs()
    {
        return m_panel.getActiveLinkDirs();
    }

    /// <summary>
    /// Applies the difference between the current and new link sets. A null list removes every link
    /// of that kind, and linksChanged fires once if anything changed. For example, with old {A
    /// north} and new {B north}, adding B raises the north count from 1 to 2 and removing A lowers
    /// it back to 1, so the north indicator stays lit throughout.
    /// </summary>
    public void updateActiveAndEnabledLinks
        (List<CardLink> newActiveLinks, List<CardLink> newEnabledLinks)
    {
        bool anyChanged = false;

        if (newActiveLinks != null)
        {
            // add new links
            foreach (CardLink link in newActiveLinks)
            {
                if (!m_activeCardLinks.Contains(link))
                {
                    addActiveLink(link);
                    anyChanged = true;
                }
            }
            // remove old links
            foreach (CardLink link in m_activeCardLinks)
            {
                // _removeActiveLink only adjusts the counts and leaves the set alone, which lets
                // this loop enumerate m_activeCardLinks safely. Links added just above are in
                // newActiveLinks, so they are not removed again.
                if (!newActiveLinks.Contains(link))
                {
                    _removeActiveLink(link);
                    anyChanged = true;
                }
            }
            // The set is pruned only after the enumeration has finished.
            m_activeCardLinks.RemoveWhere(s => !newActiveLinks.Contains(s));
        }
        else
        {
            foreach (CardLink link in m_activeCardLinks)
            {
                _removeActiveLink(link);
                anyChanged = true;
            }
            m_activeCardLinks.Clear();
        }

        if (newEnabledLinks != null)
        {
            // add new links
            foreach (CardLink link in newEnabledLinks)
            {
                if (!m_enabledCardLinks.Contains(link))
                {
                    addEnabledLink(link);
                    anyChanged = true;
                }
            }
            // remove old links
            foreach (CardLink link in m_enabledCardLinks)
            {
                // Uses the count-only variant for the same reason as the active-link loop, and the
                // set is pruned afterwards.
                if (!newEnabledLinks.Contains(link))
                {
                    _removeEnabledLink(link);
                    anyChanged = true;
                }
            }
            m_enabledCardLinks.RemoveWhere(s => !newEnabledLinks.Contains(s));
        }
        else
        {
            foreach (CardLink link in m_enabledCardLinks)
            {
                _removeEnabledLink(link);
                anyChanged = true;
            }
            m_enabledCardLinks.Clear();
        }

        if (anyChanged)
        {
            fireLinksChanged();
        }
    }

    /// <summary>
    /// The link direction is read from the side of the card that owns the link. When this card is
    /// the link's other card, the direction is reversed with Grid.opposite, so the count always
    /// records the side facing the other card.
    /// </summary>
    private void addActiveLink(CardLink link)
    {
        Grid.Direction dirToOtherCard;
        if (getCard().Equals(link.getOtherCard()))
        {
            dirToOtherCard = Grid.opposite(link.getDirection());
        }
        else
        {
            dirToOtherCard = link.getDirection();
        }

        int count = m_activeLinkCountByDir[dirToOtherCard];
        m_activeLinkCountByDir[dirToOtherCard] = count + 1;
        // Reference counting: the panel is told about a direction only when its count goes from 0
        // to 1.
        if (count == 0)
        {
            m_panel.addActiveLinkDir(dirToOtherCard);
        }
        m_activeCardLinks.Add(link);
    }

    /// <summary>
    /// Lowers the count for the direction facing the other card and leaves m_activeCardLinks
    /// unchanged, which is why it is safe inside enumeration of that set.
    /// </summary>
    private void _removeActiveLink(CardLink link)
    {
        Grid.Direction dirToOtherCard;
        if (getCard().Equals(link.getOtherCard()))
        {
            dirToOtherCard = Grid.opposite(link.getDirection());
        }
        else
        {
            dirToOtherCard = link.getDirection();
        }

        int count = m_activeLinkCountByDir[dirToOtherCard];
        m_activeLinkCountByDir[dirToOtherCard] = count - 1;
        // The indicator is removed only when the last link in that direction goes, that is when
        // the count falls from 1 to 0.
        if (count == 1)
        {
            m_panel.removeActiveLinkDir(dirToOtherCard);
        }
    }

    /// <summary>
    /// Adjusts the count and removes the link from the set in one call, so it must not be used
    /// while the set is being enumerated.
    /// </summary>
    private void removeActiveLink(CardLink link)
    {
        _removeActiveLink(link);
        m_activeCardLinks.Remove(link);
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the viewer's set.
    /// </summary>
    public HashSet<CardLink> getActiveLinks()
    {
        return new HashSet<CardLink>(m_activeCardLinks);
    }

    /// <summary>
    /// Mirrors addActiveLink for enabled links, with its own counts and its own panel indicators.
    /// </summary>
    private void addEnabledLink(CardLink link)
    {
        Grid.Direction dirToOtherCard;
        if (getCard().Equals(link.getOtherCard()))
        {
            dirToOtherCard = Grid.opposite(link.getDirection());
        }
        else
        {
            dirToOtherCard = link.getDirection();
        }

        int count = m_enabledLinkCountByDir[dirToOtherCard];
        m_enabledLinkCountByDir[dirToOtherCard] = count + 1;
        if (count == 0)
        {
            m_panel.addEnabledLinkDir(dirToOtherCard);
        }
        m_enabledCardLinks.Add(link);
    }

    /// <summary>
    /// Mirrors _removeActiveLink: only the counts change here, not m_enabledCardLinks.
    /// </summary>
    private void _removeEnabledLink(CardLink link)
    {
        Grid.Direction dirToOtherCard;
        if (getCard().Equals(link.getOtherCard()))
        {
            dirToOtherCard = Grid.opposite(link.getDirection());
        }
        else
        {
            dirToOtherCard = link.getDirection();
        }

        int count = m_enabledLinkCountByDir[dirToOtherCard];
        m_enabledLinkCountByDir[dirToOtherCard] = count - 1;
        if (count == 1)
        {
            m_panel.removeEnabledLinkDir(dirToOtherCard);
        }
    }

    private void removeEnabledLink(CardLink link)
    {
        _removeEnabledLink(link);
        m_enabledCardLinks.Remove(link);
    }

    public HashSet<Grid.Direction> getEnabledLinkDirs()
    {
        return m_panel.getEnabledLinkDirs();
    }

    /// <summary>
    /// Returns a copy for the same reason as getActiveLinks.
    /// </summary>
    public HashSet<CardLink> getEnabledLinks()
    {
        return new HashSet<CardLink>(m_enabledCardLinks);
    }

    public void Tap(Vector2 location)
    {
        // Taps are silently dropped during transitions and blocking animations.
        if (isInteractionEnabled())
        {
            m_panel.Tap(location);
        }
    }

    public bool isInTransition()
    {
        return m_inTransition;
    }

    /// <summary>
    /// True with any unsealed hole graphic, or when any active link points UNDER.
    /// </summary>
    public bool hasHoles()
    {
        return m_hasUnsealedHoles || getActiveLinkDirs().Contains(Grid.Direction.UNDER);
    }

    public bool isOptionEnabled(CardViewer.Option option)
    {
        return m_enabledOptions.Contains(option);
    }

    public void setOptionEnabled(CardViewer.Option option, bool enabled)
    {
        if (enabled)
        {
            m_enabledOptions.Add(option);
        }
        else
        {
            m_enabledOptions.Remove(option);
        }

        // Only these four options affect the panel. The others only reach the renderer below.
        switch (option)
        {
            case CardViewer.Option.SHOW_HOTSPOTS:
                m_panel.setShowAllHotspots(enabled);
                break;
            case CardViewer.Option.SHOW_SLIDE_INDICATORS:
                m_panel.setShowSlideIndicators(enabled);
                break;
            case CardViewer.Option.SHOW_STACK_INDICATORS:
                m_panel.setShowStackIndicators(enabled);
                break;
            case CardViewer.Option.SHOW_JOIN_INDICATORS:
                m_panel.setShowJoinIndicators(enabled);
                break;
        }
        m_primaryRenderer.setOptionEnabled(option, enabled);
    }

    public void setHotspotDisplayMode
        (CardViewerPanel.HotspotDisplayMode hotspotDisplayMode)
    {
        m_panel.setHotspotDisplayMode(hotspotDisplayMode);
    }

    public LocationTransition getHotspotForLocation(Vector2 point, double pickRadius)
    {
        return m_panel.getHotspotForLocation(point, pickRadius);
    }

    public LocationTransition getHotspotForStyle
        (LocationTransition.HotspotStyle style)
    {
        return m_panel.getHotspotForStyle(style);
    }

    public HashSet<Vector2> getHotspotCenters()
    {
        return m_panel.getHotspotCenters();
    }

    public bool hasHotspots()
    {
        return m_panel.hasHotspots();
    }

    public void activateTransition(LocationTransition transition)
    {
        // A null transition is ignored.
        if (transition != null)
        {
            SceneLocation destLocation = transition.getDestLocation();
            // A transition with a destination and zero duration jumps straight to the destination
            // and asks for a save. A transition with no destination always takes the animated
            // path, even at zero duration.
            if (destLocation != null && transition.getTransitionDuration() == 0)
            {
                // instantaneous transition
                setTarget(destLocation);
                m_gridViewerPanel.NeedSave();
            }
            else
            {
                // This must be set before setTarget, because setTarget passes m_inTransition to
                // setLocationTransition to decide whether the animation starts playing.
                m_inTransition = true;
                setTarget(transition);
            }
        }
    }

    public string getInfoText()
    {
        ProjectComponent adjustedTarget = getAdjustedTarget();
        if (adjustedTarget == null)
        {
            // A single space is returned when there is no target in this card.
            return " ";
        }

        return string.Format("{0} : {1}", adjustedTarget, m_primaryRenderer.getInfo());
    }

    public void addCardListener(CardViewerListener listener)
    {
        m_listeners.Add(listener);
    }

    public void removeCardListener(CardViewerListener listener)
    {
        m_listeners.Remove(listener);
    }

    public SceneLocation getCurrentLocation()
    {
        ProjectComponent adjustedTarget = getAdjustedTarget();
        if (adjustedTarget == null)
        {
            return null;
        }
        // No location is reported mid-transition, so links and soundtrack checks that depend on it
        // treat the card as between locations.
        if (m_inTransition)
        {
            return null;
        }
        // Uses m_target after getAdjustedTarget may have swapped a Scene or Card for the starting
        // location.
        return m_target.getAncestorByType<SceneLocation>();
    }

    public List<CardLink> getCurrentCardLinks()
    {
        SceneLocation curLocation = getCurrentLocation();
        if (curLocation != null)
        {
            return curLocation.getCardLinks();
        }
        else
        {
            // The shared empty list goes back to callers, so they must not add to it.
            return s_empty;
        }
    }

    public List<CardLink> getAllCardLinks()
    {
        return this.getCardDescendantsByType<CardLink>();
    }

    /// <summary>
    /// Returns the animation of a targeted transition, or else the selected graphic's animator,
    /// which is null unless a graphic is targeted.
    /// </summary>
    public _Animation getCurrentAnimation()
    {
        ProjectComponent adjustedTarget = getAdjustedTarget();
        LocationTransition transition = adjustedTarget as LocationTransition;
        if (transition != null)
        {
            return transition.getTransitionAnimation();
        }
        else
        {
            return m_selectedActiveGraphic;
        }
    }

    /*
     * Allow setting the target to any component in the card or to
     * null.  If the target is a Scene, we use the Card's starting
     * location.  Otherwise, we allow the target to be set without
     * validation, but we check whether the target is within the
     * viewer's current card in getAdjustedTarget() and return null
     * if not, so the viewer will display nothing in such cases.
     */
    public void setTarget(ProjectComponent target)
    {
        // The raw target is stored first. getAdjustedTarget may then replace a Scene or Card
        // target with the card's starting location, and everything below works from the adjusted
        // value.
        m_target = target;
        ProjectComponent adjustedTarget = getAdjustedTarget();

        // The previous selected graphic is detached from the listener, so its later stop cannot
        // reach animationComplete.
        if (m_selectedActiveGraphic != null)
        {
            m_selectedActiveGraphic.removeListener(m_animationListener);
        }
        m_selectedActiveGraphic = null;
        m_primaryRenderer.setSelectedGraphicAnimator(null);

        LocationLayerGraphic locationLayerGraphic =
            adjustedTarget as LocationLayerGraphic;
        // Only a graphic whose parent is a SceneLocationLayer gets its own animator, created at
        // index 0 and positioned at the current grid coordinates.
        if (locationLayerGraphic != null)
        {
            ProjectComponent parent = locationLayerGraphic.getParentComponent();
            SceneLocationLayer locationLayer = parent as SceneLocationLayer;
            if (locationLayer != null)
            {
                ActiveGraphic activeGraphic =
                    new ActiveGraphic(locationLayerGraphic, 0, this, GridViewerPanel.MILLIS_PER_TICK);
                activeGraphic.setCurrentGridCoords(m_displayedGridCoords);
                m_primaryRenderer.setSelectedGraphicAnimator(activeGraphic);
                m_selectedActiveGraphic = activeGraphic;
                m_selectedActiveGraphic.addListener(m_animationListener);
            }
        }

        // The home viewpoint is set before the transition setup below, which may replace the
        // camera again as the animation plays.
        updateHomeViewpoint();

        bool showBorder = true;
        // Clearing first detaches the old transition animation even when the new target is not a
        // transition.
        setLocationTransition(null, false);
        LocationTransition transition = adjustedTarget as LocationTransition;
        if (transition != null)
        {
            // The animation starts only when activateTransition set m_inTransition. A transition
            // targeted directly is attached to the listener but not started.
            setLocationTransition(transition, m_inTransition);
            SceneLocation destLocation = transition.getDestLocation();
            if (destLocation != null)
            {
                showBorder = destLocation.isShowBorder();
            }
            // Entering a transition claims audio focus.
            fireAudioFocusCaptured();
        }
        else
        {
            SceneLocation sceneLocation = adjustedTarget as SceneLocation;
            if (sceneLocation != null)
            {
                showBorder = sceneLocation.isShowBorder();
            }
        }

        m_panel.setShowBorder(showBorder);
        m_primaryRenderer.setRenderTarget(target);
        fireLocationChanged();
        // Marks the viewer as initialized, so a later prepareForDisplay call does nothing.
        m_initialized = true;
        fireTargetChanged();
        // Hotspots are rebuilt for the new target, and an AUTO transition from a new location
        // fires at once, which can chain through several instantaneous transitions.
        updateTransitions();
        activateAutoTransitions();
    }

    public override string ToString()
    {
        return GetType().ToString() + "[" + getCard() + "]";
    }

    // -------------------------------------------------------------------------
    // non-public methods

    private void fireTargetChanged()
    {
        // Each fire method works on a snapshot array, so listeners may add or remove themselves
        // during notification without breaking the loop.
        foreach (CardViewerListener listener in m_listeners.ToArray())
        {
            listener.targetChanged(this);
        }
    }

    private void fireInfoChanged()
    {
        foreach (CardViewerListener listener in m_listeners.ToArray())
        {
            listener.infoChanged(this);
        }
    }

    private void fireLocationChanged()
    {
        foreach (CardViewerListener listener in m_listeners.ToArray())
        {
            listener.locationChanged(this);
        }
    }

    private void fireStateChanged()
    {
        foreach (CardViewerListener listener in m_listeners.ToArray())
        {
            listener.stateChanged(this);
        }
    }

    private void fireLinksChanged()
    {
        foreach (CardViewerListener listener in m_listeners.ToArray())
        {
            listener.linksChanged(this);
        }
    }

    private void fireAudioFocusCaptured()
    {
        foreach (CardViewerListener listener in m_listeners.ToArray())
        {
            listener.audioFocusCaptured(this);
        }
    }

    private void fireSoundtrackAnimationStarted(LocationLayerGraphic animation)
    {
        foreach (CardViewerListener listener in m_listeners.ToArray())
        {
            listener.soundtrackAnimationStarted(this, animation);
        }
    }

    /// <summary>
    /// Has a side effect: a Scene or Card target is rewritten in m_target to the card's starting
    /// location. A target whose Card ancestor is not this card yields null, so the viewer shows
    /// nothing for it.
    /// </summary>
    private ProjectComponent getAdjustedTarget()
    {
        if (m_target == null || !m_card.Equals(m_target.getAncestorByType<Card>()))
        {
            return null;
        }

        // adjust certain targets
        Scene scene = m_target as Scene;
        if (scene != null)
        {
            m_target = scene.getParentComponent<Card>().getStartingLocation();
        }
        else
        {
            Card card = m_target as Card;
            if (card != null)
            {
                m_target = card.getStartingLocation();
            }
        }
        return m_target;
    }

    /// <summary>
    /// Detaches the listener from the old animation and attaches it to the new one. With
    /// startPlaying, the new animation is rewound to fraction 0 before it starts.
    /// </summary>
    private void setLocationTransition
        (LocationTransition transition, bool startPlaying)
    {
        SimulationClockAnimation newTransitionAnimation =
            transition == null ? null : transition.getTransitionAnimation();
        if (m_transitionAnimation != null)
        {
            m_transitionAnimation.removeListener(m_animationListener);
        }
        m_transitionAnimation = newTransitionAnimation;
        if (m_transitionAnimation != null)
        {
            m_transitionAnimation.addListener(m_animationListener);
            if (startPlaying)
            {
                m_transitionAnimation.setElapsedFraction(0.0f);
                m_transitionAnimation.start();
            }
        }
    }

    private void animationComplete(_Animation animation)
    {
        LocationTransitionAnimation transitionAnimation = animation as LocationTransitionAnimation;
        if (transitionAnimation != null)
        {
            // Only a transition that activateTransition started moves the viewer on. The flag is
            // cleared before setTarget, so the destination is treated as settled and AUTO
            // transitions from it can fire.
            if (m_inTransition)
            {
                m_inTransition = false;
                // The cast relies on the adjusted target still being the transition that just
                // finished.
                setTarget(((LocationTransition)getAdjustedTarget()).getDestLocation());
                m_gridViewerPanel.NeedSave();
            }
        }
        else
        {
            ActiveGraphic activeGraphic = animation as ActiveGraphic;
            if (activeGraphic != null)
            {
                if (activeGraphic.Equals(m_selectedActiveGraphic))
                {
                    // hack since we're not detecting that the animation is starting again
                    return;
                }
                // A finished graphic leaves the animated map. When its layer empties, the key is
                // dropped and listeners hear of a state change, because isInteractionEnabled and
                // isDisplayChanging may now give different answers.
                activeGraphic.removeListener(m_animationListener);
                SceneLayer layer = activeGraphic.getLocationLayer().getSceneLayer();
                m_animatedGraphicsBySceneLayer[layer].Remove(activeGraphic);
                if (m_animatedGraphicsBySceneLayer[layer].Count == 0)
                {
                    m_animatedGraphicsBySceneLayer.Remove(layer);
                    fireStateChanged();
                }
            }
        }
    }

    private void updateHomeViewpoint()
    {
        // For a transition, home is the viewpoint of the animation's from-location. Otherwise it
        // is the viewpoint of the target's enclosing SceneLocation.
        m_homeViewpoint = null;
        ProjectComponent adjustedTarget = getAdjustedTarget();
        LocationTransition transition = adjustedTarget as LocationTransition;
        if (transition != null)
        {
            LocationTransitionAnimation transitionAnimation = transition.getTransitionAnimation();
            if (transitionAnimation != null)
            {
                m_homeViewpoint = transitionAnimation.getFromLocation().getViewpoint();
            }
        }
        else if (adjustedTarget != null)
        {
            SceneLocation targetLocation = m_target.getAncestorByType<SceneLocation>();
            if (targetLocation != null)
            {
                m_homeViewpoint = targetLocation.getViewpoint();
            }
        }

        // With no home viewpoint, the renderer's camera is left where it was.
        if (m_homeViewpoint != null)
        {
            setCurrentViewpoint
            (m_homeViewpoint.getCamera(), m_homeViewpoint.getViewport());
        }
    }

    private void updateCurrentGraphicsForSceneLayers
        (HashSet<SceneLayer> changedLayers)
    {
        foreach (Scene scene in getCard().getScenes())
        {
            foreach (SceneLayer layer in scene.getSceneLayers())
            {
                // A null set selects every layer, as prepareForDisplay needs. Otherwise only the
                // listed layers are recomputed.
                if (changedLayers != null && !changedLayers.Contains(layer))
                {
                    continue;
                }

                //? this used to call getLocationLayers(SceneLayer), but our
                //?  preloaded data requires using getLocationLayers(Scene) to
                //?  attain the correct order needed for tranparency to work
                updateCurrentGraphics(scene.getLocationLayers(layer));
            }
        }
    }

    private void updateCurrentGraphics
        (HashSet<SceneLocationLayer> locLayers)
    {
        foreach (SceneLocationLayer locLayer in locLayers)
        {
            updateCurrentGraphics(locLayer);
        }
    }

    private void updateCurrentGraphics
        (FixedCapacityHashSet<SceneLocationLayer> locLayers)
    {
        // This set type is read by index through Get rather than by foreach.
        for (int i = 0; i < locLayers.Count; ++i)
        {
            SceneLocationLayer locLayer = locLayers.Get(i);
            updateCurrentGraphics(locLayer);
        }
    }

    /// <summary>
    /// Brings one location layer's active graphics in line with the enabled list. For example, with
    /// A running, B idle and enabled list [A, B, C], A keeps running, B is deactivated and
    /// reactivated at index 1 so it restarts, and C is activated at index 2.
    /// </summary>
    private void updateCurrentGraphics(SceneLocationLayer locLayer)
    {
        List<LocationLayerGraphic> graphicsToUse = getEnabledGraphics(locLayer);

        if (!m_currentGraphicsByLocationLayer.ContainsKey(locLayer))
        {
            m_currentGraphicsByLocationLayer[locLayer] = new List<LocationLayerGraphic>();
        }
        // A copy, because the loops below remove entries while the stored list must stay untouched
        // until the final assignment.
        List<LocationLayerGraphic> graphicsInUse =
            new List<LocationLayerGraphic>(m_currentGraphicsByLocationLayer[locLayer]);

        // deactivate current graphics that are not in the set of enabled graphcis
        foreach (LocationLayerGraphic graphic in graphicsInUse)
        {
            if (!graphicsToUse.Contains(graphic))
            {
                deactivateGraphic(locLayer, graphic);
            }
        }

        // The index counts positions in graphicsToUse, including kept graphics, so each activated
        // graphic gets its position in the enabled order.
        int indexWithinLayer = 0;
        foreach (LocationLayerGraphic graphic in graphicsToUse)
        {
            // Graphics that are still enabled but not running are restarted. Running ones are
            // kept, so an animation in progress is not cut off.
            if (graphicsInUse.Contains(graphic)
                && !isAnimating(graphic))
            {
                deactivateGraphic(locLayer, graphic);
                graphicsInUse.Remove(graphic);
            }
            if (!graphicsInUse.Contains(graphic))
            {
                activateGraphic(locLayer, graphic, indexWithinLayer, true);
            }
            ++indexWithinLayer;
        }

        // The stored list is replaced by the enabled list, in the order the enabled list gives.
        m_currentGraphicsByLocationLayer[locLayer] = graphicsToUse;
    }

    /// <summary>
    /// Graphics are found by GUID. Nothing happens for a graphic that is not active.
    /// </summary>
    private void deactivateGraphic
        (SceneLocationLayer locLayer, LocationLayerGraphic graphic)
    {
        ActiveGraphic activeGraphic = null;
        if (m_activeGraphicByGUID.TryGetValue(graphic.getGUID(), out activeGraphic))
        {
            m_activeGraphicByGUID.Remove(graphic.getGUID());
            if (activeGraphic != null)
            {
                // Detaching the listener before stopping means this stop does not also go through
                // animationComplete.
                activeGraphic.removeListener(m_animationListener);
                activeGraphic.stop();
                activeGraphic.getGraphic().SetActive(false);
                SceneLayer layer = locLayer.getSceneLayer();
                // Every renderer, linked ones included, drops the graphic.
                foreach (CardViewerRenderer renderer in m_renderers)
                {
                    renderer.removeActiveGraphic(locLayer, activeGraphic);
                }
                // Empty lists are dropped, so a key in either map always means at least one
                // graphic, which isDisplayChanging and isInteractionEnabled rely on.
                if (m_dynamicGraphicsBySceneLayer.ContainsKey(layer))
                {
                    m_dynamicGraphicsBySceneLayer[layer].Remove(activeGraphic);
                    if (m_dynamicGraphicsBySceneLayer[layer].Count == 0)
                    {
                        m_dynamicGraphicsBySceneLayer.Remove(layer);
                    }
                }
                if (m_animatedGraphicsBySceneLayer.ContainsKey(layer))
                {
                    m_animatedGraphicsBySceneLayer[layer].Remove(activeGraphic);
                    if (m_animatedGraphicsBySceneLayer[layer].Count == 0)
                    {
                        m_animatedGraphicsBySceneLayer.Remove(layer);
                    }
                }
            }
        }
    }

    private void activateGraphic
        (SceneLocationLayer locLayer, LocationLayerGraphic graphic,
         int indexWithinLayer, bool startAnimating)
    {
        SceneLayer layer = locLayer.getSceneLayer();
        string guid = graphic.getGUID();
        // A second activation for the same GUID is refused with a warning, which keeps one
        // ActiveGraphic per GUID.
        if (m_activeGraphicByGUID.ContainsKey(guid))
        {
            LOGGER.warn("Attempt to activate already active graphic: " + graphic);
            return;
        }

        ActiveGraphic activeGraphic = new ActiveGraphic
            (graphic, indexWithinLayer, this, GridViewerPanel.MILLIS_PER_TICK);
        m_activeGraphicByGUID[guid] = activeGraphic;
        foreach (CardViewerRenderer renderer in m_renderers)
        {
            renderer.addActiveGraphic(locLayer, activeGraphic);
        }

        activeGraphic.setCurrentGridCoords(m_displayedGridCoords);

        // Dynamic and animated are exclusive here. Dynamic graphics are only tracked and never
        // started by this method.
        if (activeGraphic.isDynamic())
        {
            if (!m_dynamicGraphicsBySceneLayer.ContainsKey(layer))
            {
                m_dynamicGraphicsBySceneLayer[layer] = new List<ActiveGraphic>();
            }
            m_dynamicGraphicsBySceneLayer[layer].Add(activeGraphic);
        }
        else if (startAnimating && activeGraphic.isAnimated())
        {
            activeGraphic.addListener(m_animationListener);
            if (!m_animatedGraphicsBySceneLayer.ContainsKey(layer))
            {
                m_animatedGraphicsBySceneLayer[layer] = new List<ActiveGraphic>();
            }
            m_animatedGraphicsBySceneLayer[layer].Add(activeGraphic);
            // The animation is rewound to fraction 0, started, and then synced to the clock's
            // current time, so it measures from this tick.
            activeGraphic.setElapsedFraction(0.0f);
            activeGraphic.start();
            SimulationClock clock = m_gridViewerPanel.getSimulationClock();
            activeGraphic.setElapsedTicks(clock.getElapsedTicks(),
                                          clock.getElapsedMillis());

            // A soundtrack starts only while the card is in play and the graphic belongs to a
            // location in view. During a transition, either endpoint counts; otherwise only the
            // current location does.
            if (activeGraphic.isSoundtrackEnabled() && isInPlay())
            {
                LocationLayerGraphic newCardGraphic = activeGraphic.getGraphic();
                SceneLocation graphicLocation = newCardGraphic.getAncestorByType<SceneLocation>();
                if (getTarget() is LocationTransition)
                {
                    LocationTransition transition = (LocationTransition)getTarget();
                    if (graphicLocation.Equals(transition.getDestLocation())
                        || graphicLocation.Equals(transition.getOriginLocation()))
                    {
                        fireSoundtrackAnimationStarted(newCardGraphic);
                    }
                }
                else if (graphicLocation.Equals(getCurrentLocation()))
                {
                    fireSoundtrackAnimationStarted(newCardGraphic);
                }
            }

            if (LOGGER.isDebugEnabled())
            {
                LOGGER.debug("Starting animation " + activeGraphic + " at: " + clock.getElapsedTicks()
                             + " duration = " + activeGraphic.getDurationInMillis());
            }
        }
    }

    /// <summary>
    /// Script graphics come first. Predicated layer graphics are added when satisfied. Unpredicated
    /// ones are added only when the scene layer has no states and the layer has no script object.
    /// For example, a graphic without a predicate in a layer whose scene layer has two states is
    /// never shown.
    /// </summary>
    private List<LocationLayerGraphic> getEnabledGraphics(SceneLocationLayer locLayer)
    {
        bool alwaysDisplay = locLayer.getSceneLayer().getStates().Count > 0;
        List<LocationLayerGraphic> result = new List<LocationLayerGraphic>();

        ScriptObject scriptObject = locLayer.getScriptObject();
        if (scriptObject != null)
        {
            result.AddRange(scriptObject.getGraphics(locLayer));
        }

        foreach (LocationLayerGraphic graphic in locLayer.getGraphics())
        {
            Predicate layerPredicate = graphic.getPredicate();
            if (layerPredicate == null)
            {
                if (!alwaysDisplay && scriptObject == null)
                {
                    result.Add(graphic);
                }
            }
            else if (m_gridViewerPanel.getCardStateManager().isSatisfied(layerPredicate))
            {
                result.Add(graphic);
            }
        }

        return result;
    }

    private void updateTransitions()
    {
        // The list is rebuilt from scratch on every call, so targets other than a location leave
        // it empty and activateAutoTransitions does nothing.
        m_locationTransitions.Clear();

        ProjectComponent adjustedTarget = getAdjustedTarget();
        SceneLocation sceneLocation = adjustedTarget as SceneLocation;
        if (sceneLocation != null)
        {
            // The returned hotspot list is edited in place.
            List<LocationTransition> hotspots = m_panel.getHotspots();

            // remove transitions whose predicates aren't currently satisfied
            for (int i = 0; i < hotspots.Count; ++i)
            {
                LocationTransition transition = hotspots[i];
                if (!m_gridViewerPanel.getCardStateManager().predicateIsSatisfied(transition)
                    || !sceneLocation.getTransitions().Contains(transition))
                {
                    hotspots.RemoveAt(i);
                    // Stepping back after RemoveAt keeps the next element from being skipped. With
                    // [T1, T2] both unsatisfied, index 0 removes T1, i becomes 0 again, and T2 is
                    // removed as well.
                    --i;
                }
            }

            // add any transitions whose predicates are currently satisfied
            foreach (LocationTransition transition in sceneLocation.getTransitions())
            {
                if (m_gridViewerPanel.getCardStateManager().predicateIsSatisfied(transition))
                {
                    if (!hotspots.Contains(transition))
                    {
                        hotspots.Add(transition);
                    }
                    // Every satisfied transition of the location is recorded, including ones
                    // already shown as hotspots.
                    m_locationTransitions.Add(transition);
                }
            }
        }
        else
        {
            LocationTransition transition = adjustedTarget as LocationTransition;
            if (transition != null)
            {
                // A transition target shows only itself as a hotspot, and none at all if it is
                // AUTO.
                m_panel.clearHotspots();
                if (transition.getHotspotStyle()
                    != LocationTransition.HotspotStyle.AUTO)
                {
                    m_panel.addHotspot(transition);
                }
            }
        }
    }

    private void updateHoleGraphics()
    {
        // True if any current graphic of any location layer is a hole graphic that is not sealed.
        // Under-captured cards trigger this through their listener.
        m_hasUnsealedHoles = false;
        foreach (SceneLocationLayer locLayer in m_currentGraphicsByLocationLayer.Keys)
        {
            if (m_currentGraphicsByLocationLayer.ContainsKey(locLayer))
            {
                foreach (LocationLayerGraphic graphic in m_currentGraphicsByLocationLayer[locLayer])
                {
                    HoleGraphic holeGraphic = graphic as HoleGraphic;
                    if (holeGraphic != null && !holeGraphic.isSealed())
                    {
                        m_hasUnsealedHoles = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the cache built in the constructor. Entries of other types under the same key are
    /// filtered out by the as-cast.
    /// </summary>
    private List<T> getCardDescendantsByType<T>() where T : ProjectComponent
    {
        List<T> result = new List<T>();
        if (m_projectComponentsByType.ContainsKey(typeof(T)))
        {
            foreach (ProjectComponent component in m_projectComponentsByType[typeof(T)])
            {
                T descendant = component as T;
                if (descendant != null)
                {
                    result.Add(descendant);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Renders locations of one linked card through its own CardViewerRenderer. It re-aims that
    /// renderer only when asked for a location different from the last one, so repeated requests
    /// for the same location reuse its setup.
    /// </summary>
    private class LinkedLocationRenderer : LinkedGraphic.SceneLocationRenderer
    {
        private SceneLocation m_location;
        private CardViewerRenderer m_renderer;

        public LinkedLocationRenderer(Vector2 size, Card card)
        {
            m_renderer = new CardViewerRenderer(size, card);
        }

        public List<VirtualTexture> GetTextures(SceneLocation location)
        {
            // A null location, or one without a viewpoint, yields an empty result and leaves the
            // cached location unchanged.
            if (location == null)
            {
                return s_empty;
            }

            if (!location.Equals(m_location))
            {
                Viewpoint viewpoint = location.getViewpoint();
                if (viewpoint == null)
                {
                    return s_empty;
                }
                m_renderer.setCurrentViewpoint
                (viewpoint.getCamera(), viewpoint.getViewport());
                m_renderer.setRenderTarget(location);
                m_location = location;
            }

            return m_renderer.GetTextures();
        }

        public List<ActiveGraphicImage> GetGraphics
            (SceneLocation location, Matrix4x4 mat)
        {
            // This list is returned even when nothing can be drawn, so callers always get a list.
            List<ActiveGraphicImage> graphics = ActiveGraphicImage.GetList();
            if (location == null)
            {
                return graphics;
            }

            if (!location.Equals(m_location))
            {
                Viewpoint viewpoint = location.getViewpoint();
                if (viewpoint == null)
                {
                    return graphics;
                }
                m_renderer.setCurrentViewpoint
                (viewpoint.getCamera(), viewpoint.getViewport());
                m_renderer.setRenderTarget(location);
                m_location = location;
            }

            return m_renderer.GetGraphics(mat);
        }

        public CardViewerRenderer getRenderer()
        {
            return m_renderer;
        }

        /// <summary>
        /// Shared empty texture list that hides the outer s_empty within this class. Callers must
        /// not add to it.
        /// </summary>
        private static readonly List<VirtualTexture> s_empty
            = new List<VirtualTexture>();
    }

    // -------------------------------------------------------------------------

    public List<VirtualTexture> GetTextures()
    {
        return m_primaryRenderer.GetTextures();
    }

    /// <summary>
    /// With zero shadow height, the renderer's graphics are returned unchanged. Otherwise one
    /// shadow entry comes first, followed by the card's graphics.
    /// </summary>
    public List<ActiveGraphicImage> GetGraphics(Matrix4x4 mat)
    {
        float shadowHeight = getShadow().getHeight();
        List<ActiveGraphicImage> graphics = m_primaryRenderer.GetGraphics(mat);
        if (shadowHeight == 0.0f)
        {
            return graphics;
        }
        List<ActiveGraphicImage> shadowedGraphics = ActiveGraphicImage.GetList();
        ActiveGraphicImage graphic = ActiveGraphicImage.Get();
        graphic.m_id = m_card.getIDPath(10);
        // The shadow offset grows with height. At the maximum height of 6, it is shifted by 12 on
        // both x and y.
        Vector3 offset = new Vector3(2 * shadowHeight, 2 * shadowHeight, 0.0f);
        Vector3 scale = new Vector3(1, 1, 1);
        graphic.m_matrix = Matrix4x4.TRS(offset, Quaternion.identity, scale);
        graphic.m_shadowHeight = shadowHeight;
        graphic.m_cardShadow = true;
        // The shadow is cast by the same graphics list that is appended after it.
        graphic.m_shadowCaster = graphics;
        graphic.m_alpha = MathUtils.rangeFraction(shadowHeight, 30, 0);
        graphic.m_haze = new Color(0, 0, 0, 1);
        shadowedGraphics.Add(graphic);
        shadowedGraphics.AddRange(graphics);
        return shadowedGraphics;
    }

    public void CleanUp()
    {
        // Stops clock ticks reaching this viewer, then tears down the panel and destroys its
        // GameObject.
        m_gridViewerPanel.getSimulationClock().removeListener(m_clockListener);
        if (m_panel != null)
        {
            m_panel.CleanUp();
            UnityEngine.Object.Destroy(m_panel.gameObject);
        }
    }

    public Rect GetBounds()
    {
        Rect bounds = m_panel.getBounds();
        // this will only cover the card itself;
        //  the shadow will be large by comparison,
        //  and shifted both right and down
        float width = bounds.width;
        float height = bounds.height;
        // Keeps the panel's size but moves it to the origin. For example, bounds at (50, 20) of
        // size 100 by 80 become (0, 0, 100, 80).
        bounds.xMin = 0.0f;
        bounds.yMin = 0.0f;
        bounds.xMax = width;
        bounds.yMax = height;
        return bounds;
    }

    public RectTransform GetPanelRectTransform()
    {
        return m_panel.GetRectTransform();
    }

    /// <summary>
    /// Satisfied transitions of the current location, rebuilt by updateTransitions and read by
    /// activateAutoTransitions.
    /// </summary>
    private List<LocationTransition> m_locationTransitions;
    /// <summary>
    /// Animator for a targeted graphic. It is created by setTarget and kept apart from
    /// m_activeGraphicByGUID.
    /// </summary>
    private ActiveGraphic m_selectedActiveGraphic;
    /// <summary>
    /// Animation of the targeted transition, attached to the listener by setLocationTransition.
    /// </summary>
    private SimulationClockAnimation m_transitionAnimation;
    /// <summary>
    /// May be rewritten by getAdjustedTarget to the card's starting location.
    /// </summary>
    private ProjectComponent m_target;
    /// <summary>
    /// True from a timed activateTransition until its animation completes.
    /// </summary>
    private bool m_inTransition;
    /// <summary>
    /// Recomputed by updateHoleGraphics and read by hasHoles.
    /// </summary>
    private bool m_hasUnsealedHoles;

    /*
     * A map from each StateContainer (SceneLayer or SceneField) in this card 
     * that has a state and for which we have a non-null state to the current 
     * state SceneLayerState for that container. The current state for a 
     * container is the first explicitly assigned state for that container or 
     * the initial state of the container if no state has been explicitly 
     * assigned yet.
     */
    private Dictionary<StateContainer, SceneLayerState> m_states;

    /// <summary>
    /// Stored after the panel update in setDisplayedGridCoords, and read by updateDisplay.
    /// </summary>
    private bool m_onGrid;
    private HashSet<CardLink> m_activeCardLinks;
    /// <summary>
    /// Number of active links facing each direction. The panel shows a direction while its count is
    /// above zero.
    /// </summary>
    private Dictionary<Grid.Direction, int> m_activeLinkCountByDir;
    private HashSet<CardLink> m_enabledCardLinks;
    /// <summary>
    /// Same counting as for active links, kept separately for enabled links.
    /// </summary>
    private Dictionary<Grid.Direction, int> m_enabledLinkCountByDir;
    private bool m_inPlay;
    private GridCoords m_displayedGridCoords;
    private Viewpoint m_homeViewpoint;
    private HashSet<CardViewer.Option> m_enabledOptions;

    /// <summary>
    /// Components of the card grouped by type, filled once in the constructor.
    /// </summary>
    private Dictionary<Type, List<ProjectComponent>> m_projectComponentsByType;
    /// <summary>
    /// Notified through snapshot arrays, so changing this list during a notification is allowed.
    /// </summary>
    private List<CardViewerListener> m_listeners;

    private List<CardViewer> m_underCapturedCards;
    private List<CardViewer> m_overCapturedCards;
    /// <summary>
    /// Keyed by scene layer, and a key is present only while its list holds at least one running
    /// animated graphic.
    /// </summary>
    private Dictionary<SceneLayer, List<ActiveGraphic>> m_animatedGraphicsBySceneLayer;
    private Dictionary<SceneLayer, List<ActiveGraphic>> m_dynamicGraphicsBySceneLayer;
    /// <summary>
    /// At most one ActiveGraphic per graphic GUID, enforced by activateGraphic.
    /// </summary>
    private Dictionary<string, ActiveGraphic> m_activeGraphicByGUID;
    /// <summary>
    /// Current enabled graphics of each location layer, in the order updateCurrentGraphics stored
    /// them.
    /// </summary>
    private Dictionary<SceneLocationLayer, List<LocationLayerGraphic>> m_currentGraphicsByLocationLayer;

    /*
     * This attribute is used to detect erroneous reentrant calls to 
     * getCurrentLayerStates(), since the caller modifies m_states.
     */
    private int m_statesInUse;
}
