/*
 * A generic blend between two values of T, placed by a double interval fraction.
 */
using UnityEngine;

public interface Interpolator<T> {

	  T interpolate(T from, T to, double intervalFraction);
}
