using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The component of the awt layer, carried by a GameObject with a RectTransform. Bounds are in the
/// parent's panel coordinates: x right and y down from the parent's top-left corner, in the
/// parent rect's units. The mouse listeners are only kept here; pointer input is read by
/// MouseInputDevice from the engine's Input.
/// </summary>
public class awt_Component : MonoBehaviour
{
    private List<awt_MouseListener> m_mouseListeners = new List<awt_MouseListener>();
    private List<awt_MouseMotionListener> m_mouseMotionListeners = new List<awt_MouseMotionListener>();

    public RectTransform GetRectTransform()
    {
        return (RectTransform)transform;
    }

    public void setBounds(Rect bounds)
    {
        setBounds((int)bounds.x, (int)bounds.y, (int)bounds.width, (int)bounds.height);
    }

    /// <summary>
    /// The rect is anchored at the parent's top-left corner with its pivot at its own bottom-left
    /// corner, so anchoredPosition is (x, -(y + height)) and sizeDelta is the size.
    /// </summary>
    public void setBounds(int x, int y, int width, int height)
    {
        RectTransform rt = GetRectTransform();
        rt.anchorMin = new Vector2(0, 1);
        rt.anchorMax = new Vector2(0, 1);
        rt.pivot = Vector2.zero;
        rt.sizeDelta = new Vector2(width, height);
        rt.anchoredPosition = new Vector2(x, -(y + height));
    }

    /// <summary>
    /// Reads back what setBounds placed.
    /// </summary>
    public Rect getBounds()
    {
        RectTransform rt = GetRectTransform();
        Vector2 size = rt.rect.size;
        return new Rect(rt.anchoredPosition.x, -rt.anchoredPosition.y - size.y, size.x, size.y);
    }

    public Vector2 getSize()
    {
        return GetRectTransform().rect.size;
    }

    public int getWidth()
    {
        return (int)GetRectTransform().rect.width;
    }

    public int getHeight()
    {
        return (int)GetRectTransform().rect.height;
    }

    public void addMouseListener(awt_MouseListener listener)
    {
        m_mouseListeners.Add(listener);
    }

    public void removeMouseListener(awt_MouseListener listener)
    {
        m_mouseListeners.Remove(listener);
    }

    public void addMouseMotionListener(awt_MouseMotionListener listener)
    {
        m_mouseMotionListeners.Add(listener);
    }

    public void removeMouseMotionListener(awt_MouseMotionListener listener)
    {
        m_mouseMotionListeners.Remove(listener);
    }
}
