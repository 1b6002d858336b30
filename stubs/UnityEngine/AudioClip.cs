// Stand-in for part of the Unity engine, written for this project: a sound clip, of which only the
// shape (length, samples, channels, frequency) is read from the WAV header. No sound is played.
using System;

namespace UnityEngine
{
  public sealed class AudioClip : Object
  {
    private int m_samples;
    private int m_channels = 1;
    private int m_frequency = 44100;

    public float length
    {
      get { return m_frequency == 0 ? 0f : (float)m_samples / m_frequency; }
    }

    // Walks the RIFF chunks for "fmt " and "data".
    internal static AudioClip FromWav(byte[] b)
    {
      AudioClip clip = new AudioClip();
      int bitsPerSample = 16;
      int dataBytes = 0;
      for (int pos = 12; pos + 8 <= b.Length;)
      {
        string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
        int size = BitConverter.ToInt32(b, pos + 4);
        if (id == "fmt " && pos + 24 <= b.Length)
        {
          clip.m_channels = BitConverter.ToInt16(b, pos + 10);
          clip.m_frequency = BitConverter.ToInt32(b, pos + 12);
          bitsPerSample = BitConverter.ToInt16(b, pos + 22);
        }
        else if (id == "data")
        {
          dataBytes = Math.Min(size, b.Length - pos - 8);
        }
        pos += 8 + size + (size & 1);
      }
      int frameBytes = Math.Max(1, clip.m_channels * (bitsPerSample / 8));
      clip.m_samples = dataBytes / frameBytes;
      return clip;
    }
  }
}
