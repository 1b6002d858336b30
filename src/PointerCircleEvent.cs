/*
 * Pointer event carrying a circle gesture's center and completion fraction, limited to the three
 * circle event types.
 */
using System.Collections.Generic;
using UnityEngine;

    /// <summary>
    /// <code>PointerInputEvent</code> decendent that can be created from related circle based<code>PointerInputDevices</code>
    /// </summary>
    public class PointerCircleEvent : PointerInputEvent
    {

        /// <summary>
        /// The constructor rejects any type outside this set.
        /// </summary>
        public static HashSet<PointerInputEvent.Type> CIRCLE_TYPES = new HashSet<PointerInputEvent.Type>(new Type[] {Type.CIRCLE_STARTED, Type.CIRCLE_UPDATED, Type.CIRCLE_ENDED});

        private Vector2 circleCenter;
        private float circleFractionComplete;

        /// <summary>
        /// Always passes a zero delta and null to the base; a type outside CIRCLE_TYPES throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public PointerCircleEvent(Type type, long timeStamp, Vector2 location, Vector2 circleCenter,
            float circleFractionComplete)
            : base(type, timeStamp, location, new Vector2(0, 0), null)
        {
            if (!CIRCLE_TYPES.Contains(type))
            {
                throw new System.ArgumentOutOfRangeException("Invalid event type: " + type);
            }

            this.circleCenter = circleCenter;
            this.circleFractionComplete = circleFractionComplete;
        }

        public Vector2 getCircleCenter()
        {
            return this.circleCenter;
        }

        /// <summary>
        /// Distance from the center to the pointer location; center (0, 0) with the pointer at (3,
        /// 4) gives 5.
        /// </summary>
        public double getCircleRadius()
        {
            return (circleCenter - getPointerLocation()).magnitude;
        }

        public float getCircleFractionComplete()
        {
            return this.circleFractionComplete;
        }
    }
