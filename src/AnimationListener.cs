/*
 * Callbacks that take the _Animation as source, for start, stop and progress changes.
 */
using UnityEngine;

public interface AnimationListener {

	  void animationStarted(_Animation source);

	  void animationStopped(_Animation source);

	  void elapsedFractionChanged(_Animation source, float elapsedFraction);
}
