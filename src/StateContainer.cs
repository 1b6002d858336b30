/*
 * Holds a layer's SceneLayerStates imported from the "states" child element, with an optional
 * initialState reference that falls back to the first declared state. getStates(true) orders the
 * states so that each one comes after every state that can transition into it. It computes this
 * with a depth-first walk over reversed transitions. getStates() and getStates(false) return the
 * stored list in declared order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using UnityEngine;

/// <summary>
/// A container of SceneLayerState objects which can be transitioned between when gameplay
/// predicates are met.
/// </summary>
public abstract class StateContainer : ProjectComponent
{
    // XML constants
    private const string ATTR_INITIAL_STATE = "initialState";

    private const string FIELD_STATES = "states";

    // data members
    private List<SceneLayerState> m_states;
    private Reference<SceneLayerState> m_initialState;

    public StateContainer()
    {
        // Starting empty lets getStates and getInitialState work on a container that had no states
        // element.
        m_states = new List<SceneLayerState>();
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool ok = base._ImportAttributes(attributes);

        _Component.GetAttribute<SceneLayerState>(attributes, ATTR_INITIAL_STATE, this, out m_initialState);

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
                        case FIELD_STATES:
                            m_states = ComponentList<SceneLayerState>.Import(reader);

                            RegisterChildren(m_states);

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

    public List<SceneLayerState> getStates(bool topologicalOrder)
    {
        if (topologicalOrder)
        {
            List<SceneLayerState> result = new List<SceneLayerState>();

            // Calculate a topological order of states via a reverse DFS.
            HashSet<SceneLayerState> starts = new HashSet<SceneLayerState>();
            // Maps each destination to the states that have a transition into it. A source with
            // two transitions to the same destination is listed twice, and the visited check
            // absorbs the repeat.
            Dictionary<SceneLayerState, List<SceneLayerState>> reverseTransitions = new Dictionary<SceneLayerState, List<SceneLayerState>>();
            foreach (SceneLayerState state in m_states)
            {
                // States with no resolvable forward transition are the sinks the walk starts from.
                // Iteration over this HashSet has no defined order, so the relative order of
                // separate chains can vary.
                if (!state.hasForwardTransitions())
                {
                    starts.Add(state);
                }
                foreach (StateTransition transition in state.getTransitions())
                {
                    SceneLayerState destination = transition.getDestinationState();
                    if (destination == null)
                    {
                        continue;
                    }
                    List<SceneLayerState> predecessors;
                    if (!reverseTransitions.TryGetValue(destination, out predecessors))
                    {
                        predecessors = new List<SceneLayerState>();
                        reverseTransitions[destination] = predecessors;
                    }
                    predecessors.Add(state);
                }
            }
            HashSet<SceneLayerState> visited = new HashSet<SceneLayerState>();
            foreach (SceneLayerState start in starts)
            {
                // Example: for A→B and B→C, only C is a start. Visiting C recurses to B and then
                // A, which adds A, B and C in that order.
                addWithAllPrecedingStates(start, result, reverseTransitions, visited);
            }

            // In case we've got cycles or unreachable states, just add them without obeying topology.
            // This will break predicates but we don't want to shunt the state from the scene.
            foreach (SceneLayerState state in m_states)
            {
                // Example: if A and B transition only into each other, there is no sink. Visiting
                // A first reaches B, whose predecessor A is already visited, so B is added before
                // A. This pass also makes each state of m_states appear exactly once.
                if (!visited.Contains(state))
                {
                    addWithAllPrecedingStates(state, result, reverseTransitions, visited);
                }
            }

            return result;
        }
        return m_states;
    }

    public List<SceneLayerState> getStates()
    {
        return getStates(false);
    }

    public SceneLayerState getInitialState()
    {
        SceneLayerState state = m_initialState.resolve();
        if (state == null)
        {
            // The fallback uses declared order, not topological order.
            List<SceneLayerState> states = getStates();
            if (states.Count > 0)
            {
                state = states[0];
            }
        }
        return state;
    }

    private void addWithAllPrecedingStates(SceneLayerState state, List<SceneLayerState> result,
        Dictionary<SceneLayerState, List<SceneLayerState>> reverseTransitions, HashSet<SceneLayerState> visited)
    {
        if (visited.Contains(state) || result.Contains(state))
        {
            return;
        }
        // Marking a state visited before walking its predecessors is what stops cycles from
        // recursing forever.
        visited.Add(state);

        // Process our predecessors.
        List<SceneLayerState> predecessors;
        if (reverseTransitions.TryGetValue(state, out predecessors))
        {
            foreach (SceneLayerState predecessor in predecessors)
            {
                addWithAllPrecedingStates(predecessor, result, reverseTransitions, visited);
            }
        }

        // Process ourself.
        result.Add(state);
    }
}
