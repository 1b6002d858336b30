using UnityEngine;

    /// <summary>
    /// Subclasses write their result into the ref argument and return nothing.
    /// </summary>
    public abstract class CoordinateTransform
    {

        protected MotionKeyframesGraphic m_owner;

        public CoordinateTransform(MotionKeyframesGraphic owner)
        {
            this.m_owner = owner;
        }

        /// <summary>
        /// Transforms from one into the other
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        public abstract void transform(Vector3 from, ref Vector3 to);
    }
