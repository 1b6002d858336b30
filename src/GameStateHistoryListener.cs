/*
 * A single callback, stateChanged, that takes the GameStateHistory as its source.
 */
using UnityEngine;

public interface GameStateHistoryListener {

	  void stateChanged(GameStateHistory source);
}
