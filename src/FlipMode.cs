/*
 * Two flip directions; RightToLeft is 0, so it is the enum's default value.
 */
using UnityEngine;

public enum FlipMode {
	RightToLeft, 
	LeftToRight
}
