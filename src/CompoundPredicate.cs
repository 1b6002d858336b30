/*
 * Combines a list of child predicates under one operator (match any, match all, or a boolean
 * formula) read from the XML configuration. Attribute import stores the operator and the formula
 * text, and converts that text into a formula object. The "predicates" child element is imported
 * through the predicate factory, registered as children and, under FORMULA, seeded into a variable
 * table keyed by each child's ID. Callers read the children, the table and the parsed formula
 * through the getters.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class CompoundPredicate : Predicate
{
    public enum Operator
    {
        ANY,
        ALL,
        FORMULA
    }
    public const string ELEMENT_NAME = "CompoundPredicate";
    private const string ATTR_PREDICATE_OPERATOR = "predicateOperator";
    private const string ATTR_PREDICATE_FORMULA = "predicateFormula";

    private const string FIELD_PREDICATES = "predicates";
    /** Operator to use when testing predicates list. */
    private Operator m_predicateOperator = Operator.ALL;
     /** Formula to use when testing predicates list. */
    private string m_predicateFormula;
    /// <summary>
    /// Formula produced from m_predicateFormula by the implicit conversion in attribute import.
    /// </summary>
    private BooleanFormulaParser.Formula m_parsedPredicateFormula;
    /** Predicates to test. */
    private List<Predicate> m_predicates;
    /// <summary>
    /// Truth value per child predicate ID. It is created only when the operator is FORMULA, and
    /// stays null otherwise.
    /// </summary>
    private Dictionary<string, bool> m_varValues;

    /**
     * Default constructor.
     */
    public CompoundPredicate()
    {

    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool worked = base._ImportAttributes(attributes);
        worked &= GetAttribute(attributes, ATTR_PREDICATE_OPERATOR, out m_predicateOperator);
        // The formula is optional; the conversion runs even when it is absent.
        GetAttribute(attributes, ATTR_PREDICATE_FORMULA, out m_predicateFormula);
        m_parsedPredicateFormula = m_predicateFormula;
        return worked;
    }

    public override bool _Import(XmlTextReader reader)
    {
        // A true base result means the base class consumed this element, so the local fields are
        // not checked.
        bool worked = base._Import(reader);
        if (worked)
        {
            return true;
        }
        if (reader.NodeType != XmlNodeType.Element)
        {
            Debug.Log("Unexpected element - " + reader.NodeType + " : "
                    + reader.Name);
            return false;
        }
        switch (reader.Name)
        {
            case FIELD_PREDICATES:
                // The factory chooses AtomicPredicate or CompoundPredicate from each element name,
                // so compound predicates can nest.
                m_predicates = ComponentList<Predicate>.Import(reader, Predicate.PredicateFactory);
                // add variable list for this predicate
                if (m_predicateOperator == Operator.FORMULA)
                {
                    // This relies on the operator attribute having been read first. Children
                    // sharing an ID collapse into one entry: two children left at the default ID
                    // "predicate" yield a single key, starting at false.
                    m_varValues = new Dictionary<string, bool>();
                    foreach (Predicate predicate in m_predicates)
                    {
                        m_varValues[predicate.getID()] = false;
                    }
                }
                RegisterChildren(m_predicates);
                worked = true;
                break;
            default:
                break;
        }
        return worked;
    }

    public override string Type()
    {
        return ELEMENT_NAME;
    }

    public List<Predicate> getChildPredicates()
    {
        return m_predicates;
    }

    public Dictionary<string, bool> getChildVarValues()
    {
        return m_varValues;
    }

    public bool hasChildPredicates()
    {
        return m_predicates.Count > 0;
    }

    public Operator getOperator()
    {
        return m_predicateOperator;
    }

    public BooleanFormulaParser.Formula getFormula()
    {
        return m_parsedPredicateFormula;
    }
	
	// ----------------------------------------------------
	/**
	 * Returns the displayable name of this element.
	 * @return	string version of this element.
	 */
	public override string getDisplayName(bool htmlOK) 
    {
        // A single child is shown as itself, with no operator label.
        if (m_predicates.Count == 1)
        {
            return m_predicates[0].getDisplayName(htmlOK);
        }
        string name = "Predicates:";
        if ( m_predicates.Count == 0 )
            name = name + " (empty)";
		else if ( getOperator() == Operator.ALL )
        	name = name + " (match all)";
		else if ( getOperator() == Operator.ANY )
        	name = name + " (match any)";
		else 
        {
			if ( getOperator() == Operator.FORMULA )
            	name = name + string.Format(" (f = '{0}')", m_predicateFormula);
        }
        return name;
    }
}
