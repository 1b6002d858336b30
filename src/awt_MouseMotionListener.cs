/*
 * Drag and move callbacks, each given an awt_MouseEvent.
 */
using UnityEngine;

public interface awt_MouseMotionListener {

	  void mouseDragged(awt_MouseEvent e);

	  void mouseMoved(awt_MouseEvent e);
}
