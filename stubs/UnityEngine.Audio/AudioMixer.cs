// Stand-in for part of the Unity engine, written for this project: the audio mixer, its groups and
// snapshots. Nothing is mixed: the mixer keeps the float parameters it is given and the last
// snapshot transitioned to.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
  public class AudioMixer : Object
  {
    readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

    public AudioMixer(string name)
    {
      this.name = name;
    }

    // Not engine API: the snapshot last transitioned to (null before any), for the host and tests.
    public AudioMixerSnapshot CurrentSnapshot { get; internal set; }

    // Not engine API: how long the last transition was asked to take, in seconds.
    public float CurrentSnapshotTransitionTime { get; internal set; }

    public bool SetFloat(string name, float value)
    {
      m_floats[name] = value;
      return true;
    }

    public bool GetFloat(string name, out float value)
    {
      return m_floats.TryGetValue(name, out value);
    }
  }

  public class AudioMixerGroup : Object
  {
    public AudioMixerGroup(AudioMixer mixer, string name)
    {
      audioMixer = mixer;
      this.name = name;
    }

    public AudioMixer audioMixer { get; private set; }
  }

  public class AudioMixerSnapshot : Object
  {
    public AudioMixerSnapshot(AudioMixer mixer, string name)
    {
      audioMixer = mixer;
      this.name = name;
    }

    public AudioMixer audioMixer { get; private set; }

    public void TransitionTo(float timeToReach)
    {
      audioMixer.CurrentSnapshot = this;
      audioMixer.CurrentSnapshotTransitionTime = timeToReach;
    }
  }
}
