using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Routes soundtrack entries to audio player layers in response to grid, card and milestone events.
/// Each card in play owns at most one local score layer; ambient layers follow the card holding
/// audio focus.
/// </summary>
public class SoundtrackManager
{
	/// <summary>
	/// Shared empty result returned when no soundtrack is set; callers only read from it.
	/// </summary>
	static Dictionary<string, SoundClipSettings> s_empty = new Dictionary<string, SoundClipSettings>();

	GridViewerListener m_gridViewerListener;
	CardViewerListener m_cardListener;
	MilestoneListener m_milestoneListener;

	Dictionary<Card, string> m_localScoreLayerByCard = new Dictionary<Card, string>();
	Dictionary<Scene, Dictionary<string, string>> m_layerAssignmentsByScene = new Dictionary<Scene, Dictionary<string, string>>();

	HashSet<string> m_availableScoreLayers = new HashSet<string>();
	HashSet<string> m_playedOneTimeEntryIds = new HashSet<string>();

	GridViewerPanel m_gridViewer;
	Dictionary<SoundtrackEntry.SoundType, int> m_indexBySoundType = new Dictionary<SoundtrackEntry.SoundType, int>();

	Soundtrack m_soundtrack;

	SceneLocation m_currentAmbientLocation;

	CardViewer m_audioFocusCardViewer;

	public SoundtrackManager(GridViewerPanel gridViewer)
	{
		m_gridViewerListener = new _GridViewerListener(this);
		m_cardListener = new _CardViewerListener(this);

		m_milestoneListener = new _MilestoneListener(this);

		// Pool of free local score layers; a layer leaves the pool while a card holds it and
		// returns when the card leaves play.
		m_availableScoreLayers.UnionWith(LayeredAudioPlayer.SCORE_LOCAL_LAYERS);

		Set(gridViewer);
	}

	/// <summary>
	/// Sets the GridViewerPanel for this SoundtrackManager.
	/// </summary>
	public void Set(GridViewerPanel gridViewer)
	{
		// Detach every listener from the previous panel first so its events no longer reach this
		// manager after the switch.
		if (m_gridViewer != null)
		{
			m_gridViewer.removeGridListener(m_gridViewerListener);
			m_gridViewer.getMilestoneManager().removeMilestoneListener(m_milestoneListener);
			foreach (CardViewer viewer in m_gridViewer.getCardViewers())
			{
				viewer.removeCardListener(m_cardListener);
			}
		}

		m_gridViewer = gridViewer;

		gridViewer.addGridListener(m_gridViewerListener);
		gridViewer.getMilestoneManager().addMilestoneListener(m_milestoneListener);
		foreach (CardViewer viewer in m_gridViewer.getCardViewers())
		{
			viewer.addCardListener(m_cardListener);
		}
	}

	public Soundtrack getSoundtrack()
	{
		return m_soundtrack;
	}

	public void setSoundtrack(Soundtrack soundtrack)
	{
		m_soundtrack = soundtrack;
		// Must run before any ambient lookup, because getAmbientSoundForLocation reads the
		// per-scene layer map this rebuilds.
		updateLayerAssignmentsByScene();

		// Interface sound rotation restarts at the first entry of the new soundtrack, so stale
		// indices cannot point past a shorter entry set.
		m_indexBySoundType.Clear();

		if (m_audioFocusCardViewer != null)
		{
			onViewerTargetChanged(m_audioFocusCardViewer, true);
		}

		// Clears one-shot history before the update below, so the entries it plays stay recorded
		// as played.
		resetTrackHistory();
		updateGridContents();
	}

	public void resetTrackHistory()
	{
		m_playedOneTimeEntryIds.Clear();
	}

	public void playSFXForGraphic(LocationLayerGraphic graphic)
	{
		if (m_soundtrack == null)
		{
			return;// nothing to do.
		}

		List<SoundtrackEntry> entries = m_soundtrack.getSFXEntryForGraphic(graphic);
		if (entries != null && entries.Count > 0)
		{
			// Only the first matching entry is used; looping is forced off so the effect plays
			// once.
			SoundtrackEntry entry = entries[0];
			SoundClipSettings settings = entry.getSoundClipSettings();
			settings.setLoop(false);

			LayeredAudioPlayer audioPlayer = m_gridViewer.getAudioPlayer();

			string destinationLayer = null;
			// Takes the first idle effect layer; if all are busy the effect is dropped rather than
			// cutting one off.
			foreach (string layer in LayeredAudioPlayer.SFX_LAYERS)
			{
				if (!audioPlayer.isLayerInUse(layer))
				{
					destinationLayer = layer;
					break;
				}
			}

			if (destinationLayer != null)
			{
				schedule(destinationLayer, settings, true);
			}
		}
	}

