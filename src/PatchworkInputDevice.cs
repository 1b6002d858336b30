/*
 * Extends PointerInputDevice with an in-context instructions flag and an instruction painter.
 */
using UnityEngine;

public interface PatchworkInputDevice : PointerInputDevice {
    bool showInstructionsInContext();

    PointerInputInstructionPainter getInstructionPainter();
}
