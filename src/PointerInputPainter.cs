/*
 * Holds pointer, cursor and gesture state fields. The constructor and setMaxDisplayedCircleRadius
 * have empty bodies, so neither stores or draws anything.
 */
using System.Collections.Generic;
using UnityEngine;

public class PointerInputPainter
{
	private awt_BufferedImage
		m_hourglassImage;
	private Vector2
		m_hourglassImageSize;
	private PointerInputEvent
		m_lastMotionEvent,
		m_lastDragEvent;

	private PointerCircleEvent
		m_lastCircleEvent;
	private PointerInputEvent
		m_lastPauseEvent;

	private bool
		m_isWaitCursor,
		m_isMouseOver,
		m_pointerIsVisible;
	private List<Vector2>
		m_secondaryCursorLocations;

	public PointerInputPainter() {
	}

	public void setMaxDisplayedCircleRadius(double maxDisplayedCircleRadius) {
	}
}
