/*
 * Mixes audio on named layers, each holding at most one current clip, by routing layers onto two
 * AudioPlayer instances: SFX1 and Interface go to an effects player, every other layer to a
 * default player. A clip on a layer becomes a track whose id joins the layer and clip ids with a
 * hyphen. Clips play at once with a cross-fade, or are scheduled: a scheduled clip is warmed up
 * and played once its start delay has passed on the simulation clock, whose ticks drive update().
 * A track's volume is the product of the clip, master and mixing volumes, or 0 when its layer is
 * muted.
 */
using System;
using System.Collections.Generic;

public class LayeredAudioPlayer
{
    /// <summary>
    /// These sets use the const strings declared below; consts are compile-time values, so their
    /// order relative to these initializers does not matter.
    /// </summary>
    public static HashSet<string> DEFAULT_LAYERS = new HashSet<string>(new string[]{SCORE_BACKGROUND, SCORE_FOREGROUND, SCORE_LOCAL1,
        SCORE_LOCAL2, SCORE_LOCAL3, SCORE_LOCAL4, AMBIENT, AMBIENT2, AMBIENT3, AMBIENT4, AMBIENT5, AMBIENT6, LOC_TRANSITION,
        SFX1, SFX2, SFX3, SFX4, INTERFACE});
    public static HashSet<string> SCORE_LOCAL_LAYERS = new HashSet<string>(new string[]{SCORE_LOCAL1, SCORE_LOCAL2, SCORE_LOCAL3, SCORE_LOCAL4});
    public static HashSet<string> SCORE_LAYERS = new HashSet<string>(new string[]{SCORE_LOCAL1, SCORE_LOCAL2, SCORE_LOCAL3, SCORE_LOCAL4,
        SCORE_BACKGROUND, SCORE_FOREGROUND});
    public static HashSet<string> AMBIENT_LAYERS = new HashSet<string>(new string[]{AMBIENT, AMBIENT2, AMBIENT3, AMBIENT4, AMBIENT5,
        AMBIENT6});
    public static HashSet<string> SFX_LAYERS = new HashSet<string>(new string[]{SFX1, SFX2, SFX3, SFX4});

    private SimulationClock m_clock;

    private AudioPlayer m_defaultAudioPlayer;

    private AudioPlayer m_sfxAudioPlayer;

    private List<AudioPlayer> m_allAudioPlayers;

    private HashSet<string> m_layerIDs;

    /// <summary>
    /// Id of the track now playing on each layer; the entry is removed when the track ends or is
    /// replaced.
    /// </summary>
    private Dictionary<string, string> m_currentTrackByLayer;

    /// <summary>
    /// Clip volume last passed to playClip for each layer, before master, mixing and mute are
    /// applied.
    /// </summary>
    private Dictionary<string, float> m_trackVolumeByLayer;

    private Dictionary<string, float> m_masterVolumeByLayer;

    private Dictionary<string, float> m_mixingVolumeByLayer;

    private HashSet<string> m_mutedLayers;

    private Dictionary<string, SoundSequenceEntry> m_currentEntryByLayer;

    /// <summary>
    /// At most one pending clip per layer; a newer scheduleClip replaces it.
    /// </summary>
    private Dictionary<string, SoundClipSettings> m_scheduledClipsByLayer;

    /// <summary>
    /// Clock time at which update first saw the pending clip; the start delay is counted from here.
    /// </summary>
    private Dictionary<string, long> m_transitionTimesByLayer;

    private static Logger LOGGER = Logger.getLogger(typeof(LayeredAudioPlayer));

    public const string SCORE_BACKGROUND = "Score Background";
    public const string SCORE_FOREGROUND = "Score Foreground";
    public const string SCORE_LOCAL1 = "Score Local1";
    public const string SCORE_LOCAL2 = "Score Local2";
    public const string SCORE_LOCAL3 = "Score Local3";
    public const string SCORE_LOCAL4 = "Score Local4";
    public const string AMBIENT = "Ambient";
    public const string AMBIENT2 = "Ambient2";
    public const string AMBIENT3 = "Ambient3";
    public const string AMBIENT4 = "Ambient4";
    public const string AMBIENT5 = "Ambient5";
    public const string AMBIENT6 = "Ambient6";
    public const string LOC_TRANSITION = "Transition";
    public const string SFX1 = "SFX";
    public const string SFX2 = "SFX2";
    public const string SFX3 = "SFX3";
    public const string SFX4 = "SFX4";
    public const string INTERFACE = "Interface";

