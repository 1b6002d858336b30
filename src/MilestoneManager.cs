/*
 * Tracks which milestone is active in each milestone sequence of the current project and tells
 * registered listeners when that changes. The constructor attaches a card listener to every card
 * viewer the grid has at that point, and the grid listener attaches or detaches it as viewers are
 * created or deleted. A target or state change on any card recomputes every sequence against the
 * grid's card state. setProject clears the cache first, so each sequence with an active milestone
 * is reported again.
 */
using System.Collections.Generic;
using System;

/**
 * Listens for events that change the milestone state, updates it accordingly, and notifies
 * any listeners.
 */
public class MilestoneManager {

	private _CardViewerListener m_cardListener;
	private _GridViewerListener m_gridListener;
	private GridViewerPanel m_gridViewer;
    private List<MilestoneListener> m_listeners;
	/// <summary>
	/// Holds only sequences whose active milestone is non-null; a missing entry means none is
	/// active.
	/// </summary>
	private Dictionary<MilestoneSequence, Milestone> m_activeMilestoneBySequence;
	private  PatchworkProject m_project;

	public MilestoneManager(GridViewerPanel gridViewer)
	{
		m_cardListener = new _CardViewerListener(this);
		m_gridListener = new _GridViewerListener(this);
		m_gridViewer = gridViewer;
		m_listeners = new List<MilestoneListener>();
		m_activeMilestoneBySequence = new Dictionary<MilestoneSequence, Milestone>();
		m_gridViewer.addGridListener(m_gridListener);
		foreach(CardViewer cardViewer in m_gridViewer.getCardViewers()) {
			cardViewer.addCardListener(m_cardListener);
		}
	}

	public void setProject(PatchworkProject project)
	{
		m_project = project;
		// Cleared so each sequence of the new project is compared against an empty cache.
		m_activeMilestoneBySequence.Clear();
		updateMilestones();
	}

	public void addMilestoneListener(MilestoneListener listener)
	{
		m_listeners.Add(listener);
	}

	public void removeMilestoneListener(MilestoneListener listener)
	{
		m_listeners.Remove(listener);
	}

	public Milestone getActiveMilestone(MilestoneSequence sequence)
	{
		Milestone activeMilestone = null;
		List<Milestone> milestones = sequence.getMilestones();
		if(milestones != null)
		{
			// There is no break, so the last milestone whose predicate is null or satisfied wins;
			// with three milestones where only the first two pass, the second is returned. A null
			// or empty list gives null.
			foreach(Milestone milestone in milestones)
			{
				Predicate pred = milestone.getPredicate();
				if(pred == null ||
					m_gridViewer.getCardStateManager().isSatisfied(pred))
				{
					activeMilestone = milestone;
				}
			}
		}
		return activeMilestone;
	}

	public Dictionary<MilestoneSequence, Milestone> getActiveMilestones()
	{
		// Returns the live cache, so callers see later updates and any change they make alters it.
		return m_activeMilestoneBySequence;
	}

	public bool isActive(Milestone milestone)
	{
		// Recomputes the answer from card state rather than reading the cache.
		return milestone.Equals(getActiveMilestone(milestone.getParentComponent<MilestoneSequence>()));
	}

	// Private //
	
	private void updateMilestones()
	{
		// Nothing to check until setProject has been called.
		if(m_project == null)
			return;
		foreach(MilestoneSequence sequence in m_project.getMilestoneSequences()) {
			Milestone activeMilestone = getActiveMilestone(sequence);
			Milestone oldActiveMilestone; 
			// A missing entry leaves oldActiveMilestone null, so a sequence with no active
			// milestone before or after fires nothing.
			m_activeMilestoneBySequence.TryGetValue(sequence, out oldActiveMilestone);
			bool changed = (activeMilestone != oldActiveMilestone);
			if(changed) {
				if(activeMilestone == null) {
					m_activeMilestoneBySequence.Remove(sequence);
				} else {
					m_activeMilestoneBySequence[sequence] = activeMilestone;
				}
				fireMilestoneChanged(sequence);
			}
		}
	}

	private void fireMilestoneChanged(MilestoneSequence sequence)
	{
		foreach(MilestoneListener listener in m_listeners)
		{
			listener.milestoneChanged(this, sequence);
		}
	}

	////////////////
	// INNER CLASS
	private class _CardViewerListener : CardViewerListener
	{
		private MilestoneManager m_owner;
	
		public _CardViewerListener(MilestoneManager owner)
		{
			m_owner = owner;
		}

		/// <summary>
		/// Only target and state changes trigger a recompute; the other callbacks do nothing.
		/// </summary>
		public void targetChanged(CardViewer source) {
			m_owner.updateMilestones();
		}
		public void stateChanged(CardViewer source) {
			m_owner.updateMilestones();
		}
		public void locationChanged(CardViewer source) {
		}
		public void linksChanged(CardViewer source) {
		}
		public void infoChanged(CardViewer source) {
		}
		public void audioFocusCaptured(CardViewer source)
		{
		}
		public void soundtrackAnimationStarted(CardViewer source,
			LocationLayerGraphic animation) {
		}
	}

	////////////////
	// INNER CLASS
	private class _GridViewerListener : GridViewerListener 
	{
		private MilestoneManager m_owner;

		public _GridViewerListener(MilestoneManager owner)
		{
			m_owner = owner;
		}

		public void selectionChanged(GridViewerPanel source, CardViewer cardViewer) {
		}
		public void mouseOverChanged(GridViewerPanel source, CardViewer overCardViewer) {
		}
		public void gridContentsChanged(GridViewerPanel source) {
		}
		public void cardViewerCreated(GridViewerPanel source, CardViewer cardViewer)
		{
			// Wires viewers created later to the same card listener the constructor attached to
			// the initial viewers.
			cardViewer.addCardListener(m_owner.m_cardListener);
		}
		public void cardViewerDeleted(GridViewerPanel source, CardViewer cardViewer)
		{
			cardViewer.removeCardListener(m_owner.m_cardListener);
		}
	}

}
