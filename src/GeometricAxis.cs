/*
 * Axis selector: X, Y and Z are 0 to 2 and NONE is 4, so no member has 3.
 */
using UnityEngine;

public enum GeometricAxis {
	X, Y, Z, NONE = 4
}
