/*
 * Interface sound keys: PICK_UP_CARD is 0 and PUT_DOWN_CARD is 1.
 */
using UnityEngine;

public enum InterfaceSoundKey {
	PICK_UP_CARD, PUT_DOWN_CARD
}
