using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// <summary>
/// A link to a card (possibly in another location).
/// </summary>
public class CardLink : ProjectComponent
{
    public const string ELEMENT_NAME = "CardLink";
    private const string ATTR_OTHER_CARD = "otherCard";
    private const string ATTR_OTHER_CARD_LOCATIONS = "otherCardLocations";
    private const string ATTR_DIRECTION = "direction";
    private const string ATTR_IS_ORIGINATOR = "isOriginator";
    private const string ATTR_ENABLED_DURING_TRANSITION = "enabledDuringTransition";

    private const string FIELD_PREDICATE = "predicate";
    /** The other card. */
    private Reference<Card> m_otherCard;
    /** The location where the other card should be. */
    private ReferenceList<SceneLocation> m_otherCardLocations;
    /** Grid direction from this card to the other card. */
    private Grid.Direction m_direction = Grid.Direction.UNDER;
    /** True iff the link originates at this card. */
    private bool m_isOriginator = false;
    /** True iff the link is enabled while transitioning between scene layers. */
    private bool m_isEnabledDuringTransitions = false;
    /** Predicate to test for visibility. */
    private CompoundPredicate m_predicate;

    /**
     * Default constructor.
     */
    public CardLink()
    {
    }

    /// <summary>
    /// Every attribute here counts toward success, so a missing other card or location list fails
    /// the import.
    /// </summary>
    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool worked = base._ImportAttributes(attributes);
        worked &= GetAttribute(attributes, ATTR_OTHER_CARD, this, out m_otherCard);
        worked &= GetAttribute(attributes, ATTR_OTHER_CARD_LOCATIONS, this, out m_otherCardLocations);
        worked &= GetAttribute(attributes, ATTR_DIRECTION, out m_direction);
        worked &= GetAttribute(attributes, ATTR_IS_ORIGINATOR, out m_isOriginator);
        worked &= GetAttribute(attributes, ATTR_ENABLED_DURING_TRANSITION, out m_isEnabledDuringTransitions);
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
    public override bool _Import(XmlTextReader reader)
    {
        // Base import handles common elements first; only elements it rejects reach the switch
        // below.
        bool worked = base._Import(reader);
        if (worked)
        {
            return true;
        }
        // Anything other than an element start is reported and fails the import.
        if (reader.NodeType != XmlNodeType.Element)
        {
            Debug.Log("Unexpected element - " + reader.NodeType + " : "
                    + reader.Name);
            return false;
        }
        switch (reader.Name)
        {
            case FIELD_PREDICATE:
                // Only the first predicate in the list is kept; any others are parsed and dropped.
                List<CompoundPredicate> predicates = ComponentList<CompoundPredicate>.Import(reader);
                if (predicates.Count > 0)
                {
                    setPredicate(predicates[0]);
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
     * Gets the other card.
     *
     * @return the other card
     */
    public Card getOtherCard() {
        return m_otherCard.resolve();
    }
    /**
     * Gets the other card location.
     *
     * @return the locations of the other card
     */
    public List<SceneLocation> getOtherCardLocations() {
        return m_otherCardLocations.resolve();
    }

    public bool isEnabledDuringTransitions()
    {
        return m_isEnabledDuringTransitions;
    }


    /**
     * Gets the direction.
     * @return the direction
     */
    public Grid.Direction getDirection() {
        return m_direction;
    }

    /**
     * Is link absorbant?
     */
    public bool isAbsorbant() {
        return m_isOriginator;
    }
    public bool isOriginating() {
        return m_isOriginator;
    }

    public CompoundPredicate getPredicate()
    {
        return m_predicate;
    }

    /// <summary>
    /// Registers the predicate as a child so it joins this link's component tree.
    /// </summary>
    private void setPredicate(CompoundPredicate predicate)
    {
        m_predicate = predicate;
        if (m_predicate != null)
        {
            registerChild(m_predicate);
        }
    }
}
