/*
 * Animates a short instruction: a pointer moves to a card, drags it across a grid divided into
 * four cells, then moves away. The base class reports progress through elapsedFractionChanged,
 * which stores the fraction, finds the current phase and the fraction within it, and moves and
 * fades the shared instruction pointer image. PopulateMesh reads the same stored fraction to draw
 * the grid, the resting card and, when one applies, the dragged card into a UI mesh. The pointer
 * and the dragged card share the phase timing, eased interpolation and sine-shaped drag arc, so
 * they stay in step.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

/**
 * Animation for instruction window.
 */
public class InstructionAnimation : AbstractAnimation {

	/// <summary>
	/// Enum values double as cursor stop indices: NONE is -1, MOUSE_TO_CARD 0, MOVE_CARD 1 and
	/// MOUSE_FROM_CARD 2, and a phase moves the cursor from stop N to stop N+1.
	/// </summary>
	private enum Phase { NONE=-1, MOUSE_TO_CARD, MOVE_CARD, MOUSE_FROM_CARD }

	private Rect m_boundaryRect;
	/// <summary>
	/// Entry i is active while the elapsed fraction lies in [phaseValues[i], phaseValues[i+1]);
	/// with the timing below, 0 to 0.7 is NONE and each visible phase lasts a tenth of the run.
	/// </summary>
	private Phase[] m_phases = { Phase.NONE, Phase.MOUSE_TO_CARD, Phase.MOVE_CARD, Phase.MOUSE_FROM_CARD };

	// in fractions
	private static Vector2[] CURSOR_STOPS_PROPORTIONAL = {
		new Vector2(0.3f, 0.85f), new Vector2(0.3f, 0.3f), new Vector2(0.8f, 0.3f), new Vector2(0.7f, 0.7f)
	};

	private static SineInterpFunction EASE_THROUGH_FUNC = new SineInterpFunction(-1, 1);

	private static Color SHADOW_COLOR = new Color(0f / 255f, 0f / 255f, 0f / 255f, 80f);
	/// <summary>
	/// Blend amount toward grey or black for strokes and fills; e.g. the border colour is
	/// Lerp(white, black, 0.3), a 70% grey, and the card fill is Lerp(white, grey, 0.15).
	/// </summary>
	private static float s_colorFade = 0.3f;
	/// <summary>
	/// Has one more entry than m_phases, so index i+1 stays in range; an elapsed fraction of 1 or
	/// more matches no interval and yields NONE.
	/// </summary>
	private static float[] phaseValues = { 0f, 0.7f, 0.8f, 0.9f, 1f };

	public InstructionAnimation() {
		// Default area used by PopulateMesh until setBoundaryRect supplies the real one.
		m_boundaryRect = new Rect(0f, 0f, 100f, 100f);
	}

	public void setBoundaryRect(Rect boundaryRect) {
		m_boundaryRect = boundaryRect;
    }

	protected override void elapsedFractionChanged(float elapsedFraction) {

        // Stored first because getPhase and getPhaseFraction read the field, not the parameter.
        m_elapsedFraction = elapsedFraction;
		Phase phase = getPhase();
		float phaseFraction = getPhaseFraction();
		float phaseAlpha = getPhaseAlpha(phase, phaseFraction);
		// Pointer stops lie in a grid half the card size, inset by a quarter on each side; e.g.
		// stop 0 has x = W/4 + 0.3·W/2 = 0.4·W for card width W.
		Rect gridRect = new Rect(PatchworkProject.CARD_DIMENSION.x 
                                 / 4f, PatchworkProject.CARD_DIMENSION.y 
                                 / 4f, PatchworkProject.CARD_DIMENSION.x 
                                 / 2f, PatchworkProject.CARD_DIMENSION.y 
                                 / 2f);

        float gridCenterY = gridRect.y + gridRect.height / 2f;
		Vector2 cursorLoc = getCursorPosition(phase, phaseFraction, gridRect);
        // Tested before the y flip: the move cursor shows while dragging and whenever the pointer
        // is in the upper half of the grid in this y-down space.
        awt_BufferedImage cursor = (phase == Phase.MOVE_CARD || (cursorLoc.y < gridCenterY))
				? Startup.INSTRUCTION_MOVE_CURSOR : Startup.INSTRUCTION_DEFAULT_CURSOR;
        // Negated so the y-down layout becomes the y-up local position the pointer transform uses.
        cursorLoc.y = -cursorLoc.y;
        updateCursor(cursor, cursorLoc, phaseAlpha);
	}

    public override void stop() {
		// update to the beginning frame
		elapsedFractionChanged(0f);
		base.stop();
	}

	protected virtual void repaintRequired() {
	}