	public void playInterfaceSound(SoundtrackEntry.SoundType type)
	{
		if (m_soundtrack == null)
		{
			return;// not ready to play interface sounds.
		}

		Soundtrack.SoundtrackEntrySet entries = m_soundtrack.getInterfaceEntriesForType(type);
		if (entries != null && entries.Count > 0)
		{
			int index = 0;
			int storedIndex;
			if (m_indexBySoundType.TryGetValue(type, out storedIndex))
			{
				index = storedIndex;
			}

			SoundtrackEntry entry = entries[index];
			SoundClipSettings settings = entry.getSoundClipSettings();
			settings.setLoop(false);
			LayeredAudioPlayer audioPlayer = m_gridViewer.getAudioPlayer();
			audioPlayer.playClip(LayeredAudioPlayer.INTERFACE, settings, 0);

			// Round-robin through the entries, e.g. with 3 entries the indices go 0, 1, 2, 0.
			m_indexBySoundType[type] = (index + 1) % entries.Count;
		}
	}

	public void updateOnLoad()
	{
		updateGlobalScore();
	}

	/// <summary>
	/// Maps each scene's user layer names to ambient layers by pairing both sorted lists, so the
	/// same names always land on the same layers. With 3 user layers and 2 ambient layers, the
	/// third user layer gets no fixed mapping here.
	/// </summary>
	void updateLayerAssignmentsByScene()
	{
		m_layerAssignmentsByScene.Clear();

		List<string> remainingLayers = new List<string>();
		remainingLayers.AddRange(LayeredAudioPlayer.AMBIENT_LAYERS);
		remainingLayers.Sort();

		if (m_soundtrack != null)
		{
			Dictionary<Scene, HashSet<string>> layerMap = m_soundtrack.getUserLayersByScene();
			foreach (Scene scene in layerMap.Keys)
			{
				List<string> sceneLayers = new List<string>();
				if (layerMap.ContainsKey(scene))
				{
					sceneLayers.AddRange(layerMap[scene]);
				}

				if (sceneLayers.Count > 0)
				{
					sceneLayers.Sort();
					Dictionary<string, string> assignmentMap = new Dictionary<string, string>();
					for (int i = 0; sceneLayers.Count > i && remainingLayers.Count > i; i++)
					{
						assignmentMap[sceneLayers[i]] = remainingLayers[i];
					}
					m_layerAssignmentsByScene[scene] = assignmentMap;
				}
			}
		}
	}

	void updateGridContents()
	{
		foreach (CardViewer viewer in m_gridViewer.getCardViewers())
		{
			Card card = viewer.getCard();
			if (viewer.isInPlay())
			{
				if (!m_localScoreLayerByCard.ContainsKey(card))
				{
					// this is a card that we haven't yet see.
					if (m_availableScoreLayers.Count > 0)
					{
						// Any free layer will do; the set gives no particular order.
						HashSet<string>.Enumerator enumerator = m_availableScoreLayers.GetEnumerator();
						enumerator.MoveNext();
						string availableLayer = enumerator.Current;
						m_availableScoreLayers.Remove(availableLayer);
						m_localScoreLayerByCard[card] = availableLayer;
						// the music will be directed to the new layer
						// next time the card renders.
					}
					else
					{
						// if there are no more layers, the card ill not have sound.
					}
				}
				// else: we've seem this card and associated it with an output layer.
			}
			else
			{
				if (m_localScoreLayerByCard.ContainsKey(card))
				{
					string layer;
					if (m_localScoreLayerByCard.TryGetValue(card, out layer))
					{
						m_localScoreLayerByCard.Remove(card);
						m_availableScoreLayers.Add(layer);
					}

					// stop any sound associated with
					// the card that just got removed.
					clearLocalScore(layer, 1000);
				}
				// else: this is a viewer were're not interested in.
			}
		}

		updateAudioFocus();
	}

