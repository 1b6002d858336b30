using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Convenience class for finding the value for an indescrete parameter over time.  Given a set of keyframes and their
/// associated values at each keyframe, the value at any time can be calculated based on an interpolation at that time.
/// The interpolation itself is subject to the derived classes.
/// </summary>
/// <remarks>
/// If constructed with the normalize flag set to true, the keyframe values are mapped to the range [0, 1] such that
/// the smallest and largest keyframes are mapped to 0 and 1, respectively.  This is valuable in situations where the
/// actual keyframes themselves are only meant to denote relative, not absolute time.
/// </remarks>
public abstract class TransformAnimator
{
    /// <summary>
    /// Value lookup based on keyframes.  Expected to be sorted by keyframe.
    /// </summary>
    private CheapSortedList m_valuesByKeyframe;

    /// <seealso cref="isNormalized"/>
    private bool m_normalized;

    /// <summary>
    /// Performs the actual interpolation calculation.
    /// </summary>
    /// <param name="from">starting value</param>
    /// <param name="to">ending value</param>
    /// <param name="intervalFraction">fraction of interval between from and to that should be attained to</param>
    /// <returns></returns>
    protected abstract Vector3 interpolate(Vector3 from, Vector3 to, double intervalFraction);

    /// <summary>
    /// Constructs a <tt>TransformAnimator</tt> for the given set of keyframes and their associated values.
    /// </summary>
    /// <param name="rawKeyframes">map of keyframes to values</param>
    /// <param name="normalize">whether to map the keyframes to the range [0, 1]</param>
    public TransformAnimator(Dictionary<double, Vector3> rawKeyframes, bool normalize)
    {
        // Remap keyframes to be [0, 1]
        m_normalized = normalize;
        // Normalization maps the smallest keyframe to 0 and the largest to 1, so with raw keys 10,
        // 15 and 30 the stored keys become 0, 0.25 and 1.
        if (normalize)
        {
            Dictionary<double, Vector3> normalizedKeyframes = new Dictionary<double, Vector3>();

            // The bounds start at the infinities so that the first key seen replaces both of them.
            double maxKeyframe = double.NegativeInfinity;
            double minKeyframe = double.PositiveInfinity;
            foreach (double keyframe in rawKeyframes.Keys)
            {
                maxKeyframe = Math.Max(keyframe, maxKeyframe);
                minKeyframe = Math.Min(keyframe, minKeyframe);
            }

            foreach (double oldKeyframe in rawKeyframes.Keys)
            {
                double normalizedKeyframe = MathUtils.rangeFraction(oldKeyframe, minKeyframe, maxKeyframe);
                // Keys that land on the same normalized value overwrite one another, and the one
                // visited last wins.
                normalizedKeyframes[normalizedKeyframe] = rawKeyframes[oldKeyframe];
            }

            m_valuesByKeyframe = new CheapSortedList(normalizedKeyframes);
        }
        else
        {
            m_valuesByKeyframe = new CheapSortedList(rawKeyframes);
        }
    }

    /// <returns> the set of keyframes </returns>
    public IList<double> getKeyframes()
    {
        return m_valuesByKeyframe.Keys;
    }

    /// <returns> the set of keyframes and associated values </returns>
    public CheapSortedList getValuesByKeyframe()
    {
        return m_valuesByKeyframe;
    }

    /// <returns> the last, or greatest, keyframe in the collection. </returns>
    public double getLastKeyframe()
    {
        // An empty animator reports 0 as its last keyframe instead of indexing past the end.
        if (m_valuesByKeyframe.Count == 0)
        {
            return 0;
        }
        return m_valuesByKeyframe.Keys[m_valuesByKeyframe.Count - 1];
    }

    /// <returns>
    /// whether keyframes have been normalized to be within [0, 1]. if true, the values that were passed in at
    ///         construction time are not meaningful in the normalized space </returns>
    public bool isNormalized()
    {
        return m_normalized;
    }

    /// <param name="frame"> time continuum to query </param>
    /// <returns> interpolation between values at frames </returns>
    public Vector3 getValueAt(double frame)
    {
        // Short-circuit for empty set
        if (m_valuesByKeyframe.Count == 0)
        {
            // With no keyframes there is nothing to interpolate, so the zero vector comes back for
            // every frame.
            return Vector3.zero;
        }

        Vector3 exactValue;
        // See if there is an exact match for our frame
        if (m_valuesByKeyframe.TryGetValue(frame, out exactValue))
        {
            return exactValue;
        }

        int floorIndex; // inclusive
        int ceilingIndex; // inclusive
        m_valuesByKeyframe.GetFloorAndCeiling(frame, out floorIndex, out ceilingIndex);

        // Short-circuit if both indices are the same
        if (floorIndex == ceilingIndex)
        {
            // When floor and ceiling resolve to one index there is no interval, so that value is
            // used as is.
            return m_valuesByKeyframe.Values[floorIndex];
        }

        // A frame before the first keyframe clamps to the first value.
        if (floorIndex < 0)
        {
            // Lower bound
            return m_valuesByKeyframe.Values[0];
        }

        // A frame after the last keyframe clamps to the last value.
        if (ceilingIndex >= m_valuesByKeyframe.Values.Length)
        {
            // Upper bound
            return m_valuesByKeyframe.Values[m_valuesByKeyframe.Values.Length - 1];
        }

        double floorKeyframe = m_valuesByKeyframe.Keys[floorIndex];
        double ceilingKeyframe = m_valuesByKeyframe.Keys[ceilingIndex];
        // The fraction is the position of the frame within its interval; for example, frame 0.5
        // between keys 0.25 and 1 gives one third.
        double timePercentageIntoInterval = MathUtils.rangeFraction(frame, floorKeyframe, ceilingKeyframe);

        return interpolate(m_valuesByKeyframe.Values[floorIndex], m_valuesByKeyframe.Values[ceilingIndex], timePercentageIntoInterval);
    }
}
