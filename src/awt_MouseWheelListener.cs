/*
 * A single callback that receives an awt_MouseWheelEvent.
 */
using UnityEngine;

public interface awt_MouseWheelListener {

	  void mouseWheelMoved(awt_MouseWheelEvent e);
}