    private Phase getPhase() {
		// Returns the phase of the first interval containing the elapsed fraction; e.g. 0.85 lies
		// in [0.8, 0.9) and gives MOVE_CARD.
		for(int i = 0; i < m_phases.Length; ++i) {
			float start = phaseValues[i];
			float end = phaseValues[i + 1];
			if(m_elapsedFraction >= start && m_elapsedFraction < end) {
				return m_phases[i];
			}
		}
		return Phase.NONE;
	}
	private float getPhaseFraction() {
		for(int i = 0; i < m_phases.Length; ++i) {
			float start = phaseValues[i];
			float end = phaseValues[i + 1];
			if(m_elapsedFraction >= start && m_elapsedFraction < end) {
				// Uses the same interval search as getPhase, so the fraction belongs to the phase
				// returned there; outside every interval it is 0.
				return MathUtils.rangeFraction(m_elapsedFraction, start, end);
			}
		}
		return 0f;
	}

	private void paintCard(VertexHelper vbo, Vector2 loc, Vector2 size, float alpha, bool shadow) {
		// Nothing is drawn when fully transparent, which covers the NONE phase.
		if(alpha <= 0f) {
			return;
		}
		if(shadow) {
			Color shadowColor = Color.Lerp(Color.white, SHADOW_COLOR, s_colorFade);
			shadowColor.a = alpha;
			// The shadow is drawn first, shifted 5 right and 5 down in y-up mesh space, so the
			// card body covers most of it.
			VBOUtil.FillRect(vbo, loc.x + 5f, loc.y - 5, size.x, size.y, shadowColor);
		}
		Color fillColor = Color.Lerp(Color.white, Color.grey, 0.5f * s_colorFade);
		Color borderColor = Color.Lerp(Color.white, Color.black, s_colorFade);
		Color innerColor = Color.white;
		fillColor.a = alpha;
		borderColor.a = alpha;
		innerColor.a = alpha;
		// Draws four layers: a filled body, an outer border, a second border inset 3 on each side,
		// and a 2-wide white line inset 1 between the two borders.
		VBOUtil.FillRect(vbo, loc.x, loc.y, size.x, size.y, fillColor);
		VBOUtil.DrawRect(vbo, loc.x, loc.y, size.x, size.y, borderColor, 1f);
		VBOUtil.DrawRect(vbo, loc.x + 3, loc.y + 3, size.x - 6, size.y - 6, borderColor, 1f);
		VBOUtil.DrawRect(vbo, loc.x + 1, loc.y + 1, size.x - 2, size.y - 2, innerColor, 2f);
	}
	private void updateCursor(awt_BufferedImage cursorImage, Vector2 loc, float alpha) {

        Image pointer = Startup.GetInstructionPointer();
        if (pointer != null) {
			// Zero alpha covers NONE and the end of MOUSE_FROM_CARD; the pointer object is
			// deactivated rather than drawn transparent.
			if (alpha == 0f) {
                pointer.gameObject.SetActive(false);
			} else {
                pointer.gameObject.SetActive(true);
                pointer.transform.localPosition = loc;
                pointer.sprite = cursorImage.GetSprite();
                // Sized to the sprite's texture rect so each cursor image appears at its own pixel
                // size.
                pointer.rectTransform.sizeDelta = new Vector2(pointer.sprite.textureRect.width, pointer.sprite.textureRect.height);
				Color c = pointer.color;
				c.a = alpha;
				pointer.color = c;
			}
		}
	}

	private Vector2 getCursorPosition(Phase phase, float phaseFraction, Rect gridRect) {
		int fromStopIndex = (int) phase;
		int toStopIndex = fromStopIndex + 1;
		// NONE maps both ends to stop 0, so the pointer rests on the first stop while its alpha of
		// 0 keeps it hidden.
		if(fromStopIndex < 0) {
			fromStopIndex = toStopIndex = 0;
		}
		int xFrom = (int)(gridRect.x + gridRect.width * CURSOR_STOPS_PROPORTIONAL[fromStopIndex].x);
		int yFrom = (int)(gridRect.y + gridRect.height * CURSOR_STOPS_PROPORTIONAL[fromStopIndex].y);
		int xTo = (int)(gridRect.x + gridRect.width * CURSOR_STOPS_PROPORTIONAL[toStopIndex].x);
		int yTo = (int)(gridRect.y + gridRect.height * CURSOR_STOPS_PROPORTIONAL[toStopIndex].y);

		// The stop coordinates are truncated to whole units before interpolation, and the result
		// is truncated again after it.
		float interpFraction = EASE_THROUGH_FUNC.getInterpFraction(phaseFraction);
		int x = (int)MathUtils.interpolate(interpFraction, xFrom, xTo);
		int y = (int)MathUtils.interpolate(interpFraction, yFrom, yTo);
		if(phase == Phase.MOVE_CARD) {
			// The drag path arcs by getYDip, matching the card's own offset in getDragCardPosition
			// so the pointer stays on the card. y is down here, so the dip is added.
			y += getYDip(interpFraction, gridRect);
		}
		return new Vector2(x, y);
	}
	private Vector2 getDragCardPosition(Phase phase, float phaseFraction, Rect gridRect) {
		int gridCenterX = (int)(gridRect.x + gridRect.width / 2);
		int gridCenterY = (int)(gridRect.y + gridRect.height / 2);
		switch(phase) {
			case Phase.MOUSE_TO_CARD:
				// There is no dragged card while the pointer travels to the card; NaN tells
				// PopulateMesh to skip drawing one.
				return new Vector2(float.NaN, float.NaN);
			case Phase.MOUSE_FROM_CARD:
				// After the drag the card stays at the grid centre while the pointer leaves.
				return new Vector2(gridCenterX, gridCenterY);
			case Phase.MOVE_CARD:
				float interpFraction = EASE_THROUGH_FUNC.getInterpFraction(phaseFraction);
				int x = (int)MathUtils.interpolate(interpFraction, gridRect.x, gridCenterX);
				// x runs from the grid's left edge to its centre with the same eased fraction as
				// the pointer; the dip is subtracted here because this position is in y-up mesh
				// space.
				return new Vector2(x, gridCenterY - getYDip(interpFraction, gridRect));
			default:
				return new Vector2(float.NaN, float.NaN);
		}
	}
	private int getYDip(float moveFraction, Rect gridRect) {
		// The peak dip is 5% of the grid height, e.g. 10 for a 200-high grid; sin(π·f) is 0 at
		// both ends of the drag and 1 midway, which turns the straight path into an arc.
		float dip = gridRect.height * 50f / 1000f;
		return (int)(dip * MathUtils.rangeFraction(Math.Sin(moveFraction * Math.PI), 0, 1));
	}

