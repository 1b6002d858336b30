/*
 * Exposes a static controller-input interface in which every query returns zero or NONE, and
 * EatButtonInput and Vibrate do nothing.
 */
using UnityEngine;


public class SixAxis : MonoBehaviour
{
    /// <summary>
    /// Each value is a single bit, so several buttons can be combined in one mask with bitwise OR.
    /// </summary>
    public enum ButtonDir
    {
        NONE = 0x00,
        LEFT = 0x01,
        RIGHT = 0x02,
        UP = 0x04,
        DOWN = 0x08,
        ACTION = 0x10,
        CANCEL = 0x20,
        PING = 0x40,
        PAUSE = 0x80
    }

    public static Vector2 GetJoystick()
    {
        return Vector2.zero;
    }

    public static ButtonDir GetButtonHold()
    {
        return ButtonDir.NONE;
    }

    public static ButtonDir GetButtonPress() 
    {
        return ButtonDir.NONE;
    }

    public static ButtonDir GetButtonRelease()
    {
        return ButtonDir.NONE;
    }

    public static void EatButtonInput()
    {
    }

    public static void Vibrate( float leftMotor, float rightMotor )
    {
    }
}
