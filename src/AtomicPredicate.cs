using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// <summary>
/// A predicate testing the state of a single subject component.
/// </summary>
public class AtomicPredicate : Predicate
{
    /**
     * Returns the 'nice' name of this subclass. This is the value of the
     * element in the configuration file which indicates that the following XML
     * subtree should be parsed as this subclass.
     */
    public const string ELEMENT_NAME = "AtomicPredicate";

    /** Attribute key for negated field. */
    private const string ATTR_NEGATED = "negated";
    /** Attribute key for mouseOverOnly field. */
    private const string ATTR_MOUSE_OVER_ONLY = "mouseOverOnly";
    /** Attribute key for subject field. */
    private const string ATTR_SUBJECT = "subject";
    /** Attribute key for cardStatus field. */
    private const string ATTR_CARD_STATUS = "cardStatus";
    /** Attribute key for coordinates field. */
    private const string ATTR_COORDS = "requiredCoords";

    /** True iff this is a "negative" predicate. */
    private bool m_negated = false;
    /** True iff predicate only enables the button when the mouse is over it. */
    private bool m_mouseOverOnly = false;
    /** The subject of this predicate. */
    private Reference<ProjectComponent> m_predicateSubject;
    /** The required status of this card. */
    private CardStatus m_cardStatus = CardStatus.NONE;
    /** Declarations of the required card status. */
    public enum CardStatus
    {
        NONE,
        IN_PLAY,
        ON_GRID,
        AT_COORDS,
        CAPTOR_AT_COORDS
    };

    /** The coordinate values for required grid coordinates. */
    private GridCoords m_requiredCoords = GridCoords.INVALID;

    /**
     * Default constructor.
     */
    public AtomicPredicate()
    {
    }

    // ----------------------------------------------------
    /**
     * Imports attributes from XML.
     *
     * @param attributes
     *            the attributes to init from
     * @return true if import succeeds.
     */
    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        // Negated, mouseOverOnly and cardStatus count toward success; subject and coords may be
        // absent without failing the import.
        bool worked = base._ImportAttributes(attributes);
        worked &= GetAttribute(attributes, ATTR_NEGATED, out m_negated);
        worked &= GetAttribute(attributes, ATTR_MOUSE_OVER_ONLY, out m_mouseOverOnly);
        // A missing subject is allowed because getPredicateSubject falls back to the enclosing
        // card.
        GetAttribute(attributes, ATTR_SUBJECT, this, out m_predicateSubject);
        worked &= GetAttribute(attributes, ATTR_CARD_STATUS, out m_cardStatus);
        GetAttribute(attributes, ATTR_COORDS, out m_requiredCoords);
        return worked;
    }

    public override bool _Import(XmlTextReader reader)
    {
        return base._Import(reader);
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

    public bool isNegated()
    {
        return m_negated;
    }

    /// <summary>
    /// Falls back to the nearest Card ancestor when the reference does not resolve, so a predicate
    /// inside a card tests that card by default.
    /// </summary>
    public ProjectComponent getPredicateSubject()
    {
        ProjectComponent subject = m_predicateSubject.resolve();
        if (subject == null) {
            return getAncestorByType<Card>();
        }
        return subject;
    }

    public CardStatus getCardStatus()
    {
        return m_cardStatus;
    }

    /// <summary>
    /// An invalid or absent coordinate attribute reads as row 0, col 0, so AT_COORDS without coords
    /// tests the grid origin.
    /// </summary>
    public GridCoords getRequiredCoords()
    {
        if (!m_requiredCoords.Valid()) {
            return new GridCoords(0, 0);
        }
        return m_requiredCoords;
    }

    public bool isMouseOverOnly()
    {
        return m_mouseOverOnly;
    }
	
	// ----------------------------------------------------
	/**
	 * Returns a version of the displayable name of this element. Typically the
	 * display name will be the 'id' field, or if none, then class name.
	 * @return	string version of this element.
	 */
	public override string getDisplayName(bool htmlOK) 
    {
        // The ID prefix is built before the null check, but a null subject returns "auto" and
        // drops it.
        ProjectComponent subject = getPredicateSubject();
        string name;
        if (!getID().Equals(Predicate.DEFAULT_ID))
            name = string.Format(htmlOK ? "<b>{0}: </b>" : "{0}: ", getID());
        else
            name = string.Empty;
        if (subject == null) {
            return "auto";
        }
        string qualifier = m_negated ? "is not" : "is";
        string subjectName = subject.getID();
        // Compares card ancestors with object.Equals, so two subjects with no card ancestor count
        // as the same card.
        bool differentCard = !object.Equals(getAncestorByType<Card>(),
                subject.getAncestorByType<Card>());
        // "true" is the text for subject types not matched below; it ignores both format
        // arguments.
        string format = "true";
        if (subject is Card)
        {
            // A Card subject is always shown highlighted, even when it is this predicate's own
            // card.
            differentCard = true;
            format = "Card {0} {1}";
        }
        else if (subject is SceneLocation)
        {
            subjectName = subject.getIDPath(1,".");
            // Arguments are swapped here so the text reads "Location is X" rather than "Location X
            // is".
            format = "Location {1} {0}";
        }
        else if (subject is SceneLayerState)
        {
            subjectName = subject.getIDPath(2, ".");
            format = "State {0} {1} active";
        }
        else if (subject is CardLink)
        {
            subjectName = subject.getIDPath(2, ".");
            format = "Link {0} {1} active";
        }
        else if (subject is LocationTransition)
        {
            subjectName = subject.getIDPath(2, ".");
            format = "Transition {0} {1} active";
        }
        else if (subject is Script)
        {
            subjectName = subject.getIDPath(1, ".");
            format = "Script {0} {1} satisfied";
        }
        else if (subject is StateTransition)
        {
            StateTransition tr = (StateTransition)subject;
            // Builds "<state> to <destination>" from the two objects' string forms, not their IDs.
            subjectName = tr.getAncestorByType<SceneLayerState>() + " to " + tr.getDestinationState();
            format = "Transition {0} {1} satisfied";
        }
        if (htmlOK)
        {
            subjectName = "<i>" + subjectName + "</i>";
            if (differentCard)
                subjectName = "<font color=#BB7700>" + subjectName + "</font>";
        }
        name = name + string.Format(format, subjectName, qualifier);
		// Status and mouse-over suffixes are appended after the format, so they follow the
		// qualifier text.
		if ( m_cardStatus == CardStatus.IN_PLAY )
        	name = name + " (in play)";
		else if ( m_cardStatus == CardStatus.ON_GRID )
        	name = name + " (on grid)";
		else if ( m_cardStatus == CardStatus.AT_COORDS )
        {
            GridCoords coords = getRequiredCoords();
            name = name + string.Format(" (row = {0}, col = {1})", coords.getRow(), coords.getCol());
        }
		else if ( m_cardStatus == CardStatus.CAPTOR_AT_COORDS )
        {
            GridCoords coords = getRequiredCoords();
            name = name + string.Format(" (capt: row = {0}, col = {1})", coords.getRow(), coords.getCol());
        }
        if ( m_mouseOverOnly )
            name = name + " (m)";

        // The html wrapper goes around the whole string, including the bold ID prefix.
        return htmlOK ? "<html>" + name + "</html>" : name;
    }
}