	void updateAudioFocus()
	{
		CardViewer viewerInFocus = m_audioFocusCardViewer;
		// The focused card has left play, so the ambient layers fade to silence.
		if (viewerInFocus != null && !viewerInFocus.isInPlay())
		{
			fadeInAmbientSoundForLocation(null, 1000);
		}

		foreach (CardViewer viewer in m_gridViewer.getCardViewers())
		{
			if (viewer.isInPlay())
			{
				updateLocalScore(viewer);
			}
		}
	}

	void updateLocalScore(CardViewer viewer)
	{
		// While a card is transitioning, a location change is not acted on; the card will play the
		// destination's sound when the transition completes.
		if (viewer.isInTransition())
		{
			return; // wait until the transition is complete.
			// note: we may transition to a new location during a transition.
			// however, we don't need to transition to this new location at this
			// time, because once the current transition is complete, the card
			// will play the sound for the location we transition to at this
			// time.
		}

		Card card = viewer.getCard();

		SceneLocation location = viewer.getCurrentLocation();
		SoundtrackEntry entry = null;
		if (location != null)
		{
			entry = getLocalScoreForLocation(location);
		}

		// A non-looping entry plays once per track history, and is recorded as soon as it is
		// picked; once played it counts as absent, unless it still plays or waits on the card's
		// layer, where schedule() leaves it be.
		if (entry != null && !entry.isLoop())
		{
			if (m_playedOneTimeEntryIds.Contains(entry.getID()))
			{
				string playedLayer;
				SoundClipSettings played = entry.getSoundClipSettings();
				LayeredAudioPlayer audioPlayer = m_gridViewer.getAudioPlayer();
				if (played == null || !m_localScoreLayerByCard.TryGetValue(card, out playedLayer)
					|| !(audioPlayer.isPlaying(playedLayer, played.getClipID()) || audioPlayer.isScheduled(playedLayer, played.getClipID())))
				{
					entry = null;
				}
			}
			else
			{
				m_playedOneTimeEntryIds.Add(entry.getID());
			}
		}

		string layer;
		m_localScoreLayerByCard.TryGetValue(card, out layer);
		if (!string.IsNullOrEmpty(layer))
		{
			SoundClipSettings settings = null;
			bool interrupt = true;
			if (entry != null)
			{
				settings = entry.getSoundClipSettings();
				interrupt = entry.isInterrupt();
			}

			// With no entry the card's layer is scheduled with a silent clip, so any earlier score
			// fades out over one second instead of lingering.
			if (settings == null)
			{
				settings = new SoundClipSettings(SoundClipSettings.SILENCE_CLIP_ID, SoundClipSettings.EMPTY_LOADER, 1.0f, 0.5f, false);
				settings.setTransitionMillis(1000);
			}

			schedule(layer, settings, interrupt);
		}
		// else: this is a card that renders no local score.
	}

	void updateGlobalScore()
	{
		MilestoneManager milestoneMgr = m_gridViewer.getMilestoneManager();
		SoundtrackEntry entry = null;

		// The first active milestone that has a global score entry wins.
		foreach (Milestone milestone in milestoneMgr.getActiveMilestones().Values)
		{
			entry = getGlobalScoreForMilestone(milestone);
			if (entry != null)
			{
				break;
			}
		}

		if (entry != null)
		{
			// Every global score entry is treated as one-shot, whether or not it loops.
			if (m_playedOneTimeEntryIds.Contains(entry.getID()))
			{
				return;
			}
			else
			{
				m_playedOneTimeEntryIds.Add(entry.getID());
			}

			SoundClipSettings settings = entry.getSoundClipSettings();
			schedule(LayeredAudioPlayer.SCORE_FOREGROUND, settings, entry.isInterrupt());
		}
		// else: nothing applies now.
	}

