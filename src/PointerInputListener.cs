/*
 * Receives PointerInputDevice events, and Status changes with a message; Status comes from the
 * _PointerInputDevice namespace.
 */
using System;
using UnityEngine;
using _PointerInputDevice;

public interface PointerInputListener {

	  void eventOccurred(PointerInputDevice source, PointerInputEvent _event);

	  void statusChanged(PointerInputDevice source, Status status, String statusMessage);
}
