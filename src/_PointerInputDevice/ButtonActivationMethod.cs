/*
 * Button activation methods: CLICK is 0 and CIRCLE is 1.
 */
using UnityEngine;

namespace _PointerInputDevice
{
    public enum ButtonActivationMethod {
        CLICK, CIRCLE
    }
}
