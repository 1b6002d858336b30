/*
 * Models one state of a layer and holds the outgoing StateTransitions imported from the
 * "transitions" child element and registered as its children. StateContainer calls
 * hasForwardTransitions to find states that lead nowhere.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Random = System.Random;

/// <summary>
/// A state that a layer can be in, (e.g., "open," "lying down," "broken"). Layers generally switch
/// between several states while still sharing many graphics.
/// </summary>
public class SceneLayerState : ProjectComponent
{
    public const string ELEMENT_NAME = "StateFlag";
    private const string FIELD_TRANSITIONS = "transitions";

    private List<StateTransition> m_transitions;

    public SceneLayerState ()
    {
        // Starting with an empty list lets getTransitions and hasForwardTransitions run on a state
        // that had no transitions element.
        m_transitions = new List<StateTransition> ();
    }

    public override bool _Import (XmlTextReader reader)
    {
        bool ok = base._Import (reader);

        if (!ok)
        {
            switch (reader.NodeType)
            {
            case XmlNodeType.Element:
                switch (reader.Name)
                {
                case FIELD_TRANSITIONS:
                    m_transitions = ComponentList<StateTransition>.Import (reader);

                    RegisterChildren (m_transitions);

                    ok = true;
                    break;
                }
                break;
            default:
                UnityEngine.Debug.Log ("Unexpected element - " + reader.NodeType.ToString () + " : " + reader.Name);
                ok = false;
                break;
            }
        }

        return ok;
    }

    public override string Type ()
    {
        return ELEMENT_NAME;
    }

    // api
    public List<StateTransition> getTransitions ()
    {
        return m_transitions;
    }

    /// <summary>
    /// Returns true as soon as one transition's destination resolves. A state whose transitions all
    /// resolve to null counts as terminal, the same as a state with no transitions.
    /// </summary>
    public bool hasForwardTransitions()
    {
        foreach (StateTransition transition in getTransitions())
        {
            if (transition.getDestinationState() != null)
            {
                return true;
            }
        }
        return false;
    }
}
