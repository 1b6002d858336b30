// Stand-in for part of the Unity engine, written for this project: the audio source. It makes no
// sound; it keeps the playing state and moves `time` along its clip as frames pass.
using UnityEngine.Audio;

namespace UnityEngine
{
  public sealed class AudioSource : Behaviour
  {
    // The settings a copy (Instantiate) takes along; the playing state it does not.
    [SerializeField] AudioClip m_clip;
    [SerializeField] AudioMixerGroup m_output;
    [SerializeField] bool m_loop;
    [SerializeField] float m_volume = 1f;
    [SerializeField] float m_pitch = 1f;
    [SerializeField] float m_panStereo;
    bool m_playing;
    bool m_paused;
    float m_time;

    public AudioClip clip { get { return m_clip; } set { m_clip = value; } }
    public bool loop { get { return m_loop; } set { m_loop = value; } }
    public AudioMixerGroup outputAudioMixerGroup { get { return m_output; } set { m_output = value; } }
    public bool isPlaying { get { return m_playing; } }

    // Not engine API: paused (Pause) and not yet resumed or stopped, for the host and tests.
    public bool IsPaused { get { return m_paused; } }

    public float volume { get { return m_volume; } set { m_volume = Mathf.Clamp01(value); } }
    public float pitch { get { return m_pitch; } set { m_pitch = Mathf.Clamp(value, -3f, 3f); } }
    public float panStereo { get { return m_panStereo; } set { m_panStereo = Mathf.Clamp(value, -1f, 1f); } }

    // Seconds into the clip.
    public float time
    {
      get { return m_time; }
      set { m_time = m_clip == null ? 0f : Mathf.Clamp(value, 0f, m_clip.length); }
    }

    // Starts from `time` (0 after Stop or the clip's end); a source already playing starts over.
    public void Play()
    {
      if (m_playing)
        m_time = 0f;
      m_paused = false;
      m_playing = m_clip != null;
    }

    public void Stop()
    {
      m_playing = false;
      m_paused = false;
      m_time = 0f;
    }

    public void Pause()
    {
      if (m_playing)
      {
        m_playing = false;
        m_paused = true;
      }
    }

    public void UnPause()
    {
      if (m_paused)
      {
        m_paused = false;
        m_playing = m_clip != null;
      }
    }

    // Called each frame by the player loop: plays on by the frame's time at the source's pitch.
    void Update()
    {
      if (!m_playing)
        return;
      float length = m_clip.length;
      m_time += Time.deltaTime * Mathf.Abs(m_pitch);
      if (m_time >= length)
      {
        if (m_loop && length > 0f)
          m_time %= length;
        else
          Stop();
      }
    }
  }
}
