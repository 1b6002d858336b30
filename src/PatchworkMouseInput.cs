/*
 * Mouse device that shows no in-context instructions and supplies no instruction painter.
 */
using UnityEngine;

public class PatchworkMouseInput : MouseInputDevice, PatchworkInputDevice, PointerInputDevice {
	
	public bool showInstructionsInContext() {
		return false;
	}
	public PointerInputInstructionPainter getInstructionPainter() {
		return null;
	}
}
