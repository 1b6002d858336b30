/*
 * Shows a sequence of sprites from Resources, each with an optional caption, fading it in, holding
 * it and fading it out through a state machine run in Update. StartSequence stores the arrays and
 * FadeInSequence picks the starting state. Next, Previous and FadeOut only change the state and
 * index, and Update does the timing. After the last image it can hold until AllowToFinish is
 * called. If no language is stored, it then shows m_langSelect and waits for Settings to report
 * one.
 */
using UnityEngine;
using UnityEngine.UI;

public class SlideShow : MonoBehaviour
{
	public GameObject m_langSelect;

	/// <summary>
	/// FADEIN and FADEOUT are one-frame setup states that record the start time; FADINGIN and
	/// FADINGOUT run the timed fade.
	/// </summary>
	private enum STATE
	{
		OFF = 0,
		FADEIN,
		FADINGIN,
		HOLD,
		FADEOUT,
		FADINGOUT,
		CHOOSE_LANGUAGE,
	}

	public bool off
	{
		get { return m_state == STATE.OFF; }
	}

	public bool ready
	{
		get { return m_state == STATE.HOLD; }
	}

	private void Awake()
	{
		m_image  = GetComponent<Image>();
		m_text   = GetComponentInChildren<Text>();
		m_aspectRatioFitter = GetComponent<AspectRatioFitter>();
	}

	private void Start()
	{
		SetImage(0);
	}

	/// <summary>
	/// With m_fadeAlpha set the image stays white and fades its alpha; otherwise it stays opaque
	/// and fades from black.
	/// </summary>
	private Color GetFadeColor( float fade )
	{
		float gray  = m_fadeAlpha ? 1.0f : fade;
		float alpha = m_fadeAlpha ? fade : 1.0f;
		return new Color( gray, gray, gray, alpha );
	}

	/// <summary>
	/// An index past the end of either array hides that element instead of leaving the previous one
	/// visible.
	/// </summary>
	private void SetImage(int index)
	{
		if ( ( m_images != null ) && ( m_images.Length > index ) )
		{
			m_image.sprite = Resources.Load<Sprite>(m_images[index]);
			m_image.enabled = true;
		}
		else
		{
			m_image.enabled = false;
		}

		if ( null != m_text )
		{
			if ( ( m_strings != null ) && ( m_strings.Length > index ) )
			{
				m_text.text = m_strings[ index ];
				m_text.enabled = true;
			}
			else
			{
				m_text.enabled = false;
			}
		}
	}

	private void SetColor( float fade )
	{
		Color color = GetFadeColor( fade );
		if ( m_image != null )
		{
			m_image.color = color;
		}

		if ( m_text != null )
		{
			Color textColor = m_text.color;
			textColor.a  = fade;
			m_text.color = textColor;
		}
	}

	private void SetImage()
	{
		SetImage( m_index );
	}

	private void Update()
	{
		switch( m_state )
		{
			case STATE.OFF:
				if ( m_image != null )
				{
					m_image.enabled = false;
				}
				if ( null != m_text )
				{
					m_text.enabled = false;
				}
				break;

			case STATE.FADEIN:
				SetImage();
				SetColor( 0.0f );
				m_state     = STATE.FADINGIN;
				m_startTime = Time.time;
				break;

			case STATE.FADINGIN:
				float fadeInTime = Time.time - m_startTime;
				if ( fadeInTime < m_fadeTime )
				{
					float fade = fadeInTime / m_fadeTime;
					SetColor( fade );
				}
				else if ( m_image.color.a == 1.0f )
				{
					m_startTime = Time.time;
					m_state     = STATE.HOLD;
				}
				else
				{
					SetColor( 1.0f );
				}
				break;

			case STATE.HOLD:
				float holdTime = Time.time - m_startTime;
				if ( holdTime > m_holdTime )
				{
					int   len   = ( null == m_images ) ? 0 : m_images.Length;
					// An index of -2 marks a stopped sequence and counts as last, like the final
					// index.
					bool  last  = ( ( m_index < -1 ) || ( m_index >= ( len - 1 ) ) );
					// While m_holdAtLast is set, the last image stays in HOLD until AllowToFinish
					// clears it.
					if ( !m_holdAtLast || !last )
					{
						m_state     = STATE.FADEOUT;
					}
				}
				break;

			case STATE.FADEOUT:
				{
					SetColor( 1.0f );
					m_state     = STATE.FADINGOUT;
					m_startTime = Time.time;
					break;
				}
			case STATE.FADINGOUT:
				float fadeOutTime = Time.time - m_startTime;
				if ( fadeOutTime < m_fadeTime )
				{
					float fade = 1.0f - ( fadeOutTime / m_fadeTime );
					SetColor( fade );
				}
				else
				{
					SetColor( 0.0f );
					Resources.UnloadAsset( m_image.sprite );
					int  len     = ( null == m_images ) ? 0 : m_images.Length;
					bool lastImg = ( ( m_index < -1 ) || ( m_index >= ( len - 1 ) ) );
					if ( lastImg )
					{
						m_index = -2;
						// The picker opens only while no language is stored; CHOOSE_LANGUAGE then
						// polls Settings each frame.
						if ( Settings.GetLanguage() == TextTable.Language.UNKNOWN && null != m_langSelect )
						{
							m_langSelect.SetActive( true );
							m_state = STATE.CHOOSE_LANGUAGE;
						}
						else
						{
							m_state = STATE.OFF;
						}
					}
					else
					{
						m_index++;
						m_state = STATE.FADEIN;
					}
				}
				break;

			case STATE.CHOOSE_LANGUAGE:
				if( Settings.GetLanguage() != TextTable.Language.UNKNOWN )
				{
					m_langSelect.SetActive( false );
					m_state = STATE.OFF;				
				}
				break;
		}
	}

