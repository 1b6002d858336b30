using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// An animator which interpolates keyframe values of type Vector3.
/// </summary>
public class Vector3dAnimator : TransformAnimator {

    public Vector3dAnimator(Dictionary<double, Vector3> rawKeyframes, bool normalize) : base(rawKeyframes, normalize){
    }

    /// <summary>
    /// Linear interpolation: fraction 0.25 from (0,0,0) to (4,8,0) gives (1,2,0).
    /// </summary>
    protected override Vector3 interpolate(Vector3 from, Vector3 to, double intervalFraction) {
        return from + ((to - from) * (float)intervalFraction);
    }
}
