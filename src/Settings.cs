/*
 * Keeps the player's settings in one static Data instance that is loaded from settings.xml through
 * SteamSave on the first getter or setter call and written back as XML. Each persisted setter
 * loads first, changes a field and then schedules a save on the Startup object's coroutine runner,
 * so several changes within one second produce a single write. Tuning values such as joystick
 * speed are constants on Data, so their getters never touch the file.
 */
using System.IO;
using System.Xml.Serialization;
using System.Text;
using System.Collections.Generic;

using UnityEngine;

public class Settings
{
	/// <summary>
	/// XmlSerializer writes the public instance fields and starts from this constructor's defaults;
	/// the const members are not serialized.
	/// </summary>
	public class Data
	{
		public Data()
		{
			this.maxMilestone = 0;
			// One slot per VolumeCategory, indexed by the enum value, each at full linear volume.
			this.volume = new float[(int)VolumeCategory.TOTAL];
			for ( int i = 0; i < (int)VolumeCategory.TOTAL; ++i )
			{
				this.volume[i] = 1.0f;
			}
			this.pingEnable = true;
			this.language = TextTable.Language.UNKNOWN;
		}

		// data--------------
		public int		maxMilestone;
		public float	[]volume;
		public bool		pingEnable;
		public TextTable.Language language;
		// no save------------
		public const float dragThreshold   =           30f;
		public const float joystickSpeed   =         1000f;
		public const float joystickAccel   =         2150f;
		public const float joystickDecel   =        10000f;
		public const float panelSpeed      =          360f;
		public const float transitionSpeed =          120f;
		public const float magnetRadius    =           50f;
		public const float buttonRadius    =            0f;
		public const float magnetPower     =         1000f;
	}

	/// <summary>
	/// TOTAL is the category count and sizes the volume array; a new category goes before it and
	/// needs a matching entry in s_volumeNames.
	/// </summary>
	public enum VolumeCategory
	{
		SFX = 0,
		MUSIC,

		TOTAL
	}

	/// <summary>
	/// Turns a 0..1 gain into mixer decibels: 1.0 gives 0 dB, 0.5 about -6 dB, 0.1 gives -20 dB;
	/// zero or below gives -80 dB, where the logarithm is undefined.
	/// </summary>
	public static float Linear2Decibel( float linear )
	{
		return ( linear > 0.0f ) ? ( 20f * Mathf.Log10( linear ) ) : ( -80.0f );
	}

	public Settings()
	{
	}

	private static void _Load()
	{
		string data = string.Empty;

		// The flag is set even when no file was read, so the defaults stay in place and loading is
		// not retried.
		if ( !s_isLoaded )
		{
			if ( SteamSave.Load( ref data, SteamSave.GetSaveDir() + "settings.xml" ) )
			{
				byte[]			bytes = Encoding.UTF8.GetBytes( data );
				MemoryStream	stream  = new MemoryStream( bytes );
				StreamReader	reader = new StreamReader( stream, Encoding.UTF8, true );

				XmlSerializer xml = new XmlSerializer( typeof( Data ) );
				try
				{
					s_data = xml.Deserialize( reader ) as Data;
				}
				catch ( System.InvalidOperationException )
				{
					// A corrupt or truncated file keeps the defaults.
				}
				// A file with no volume element or fewer categories would make GetVolume index
				// past the array, so all volumes are reset to 1.0.
				if ( ( s_data.volume == null ) || ( s_data.volume.Length < (int)VolumeCategory.TOTAL ) )
				{
					s_data.volume = new float[ (int)VolumeCategory.TOTAL ];
					for ( int i = 0; i < (int)VolumeCategory.TOTAL; ++i )
					{
						s_data.volume[i] = 1.0f;
					}
				}

				reader.Close();
				stream.Close();
			}

			s_isLoaded = true;
		}
	}

	static private void DoSave()
	{
		XmlSerializer xml = new XmlSerializer( typeof( Data ) );

		StringBuilder builder = new StringBuilder();
		using ( System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create( builder ) )
		{
			xml.Serialize( writer, s_data );
			writer.Close();
		}

		SteamSave.Save( builder.ToString(), SteamSave.GetSaveDir() + "settings.xml" );
	}

