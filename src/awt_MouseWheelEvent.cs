using UnityEngine;

/// <summary>
/// A mouse event raised by the wheel.
/// </summary>
public class awt_MouseWheelEvent : awt_MouseEvent
{
    public awt_MouseWheelEvent(Vector2 point, int button, bool shiftDown, bool controlDown)
        : base(point, button, shiftDown, controlDown)
    {
    }
}
