/*
 * A single float-to-float mapping from an input fraction to an interpolation fraction.
 */
using UnityEngine;

public interface InterpolationFunction {

	  float getInterpFraction(float inputFraction);
}