	static System.Collections.IEnumerator DelayedSave()
	{
		yield return new WaitForSeconds( 1.0f );

		DoSave();
	}

	/// <summary>
	/// Loading first makes the scheduled write hold stored values rather than defaults. Each call
	/// stops the pending save and starts a new one-second timer; with no Startup object nothing is
	/// scheduled.
	/// </summary>
	private static void _Save()
	{
		_Load();
		Startup startup = Startup.Get();
		if ( null != startup )
		{
			if ( null != s_delayedSave )
			{
				startup.StopCoroutine( s_delayedSave );
			}
			s_delayedSave = startup.StartCoroutine( DelayedSave() );
		}
	}

	public static int GetMaxMilestone()
	{
		_Load();
		return s_data.maxMilestone;
	}

	/// <summary>
	/// Setters call _Load first, so a change made before any Get is neither overwritten by the
	/// later load nor saved over the stored settings.
	/// </summary>
	public static void SetMaxMilestone( int milestone )
	{
		_Load();
		s_data.maxMilestone = milestone;
		_Save();
	}

	public static float GetVolume( VolumeCategory category )
	{
		_Load();
		return s_data.volume[ (int)category ];
	}

	public static void SetVolume( VolumeCategory category, float volume )
	{
		_Load();
		s_data.volume[ (int)category ] = volume;
		// Applies the volume to the mixer at once through the matching s_volumeNames parameter, in
		// decibels.
		Startup.Get().m_masterMixer.audioMixer.SetFloat( s_volumeNames[ (int)category ], Linear2Decibel( volume ) );

		_Save();
	}

	public static bool GetIsPingEnabled()
	{
		_Load();
		return s_data.pingEnable;
	}

	public static void SetIsPingEnabled( bool enable )
	{
		_Load();
		s_data.pingEnable = enable;
 		_Save();
	}

	public static float GetDragThreshold()
	{
		return Data.dragThreshold;
	}

	public static void SetDragThreshold( float threshold )
	{
	}

	public static float GetJoystickSpeed()
	{
		return Data.joystickSpeed;
	}

	public static void SetJoystickSpeed( float speed )
	{
	}

	public static float GetJoystickAccel()
	{
		return Data.joystickAccel;
	}

	public static void SetJoystickAccel( float acceleration )
	{
	}

	public static float GetJoystickDecel()
	{
		return Data.joystickDecel;
	}

	public static void SetJoystickDecel( float deceleration )
	{
	}

	public static float GetMagnetRadius()
	{
		return Data.magnetRadius;
	}

	public static void SetMagnetRadius( float radius )
	{
 		_Save();
	}

	public static float GetButtonRadius()
	{
		return Data.buttonRadius;
	}

	public static void SetButtonRadius( float radius )
	{
	}

	public static float GetMagnetPower()
	{
		return Data.magnetPower;
	}

	public static void SetMagnetPower( float power )
	{
	}

	public static float GetPanelSpeed()
	{
		return Data.panelSpeed;
	}

	public static void SetPanelSpeed( float speed )
	{
	}

	public static float GetTransitionSpeed()
	{
		return Data.transitionSpeed;
	}

	public static void SetTransitionSpeed( float speed )
	{
	}

	public static TextTable.Language GetLanguage()
	{
		_Load();
		return s_data.language;
	}

	public static void SetLanguage( TextTable.Language lang )
	{
		_Load();
		s_data.language = lang;
 		_Save();
	}

	public static void Save()
	{
		_Save();
	}

	/// <summary>
	/// Writes the defaults immediately; a still-pending delayed save later writes the same defaults
	/// again.
	/// </summary>
	public static void ResetAll()
	{
		s_data = new Data();
		DoSave();
	}

	/// <summary>
	/// Exposed AudioMixer parameter names, in VolumeCategory order.
	/// </summary>
	private static string[] s_volumeNames = { "volume_SFX", "volume_Music" };

	// non save-----------
	private static Data s_data = new Data();

	private static bool s_isLoaded = false;

	/// <summary>
	/// Kept so _Save can stop the pending save before starting another.
	/// </summary>
	private static Coroutine s_delayedSave = null;
}
