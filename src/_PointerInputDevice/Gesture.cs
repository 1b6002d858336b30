/*
 * Four pointer gestures with ordinals 0 to 3: click, pause, drag and circle.
 */
using UnityEngine;

namespace _PointerInputDevice
{
    public enum Gesture {
        CLICK, PAUSE, DRAG, CIRCLE
    }
}
