/*
 * Holds an AudioClip given at construction and exposes it read-only.
 */
using UnityEngine;



public class AudioInputStream {
	private AudioClip m_clip;
	
	public AudioInputStream() {}
	public AudioInputStream(AudioClip clip) {
		m_clip = clip;
	}
	
	public AudioClip clip {
		get {
			return m_clip;
		}
	}
}
