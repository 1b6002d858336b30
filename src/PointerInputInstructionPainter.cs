/*
 * Runs a tutorial state machine, INIT, BUTTON_INSTRUCTIONS, INTERMISSION, DRAG_INSTRUCTIONS, DONE,
 * driven by events from a grid viewer and its card viewers. On each phase change an alpha fade is
 * set up, and update(long) steps it towards its target. setGridViewer attaches the two listener
 * objects to the viewer and its current card viewers, and cardViewerCreated attaches the card
 * listener to card viewers added later. Phase conditions look only at the 2 by 2 cells at rows and
 * columns 0 and 1. Subclasses supply the gestures.
 */
using UnityEngine;

public abstract class PointerInputInstructionPainter
{
	private float
		m_alpha,
		m_alphaDest,
		m_alphaStep = 0.08f;
	private GridViewerPanel
		m_gridViewer;

	private PointerInputInstructionPainter.InstructionPhase
		m_instructionPhase;
	private int
		m_hotspotActivationCount;
	private GridViewerListener
		m_gridViewerListener;
	private CardViewerListener
		m_cardViewerListener;

	public PointerInputInstructionPainter() {
		m_gridViewerListener = new PointerInputInstructionPainter._GridViewerListener(this);
		m_cardViewerListener = new PointerInputInstructionPainter._CardViewerListener(this);

		m_instructionPhase = InstructionPhase.INIT;
	}

	public void restart() {
		m_instructionPhase = InstructionPhase.INIT;
		m_alpha = 0;
		m_alphaDest = 0;
		m_hotspotActivationCount = 0;
	}

	public void setGridViewer(GridViewerPanel gridViewer) {
		// Listeners are removed from the old viewer and its cards first, so its events can no
		// longer move the phase.
		if (m_gridViewer != null) {
			m_gridViewer.removeGridListener(m_gridViewerListener);

			foreach (CardViewer card in m_gridViewer.getCardViewers()) {
				card.removeCardListener(m_cardViewerListener);
			}
		}
		m_gridViewer = gridViewer;

		if (m_gridViewer != null) {
			gridViewer.addGridListener(m_gridViewerListener);

			foreach (CardViewer card in m_gridViewer.getCardViewers()) {
				card.addCardListener(m_cardViewerListener);
			}
		}
	}

	public bool isAnimating() {
		return m_alpha != m_alphaDest;
	}

	/// <summary>
	/// Alpha moves by a fixed step per call whatever elapsedMillis is, clamped so it stops exactly
	/// on the target.
	/// </summary>
	public void update(long elapsedMillis) {
		if (m_alpha < m_alphaDest) {
			m_alpha = Mathf.Clamp(m_alpha + m_alphaStep, 0, m_alphaDest);
		} else {
			if (m_alpha > m_alphaDest) {
				m_alpha = Mathf.Clamp(m_alpha - m_alphaStep, m_alphaDest, 1);
			}
		}
	}

	/// <summary>
	/// Loops until a pass leaves the phase unchanged, so several phases can advance in one call
	/// when their conditions already hold. Each transition resets the fade: entering a phase fades
	/// in from 0 to 1, and leaving BUTTON_INSTRUCTIONS or DRAG_INSTRUCTIONS fades out from 1 to 0.
	/// </summary>
	private void update() {
		if (m_gridViewer == null) {
			return;
		}

		while (true) {
			InstructionPhase
				nextPhase = m_instructionPhase;
			switch (m_instructionPhase) {
			case InstructionPhase.INIT:
				if (hotspotsAreVisible()) {
					nextPhase = InstructionPhase.BUTTON_INSTRUCTIONS;
					this.m_alpha = 0;
					this.m_alphaDest = 1;
				}
				break;
			case InstructionPhase.BUTTON_INSTRUCTIONS:
				// The third counted activation ends the button instructions.
				if (m_hotspotActivationCount > 2) {
					nextPhase = InstructionPhase.INTERMISSION;
					this.m_alpha = 1;
					this.m_alphaDest = 0;
				}
				break;
			case InstructionPhase.INTERMISSION:
				// The drag instructions wait until the story has left the prologue and at least
				// one card is placed.
				if (m_gridViewer.getStoryPhase() != GridViewerPanel.StoryPhase.PROLOGUE
				    && getCardCount() > 0) {
					nextPhase = InstructionPhase.DRAG_INSTRUCTIONS;
					this.m_alpha = 0;
					this.m_alphaDest = 1;
				}
				break;
			case InstructionPhase.DRAG_INSTRUCTIONS:
				// The drag instructions end once two or more of the four cells hold cards.
				if (getCardCount() > 1) {
					nextPhase = InstructionPhase.DONE;
					this.m_alpha = 1;
					this.m_alphaDest = 0;
				}
				break;
			case InstructionPhase.DONE:
				break;
			}

			if (nextPhase == m_instructionPhase) {
				break;
			}

			//	we're transitioning a phase
			m_instructionPhase = nextPhase;
		}
	}

