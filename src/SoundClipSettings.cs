/**
 * Defines the mix settings for a clip to be played over a layer.
 */

public class SoundClipSettings
{
    /// <summary>
    /// Clip id that LayeredAudioPlayer substitutes when it receives null settings.
    /// </summary>
    public static string SILENCE_CLIP_ID = "__SILENCE";

    /// <summary>
    /// One stream instance shared by every silence clip built from it.
    /// </summary>
    public static AudioInputStream EMPTY_LOADER = new AudioInputStream();

    private string m_clipID;

    private AudioInputStream m_clip;

    /// <summary>
    /// When set, LayeredAudioPlayer starts the clip at a random point in its first half.
    /// </summary>
    private bool m_randomStartOffset;

    /// <summary>
    /// Zero makes scheduleClip play the clip at once; a positive delay holds it pending until that
    /// many clock milliseconds have passed.
    /// </summary>
    private int m_startDelayMillis;

    /// <summary>
    /// Cross-fade length used when the clip is played from scheduleClip or a schedule; 0 switches
    /// at once.
    /// </summary>
    private int m_transitionMillis;

    /// <summary>
    /// Multiplied by the layer's master and mixing volumes when played.
    /// </summary>
    private float m_volume = 1;

    /// <summary>
    /// 0 is left, 0.5 centre and 1 right.
    /// </summary>
    private float m_pan = .5f;

    private bool m_loop = true;

    /// <summary>
    /// Read only when m_loop is true; the default -1 loops until stopped, and a count n plays the
    /// clip n times.
    /// </summary>
    private int m_maxLoopCount = -1;

    /// <summary>
    /// Delay, transition, random offset and loop count keep their field defaults.
    /// </summary>
    public SoundClipSettings(string clipID, AudioInputStream clip, float volume, float pan, bool loop)
    {
        m_clipID = clipID;
        m_clip = clip;
        m_volume = volume;
        m_pan = pan;
        m_loop = loop;
    }

    public string getClipID()
    {
        return m_clipID;
    }

    public void setClipID(string clipID)
    {
        m_clipID = clipID;
    }

    public float getVolume()
    {
        return m_volume;
    }

    public void setVolume(float volume)
    {
        m_volume = volume;
    }

    public float getPan()
    {
        return m_pan;
    }

    public void setPan(float pan)
    {
        m_pan = pan;
    }

    public bool isLoop()
    {
        return m_loop;
    }

    public void setLoop(bool loop)
    {
        m_loop = loop;
    }

    public int getMaxLoopCount()
    {
        return m_maxLoopCount;
    }

    public void setMaxLoopCount(int maxLoopCount)
    {
        m_maxLoopCount = maxLoopCount;
    }

    public bool isRandomStartOffset()
    {
        return m_randomStartOffset;
    }

    public void setRandomStartOffset(bool randomStartOffset)
    {
        m_randomStartOffset = randomStartOffset;
    }

    public int getStartDelayMillis()
    {
        return m_startDelayMillis;
    }

    public void setStartDelayMillis(int startDelayMillis)
    {
        m_startDelayMillis = startDelayMillis;
    }

    public int getTransitionMillis()
    {
        return m_transitionMillis;
    }

    public void setTransitionMillis(int transitionMillis)
    {
        m_transitionMillis = transitionMillis;
    }

    public AudioInputStream getAudioInputStream()
    {
        return m_clip;
    }
}
