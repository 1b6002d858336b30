/*
 * Generic callbacks from a TargetablePanel<T>: targetModified and targetChanged.
 */
using UnityEngine;

public interface TargetablePanelListener<T> {

	  void targetModified(TargetablePanel<T> source);

	  void targetChanged(TargetablePanel<T> source);
}
