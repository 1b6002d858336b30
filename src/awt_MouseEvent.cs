using UnityEngine;

/// <summary>
/// A mouse event: where it happened, which button (1 is the left one) and the modifier keys held.
/// </summary>
public class awt_MouseEvent
{
    private Vector2 m_point;
    private int m_button;
    private bool m_shiftDown;
    private bool m_controlDown;

    public awt_MouseEvent(Vector2 point, int button, bool shiftDown, bool controlDown)
    {
        m_point = point;
        m_button = button;
        m_shiftDown = shiftDown;
        m_controlDown = controlDown;
    }

    public Vector2 getPoint()
    {
        return m_point;
    }

    public int getButton()
    {
        return m_button;
    }

    public bool isShiftDown()
    {
        return m_shiftDown;
    }

    public bool isControlDown()
    {
        return m_controlDown;
    }
}