    public LayeredAudioPlayer(SimulationClock clock, string name) : this(DEFAULT_LAYERS, clock, name)
    {

    }

    /// <summary>
    /// Copies the layer set, so later changes to the caller's set have no effect here, and
    /// registers with the clock so each tick calls update(). Nothing plays until start() activates
    /// the players.
    /// </summary>
    public LayeredAudioPlayer(HashSet<string> layerIDs, SimulationClock clock, string name)
    {
        m_clock = clock;
        m_defaultAudioPlayer = new AudioPlayer(name + "-" + GetType().ToString() + "-DEFAULT");
        m_sfxAudioPlayer = new AudioPlayer(name + "-" + GetType().ToString() + "-SFX");
        m_allAudioPlayers = new List<AudioPlayer>();
        m_allAudioPlayers.Add(m_defaultAudioPlayer);
        m_allAudioPlayers.Add(m_sfxAudioPlayer);

        m_layerIDs = new HashSet<string>();
        m_layerIDs.UnionWith(layerIDs);

        m_currentTrackByLayer = new Dictionary<string, string>();

        m_mutedLayers = new HashSet<string>();

        m_masterVolumeByLayer = new Dictionary<string, float>();

        m_mixingVolumeByLayer = new Dictionary<string, float>();

        m_trackVolumeByLayer = new Dictionary<string, float>();

        m_currentEntryByLayer = new Dictionary<string, SoundSequenceEntry>();

        m_scheduledClipsByLayer = new Dictionary<string, SoundClipSettings>();

        m_transitionTimesByLayer = new Dictionary<string, long>();

        clock.addListener(new _SimulationClockListener(this));
    }

    public void start()
    {
        foreach (AudioPlayer player in m_allAudioPlayers)
        {
            player.start();
        }
    }

    /// <summary>
    /// Ends all tracks and deactivates both players but leaves the layer maps as they are;
    /// stopAllLayers instead clears the maps and keeps the players active.
    /// </summary>
    public void stop()
    {
        foreach (AudioPlayer player in m_allAudioPlayers)
        {
            player.stopAllTracks();
            player.stop();
        }
    }

    public void stopAllLayers()
    {
        foreach (AudioPlayer player in m_allAudioPlayers)
        {
            player.stopAllTracks();
        }

        m_currentTrackByLayer.Clear();
        m_currentEntryByLayer.Clear();
        m_scheduledClipsByLayer.Clear();
        m_transitionTimesByLayer.Clear();
    }

    public bool isPaused()
    {
        // Reads only the default player, since setPaused keeps both players in step.
        return m_defaultAudioPlayer.isPaused();
    }

    public void setPaused(bool isPaused)
    {
        foreach (AudioPlayer player in m_allAudioPlayers)
        {
            player.setPaused(isPaused);
        }
    }

    public bool isPlaying()
    {
        // A scheduled clip counts as playing even before its delay has run out.
        if (m_currentTrackByLayer.Count > 0 || m_scheduledClipsByLayer.Count > 0)
        {
            return true;
        }

        foreach (AudioPlayer player in m_allAudioPlayers)
        {
            if (player.isPlaying())
            {
                return true;
            }
        }

        return false;
    }

    public bool isRunning()
    {
        foreach (AudioPlayer player in m_allAudioPlayers)
        {
            if (player.isActive())
            {
                return true;
            }
        }

        return false;
    }

    public long getRemainingLoopMillis(string layerID)
    {
        AudioPlayer audioPlayer = getAudioPlayerForLayer(layerID);
        string trackID;

        if (m_currentTrackByLayer.TryGetValue(layerID, out trackID) && trackID != null)
        {
            return audioPlayer.getRemainingLoopMillis(trackID);
        }

        return 0;
    }

    public bool isPlaying(string layerID, string clipID)
    {
        if (null == clipID)
        {
            return false;
        }
        string trackID = toTrackID(layerID, clipID);

        string currentTrackID;
        m_currentTrackByLayer.TryGetValue(layerID, out currentTrackID);

        // Compares against the layer's current track id, so a clip that is only warmed up or
        // scheduled does not match.
        return string.Equals(currentTrackID, trackID);
    }