	void schedule(string layerID, SoundClipSettings settings, bool interrupt)
	{
		LayeredAudioPlayer audioPlayer = m_gridViewer.getAudioPlayer();

		bool checkForContinuity = false;
		// skip identical clips to preserve continuity
		if (settings == null)
		{
			Debug.LogError("SoundtrackManager.schedule()... settings is null");
			return;
		}
		// Matching clip and volume already playing or queued: rescheduling would restart it, so
		// return. A matching clip at a new volume is rescheduled without the bar-line delay.
		if (audioPlayer.isPlaying(layerID, settings.getClipID()))
		{
			checkForContinuity = true;
			if (settings.getVolume() == audioPlayer.getCurrentTrackVolume(layerID))
			{
				return;
			}
		}
		if (audioPlayer.isScheduled(layerID, settings.getClipID()))
		{
			checkForContinuity = true;
			if (settings.getVolume() == audioPlayer.getScheduledTrackVolume(layerID))
			{
				return;
			}
		}

		// Only a genuinely new, non-interrupting clip waits; e.g. with 1200 ms left in the current
		// loop and a 500 ms start delay, it starts after 1200 ms.
		if (!checkForContinuity && !interrupt)
		{
			// if the last loop is in progress, delay the start of the
			// new clip so it lines up with the barlines.
			long remaining = audioPlayer.getRemainingLoopMillis(layerID);
			if (remaining > 0 && settings != null)
			{
				settings.setStartDelayMillis((int) Mathf.Max(settings.getStartDelayMillis(), remaining));
			}
		}

		audioPlayer.scheduleClip(layerID, settings, true);
	}

	private void clearLocalScore(string layer, int fadeMillis)
	{
		LayeredAudioPlayer audioPlayer = m_gridViewer.getAudioPlayer();
		audioPlayer.playClip(layer, null, fadeMillis);
	}

	void onMilestoneChanged()
	{
		if (m_audioFocusCardViewer != null)
		{
			onViewerTargetChanged(m_audioFocusCardViewer, true);
		}
		updateGlobalScore();
	}

	void onViewerTargetChanged(CardViewer viewer, bool forceUpdate)
	{
		// Only the card holding audio focus drives the ambient layers.
		if (viewer.Equals(m_audioFocusCardViewer))
		{
			ProjectComponent target = viewer.getTarget();
			LocationTransition transition = target as LocationTransition;

			if (transition != null)
			{
				SceneLocation destLocation = transition.getDestLocation();
				// The transition sound starts at once, while the destination ambience fades in
				// over the whole transition.
				playAmbientSoundForTransition(transition, 0);
				fadeInAmbientSoundForLocation(destLocation, transition.getTransitionDuration());
			}
			else
			{
				SceneLocation sceneLocation = target as SceneLocation;
				if (sceneLocation != null)
				{
					// forceUpdate replays the same location after the soundtrack or milestones
					// change.
					if (!sceneLocation.Equals(m_currentAmbientLocation) || forceUpdate)
					{
						fadeInAmbientSoundForLocation(sceneLocation, 10);
					}
				}
			}
		}
	}

	void fadeInAmbientSoundForLocation(SceneLocation location, int fadeMillis)
	{
		Dictionary<string, SoundClipSettings> settingsByLayer;
		if (location != null)
		{
			settingsByLayer = getAmbientSoundForLocation(location);
		}
		else
		{
			settingsByLayer = new Dictionary<string, SoundClipSettings>();
		}

		// Every ambient layer is set; layers with no settings get null, which silences them.
		foreach (string layer in LayeredAudioPlayer.AMBIENT_LAYERS)
		{
			SoundClipSettings settings;
			settingsByLayer.TryGetValue(layer, out settings);

			LayeredAudioPlayer audioPlayer = m_gridViewer.getAudioPlayer();
			audioPlayer.playClip(layer, settings, fadeMillis);
		}
		m_currentAmbientLocation = location;
	}

	void playAmbientSoundForTransition(LocationTransition transition, int fadeMillis)
	{
		if (m_soundtrack == null)
		{
			return; // nothing to do.
		}

		Soundtrack.SoundtrackEntrySet entries = m_soundtrack.getAmbientEntriesForTransition(transition);
		if (entries != null)
		{
			SoundtrackEntry entry = null;
			// Among active entries, the last one in the set wins.
			foreach (SoundtrackEntry ent in entries)
			{
				Milestone entryMilestone = ent.getMilestone();
				if (entryMilestone == null || m_gridViewer.getMilestoneManager().isActive(entryMilestone))
				{
					entry = ent;
				}
			}

			if (entry != null)
			{
				SoundClipSettings settings = entry.getSoundClipSettings();
				LayeredAudioPlayer audioPlayer = m_gridViewer.getAudioPlayer();
				settings.setLoop(false);
				audioPlayer.playClip(LayeredAudioPlayer.LOC_TRANSITION, settings, fadeMillis);
			}
		}
	}

