/*
 * Represents a card loaded from XML. Its attributes supply references to a starting location, a
 * preload state and an ending state, plus two enable flags. The "scenes" child element supplies
 * the Scene list, which is registered as this card's children. Reference fields are resolved
 * lazily through their getters. getStartingLocation falls back to the first SceneLocation
 * descendant when its reference resolves to nothing. freeResources walks every
 * LocationLayerGraphic descendant, so resources held below the card are released in one call.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// <summary>
///     Top-level container for a card. A card has a main part that contains its main script and a
///     preload part that contains an optional preload script. The main part holds three state
///     containers: cardState, deckState, and drawState.
/// </summary>
public class Card : ProjectComponent
{
    // private XML constants
    public const string ELEMENT_NAME = "Card";
    private const string FIELD_SCENES = "scenes";
    private const string ATTR_START_LOCATION = "startingLocation";
    private const string ATTR_PRELOAD_STATE = "preloadState";
    private const string ATTR_ENDING_STATE = "endingState";
    private const string ATTR_IS_PRELOAD_ENABLED = "isPreloadEnabled";
    private const string ATTR_IS_PUBLISH_ENABLED = "isPublishEnabled";

    // data members
    private List<Scene> m_scenes;
    private Reference<SceneLocation> m_startingLocation;
    private Reference<SceneLayerState> m_preloadState;
    private Reference<SceneLayerState> m_endingState;
    /// <summary>
    /// Both flag defaults hold only until _ImportAttributes runs, because its out parameters always
    /// overwrite them with whatever the attribute reader assigns.
    /// </summary>
    private bool m_isPublishEnabled = true;
    private bool m_isPreloadEnabled = true;

    public Card()
    {
        // do nothing
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool ok = base._ImportAttributes(attributes);

        // Only the starting location and the two flags feed the returned status; the preload and
        // ending state lookups below are optional and their results are ignored.
        ok &= _Component.GetAttribute<SceneLocation>(attributes, ATTR_START_LOCATION, this, out m_startingLocation);

        _Component.GetAttribute<SceneLayerState>(attributes, ATTR_PRELOAD_STATE, this, out m_preloadState);
        _Component.GetAttribute<SceneLayerState>(attributes, ATTR_ENDING_STATE, this, out m_endingState);

        ok &= _Component.GetAttribute(attributes, ATTR_IS_PRELOAD_ENABLED, out m_isPreloadEnabled);
        ok &= _Component.GetAttribute(attributes, ATTR_IS_PUBLISH_ENABLED, out m_isPublishEnabled);

        return ok;
    }

    public override bool _Import(XmlTextReader reader)
    {
        bool result = base._Import(reader);

        // Child elements reach this switch only when the base class did not handle them. An
        // element with an unknown name leaves result false without logging, while a non-element
        // node logs and fails.
        if (!result)
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    switch (reader.Name)
                    {
                        case FIELD_SCENES:
                            m_scenes = ComponentList<Scene>.Import(reader);

                            RegisterChildren(m_scenes);

                            result = true;
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    UnityEngine.Debug.Log("Unexpected element - " + reader.NodeType.ToString() + " : "
                        + reader.Name);
                    result = false;
                    break;
            }
        }

        return result;
    }

    public override string Type()
    {
        return ELEMENT_NAME;
    }

    public List<Scene> getScenes()
    {
        return m_scenes;
    }

    /// <summary>
    /// Gets the starting location of this card. This is the first location the player sees when
    /// they're presented with the card, prior to the card's script awarding the player multiple
    /// starts.
    /// </summary>
    public SceneLocation getStartingLocation()
    {
        SceneLocation startingLocation = m_startingLocation.resolve();
        if (startingLocation == null)
        {
            // Fallback when the reference resolves to null: the first SceneLocation among the
            // card's descendants, in the order getDescendantsByType returns them. With none, the
            // result stays null.
            List<SceneLocation> locations = this.getDescendantsByType<SceneLocation>(new List<SceneLocation>());
            if (locations.Count > 0)
            {
                startingLocation = locations[0];
            }
        }
        return startingLocation;
    }

    public SceneLayerState getPreloadState()
    {
        return m_preloadState.resolve();
    }

    public void setPreloadState(SceneLayerState preloadState)
    {
        // Builds a new reference from this card and the given state rather than altering the old
        // one; getPreloadState resolves it again on each call.
        m_preloadState = new Reference<SceneLayerState>(this, preloadState);
    }

    public SceneLayerState getEndingState()
    {
        return m_endingState.resolve();
    }

    public bool isPreloadEnabled()
    {
        return m_isPreloadEnabled;
    }

    public bool isPublishEnabled()
    {
        return m_isPublishEnabled;
    }

    public virtual void freeResources()
    {
        foreach (LocationLayerGraphic graphic in this.getDescendantsByType<LocationLayerGraphic>())
        {
            graphic.freeResources();
        }
    }
}
