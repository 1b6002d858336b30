/*
 * A project component that carries a single compound predicate, read from a nested "predicate" XML
 * element. All of its attributes are left to the base class. Once the predicate is imported it is
 * registered as a child of this milestone, and getPredicate returns null until then.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class Milestone : ProjectComponent
{
    private const string ELEMENT_NAME = "Milestone";

    private const string FIELD_PREDICATE = "predicate";
    private CompoundPredicate m_predicate;

    public static Icon ICON = null;

    public Milestone() : base()
    {
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        return base._ImportAttributes(attributes);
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
                        case FIELD_PREDICATE:
                            // Only the first predicate is kept. If the list is empty the field
                            // stays as it was, yet the element is still reported as handled.
                            List<CompoundPredicate> predicates = ComponentList<CompoundPredicate>.Import(reader, null);
                            if (predicates.Count > 0)
                            {
                                setPredicate(predicates[0]);
                            }

                            result = true;
                            break;
                        default: break;
                    }
                    break;
                default:
                    // Non-element nodes are logged and rejected. Elements with other names return
                    // false silently.
                    UnityEngine.Debug.Log("Unexpected element - " + reader.NodeType + " : " + reader.Name); result = false; break;
            }
        }

        return result;
    }

    public override string Type() { return ELEMENT_NAME; }

    public CompoundPredicate getPredicate()
    {
        return m_predicate;
    }

    /// <summary>
    /// A null predicate is stored but never registered, so registerChild only sees real instances.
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
