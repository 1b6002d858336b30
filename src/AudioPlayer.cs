/*
 * Plays a bounded set of named, looping or one-shot audio tracks over pooled Unity AudioSources,
 * with timed volume and pan fades. Callers start, restart, fade, pause and stop tracks by string
 * id through AudioPlayer. AudioPlayer keeps one Track per id, and each Track wraps one AudioSource
 * taken from a static pool that every player shares. update() must be called each frame: it
 * advances fades, counts loop wraps, reapplies pause state, and removes and pools each track whose
 * own update reports it finished. Tracks leave the dictionary only in update() or stopAllTracks(),
 * so a stopped track still counts toward the limit until the next update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AudioPlayer
{
    private static Logger LOGGER = Logger.getLogger(typeof(AudioPlayer));

    /// <summary>
    /// Upper bound on tracks held at once; playTrack throws when this many are present.
    /// </summary>
    public static int MAX_TRACKS = 32;

    /// <summary>
    /// Matches Track.setLoopsRemaining, where any negative count keeps the source looping with no
    /// countdown.
    /// </summary>
    public static int LOOP_CONTINUOUSLY = -1;

    private string m_id;

    /// <summary>
    /// One Track per id. An entry stays until update() sees its track finish or stopAllTracks()
    /// clears the map, so being present here means not yet reaped rather than audible.
    /// </summary>
    private Dictionary<string, Track> m_tracks = new Dictionary<string, Track>();
    /// <summary>
    /// Only reported by isActive; no playback method in this class checks it.
    /// </summary>
    private bool m_active;

    /// <summary>
    /// Passed into every Track.update, so the paused state is reasserted on each frame.
    /// </summary>
    private bool m_isPaused;

    protected int framePos;

    /** Creates a new instance of AudioPlayer. */
    public AudioPlayer(string id)
    {
        m_id = id;
    }

    public string getId()
    {
        return m_id;
    }

    /// <summary>
    /// Only raises the active flag; tracks are not touched, and a repeated call returns early.
    /// </summary>
    public void start()
    {
        if (m_active)
        {
            return;
        }
        m_active = true;
    }

    public void stop()
    {
        m_active = false;
    }

    public bool isPaused()
    {
        return m_isPaused;
    }

    /// <summary>
    /// Records the flag for update() and also pauses or resumes each held track at once.
    /// Track.pause may defer or skip a pause, but the next update() pauses the sources regardless.
    /// </summary>
    public void setPaused(bool isPaused)
    {
        m_isPaused = isPaused;
        foreach (string key in m_tracks.Keys)
        {
            pauseTrack(key, isPaused);
        }
    }

    public bool isActive()
    {
        return m_active;
    }

    /// <param name="loopCount">Number of times to loop the track.  Loop count -1 causes the track to loop continuously until stopped.</param>
    public void playTrack(string id, AudioInputStream inputStream,
                int startOffsetMillis, int loopCount, float initialVolume, float initialPan,
                int fadeInMillis)
    {
        // The limit is checked before the id lookup, so once MAX_TRACKS tracks are held, even
        // restarting an existing id throws.
        if (m_tracks.Count >= MAX_TRACKS)
        {
            throw new OverflowException("Maximum track count exceeded. " + m_tracks.Count + " >= " + MAX_TRACKS);
        }

        // An existing id reuses its Track and AudioSource: restart stops the source and reruns
        // start with the new stream and settings.
        if (m_tracks.ContainsKey(id))
        {
            m_tracks[id].restart(id, inputStream, startOffsetMillis, loopCount, initialVolume, initialPan, fadeInMillis);
        }
        else
        {
            // A new id takes a pooled Track if one is free, otherwise a new Track with a fresh
            // AudioSource.
            Track track = Track.Get();
            track.start(id, inputStream, startOffsetMillis, loopCount, initialVolume, initialPan,
                fadeInMillis);
            m_tracks[id] = track;
        }
        if (LOGGER.isDebugEnabled())
        {
            LOGGER.debug(getId() + " Playing Clip: " + id);
        }
    }

    public int getTrackCount()
    {
        return m_tracks.Count;
    }

    /// <summary>
    /// Starts the track with no fade, then parks it. Track.warmUp rewinds it to time 0, silences
    /// and pauses it, and update() keeps it paused until a later playTrack with the same id
    /// restarts it.
    /// </summary>
    public void warmUpTrack(string id, AudioInputStream inputStream,
                int startOffsetMillis, int loopCount, float initialVolume, float initialPan)
    {
        //start it off up, so we don't have performance hiccup when it starts
        playTrack(id, inputStream,
            startOffsetMillis, loopCount, initialVolume, initialPan,
            0);

        Track track;
        //immediately pause
        m_tracks.TryGetValue(id, out track);

        if (track != null)
        {
            track.warmUp();
        }
    }

    /// <summary>
    /// Unknown ids are ignored.
    /// </summary>
    public void pauseTrack(string id, bool pause)
    {
        Track track;
        m_tracks.TryGetValue(id, out track);

        if (track != null)
        {
            track.pause(pause);
        }
    }

    /// <summary>
    /// Only marks the track stopped or begins its fade-out. The entry is removed by the next
    /// update() that finds the track finished; an unknown id is only logged.
    /// </summary>
    public void stopTrack(string id, int fadeOutMillis)
    {
        Track track;
        m_tracks.TryGetValue(id, out track);

        if (track != null)
        {
            track.stop(fadeOutMillis);
        } else
        {
            Debug.Log("tried to stop unknown track " + id);
        }
    }

    /// <summary>
    /// Milliseconds left in the clip's current pass, not across remaining loops; 0 for an unknown
    /// id.
    /// </summary>
    public long getRemainingLoopMillis(string id)
    {
        Track track;

        if (m_tracks.TryGetValue(id, out track) && track != null)
        {
            return track.getLoopMillisRemaining();
        }

        return 0;
    }

    /// <summary>
    /// Stops each track at once and returns it to the pool, then empties the map. The map is only
    /// read inside the loop and cleared after it, so the enumeration stays valid.
    /// </summary>
    public void stopAllTracks()
    {
        foreach (string id in m_tracks.Keys)
        {
            stopTrack(id, 0);
            m_tracks[id].Release();
        }
        m_tracks.Clear();
    }

    /// <summary>
    /// True while any track is held, including stopped tracks that update() has not yet reaped.
    /// </summary>
    public bool isPlaying()
    {
        return m_tracks.Count > 0;
    }

    public bool isTrackPlaying(string id)
    {
        return m_tracks.ContainsKey(id);
    }

    /// <summary>
    /// Unknown ids are silently ignored, so a change can be sent to several players and only the
    /// one holding the id acts on it.
    /// </summary>
    public void setTrackVolume(string id, float volume, int crossFadeMillis)
    {
        Track track;
        m_tracks.TryGetValue(id, out track);

        if (track != null)
        {
            track.fadeToVolume(volume, crossFadeMillis);
        }
    }

    public void setTrackPan(string id, float pan, int crossFadeMillis)
    {
        Track track;
        m_tracks.TryGetValue(id, out track);

        if (track != null)
        {
            track.fadeToPan(pan, crossFadeMillis);
        }
    }

    /// <summary>
    /// Enumerates a copy of the keys, because removing entries while enumerating the dictionary
    /// itself would throw. A track whose update returns false is removed and released to the pool.
    /// </summary>
    public void update()
    {
        foreach (string id in new List<string>(m_tracks.Keys))
        {
            Track track = m_tracks[id];
            if (!track.update(m_isPaused))
            {
                m_tracks.Remove(id);
                track.Release();
            }
        }
    }

    /// <summary>
    /// Wraps one AudioSource that is never discarded; instances are recycled through the static
    /// pool, so start must reset all per-play state.
    /// </summary>
    private class Track
    {
        /// <summary>
        /// Released tracks, shared by all AudioPlayer instances; Get takes from the front and
        /// Release appends.
        /// </summary>
        private static List<Track> s_tracks = new List<Track>();

        private string m_id;

        private AudioInputStream m_inputStream;

        private AudioSource m_audioSource;

        /// <summary>
        /// Source time seen on the previous update; a later time lower than this means the clip
        /// wrapped into a new pass.
        /// </summary>
        private float m_lastTime;

        private const int VOLUME_RESOLUTION = 100;

        private const int READ_BUFFER_SIZE = 1024;

        /// <summary>
        /// Logical level from 0 to 1; the value written to AudioSource.volume is derived from it by
        /// setVolume.
        /// </summary>
        private float m_volume = 1f;

        private float m_targetVolume = 1f;

        /// <summary>
        /// Signed change per second of the requested fade duration, applied by updateVolumeFade.
        /// </summary>
        private float m_fadeVolumeRate = 1f;

        /// <summary>
        /// Logical pan from 0 to 1; setPan maps it to the source's -1 to 1 range.
        /// </summary>
        private float m_pan = .5f;

        private float m_targetPan = .5f;

        private float m_fadePanRate = 1f;

        private bool m_stopAfterFade = false;

        private float m_startOffsetMillis;

        /// <summary>
        /// Passes still to count after the current one: negative loops forever, and 0 means the
        /// current pass is the last one, with source looping off.
        /// </summary>
        private int m_loopsRemaining = 0;

        private bool m_stopped = false;

        /// <summary>
        /// Set once update sees the source time above 0; until then, a time of 0 means not yet
        /// started rather than finished.
        /// </summary>
        private bool m_isStarted = false;

        /// <summary>
        /// Set by warmUp and cleared only by start; while set, update keeps the source paused.
        /// </summary>
        private bool m_parked = false;

        private Track()
        {
            m_audioSource = Startup.GetAudioSource();
        }

        public static Track Get()
        {
            if (s_tracks.Count == 0)
            {
                return new Track();
            }

            Track ret = s_tracks[0];
            s_tracks.RemoveAt(0);
            return ret;
        }

        /// <summary>
        /// Stops the source and puts the track back in the pool. m_stopped is cleared here as well
        /// as in start.
        /// </summary>
        public void Release()
        {
            m_audioSource.Stop();
            s_tracks.Add(this);
            m_stopped = false;
        }

        private void Set(string id, AudioInputStream inputStream)
        {
            this.m_id = id;
            m_inputStream = inputStream;
            m_audioSource.clip = m_inputStream.clip;
        }

        public string getId()
        {
            return m_id;
        }

        public bool isContinuous()
        {
            return m_loopsRemaining < 0;
        }

        public long getLoopMillisRemaining()
        {
            if (null != m_audioSource && null != m_audioSource.clip)
            {
                return (long)(1000 * (m_audioSource.clip.length - m_audioSource.time));
            }

            return 0;
        }

        public void start(string id, AudioInputStream inputStream,
            int startOffsetMillis, int loopsRemaining, float initialVolume, float initialPan, int fadeInMillis)
        {
            Set(id, inputStream);
            this.m_startOffsetMillis = startOffsetMillis;

            // A recycled Track may still carry flags from its last use, so each one is reset
            // before playing.
            m_stopAfterFade = false;
            m_stopped = false;
            m_parked = false;

            setLoopsRemaining(loopsRemaining);

            m_pan = initialPan;
            setPan(m_pan);
            // Volume goes to 0 before fadeToVolume computes its rate from it, so a fade-in always
            // ramps up from silence; with fadeInMillis 0, the initial volume applies at once.
            setVolume(0);
            fadeToVolume(initialVolume, fadeInMillis);

            // Milliseconds become seconds, e.g. 1500 becomes 1.5.
            m_audioSource.time = m_startOffsetMillis / 1000f;
            m_lastTime = m_audioSource.time;
            m_audioSource.outputAudioMixerGroup = Startup.GetAudioMixer(id);
            m_audioSource.Play();
            // Cleared after Play, so update treats time 0 as not yet begun until the source
            // advances.
            m_isStarted = false;
        }
        public void restart(string id, AudioInputStream inputStream,
            int startOffsetMillis, int loopsRemaining, float initialVolume, float initialPan, int fadeInMillis)
        {
            m_audioSource.Stop();
            start(id, inputStream, startOffsetMillis, loopsRemaining, initialVolume, initialPan, fadeInMillis);
        }

        public void setLoopsRemaining(int loopsRemaining)
        {
            // A positive count is stored minus one, because the current pass is not counted. For
            // example, 3 gives 2 with looping on, 1 gives 0 with looping off, and -1 stays -1 with
            // looping on.
            m_loopsRemaining = loopsRemaining > 0 ? loopsRemaining - 1 : loopsRemaining;
            m_audioSource.loop = !(0 == m_loopsRemaining);
        }

        public float getVolume()
        {
            return m_volume;
        }
        
        /// <summary>
        /// A zero fade, or a track already silent, stops at once; otherwise the track fades to
        /// silence and updateVolumeFade stops it when the fade completes.
        /// </summary>
        public void stop(int fadeOutMillis)
        {
            if (0 == fadeOutMillis || 0 == m_volume)
            {
                m_audioSource.Stop();
                m_stopped = true;
            }
            else
            {
                m_stopAfterFade = true;
                fadeToVolume(0, fadeOutMillis);
            }
        }

        public void warmUp()
        {
            m_audioSource.time = 0;
            m_lastTime = 0;
            m_audioSource.volume = 0;
            m_audioSource.Pause();
            m_parked = true;
        }

        /// <summary>
        /// A pause goes through Startup.ShouldIPause, which may decline it or request a delayed
        /// pause. A resume always notifies Startup and unpauses at once.
        /// </summary>
        public void pause(bool pause)
        {
            if (pause)
            {
                // if we want to pause the track, but silently ignore the last few frames
                // then do so
                bool isDelayed;
                if (Startup.ShouldIPause(m_id, out isDelayed))
                {
                    if (isDelayed)
                    {
                        Startup.DelayedPauseAudio(m_audioSource, .11f);
                    }
                    else
                    {
                        m_audioSource.Pause();
                    }
                }
            }
            else
            {
                Startup.NotifyUnpauseAudio(m_audioSource);
                m_audioSource.UnPause();
            }
        }

        public void setPan(float pan)
        {
            m_pan = MathUtils.clamp(pan, 0, 1);
            // For example, pan 0 gives -1 (left), 0.5 gives 0 and 1 gives 1.
            m_audioSource.panStereo = (2 * m_pan) - 1;
        }

        /// <summary>
        /// Levels at or below 0.001 write 0 to the source. Higher levels take the reciprocal of a
        /// hundredth of getDecibelsInv's result: a level of 1 yields 100 and a source volume of 1.
        /// The log shows the unclamped argument.
        /// </summary>
        public void setVolume(float volume)
        {
            m_volume = MathUtils.clamp(volume, 0, 1);
            float sourceVolume = 0;
            if (m_volume > .001f)
            {
                int db = getDecibelsInv(m_volume);
                sourceVolume = 1f / (.01f * db);
            }
            m_audioSource.volume = sourceVolume;
            if (AudioPlayer.LOGGER.isDebugEnabled())
            {
                AudioPlayer.LOGGER.debug("Setting volume = " + volume);
            }
        }

        /// <summary>
        /// A zero duration jumps straight to the target. Otherwise a signed rate is stored: 0.2 to
        /// 1.0 over 400 ms gives 0.8 / 0.4 = 2.0 per second.
        /// </summary>
        public void fadeToVolume(float targetVolume, int fadeDurationMillis)
        {
            m_targetVolume = MathUtils.clamp(targetVolume, 0, 1);
            if (0 == fadeDurationMillis)
            {
                setVolume(m_targetVolume);
            }
            else
            {
                m_fadeVolumeRate = (m_targetVolume - m_volume) / (fadeDurationMillis * .001f);
            }
        }

        public void fadeToPan(float targetPan, int fadeDurationMillis)
        {
            m_targetPan = MathUtils.clamp(targetPan, 0, 1);
            if (0 == fadeDurationMillis)
            {
                setPan(m_targetPan);
            }
            else
            {
                m_fadePanRate = (m_targetPan - m_pan) / (fadeDurationMillis * .001f);
            }
        }

        /// <summary>
        /// Exact 0 and 1 map to 0 and VOLUME_RESOLUTION. Values in between take rangeFraction of 10
        /// to the power of the level over 1 to 10, invert it, scale it by VOLUME_RESOLUTION and
        /// round.
        /// </summary>
        private int getDecibelsInv(float volume)
        {
            int ret;
            if (0 == volume)
            {
                ret = 0;
            }
            else if (1 == volume)
            {
                ret = VOLUME_RESOLUTION;
            }
            else
            {
                //change in level             =  10 ^         (db    /        20    )
                float volumeNoRange = 1f / MathUtils.rangeFraction(Mathf.Pow(10, volume), 1f, 10);
                ret = Mathf.RoundToInt(VOLUME_RESOLUTION * volumeNoRange);
            }

            return ret;
        }

        public override string ToString()
        {
            return getId();
        }

        private void updateVolumeFade()
        {
            if (m_volume != m_targetVolume)
            {
                float newVolume = m_volume + (m_fadeVolumeRate * Startup.GameDeltaTime());
                // A step that would cross the target is snapped to it, which completes the fade;
                // only then does a pending stop-after-fade stop the source.
                if ((m_volume < m_targetVolume && newVolume > m_targetVolume)
                    || (newVolume < m_targetVolume && m_volume > m_targetVolume))
                {
                    //complete fade
                    newVolume = m_targetVolume;
                    if (m_stopAfterFade)
                    {
                        m_audioSource.Stop();
                        m_stopped = true;
                    }
                }

                setVolume(newVolume);
            }
        }

        private void updatePanFade()
        {
            if (m_pan != m_targetPan)
            {
                float newPan = m_pan + (m_fadePanRate * Startup.GameDeltaTime());
                // Same overshoot snap as the volume fade, with no stop attached.
                if ((m_pan < m_targetPan && newPan > m_targetPan)
                    || (newPan < m_targetPan && m_pan > m_targetPan))
                {
                    //complete fade
                    newPan = m_targetPan;
                }

                setPan(newPan);
            }
        }

        public bool update(bool paused)
        {

            // Only finite counts are decremented, once per backward jump of the source time. With
            // 2 remaining, two wraps reach 0 and turn looping off, so the last pass plays through
            // and ends.
            if (m_loopsRemaining > 0)
            {
                if (m_audioSource == null)
                {
                    m_loopsRemaining = 0;
                } else if (m_lastTime > m_audioSource.time)
                {
                    m_loopsRemaining--;

                    if (0 == m_loopsRemaining)
                    {
                        m_audioSource.loop = false;
                    }
                }
            }

            m_lastTime = m_audioSource.time;

            // apply the fades
            updateVolumeFade();
            updatePanFade();

            if (m_audioSource != null)
            {
                if (m_audioSource.time > 0)
                {
                    m_isStarted = true;
                }

                // Pause state is reapplied every tick, so a global pause, a player pause or a
                // warm-up park overrides any earlier per-track unpause.
                if (Startup.Paused() || paused || m_parked)
                {
                    m_audioSource.Pause();
                } else
                {
                    m_audioSource.UnPause();
                }
            }

            // A track is kept while it is not stopped and either loops remain, or the source is
            // still inside the clip: time below the clip length, and either above 0 or not yet
            // started. A source back at 0 after it has started counts as finished.
            return m_stopped == false && (m_loopsRemaining != 0 ||
                (m_audioSource != null && m_audioSource.clip != null && m_audioSource.time < m_audioSource.clip.length
                    && (m_audioSource.time > 0 || !m_isStarted)));
        }
    }
}
