/*
 * Plays clips through a given AudioSource in a shuffled order fixed at Start, with random pitch
 * and volume from the set ranges, wrapping to the first clip after the last.
 */
using UnityEngine;
using UnityEngine.Audio;

public class SoundEffect : MonoBehaviour
{
	public AudioClip[] m_clips;
	public float m_minPitch = 1.0f;
	public float m_maxPitch = 1.0f;
	public float m_minVolume = 1.0f;
	public float m_maxVolume = 1.0f;

	private int m_playIndex = 0;

	public void Start()
	{
		// Fisher–Yates shuffle: each pass swaps slot n with a random slot from 0 to n, so every
		// order is equally likely.
		int n = m_clips.Length;
		while (n > 1)
		{
			--n;
			var k = UnityEngine.Random.Range(0, n + 1);
			var temp = m_clips[k];
			m_clips[k] = m_clips[n];
			m_clips[n] = temp;
		}

	}

	public void Play( AudioSource source, AudioMixerGroup mixer )
	{
		if( m_clips.Length > 0 )
		{
			source.clip   = m_clips[ m_playIndex ];
			source.pitch  = Random.Range( m_minPitch , m_maxPitch );
			source.volume = Random.Range( m_minVolume, m_maxVolume );
			source.outputAudioMixerGroup = mixer;
			source.Play();

			m_playIndex ++;
			if( m_playIndex >= m_clips.Length )
			{
				m_playIndex = 0;
			}
		}
	}
}