	SoundtrackEntry getLocalScoreForLocation(SceneLocation location)
	{
		if (m_soundtrack == null)
		{
			return null;
		}

		SoundtrackEntry result = null;
		List<SoundtrackEntry> entries = m_soundtrack.getLocalScoreEntriesForLocation(location);
		if (entries != null && entries.Count > 0)
		{
			// Location entries take priority; the parent scene's entries are the fallback.
			result = entries[0];
		}
		else
		{
			// nothing for location
			// fall back to checking scene
			Scene ancestorScene = location.getParentComponent<Scene>();
			entries = m_soundtrack.getLocalScoreEntriesForScene(ancestorScene);
			if (entries != null && entries.Count > 0)
			{
				result = entries[0];
			}
		}
		return result;
	}

	SoundtrackEntry getGlobalScoreForMilestone(Milestone milestone)
	{
		if (m_soundtrack == null || milestone == null)
		{
			return null;
		}

		List<SoundtrackEntry> globalScoreEntries = m_soundtrack.getGlobalScoreEntries();
		if (globalScoreEntries != null)
		{
			foreach (SoundtrackEntry entry in globalScoreEntries)
			{
				Milestone entryMilestone = entry.getMilestone();
				// Only an entry whose milestone equals the given one is returned.
				if (milestone.Equals(entryMilestone))
				{
					return entry;
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Gets the ambient sound for location.
	/// Sounds assigned to a named user layer are placed first;
	/// sounds without a user layer take the remaining layers
	/// in the order in which they are listed in the soundtrack file.
	/// </summary>
	Dictionary<string, SoundClipSettings> getAmbientSoundForLocation(SceneLocation location)
	{
		if (m_soundtrack == null)
		{
			return s_empty; // nothing to do.
		}

		Dictionary<string, SoundClipSettings> result = new Dictionary<string, SoundClipSettings>();

		Scene ancestorScene = location.getParentComponent<Scene>();

		List<SoundClipSettings> unlayeredSettings = new List<SoundClipSettings>();

		Dictionary<string, SoundClipSettings> settingsByUserLayer = new Dictionary<string, SoundClipSettings>();
		Soundtrack.SoundtrackEntrySet entries = m_soundtrack.getAmbientEntriesForScene(ancestorScene);
		if (entries != null)
		{
			foreach (SoundtrackEntry entry in entries)
			{
				Milestone entryMilestone = entry.getMilestone();
				if (entryMilestone == null || m_gridViewer.getMilestoneManager().isActive(entryMilestone))
				{
					string assignedLayer = entry.getUserLayerName();
					if (assignedLayer == null)
					{
						unlayeredSettings.Add(entry.getSoundClipSettings());
					}
					else
					{
						settingsByUserLayer[assignedLayer] = entry.getSoundClipSettings();
					}
				}
			}
		}

		// Location entries are applied after scene entries, so on a shared user layer a location
		// sound replaces the scene sound, and an entry without a file only adjusts its volume and
		// pan.
		entries = m_soundtrack.getAmbientEntriesForLocation(location);
		if (entries != null)
		{
			foreach (SoundtrackEntry entry in entries)
			{
				Milestone entryMilestone = entry.getMilestone();
				if (entryMilestone == null || m_gridViewer.getMilestoneManager().isActive(entryMilestone))
				{
					string assignedLayer = entry.getUserLayerName();
					if (assignedLayer == null)
					{
						unlayeredSettings.Add(entry.getSoundClipSettings());
					}
					else
					{
						SoundClipSettings existingSettings;
						settingsByUserLayer.TryGetValue(assignedLayer, out existingSettings);

						// 'existingSettings' and 'entry' are on the same layer.
						// one provides a sound, and the other adjusts the
						// volume and pan of the sound.

						if (existingSettings == null || entry.getSoundFile() != null)
						{
							// layer has no music or this is an audio
							// source, not a volume control
							settingsByUserLayer[assignedLayer] = entry.getSoundClipSettings();
						}
						else
						{
							// existing settings is a sound file
							// 'entry' is a volume/pan control for
							// that layer
							existingSettings.setVolume(entry.getBaseVolume());
							existingSettings.setPan(entry.getBasePan());
						}
					}
				}
			}
		}

		// this pattern of iteration (with remaining layers) is important to
		// preserve the user layer to audio layer assignments across multiple sessions.

		List<string> availableLayers = new List<string>();
		availableLayers.AddRange(LayeredAudioPlayer.AMBIENT_LAYERS);
		availableLayers.Sort();

		Dictionary<string, string> layerAssignmentForScene;
		m_layerAssignmentsByScene.TryGetValue(ancestorScene, out layerAssignmentForScene);
		// User layers are placed only when the scene has a stored mapping. Unmapped user layers
		// and unlayered sounds then take the lowest free sorted layers, and any sound left over
		// once the layers run out is dropped.
		if (layerAssignmentForScene != null)
		{
			foreach (string userLayer in settingsByUserLayer.Keys)
			{
				string mappedLayer;
				layerAssignmentForScene.TryGetValue(userLayer, out mappedLayer);
				if (mappedLayer == null && availableLayers.Count > 0)
				{
					mappedLayer = availableLayers[0];
				}

				if (mappedLayer != null)
				{
					availableLayers.Remove(mappedLayer);
					SoundClipSettings settings;
					if (settingsByUserLayer.TryGetValue(userLayer, out settings))
					{
						result[mappedLayer] = settings;
					}
				}
			}
		}

		foreach (SoundClipSettings settings in unlayeredSettings)
		{
			if (availableLayers.Count > 0)
			{
				string nextLayer = availableLayers[0];
				availableLayers.RemoveAt(0);
				result[nextLayer] = settings;
			}
		}

		foreach (SoundClipSettings ambientSettings in result.Values)
		{
			// Ambient clips start at a random point so the same location does not always open the
			// same way.
			ambientSettings.setRandomStartOffset(true);
		}

		return result;
	}

	private class _GridViewerListener : GridViewerListener
	{
		SoundtrackManager m_owner;
		public _GridViewerListener(SoundtrackManager owner)
		{
			m_owner = owner;
		}

		public void selectionChanged(GridViewerPanel source, CardViewer cardViewer)
		{
		}

		public void mouseOverChanged(GridViewerPanel source, CardViewer overCardViewer)
		{
		}

		public void gridContentsChanged(GridViewerPanel source)
		{
			m_owner.updateGridContents();
		}

		public void cardViewerDeleted(GridViewerPanel source, CardViewer cardViewer)
		{
			// Stops listening to a viewer that is going away before recounting the layers.
			cardViewer.removeCardListener(m_owner.m_cardListener);
			m_owner.updateGridContents();
		}

		public void cardViewerCreated(GridViewerPanel source, CardViewer cardViewer)
		{
			cardViewer.addCardListener(m_owner.m_cardListener);
			m_owner.updateGridContents();
		}
	}

	private class _CardViewerListener : CardViewerListener
	{
		SoundtrackManager m_owner;
		public _CardViewerListener(SoundtrackManager owner)
		{
			m_owner = owner;
		}

		public void stateChanged(CardViewer source)
		{
		}

		public void locationChanged(CardViewer source)
		{
			m_owner.updateLocalScore(source);
		}

		public void infoChanged(CardViewer source)
		{
		}

		public void targetChanged(CardViewer source)
		{
			m_owner.onViewerTargetChanged(source, false);
		}

		public void linksChanged(CardViewer source)
		{
		}

		public void audioFocusCaptured(CardViewer source)
		{
			m_owner.m_audioFocusCardViewer = source;
			m_owner.onViewerTargetChanged(source, false);
			m_owner.updateAudioFocus();
		}

		public void soundtrackAnimationStarted(CardViewer source, LocationLayerGraphic animation)
		{
			m_owner.playSFXForGraphic(animation);
		}
	}

	private class _MilestoneListener : MilestoneListener
	{
		SoundtrackManager m_owner;
		public _MilestoneListener(SoundtrackManager owner)
		{
			m_owner = owner;
		}
		public void milestoneChanged(MilestoneManager source, MilestoneSequence sequence)
		{
			m_owner.onMilestoneChanged();
		}
	}
}
