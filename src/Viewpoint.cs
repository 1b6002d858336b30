/*
 * Supplies a _Camera, a Rectangle4d viewport and a double clip distance.
 */
using UnityEngine;

public interface Viewpoint {

	  _Camera getCamera();

	  Rectangle4d getViewport();

	  double getClipDistance();
}