    public bool isLayerInUse(string layerID)
    {
        return m_currentTrackByLayer.ContainsKey(layerID) ||
                m_scheduledClipsByLayer.ContainsKey(layerID);
    }

    /// <summary>
    /// Returns the stored clip volume, without master, mixing or mute applied.
    /// </summary>
    public float getCurrentTrackVolume(string layerID)
    {
        if (m_trackVolumeByLayer.ContainsKey(layerID))
        {
            float result;
            if (!m_trackVolumeByLayer.TryGetValue(layerID, out result))
            {
                result = 0;
            }

            return result;
        }

        return 0;
    }

    public bool isScheduled(string layerID, string clipID)
    {
        SoundClipSettings clip;
        m_scheduledClipsByLayer.TryGetValue(layerID, out clip);

        if (null == clip)
        {
            return false;
        }

        return string.Equals(clip.getClipID(), clipID);
    }

    public float getScheduledTrackVolume(string layerID)
    {
        SoundClipSettings clip;
        if (m_scheduledClipsByLayer.TryGetValue(layerID, out clip))
        {
            return clip.getVolume();
        }

        return 0;
    }

    /// <summary>
    /// Prepares a pending clip so that the later playClip restarts an already loaded, paused track
    /// of the same id. The layer's current track is not changed, so playClip still treats the id as
    /// new.
    /// </summary>
    private void warmUpClip(string layerID, SoundClipSettings settings)
    {
        if (!isRunning())
        {
            //don't run if we're not running
            return;
        }

        if (settings == null)
        {
            // Missing settings become the silence clip at full volume, centred, not looping, with
            // a one-second transition.
            settings = new SoundClipSettings(SoundClipSettings.SILENCE_CLIP_ID, SoundClipSettings.EMPTY_LOADER, 1, .5f, false);
            settings.setTransitionMillis(1000);
        }

        if (!m_layerIDs.Contains(layerID))
        {
            throw new ArgumentException("No such layer: " + layerID);
        }

        float pan = settings.getPan();
        bool loop = settings.isLoop();

        AudioPlayer audioPlayer = getAudioPlayerForLayer(layerID);

        string currentTrackID = null;
        if (m_currentTrackByLayer.ContainsKey(layerID))
        {
            currentTrackID = m_currentTrackByLayer[layerID];
        }

        string newTrackID = (settings == null ? null : layerID + "-" + settings.getClipID());

        if (!string.Equals(currentTrackID, newTrackID))
        {
            AudioInputStream clip = settings.getAudioInputStream();

            if (clip != null)
            {
                int offsetMillis = 0;
                if (settings.isRandomStartOffset() && clip.clip != null)
                {
                    int clipLength = (int)(clip.clip.length * 1000);
                    // Unity's integer Random.Range excludes its upper bound, so an 8 s clip gives
                    // 8000 ms and an offset from 0 to 3999.
                    offsetMillis = UnityEngine.Random.Range(0, clipLength / 2);
                }

                // A looping clip uses its configured count, where the default -1 loops until
                // stopped; otherwise it plays once.
                int loopCount = loop ? settings.getMaxLoopCount() : 1;

                // The level comes from the layer's previous clip volume, but Track.warmUp silences
                // the source, and playClip later applies the real level.
                audioPlayer.warmUpTrack(newTrackID, clip, offsetMillis, loopCount,
                    getAdjustedVolume(layerID), pan);
            }
        }
        else if (currentTrackID != null)
        {
            UnityEngine.Debug.LogError("Trying to warm up track " + newTrackID + ", but it's already playing!");
        }
    }

