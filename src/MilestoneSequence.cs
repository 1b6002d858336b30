/*
 * An ordered list of Milestone components, read from a nested "milestones" XML element, with each
 * milestone registered as a child. getMilestones returns null until that element has been
 * imported.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class MilestoneSequence : ProjectComponent
{
    private const string ELEMENT_NAME = "MilestoneSequence";

    private const string FIELD_MILESTONES = "milestones";

    public static Icon ICON = null;

    private List<Milestone> m_milestones;

    public MilestoneSequence() : base()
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
                        case FIELD_MILESTONES:
                            // Each "milestones" element replaces the whole list rather than
                            // appending to it, and the new entries are registered as children
                            // right away.
                            m_milestones = ComponentList<Milestone>.Import(reader, null);

                            this.RegisterChildren(m_milestones);

                            result = true;
                            break;
                        default: break;
                    }
                    break;
                default:
                    // Non-element nodes are logged and rejected, while unknown element names
                    // return false without logging.
                    UnityEngine.Debug.Log("Unexpected element - " + reader.NodeType + " : " + reader.Name); 
                    result = false; 
                    break;
            }
        }
        return result;
    }

    public override string Type() { return ELEMENT_NAME; }


    public List<Milestone> getMilestones()
    {
        return m_milestones;
    }
}