	public void Update() {
	}

	private float getPhaseAlpha(Phase phase, float phaseFraction) {
		float alpha = 0f;
		switch(phase) {
			case Phase.MOUSE_TO_CARD:
				// Fades in over the first quarter of the phase: at phaseFraction 0.1 alpha is 0.4,
				// and from 0.25 on it is 1.
				alpha = Math.Min(1f, 4f * phaseFraction);
				break;
			case Phase.MOUSE_FROM_CARD:
				// The mirror of the fade-in: fully opaque until the last quarter, then falling to
				// 0 at the end of the phase.
				alpha = Math.Min(1f, 4f * (1f - phaseFraction));
				break;
			case Phase.MOVE_CARD:
				alpha = 1f;
				break;
		}
		return alpha;
	}

	public void PopulateMesh (VertexHelper vbo, Rect rect) {
		InstructionAnimation.Phase phase = getPhase();
		float phaseFraction = getPhaseFraction();
		float phaseAlpha = getPhaseAlpha(phase, phaseFraction);
		// Skips all drawing during NONE, the first 70% of the run.
		if(phaseAlpha <= 0f) {
			return;
		}
		float gridWidth = m_boundaryRect.width / 2;
		float gridHeight = m_boundaryRect.height / 2;
		float gridXPos = m_boundaryRect.xMin + rect.x + m_boundaryRect.width / 4;
		// Flips the quarter-inset boundary into the mesh's y-up space; e.g. rect (0,0,400,300) and
		// boundary (0,0,200,200) give a 100×100 grid at x 50 and y 300 − 50 − 100 = 150.
		float gridYPos = rect.height - (m_boundaryRect.yMin + m_boundaryRect.height / 4) - gridHeight + rect.y;
		Rect gridRect = new Rect(gridXPos, gridYPos, gridWidth, gridHeight);
		Vector2 horizontalLineOffset = new Vector2 (0, 1);
		Vector2 verticalLineOffset = new Vector2 (1, 0);

		// draw gridlines
		Color strokeColor = Color.Lerp(Color.white, Color.grey, s_colorFade);
        strokeColor.a = phaseAlpha;
		VBOUtil.DrawRect(vbo, gridRect.x, gridRect.y, gridRect.width, gridRect.height, strokeColor, 1f);
		int gridCenterX = (int)(gridRect.x + gridRect.width / 2);
		int gridCenterY = (int)(gridRect.y + gridRect.height / 2);

		// The two centre lines split the grid into four cells, each the size of a card.
		VBOUtil.DrawLine(vbo, new Vector2(gridRect.x, gridCenterY), new Vector2(gridRect.x + gridRect.width, gridCenterY),
		                 strokeColor, horizontalLineOffset);
		VBOUtil.DrawLine(vbo, new Vector2(gridCenterX, gridRect.y), new Vector2(gridCenterX, gridRect.y + gridRect.height),
		                 strokeColor, verticalLineOffset);

		// draw default card position
		Vector2 cardDimension = new Vector2(gridRect.width / 2, gridRect.height / 2);
		// The resting card fills the cell that starts at the grid's left edge and vertical
		// midpoint.
		Vector2 cardLoc = new Vector2(gridRect.x, gridRect.y + gridRect.height / 2);
		paintCard(vbo, cardLoc, cardDimension, phaseAlpha, false);

		// draw card being dragged if applicable
		Vector2 dragCardLoc = getDragCardPosition(phase, phaseFraction, gridRect);
		// Only x is checked because getDragCardPosition sets both coordinates to NaN together.
		if(!float.IsNaN(dragCardLoc.x)) {
			paintCard(vbo, dragCardLoc, cardDimension, phaseAlpha, phase == Phase.MOVE_CARD);
		}
	}
}