    public void playClip(string layerID, SoundClipSettings settings, int crossFadeMillis)
    {
        if (!isRunning())
        {
            //don't run if we're not running
            return;
        }

        if (settings == null)
        {
            settings = new SoundClipSettings(SoundClipSettings.SILENCE_CLIP_ID, SoundClipSettings.EMPTY_LOADER, 1, .5f, false);
            settings.setTransitionMillis(1000);
        }

        if (!m_layerIDs.Contains(layerID))
        {
            throw new ArgumentException("No such layer: " + layerID);
        }

        float volume = settings.getVolume();
        float pan = settings.getPan();
        bool loop = settings.isLoop();

        AudioPlayer audioPlayer = getAudioPlayerForLayer(layerID);

        // Stored first, so that getAdjustedVolume below already uses this clip's volume.
        m_trackVolumeByLayer[layerID] = volume;

        string currentTrackID = null;
        if (m_currentTrackByLayer.ContainsKey(layerID))
        {
            currentTrackID = m_currentTrackByLayer[layerID];
        }

        string newTrackID = (settings == null ? null : layerID + "-" + settings.getClipID());
        // On a clip change, the old track fades out over crossFadeMillis while the new one fades
        // in over the same time.
        if (!string.Equals(currentTrackID, newTrackID))
        {
            if (currentTrackID != null)
            {
                audioPlayer.stopTrack(currentTrackID, crossFadeMillis);
            }
            // The mapping is dropped before the new clip is known to be playable, so a clip
            // without a stream leaves the layer empty.
            m_currentTrackByLayer.Remove(layerID);

            AudioInputStream clip = settings.getAudioInputStream();

            if (clip != null)
            {
                int offsetMillis = 0;
                if (settings.isRandomStartOffset() && clip.clip != null)
                {
                    int clipLength = (int)(clip.clip.length * 1000);
                    offsetMillis = UnityEngine.Random.Range(0, clipLength / 2);
                }

                int loopCount = loop ? settings.getMaxLoopCount() : 1;

                audioPlayer.playTrack(newTrackID, clip, offsetMillis, loopCount,
                    getAdjustedVolume(layerID), pan, crossFadeMillis);

                m_currentTrackByLayer[layerID] = newTrackID;
            }
            else
            {
                // With no stream there is nothing to start; stopping the new id fades out a
                // warmed-up track of that id, or only logs if none exists.
                audioPlayer.stopTrack(newTrackID, crossFadeMillis);
            }
        }
        else if (currentTrackID != null)
        {
            // The same clip is already current, so only volume and pan are faded to the new
            // values, and playback is not restarted.
            audioPlayer.setTrackVolume(currentTrackID, getAdjustedVolume(layerID), crossFadeMillis);
            audioPlayer.setTrackPan(currentTrackID, pan, crossFadeMillis);
        }
    }

    public void scheduleClip(string layerID, SoundClipSettings settings, bool jumpQueue)
    {
        // Unknown layers are ignored here, whereas playClip and warmUpClip throw for them.
        if (!m_layerIDs.Contains(layerID))
        {
            return;
        }
        if (LOGGER.isDebugEnabled())
        {
            LOGGER.debug("Scheduling entry \"" + settings.getClipID() + "\" on layer " + layerID);
        }
        // A zero delay plays at once and replaces any clip pending on the layer; otherwise the
        // clip waits for update(). Either way the pending clip's first-seen time is dropped, so a
        // new delay counts from the next tick.
        m_transitionTimesByLayer.Remove(layerID);
        if (settings.getStartDelayMillis() == 0)
        {
            m_scheduledClipsByLayer.Remove(layerID);
            playClip(layerID, settings, settings.getTransitionMillis());
        }
        else
        {
            // Warming up first avoids a start-up stall when the delay ends; warmUpClip returns
            // early while the players are inactive.
            warmUpClip(layerID, settings);
            m_scheduledClipsByLayer[layerID] = settings;
        }
    }

    /// <summary>
    /// The new level reaches the current track at once, with no fade.
    /// </summary>
    public void setLayerMasterVolume(string layerID, float volume)
    {
        m_masterVolumeByLayer[layerID] = volume;
        updateLayerVolume(layerID);
    }

    public void setLayerMixingVolume(string layerID, float volume)
    {
        m_mixingVolumeByLayer[layerID] = volume;
        updateLayerVolume(layerID);
    }

    /// <summary>
    /// Muting forces the adjusted volume to 0 but keeps the stored volumes, so unmuting restores
    /// the former level.
    /// </summary>
    public void setLayerMuted(string layerID, bool muted)
    {
        if (muted)
        {
            m_mutedLayers.Add(layerID);
        }
        else
        {
            m_mutedLayers.Remove(layerID);
        }

        updateLayerVolume(layerID);
    }

    private string toTrackID(string layerID, string clipID)
    {
        return layerID + "-" + clipID;
    }

