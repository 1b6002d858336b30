/*
 * Device status on an int base, running from INACTIVE 0 to ERROR 3.
 */
using UnityEngine;

namespace _PointerInputDevice
{
    public enum Status : int {
        INACTIVE, CONNECTED, WORKING, ERROR
    }
}