	/// <summary>
	/// True as soon as any card in the four cells has hotspots.
	/// </summary>
	private bool hotspotsAreVisible() {
		for (int row = 0; row < 2; row++) {
			for (int column = 0; column < 2; column++) {
				Card
					card = m_gridViewer.getCard(new GridCoords(row, column));
				if (card != null) {
					CardViewer
						cardViewer = m_gridViewer.getCardViewer(card);
					if (cardViewer.hasHotspots()) {
						return true;
					}
				}
			}
		}
		return false;
	}

	private int getCardCount() {
		int
			count = 0;
		for (int row = 0; row < 2; row++) {
			for (int column = 0; column < 2; column++) {
				Card
					card = m_gridViewer.getCard(new GridCoords(row, column));
				if (card != null) {
					count++;
				}
			}
		}
		return count;
	}

	abstract protected _PointerInputDevice.Gesture getButtonActivationGesture();
	abstract protected _PointerInputDevice.Gesture getRegionActivationGesture();

	public enum InstructionPhase
	{
		INIT,
		BUTTON_INSTRUCTIONS,
		INTERMISSION,
		DRAG_INSTRUCTIONS,
		DONE}

	;

	private class _GridViewerListener : GridViewerListener
	{
		private PointerInputInstructionPainter
			m_owner;

		public _GridViewerListener(PointerInputInstructionPainter owner) {
			m_owner = owner;
		}

		public void selectionChanged(GridViewerPanel source, CardViewer cardViewer) {
			//do nothing
		}

		public void mouseOverChanged(GridViewerPanel source, CardViewer overCardViewer) {
			//do nothing
		}

		public void gridContentsChanged(GridViewerPanel source) {
			m_owner.update();
		}

		public void cardViewerCreated(GridViewerPanel source, CardViewer cardViewer) {
			cardViewer.addCardListener(m_owner.m_cardViewerListener);
		}

		public void cardViewerDeleted(GridViewerPanel source, CardViewer cardViewer) {
			cardViewer.removeCardListener(m_owner.m_cardViewerListener);
		}
	}

	private class _CardViewerListener : CardViewerListener
	{
		private PointerInputInstructionPainter
			m_owner;

		public _CardViewerListener(PointerInputInstructionPainter owner) {
			m_owner = owner;
		}

		public void targetChanged(CardViewer source) {
			// An activation counts only during the button phase, and only when the card is in
			// transition after its target changed.
			if (m_owner.m_instructionPhase == InstructionPhase.BUTTON_INSTRUCTIONS
			    && source.isInTransition()) {
				m_owner.m_hotspotActivationCount++;
			}
			m_owner.update();
		}

		public void stateChanged(CardViewer source) {
			m_owner.update();
		}

		public void locationChanged(CardViewer source) {
			m_owner.update();
		}

		public void infoChanged(CardViewer source) {
			//do nothing
		}

		public void linksChanged(CardViewer source) {
			//do nothing
		}

		public void audioFocusCaptured(CardViewer source) {
			//do nothing
		}

		public void soundtrackAnimationStarted(CardViewer source,
		                                       LocationLayerGraphic animation) {
			//do nothing
		}
	}
}
