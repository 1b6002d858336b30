namespace UnityEngine.EventSystems
{
    /// <summary>
    /// The pointer the game reads: the engine's mouse, or a cursor steered by the joystick
    /// (SixAxis) with ACTION as the left button. Whichever was used last is the pointer; the
    /// joystick cursor starts where the mouse was.
    /// </summary>
    public static class InputModule
    {
        private static int s_frame = -1;
        private static bool s_usingJoystick;
        private static Vector2 s_lastMousePosition;
        private static Vector2 s_joystickPosition;
        private static Vector2 s_joystickVelocity;

        public static Vector2 GetMousePos()
        {
            UpdateFrame();
            return s_usingJoystick ? s_joystickPosition : (Vector2)Input.mousePosition;
        }

        public static bool GetMouseButtonDown(int button)
        {
            UpdateFrame();
            return Input.GetMouseButtonDown(button) || IsJoystickButton(button, SixAxis.GetButtonPress());
        }

        public static bool GetMouseButton(int button)
        {
            UpdateFrame();
            return Input.GetMouseButton(button) || IsJoystickButton(button, SixAxis.GetButtonHold());
        }

        public static bool GetMouseButtonUp(int button)
        {
            UpdateFrame();
            return Input.GetMouseButtonUp(button) || IsJoystickButton(button, SixAxis.GetButtonRelease());
        }

        public static bool IsUsingJoystick()
        {
            UpdateFrame();
            return s_usingJoystick;
        }

        private static bool IsJoystickButton(int button, SixAxis.ButtonDir buttons)
        {
            return s_usingJoystick && button == 0 && (buttons & SixAxis.ButtonDir.ACTION) != 0;
        }

        /// <summary>
        /// Once a frame: picks the device in use and moves the joystick cursor. Its speed eases
        /// toward the stick's deflection times the joystick speed, at the acceleration while the
        /// stick is held and at the deceleration once it is let go.
        /// </summary>
        private static void UpdateFrame()
        {
            if (s_frame == Time.frameCount)
            {
                return;
            }
            s_frame = Time.frameCount;

            Vector2 mousePosition = Input.mousePosition;
            Vector2 stick = SixAxis.GetJoystick();
            if (mousePosition != s_lastMousePosition || Input.GetMouseButton(0) || Input.GetMouseButtonUp(0))
            {
                s_usingJoystick = false;
            }
            else if (stick != Vector2.zero || SixAxis.GetButtonHold() != SixAxis.ButtonDir.NONE)
            {
                if (!s_usingJoystick)
                {
                    s_joystickPosition = mousePosition;
                    s_joystickVelocity = Vector2.zero;
                }
                s_usingJoystick = true;
            }
            s_lastMousePosition = mousePosition;

            if (s_usingJoystick)
            {
                Vector2 change = stick * Settings.GetJoystickSpeed() - s_joystickVelocity;
                float rate = (stick == Vector2.zero) ? Settings.GetJoystickDecel() : Settings.GetJoystickAccel();
                float step = rate * Time.deltaTime;
                if (change.magnitude > step)
                {
                    change *= step / change.magnitude;
                }
                s_joystickVelocity += change;
                s_joystickPosition += s_joystickVelocity * Time.deltaTime;
                s_joystickPosition.x = Mathf.Clamp(s_joystickPosition.x, 0, Screen.width);
                s_joystickPosition.y = Mathf.Clamp(s_joystickPosition.y, 0, Screen.height);
            }
        }
    }
}
