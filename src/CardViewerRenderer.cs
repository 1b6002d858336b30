/*
 * Decides which scene location layers a card viewer shows, and passes them with their graphics to
 * a ParallaxEngine. Setting a render target clears the engine. It then walks outward from the
 * target's location, or from a transition's locations, through shown and background locations,
 * adding each displayed layer with a Transform3D built up along the way. Active graphics are
 * registered per location layer and pushed to the engine for the visible layers by
 * updateActiveGraphics, which also runs at the end of each rebuild. Textures and graphic images
 * for drawing are then read back out of the engine.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class CardViewerRenderer {
    #region Private members
    ParallaxEngine m_parallaxEngine;

    /// <summary>
    /// Cleared and refilled on every rebuild, never reassigned, so the sets returned by the getters
    /// reflect later rebuilds.
    /// </summary>
    HashSet<SceneLocationLayer> m_visibleLocationLayers;
    HashSet<SceneLayer> m_visibleSceneLayers;

    /// <summary>
    /// Registrations here survive render-target changes; only entries whose layer is currently
    /// visible reach the engine.
    /// </summary>
    Dictionary<SceneLocationLayer, List<ActiveGraphic>> m_activeGraphicsByLocationLayer;
    ActiveGraphic m_selectedGraphicAnimator;

    ProjectComponent m_displayTarget;
    /// <summary>
    /// Locations on the current addVisibleLocation call chain; empty between rebuilds, since each
    /// call removes its location on the way out.
    /// </summary>
    HashSet<SceneLocation> m_addingLocations;
    #endregion

    #region Public members
    /// <summary>
    /// The size goes only to the ParallaxEngine; no layers exist until setRenderTarget is first
    /// called with a non-null target.
    /// </summary>
    public CardViewerRenderer(Vector2 size, Card card) {
        m_parallaxEngine = new ParallaxEngine(size);
		m_visibleLocationLayers = new HashSet<SceneLocationLayer>();
		m_visibleSceneLayers = new HashSet<SceneLayer>();
        m_activeGraphicsByLocationLayer = new Dictionary<SceneLocationLayer, List<ActiveGraphic>>();
        m_addingLocations = new HashSet<SceneLocation>();
    }
    /// <summary>
    /// Options other than SHOW_REFS and SHOW_BOUNDARIES are ignored.
    /// </summary>
    public void setOptionEnabled(CardViewer.Option option, bool enabled)   {
        switch(option) {
            case CardViewer.Option.SHOW_REFS:
                m_parallaxEngine.setShowRefs(enabled);
                break;
            case CardViewer.Option.SHOW_BOUNDARIES:
                m_parallaxEngine.setShowBoundaries(enabled);
                break;
        }
    }

    public void setCurrentViewpoint(_Camera currentCamera, Rectangle4d viewport) {
        m_parallaxEngine.setCurrentViewpoint(currentCamera, viewport);
    }

    public void setRenderTarget(ProjectComponent displayTarget) {
        // Setting the same target twice does not rebuild, and since the field starts null, a null
        // target on the first call returns here too.
        if (object.Equals(m_displayTarget, displayTarget)) {
            return;        // Ignore no-op changes
        }
        m_displayTarget = displayTarget;
        updateVisibleLocations();
    }
    
    public HashSet<SceneLocationLayer> getVisibleLocationLayers() { return m_visibleLocationLayers; }
    public HashSet<SceneLayer> getVisibleSceneLayers() { return m_visibleSceneLayers; }

    public string getInfo() {
        Debug.Log("CardViewerRenderer.getInfo not implemented");
        return m_parallaxEngine.getInfo(); 
    }


    /// <summary>
    /// Duplicates are kept, so adding the same graphic twice lists it twice; the engine sees the
    /// change only on the next updateActiveGraphics.
    /// </summary>
    public void addActiveGraphic(SceneLocationLayer locLayer, ActiveGraphic activeGraphic) {
        if (!m_activeGraphicsByLocationLayer.ContainsKey(locLayer)) {
            m_activeGraphicsByLocationLayer[locLayer] = new List<ActiveGraphic>();
        }
        m_activeGraphicsByLocationLayer[locLayer].Add(activeGraphic);
    }
    /// <summary>
    /// Removes one occurrence; an unknown layer or graphic does nothing, and a list emptied this
    /// way stays in the map.
    /// </summary>
    public void removeActiveGraphic(SceneLocationLayer locLayer, ActiveGraphic activeGraphic) {
        if (m_activeGraphicsByLocationLayer.ContainsKey(locLayer)) {
            m_activeGraphicsByLocationLayer[locLayer].Remove(activeGraphic);
        }
    }
    public void setSelectedGraphicAnimator(ActiveGraphic selectedGraphicAnimator) { m_selectedGraphicAnimator = selectedGraphicAnimator; }

    /// <summary>
    /// Each visible layer gets its list, or null when nothing was registered for it. The selected
    /// graphic is passed last as a one-element list for its own layer, even when that layer is not
    /// among the visible ones.
    /// </summary>
    public void updateActiveGraphics() {
        foreach (SceneLocationLayer locationLayer in m_visibleLocationLayers) {
            List<ActiveGraphic> activeGraphicsForLayer = null;
            m_activeGraphicsByLocationLayer.TryGetValue(locationLayer, out activeGraphicsForLayer);
            m_parallaxEngine.setLayerGraphics(locationLayer, activeGraphicsForLayer);
        }

        if (m_selectedGraphicAnimator != null) {
            SceneLocationLayer layer = m_selectedGraphicAnimator.getLocationLayer();
            m_parallaxEngine.setLayerGraphics(layer, new List<ActiveGraphic>(new ActiveGraphic[] { m_selectedGraphicAnimator }));
        }

    }
    #endregion

    #region Private methods

    /// <summary>
    /// A LocationTransition contributes every location from its animation, or none without one. Any
    /// other target contributes its nearest SceneLocation ancestor. Each starting location begins
    /// with its own new Transform3D(true).
    /// </summary>
    private void updateVisibleLocations() {
        m_parallaxEngine.clearLayers();
        m_visibleLocationLayers.Clear();
        m_visibleSceneLayers.Clear();

        List<SceneLocation> transitionLocations = new List<SceneLocation>();
        LocationTransition transition = m_displayTarget as LocationTransition;
        if (transition != null) {
            LocationTransitionAnimation animator = transition.getTransitionAnimation();
            if (animator != null) {
                transitionLocations = animator.getTransitionLocations();
            }
        } else if (m_displayTarget != null) {
            SceneLocation loc = m_displayTarget.getAncestorByType<SceneLocation>();
            if (loc != null) {
                transitionLocations.Add(loc);
            }
        }
        
        foreach (SceneLocation location in transitionLocations) {
            addVisibleLocation(location, new Transform3D(true));
        }

        // Pushes the registered graphics for the newly visible layers to the freshly filled
        // engine.
        updateActiveGraphics();
    }

    private void addVisibleLocation(SceneLocation location, Transform3D transform) {
        // A location already being added further up (locations that show each other, or a
        // looping background chain) is not added again.
        if (!m_addingLocations.Add(location)) {
            return;
        }
        // When the target is itself a SceneLocationLayer, only layers sharing its SceneLayer go to
        // the engine, though every displayed layer is still recorded as visible.
        SceneLocationLayer singleLayer = m_displayTarget as SceneLocationLayer;

        foreach (SceneLocationLayer locLayer in location.getDisplayedLocationLayers()) {
            m_visibleLocationLayers.Add(locLayer);

            m_visibleSceneLayers.Add(locLayer.getSceneLayer());

            if (singleLayer == null || (object.Equals(locLayer.getSceneLayer(), singleLayer.getSceneLayer()))) {
                // Each engine layer is given a new Transform3D built from the current one rather
                // than the caller's object.
                m_parallaxEngine.addLayer(locLayer, new Transform3D(transform));
            }
        }

        // Shown locations reuse the caller's transform.
        foreach (SceneLocation showLocation in location.getShowOtherLocations()) {
            addVisibleLocation(showLocation, transform);
        }
        
        SceneLocation backgroundSceneLocation = location.getBackgroundLocation();
        if (backgroundSceneLocation != null) {
            // With an invalid coordinate map the caller's transform object is passed on unchanged.
            // Otherwise a new one is built from it and multiplied by the map, so each background
            // level adds its own map on top of its parent's transform.
            Transform3D backgroundTransform = new Transform3D(false);

            Transform3D coordMap = location.getBackgroundCoordTransform();
            if (coordMap.Invalid()) {
                // Copy coordinate system from foreground location
                backgroundTransform = transform;
            } else {
                // Create new viewport based on warping coordinates
                backgroundTransform = new Transform3D(transform);
                backgroundTransform.mul(coordMap);
            }
            addVisibleLocation(backgroundSceneLocation, backgroundTransform);
        }
        // Removing on exit lets a location be reached again through a separate, non-cyclic path,
        // such as two sibling locations that both show it.
        m_addingLocations.Remove(location);
    }


    #endregion






    // <VirtualTexture>

    // return list of textures to load or build
    public List<VirtualTexture> GetTextures() {
        return m_parallaxEngine.GetTextures();
    }

    // <ActiveGraphic>

    public List<ActiveGraphicImage> GetGraphics(Matrix4x4 mat) {
        // The haze colour of every layer-haze part is set to transparent black on the returned
        // objects themselves before they are handed back.
        List<ActiveGraphicImage> copylist = m_parallaxEngine.GetGraphics(mat);

        // clear haze layers
        foreach (var part in copylist) {
            if (part.m_isLayerHaze) {
                part.m_layerHaze = new Color(0, 0, 0, 0);
            }
        }

        return copylist;
    }

}
