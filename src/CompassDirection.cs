/*
 * Eight compass points, the four cardinal ones first; their ordinals run from NORTH 0 to SOUTHWEST
 * 7.
 */
using UnityEngine;

public enum CompassDirection {
	NORTH,
	SOUTH,
	EAST,
	WEST,
	NORTHEAST,
	NORTHWEST,
	SOUTHEAST,
	SOUTHWEST
}
