/*
 * Starts the base slide show with either the splash images or the end-game images, without
 * captions.
 */
using UnityEngine;

public class SplashController : SlideShow
{
	public string[] m_splashFile;
	public string[] m_endFile;
	
	public void StartSplash( float fadeTime, float holdTime )
	{
		StartSequence( m_splashFile, fadeTime, holdTime );
	}


	public void StartEndGame( float fadeTime, float holdTime )
	{
		StartSequence( m_endFile, fadeTime, holdTime );
	}
}
