using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A component holding child components in the order they were added; a component is held once.
/// The children's GameObjects are parented by whoever creates them, so the list only records
/// membership, as the layout manager reads it.
/// </summary>
public class awt_Container : awt_Component
{
    private List<awt_Component> m_components = new List<awt_Component>();

    /// <summary>
    /// Adding a component already held moves it to the end.
    /// </summary>
    public void add(awt_Component component)
    {
        m_components.Remove(component);
        m_components.Add(component);
    }

    public void remove(awt_Component component)
    {
        m_components.Remove(component);
    }

    public awt_Component getComponent(int index)
    {
        return m_components[index];
    }

    public int getComponentCount()
    {
        return m_components.Count;
    }

    /// <summary>
    /// The panels have no border, so there are no insets.
    /// </summary>
    public awt_Insets getInsets()
    {
        return new awt_Insets(0, 0, 0, 0);
    }
}