	private void FadeInSequence( float fadeTime, float holdTime )
	{
		gameObject.SetActive(true);
		m_index = -1;
		// Turns a running fade into a fade-out of matching remaining length; its end then steps
		// the index from -1 to 0, restarting the sequence at its first image.
		if ( m_state == STATE.FADEIN )
		{
			float used = Time.time - m_startTime;
			// m_fadeTime still holds the old length here, so it is assigned only at the end.
			// Example: 0.5 s into a 2 s fade with a new 4 s fade gives rem = 4 × 0.75 = 3 s, so
			// the fade-out starts at the 0.25 brightness already reached.
			float rem  = fadeTime * ( 1.0f - ( used / m_fadeTime ) );

			m_startTime = Time.time - rem;
			m_state     = STATE.FADINGOUT;
		}
		else if ( m_state == STATE.FADINGOUT )
		{
			float used = Time.time - m_startTime;
			// Keeps the faded fraction on the new length: 1 s into an old 2 s fade-out with a new
			// 4 s fade gives rem 2 s, still half faded.
			float rem  = fadeTime * ( used / m_fadeTime );

			m_startTime = Time.time - rem;
		}
		else if ( m_state == STATE.HOLD )
		{
			m_startTime = Time.time;
			m_state     = STATE.FADEOUT;
		}
		else
		{
			m_index     = 0;
			m_startTime = Time.time;
			m_state     = STATE.FADEIN;
		}
		m_fadeTime  = fadeTime;
		m_holdTime  = holdTime;
	}

	private void Next()
	{
		if( m_state == STATE.FADINGIN )
		{
			float used = Time.time - m_startTime;
			// Fades out from the current brightness: 0.3 s into a 1 s fade-in gives rem 0.7 s, so
			// the fade-out begins at 1 - 0.7 = 0.3.
			float rem  = m_fadeTime * ( 1.0f - ( used / m_fadeTime ) );

			m_startTime = Time.time - rem;
			m_state     = STATE.FADINGOUT;            
		}
		else if ( m_state == STATE.FADEIN || m_state == STATE.HOLD )
		{
			m_state = STATE.FADEOUT;            
		}
	}

	private void Previous()
	{
		if ( m_index > 0 )
		{
			// Stepping back two lets the fade-out's end, which adds one, land on the previous
			// image.
			m_index -= 2;
			Next();
		}
	}

	public void FadeOut()
	{
		// Makes the ending fade-out treat the current image as the last.
		m_index = -2;
		Next();
	}

	public void AllowToFinish()
	{
		m_holdAtLast = false;
	}

	public bool IsHoldingLastImage()
	{
		if (m_state == STATE.HOLD)
		{
			if (m_index < 0 || m_index == m_images.Length - 1)
			{
				return true;
			}
		}
		return false;
	}

	public void StartSequence(string[] images, float fadeTime, float holdTime)
	{
		m_images = images;
		m_strings = null;
		FadeInSequence(fadeTime, holdTime);
	}

	public void StartSequence(string[] images, string[] strings, float fadeTime, float holdTime)
	{
		m_images = images;
		m_strings = strings;
		FadeInSequence(fadeTime, holdTime);
	}

	/// <summary>
	/// Moves the hold start back so the image leaves HOLD that many seconds sooner.
	/// </summary>
	public void DecrementHoldTimeRemaining( float time )
	{
		if ( m_state == STATE.HOLD )
		{
			m_startTime -= time;
		}
	}

	public float RemainingTime()
	{
		if ( m_state == STATE.OFF )
		{
			return 0.0f;
		}

		int   len    = ( null == m_images ) ? 0 : m_images.Length;
		float used   = Time.time - m_startTime;
		float remain = 0.0f;
		switch ( m_state )
		{
			case STATE.FADEIN:
				remain = m_fadeTime + m_holdTime + m_fadeTime;
				break;
			case STATE.FADINGIN:
				remain = m_fadeTime + m_holdTime + ( m_fadeTime - used );
				break;
			case STATE.HOLD:
				remain = m_fadeTime + ( m_holdTime - used );
				break;
			case STATE.FADEOUT:
				remain = m_fadeTime;
				break;
			case STATE.FADINGOUT:
				remain = m_fadeTime - used;
				break;
		}
		// Adds a full fade, hold and fade for each later image: three images, index 0, fade 1 s
		// and hold 2 s in FADEIN give 4 + 4 × 2 = 12 s.
		if ( ( m_index >= -1 ) && ( m_index < ( len - 1 ) ) )
		{
			remain += ( m_fadeTime + m_holdTime + m_fadeTime ) * ( len - ( m_index + 1 ) );
		}

		return remain;
	}

	private Image m_image;
	private AspectRatioFitter m_aspectRatioFitter;
	private Text  m_text;

	private string[] m_images;
	private string[] m_strings;

	private bool  m_fadeAlpha  = true;
	/// <summary>
	/// -2 means no sequence is running, -1 means before the first image.
	/// </summary>
	private int   m_index      = -2;
	private float m_startTime;
	private float m_fadeTime;
	private float m_holdTime;
	private bool  m_holdAtLast = true;

	private STATE m_state = STATE.OFF;
}
