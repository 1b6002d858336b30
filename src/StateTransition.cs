/*
 * Describes one outgoing transition of a state: a reference to its destination, three behaviour
 * flags, and predicates combined by an operator. The operator is ALL, ANY or FORMULA, and FORMULA
 * uses a parsed boolean formula. The FORMULA case builds its variable table while the "predicates"
 * element is imported, so it needs the operator already read from the attributes. getDisplayName
 * turns the destination, the operator and the interrupt flag into a short label.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// <summary>
///     Determines how states may transition into other states. Often the predicates are statistical,
///     randomly determining which branch a character or event might take.
/// </summary>
public class StateTransition : ProjectComponent
{
    // private XML constants
    private const string ELEMENT_NAME = "StateTransition";
    private const string ATTR_DEST = "destinationState";
    private const string ATTR_UNSTACKED_ONLY = "onGridOnly";
    private const string ATTR_BIDIRECTIONAL = "bidirectional";
    private const string ATTR_INTERRUPT_ANIMATION = "interruptAnimation";
    private const string ATTR_PREDICATE_OPERATOR = "predicateOperator";
    private const string ATTR_PREDICATE_FORMULA = "predicateFormula";
    private const string FIELD_PREDICATES = "predicates";

    // data members
    private Reference<SceneLayerState> m_destinationState;
    private bool m_unstackedOnly;
    private bool m_bidirectional;
    private bool m_interruptAnimation;
    /// <summary>
    /// This ALL default holds only until _ImportAttributes runs, since the out parameter always
    /// overwrites it.
    /// </summary>
    private CompoundPredicate.Operator m_predicateOperator = CompoundPredicate.Operator.ALL;
    private string m_predicateFormula;
    private BooleanFormulaParser.Formula m_parsedPredicateFormula;
    private List<Predicate> m_predicates;
    private Dictionary<string, bool> m_varValues;

    public StateTransition()
    {
        // do nothing
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool ok = base._ImportAttributes(attributes);

        // The destination and formula lookups do not affect the returned status; only the three
        // flags and the operator do.
        _Component.GetAttribute<SceneLayerState>(attributes, ATTR_DEST, this, out m_destinationState);

        ok &= _Component.GetAttribute(attributes, ATTR_UNSTACKED_ONLY, out m_unstackedOnly);
        ok &= _Component.GetAttribute(attributes, ATTR_BIDIRECTIONAL, out m_bidirectional);
        ok &= _Component.GetAttribute(attributes, ATTR_INTERRUPT_ANIMATION, out m_interruptAnimation);
        ok &= _Component.GetAttribute<CompoundPredicate.Operator>(attributes, ATTR_PREDICATE_OPERATOR, out m_predicateOperator);

        // The formula is optional and does not affect the result; the conversion parses the raw
        // string, which may be null.
        _Component.GetAttribute(attributes, ATTR_PREDICATE_FORMULA, out m_predicateFormula);
        m_parsedPredicateFormula = m_predicateFormula;

        return ok;
    }

    public override bool _Import(XmlTextReader reader)
    {
        bool result = base._Import(reader);

        if (!result)
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    switch (reader.Name)
                    {
                        case FIELD_PREDICATES:
                            m_predicates = ComponentList<Predicate>.Import(reader, Predicate.PredicateFactory);
                            // A variable table is built only under FORMULA, keyed by predicate ID
                            // with every entry starting false. Predicates that share an ID
                            // collapse to one entry, and for other operators getVarValues stays
                            // null. This check sees the operator only if the attributes were
                            // imported before this element.
                            if (m_predicateOperator == CompoundPredicate.Operator.FORMULA)
                            {
                                m_varValues = new Dictionary<string, bool>();
                                foreach (Predicate predicate in m_predicates)
                                {
                                    m_varValues[predicate.getID()] = false;
                                }
                            }
                            RegisterChildren(m_predicates);

                            result = true;
                            break;
                    }
                    break;
                default:
                    UnityEngine.Debug.Log("Unexpected element - " + reader.NodeType.ToString() + " : " + reader.Name);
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

    // api
    public SceneLayerState getDestinationState()
    {
        return m_destinationState.resolve();
    }

    public List<Predicate> getPredicates()
    {
        return m_predicates;
    }

    public Dictionary<string, bool> getVarValues()
    {
        // Null unless the operator was FORMULA when the predicates were imported.
        return m_varValues;
    }

    public bool isUnstackedOnly()
    {
        return m_unstackedOnly;
    }

    public bool isBidirectional()
    {
        return m_bidirectional;
    }

    public bool isInterruptAnimation()
    {
        return m_interruptAnimation;
    }

    public CompoundPredicate.Operator getPredicateOperator()
    {
        return m_predicateOperator;
    }

    public BooleanFormulaParser.Formula getPredicateFormula()
    {
        // Returns the value converted from the raw string during attribute import; it is not
        // derived again here.
        return m_parsedPredicateFormula;
    }

    public override string getDisplayName(bool htmlOK)
    {
        SceneLayerState destinationState = getDestinationState();
        // Example: destination Open, operator ANY and interrupt set give "to Open (match any)
        // (interrupt)". ALL adds no operator suffix, and FORMULA shows the raw formula text, not
        // the parsed one.
        string text = string.Format("to {0}", destinationState == null ? "(none)" : destinationState.ToString());
        if (getPredicateOperator() == CompoundPredicate.Operator.ANY)
        {
            text += " (match any)";
        }
        else if (getPredicateOperator() == CompoundPredicate.Operator.FORMULA)
        {
            text += string.Format(" (f = '{0}')", m_predicateFormula);
        }
        if (isInterruptAnimation())
        {
            text += " (interrupt)";
        }
        return text;
    }

    private void addPredicate(AtomicPredicate predicate, bool notify)
    {
    }

    private void removePredicate(AtomicPredicate predicate, bool notify)
    {
    }
}
