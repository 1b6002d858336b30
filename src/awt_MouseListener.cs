/*
 * Mouse enter, exit, press and release callbacks, each given an awt_MouseEvent.
 */
using UnityEngine;

public interface awt_MouseListener {

	  void mouseEntered(awt_MouseEvent e);

	  void mouseExited(awt_MouseEvent e);

	  void mousePressed(awt_MouseEvent e);

	  void mouseReleased(awt_MouseEvent e);
}
