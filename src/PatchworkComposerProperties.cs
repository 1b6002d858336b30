/*
 * Typed application settings, each read from an environment variable named after the full type
 * name plus a local name, with a fallback default. The typed getters parse the text and throw on
 * text they cannot parse, or on null when neither a variable nor a default exists. BG_COLOR and
 * AUDIO_ENABLED are plain static values and are never read from the environment.
 * getPublishedResourceCategories turns one semicolon-separated setting into a set of enum values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PatchworkComposerProperties {
	public static PatchworkComposerProperties ROUTE_STDERR_TO_LOG = new PatchworkComposerProperties( "routeStdErrToLog", "true" );
	public static PatchworkComposerProperties USE_PUBLISHED_RESOURCE_CATEGORIES = new PatchworkComposerProperties( "usePublishedResourceCategories", null );
	public static PatchworkComposerProperties USER = new PatchworkComposerProperties( "user", "default" );
	public static PatchworkComposerProperties CARD_SIZE = new PatchworkComposerProperties( "cardSize", "300" );
	public static Color BG_COLOR = Color.white;
	public static PatchworkComposerProperties AUDIO_TRANSFER_BUFFER_FRAMES = new PatchworkComposerProperties( "audio.transferBufferFrames", "4400" );
	public static bool AUDIO_ENABLED = true;
	public static PatchworkComposerProperties MUSIC_INITIAL_VOLUME = new PatchworkComposerProperties( "audio.musicInitialVolume", "1" );
	public static PatchworkComposerProperties AUDIO_SAMPLE_RATE = new PatchworkComposerProperties( "audio.sampleRate", "44100" );
	public static PatchworkComposerProperties PROJECT_FILE = new PatchworkComposerProperties( "file.project", "PW1.project.xml" );
	public static PatchworkComposerProperties PROJECT_DIR = new PatchworkComposerProperties( "file.projectDir", "." );
	public static PatchworkComposerProperties ART_DIR = new PatchworkComposerProperties( "file.artDir", "." );
	public static PatchworkComposerProperties ASSET_DIR = new PatchworkComposerProperties( "file.assetDir", "." );
	public static PatchworkComposerProperties POINTER_INPUT_CLASS_NAME = new PatchworkComposerProperties( "pointerInputClassName", null );
	public static PatchworkComposerProperties START_MAXIMIZED = new PatchworkComposerProperties( "startMaximzed", "false" );

	private string m_propertyName;
	private string m_defaultValue;

	/// <summary>
	/// Private, so the static instances above are the only settings.
	/// </summary>
	private PatchworkComposerProperties(string localPropertyName, string defaultValue) {
		// The full name is computed once, here.
		m_propertyName = PatchworkComposerProperties.toFullPropertyName( localPropertyName );
		m_defaultValue = defaultValue;
	}

	public string getValue() {
		string value = Environment.GetEnvironmentVariable( m_propertyName );
		// Any set variable wins, even an empty one; only an unset variable falls back to the
		// default.
		return ( value != null ) ? value : m_defaultValue;
	}
	
	/// <summary>
	/// int.Parse throws on null, so this fails for unset settings whose default is null.
	/// </summary>
	public int getInt() {
		return int.Parse( getValue() );
	}

	public float getFloat() {
		return float.Parse( getValue() );
	}

	/// <summary>
	/// Boolean.Parse accepts true or false in any letter case.
	/// </summary>
	public bool getBoolean() {
		return Boolean.Parse( getValue() );
	}

	public string getFile() {
		return getValue();
	}

	/// <summary>
	/// Returns white whatever the setting holds.
	/// </summary>
	public Color getColor() {
		return Color.white;
	}

	public static string toFullPropertyName(String localPropertyName) {
		// The variable name is the type's full name, a dot and the local name, for example
		// PatchworkComposerProperties.user for USER.
		return typeof(PatchworkComposerProperties).FullName + "." + localPropertyName;
	}

	public static HashSet<PatchworkProject.PublishedResourceCategory> getPublishedResourceCategories() {
		HashSet<PatchworkProject.PublishedResourceCategory> result = new HashSet<PatchworkProject.PublishedResourceCategory>();
		string publishedResourceCategoriesString = PatchworkComposerProperties.USE_PUBLISHED_RESOURCE_CATEGORIES.getValue();
		// An unset setting yields an empty set.
		if ( publishedResourceCategoriesString != null ) {
			// Splits on semicolons and drops empty entries, so a;;b gives two tokens. Each token
			// is parsed as an enum name ignoring case, and the set collapses duplicates.
			string[] publishedResourceCategoriesStrings = publishedResourceCategoriesString.Split( new string[1]{";"}, System.StringSplitOptions.RemoveEmptyEntries );
			foreach ( string prcStr in publishedResourceCategoriesStrings ) {
				PatchworkProject.PublishedResourceCategory prc = (PatchworkProject.PublishedResourceCategory)Enum.Parse( typeof(PatchworkProject.PublishedResourceCategory), prcStr, true );
				result.Add( prc );
			}
		}
		return result;
	}
}
