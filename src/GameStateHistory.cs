/*
 * Keeps an undo/redo history of GameSaveData snapshots taken from a GridViewerPanel. A capture
 * moves the previous current state onto the past list and drops the future list. Stepping back or
 * forward moves the current state between the two lists and loads it into the grid. Each list is
 * capped at maxSize by dropping its oldest entry, and listeners are told after every change.
 */
using System;
using System.Collections.Generic;

public class GameStateHistory {
	private readonly int m_maxSize;

	private GridViewerPanel m_gridViewer;

	private List<GameStateHistoryListener> m_listeners = new List<GameStateHistoryListener>();

	private List<GameSaveData> m_pastStates = new List<GameSaveData>();
	private List<GameSaveData> m_futureStates = new List<GameSaveData>();
	private GameSaveData m_currentState;

	public GameStateHistory(GridViewerPanel gridViewer, int maxSize) {
		m_gridViewer = gridViewer;
		m_maxSize = maxSize;
	}
	
	public void captureCurrentState() {
		GameSaveData possCurrentState = m_gridViewer.getGameSaveData();
		// Only a snapshot that object.Equals matches to the current one is skipped; the first
		// capture, when the current state is null, always proceeds.
		if (object.Equals(possCurrentState, m_currentState)) {
			return; // no change, no-op
		}

		// A capture made after stepping back discards the redo entries.
		m_futureStates.Clear();
		
		if (m_currentState != null) {		
			m_pastStates.Add(m_currentState);
			// With maxSize 3, adding a fourth entry drops the one at index 0, the oldest.
			if (m_pastStates.Count > m_maxSize) {
				m_pastStates.RemoveAt(0);
			}
		}
		m_currentState = possCurrentState;
		fireStateChanged();
	}
	
	public bool canStepBack() {
		return m_pastStates.Count != 0;
	}
	
	public void stepBack() {
		if (!canStepBack()) {
			return;
		}
		
		if (m_currentState != null) {
			m_futureStates.Add(m_currentState);
			if (m_futureStates.Count > m_maxSize) {
				m_futureStates.RemoveAt(0);
			}
		}
		
		// The most recent past state sits at the end of the list.
		m_currentState = m_pastStates[m_pastStates.Count - 1];
		m_pastStates.RemoveAt(m_pastStates.Count - 1);
		applyCurrentState();
		fireStateChanged();
	}
	
	public bool canStepForward() {
		return m_futureStates.Count != 0;
	}

	public void stepForward() {
		if (!canStepForward()) {
			return;
		}

		if (m_currentState != null) {		
			m_pastStates.Add(m_currentState);
			if (m_pastStates.Count > m_maxSize) {
				m_pastStates.RemoveAt(0);
			}
		}

		m_currentState = m_futureStates[m_futureStates.Count - 1];
		m_futureStates.RemoveAt(m_futureStates.Count - 1);
		applyCurrentState();
		fireStateChanged();
	}
	
	public void clear() {
		m_pastStates.Clear();
		m_futureStates.Clear();
		m_currentState = null;
		fireStateChanged();
	}
	
	public void addListener(GameStateHistoryListener listener) {
		m_listeners.Add(listener);
	}

	public void removeListener(GameStateHistoryListener listener) {
		m_listeners.Remove(listener);	
	}	
	
	private void fireStateChanged() {
		foreach (GameStateHistoryListener listener in m_listeners) {
			listener.stateChanged(this);
		}
	}	
	
	private void applyCurrentState() {
		if (m_currentState != null) {
			m_gridViewer.loadGame(m_currentState);
		}		
	}
}
