/*
 * Serves as the base for pointer input devices that live on Unity objects. It holds the listeners,
 * the click and drag flags and any parameter values. Subclasses report input through the fireEvent
 * overloads: each stamps the event with game time in whole milliseconds and hands it to every
 * listener in the order they were added. The parameter list is empty, so parameters only ever read
 * their defaults, and activation, status and circle centres do nothing here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

    public abstract class AbstractPointerInputDevice : UnityEngine.MonoBehaviour, PointerInputDevice
    {
        /// <summary>
        /// Read by getStatus; nothing in this class writes it, so it keeps its default until a
        /// subclass changes it.
        /// </summary>
        private _PointerInputDevice.Status m_status;
        private bool m_clickEnabled;
        private bool m_dragEnabled;
        /// <summary>
        /// Listeners are kept in the order added, and duplicates are allowed: one added twice hears
        /// each event twice, and removeListener drops only one copy.
        /// </summary>
        private List<PointerInputListener> m_listeners;
        /// <summary>
        /// Only setParameterValue writes here, and only for a parameter that getParameters lists.
        /// </summary>
        private Dictionary<PointerInputDeviceParameter, double> m_parameterValues;

        public AbstractPointerInputDevice()
        {
            m_listeners = new List<PointerInputListener>();
            m_parameterValues = new Dictionary<PointerInputDeviceParameter, double>();
        }

        #region PointerInputDevice interfaces

        public HashSet<PointerInputDeviceParameter> getParameters()
        {
            // Every device returns the same shared empty set, so setParameterValue throws
            // ArgumentException for any parameter.
            return s_empty;
        }

        public void setParameterValue(PointerInputDeviceParameter parameter, double value)
        {
            if (!getParameters().Contains(parameter))
            {
                throw new ArgumentException("Unrecognized parameter: " + parameter);
            }
            else
            {
                m_parameterValues[parameter] = value;
                onParameterChange(parameter);
            }
        }

        public double getParameterValue(PointerInputDeviceParameter parameter)
        {
            double result = double.NaN;
            // TryGetValue overwrites the NaN start, so a parameter never set reads as its own
            // default value, not NaN.
            if (!m_parameterValues.TryGetValue(parameter, out result) )
            {
                return parameter.getDefaultValue();
            }
            else
            {
                return result;
            }
        }

        //inherited from InputDevice:

        public abstract string getDisplayName();

        public void activate()
        {
        }

        public void deactivate()
        {
        }

        public bool isCursorPainted()
        {
            return false;
        }

        //and from ClickInputDevice:

        public bool isClickEnabled()
        {
            return this.m_clickEnabled;
        }

        public void setClickEnabled(bool clickEnabled)
        {
            this.m_clickEnabled = clickEnabled;
        }

        //and from DragInputDevice:

        public bool isDragEnabled()
        {
            return this.m_dragEnabled;
        }

        public void setDragEnabled(bool dragEnabled)
        {
            this.m_dragEnabled = dragEnabled;
        }

        //and from CircleInputDevice:

        public void setCircleCenters(HashSet<Vector2> circleCenters)
        {
        }

        public abstract void setTarget(awt_Component targetComponent);

        public void addListener(PointerInputListener listener)
        {
            this.m_listeners.Add(listener);
        }

        public void removeListener(PointerInputListener listener)
        {
            this.m_listeners.Remove(listener);
        }

        public abstract _PointerInputDevice.Gesture getButtonActivationGesture();

        public void updateStatus()
        {
        }

        public abstract void cancelDrag();

        public _PointerInputDevice.Status getStatus()
        {
            return m_status;
        }

        #endregion

        /// <summary>
        /// Called when a <code>PointerInputDeviceParameter</code> value is set. Called <em>after</em> the parameter value
        /// has been set.
        /// </summary>
        protected void onParameterChange(PointerInputDeviceParameter parameter)
        {
        }

        protected void fireEvent(PointerInputEvent.Type type, Vector2 location, Vector2 delta)
        {
            // No secondary locations: the event gets null for them.
            fireEvent(type, location, delta, null);
        }

        protected void fireEvent(PointerInputEvent.Type type, Vector2 location, Vector2 delta, List<Vector2> secondaryLocations)
        {
            // Game time in seconds becomes truncated milliseconds: 2.5 s gives 2500 and 0.0019 s
            // gives 1. This is the same clock AbstractAnimation feeds its animations.
            long ticks = (long)(Startup.GameTime() * 1000);

            PointerInputEvent e = new PointerInputEvent(type, ticks, location, delta, secondaryLocations);

            fireEvent(e);
        }

        protected void fireCircleEvent(PointerInputEvent.Type type, Vector2 location, Vector2 circleCenter, float circleFractionComplete)
        {
            long ticks = (long)(Startup.GameTime() * 1000);

            // A circle event takes the circle's centre and completed fraction, with no delta or
            // secondary locations.
            PointerInputEvent e = new PointerCircleEvent(type, ticks, location, circleCenter, circleFractionComplete);

            fireEvent(e);
        }

        protected void fireEvent(PointerInputEvent e)
        {
            // Listeners run one after another on the calling thread. A listener must not add or
            // remove listeners during dispatch, since List's enumerator then throws
            // InvalidOperationException.
            foreach (PointerInputListener listener in this.m_listeners)
            {
                listener.eventOccurred(this, e);
            }
        }

        private static HashSet<PointerInputDeviceParameter> s_empty = new HashSet<PointerInputDeviceParameter>();
    }