    /// <summary>
    /// Missing entries count as 1. For example, clip 0.8, master 0.5 and mixing 0.5 give 0.2, while
    /// a muted layer gives 0 whatever the stored values are.
    /// </summary>
    private float getAdjustedVolume(string layerID)
    {
        float volume = 1;

        if (m_mutedLayers.Contains(layerID))
        {
            volume = 0;
        }
        else
        {
            if (m_trackVolumeByLayer.ContainsKey(layerID))
            {
                volume = m_trackVolumeByLayer[layerID];
            }

            if (m_masterVolumeByLayer.ContainsKey(layerID))
            {
                volume *= m_masterVolumeByLayer[layerID];
            }

            if (m_mixingVolumeByLayer.ContainsKey(layerID))
            {
                volume *= m_mixingVolumeByLayer[layerID];
            }
        }
        return volume;
    }

    /// <summary>
    /// AudioPlayer reaps finished tracks in its own update, which runs after this call in the same
    /// tick, so a layer whose track ends is cleared on the following tick.
    /// </summary>
    private void clearExpired()
    {
        foreach (string layerID in m_layerIDs)
        {
            if (m_currentTrackByLayer.ContainsKey(layerID))
            {
                string trackID = m_currentTrackByLayer[layerID];
                AudioPlayer audioPlayer = getAudioPlayerForLayer(layerID);

                if (!audioPlayer.isTrackPlaying(trackID))
                {
                    m_currentTrackByLayer.Remove(layerID);
                    m_currentEntryByLayer.Remove(layerID);
                }
            }
        }
    }

    /// <summary>
    /// Both players are asked, but only the one holding the id acts, because setTrackVolume ignores
    /// unknown ids.
    /// </summary>
    private void updateLayerVolume(string layerID)
    {
        string trackID = null;
        if (m_currentTrackByLayer.ContainsKey(layerID))
        {
            trackID = m_currentTrackByLayer[layerID];
        }

        if (trackID != null)
        {
            foreach (AudioPlayer player in m_allAudioPlayers)
            {
                player.setTrackVolume(trackID, getAdjustedVolume(layerID), 0);
            }
        }
    }

    /// <summary>
    /// Only SFX1 and Interface use the effects player; SFX2 to SFX4 and all other layers share the
    /// default player.
    /// </summary>
    private AudioPlayer getAudioPlayerForLayer(string layerID)
    {
        if (SFX1.Equals(layerID) || INTERFACE.Equals(layerID))
        {
            return m_sfxAudioPlayer;
        }

        return m_defaultAudioPlayer;
    }

    private void update(long elapsedMillis)
    {
        if (!isRunning())
        {
            return;
        }

        clearExpired();

        foreach (string layerID in m_layerIDs)
        {
            SoundClipSettings scheduledClip = null;
            if (m_scheduledClipsByLayer.TryGetValue(layerID, out scheduledClip))
            {
                if (scheduledClip == null)
                {
                    continue;
                }

                // For example, a clip first seen at 5000 ms with a 2000 ms delay plays on the
                // first tick at or after 7000 ms.
                if (!m_transitionTimesByLayer.ContainsKey(layerID))
                {
                    m_transitionTimesByLayer[layerID] = elapsedMillis;
                }
                long transitionTime = m_transitionTimesByLayer[layerID];

                if (elapsedMillis >= transitionTime + scheduledClip.getStartDelayMillis())
                {
                    // Removed before playClip, so the layer no longer counts as scheduled once it
                    // plays.
                    m_scheduledClipsByLayer.Remove(layerID);
                    m_transitionTimesByLayer.Remove(layerID);
                    playClip(layerID, scheduledClip, scheduledClip.getTransitionMillis());
                }
            }
        }

        // Players are updated last, so fades and loop counts include any clip started in this
        // tick.
        foreach (AudioPlayer audioPlayer in m_allAudioPlayers)
        {
            audioPlayer.update();
        }
    }

    private class _SimulationClockListener : SimulationClockListener
    {
        private LayeredAudioPlayer m_owner;

        public _SimulationClockListener(LayeredAudioPlayer owner)
        {
            m_owner = owner;
        }

        /// <summary>
        /// Only elapsedMillis is forwarded; the tick count is not used.
        /// </summary>
        public void tick(int elapsedTicks, long elapsedMillis)
        {
            m_owner.update(elapsedMillis);
        }
    }
}
