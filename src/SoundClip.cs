/*
 * Holds a clip's file name, base volume and pan read from XML attributes, and lazily loads the
 * audio through Unity Resources on first request. getSoundClipSettings calls getAudioInputStream,
 * so both share the one cached stream.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Xml;
using UnityEngine;

/*===============================================================
 * SoundClip - just a reference holder for the sound file that is the metadata
 * for paths and values to be used when the media is played.
 *===============================================================*/

public class SoundClip : SoundComponent
{
    public const string ELEMENT_NAME = "SoundClip";

    private const string ATTR_CLIP_FILENAME = "animationFilename";
    private const string ATTR_VOLUME = "volume";
    private const string ATTR_PAN = "pan";

    private string m_clipFilename;
    private string m_name;
    private AudioInputStream m_clip;
    private float m_baseVolume;
    private float m_basePan;

    private SoundClipSettings m_settings;

    private float m_fadeLevel = 1.0f; 


    public static Icon ICON = null;

    static public void LoadAssetBundle()
    {
    }

    #region Import

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool retVal = base._ImportAttributes(attributes);

        // The file name is optional and only volume and pan feed the result; the clip name drops
        // directory and extension, e.g. "fx/door.wav" gives "door".
        GetAttribute(attributes, ATTR_CLIP_FILENAME, out m_clipFilename);
        m_name = Path.GetFileNameWithoutExtension(m_clipFilename);
        retVal &= GetAttribute(attributes, ATTR_VOLUME, out m_baseVolume);
        retVal &= GetAttribute(attributes, ATTR_PAN, out m_basePan);

        return retVal;
    }


    public override bool _Import(XmlTextReader reader)
    {
        bool retVal = base._Import(reader);

        // no inner elements

        return retVal;
    }

    #endregion

    // -------

    public override string Type()
    {
        return SoundClip.ELEMENT_NAME;
    }

    public string getInputFilename() { return m_clipFilename; }

    public AudioInputStream getAudioInputStream()
    {
        if (this.m_clip == null)
        {
            if (m_clipFilename == null) { return null; }

            // Builds the Resources path under "sound/": "fx/door.wav" becomes "sound/fx/door",
            // while a bare "door.wav" has an empty directory and becomes "sound/door";
            // Resources.Load takes no extension.
            string dirname = Path.GetDirectoryName(m_clipFilename);
            if (dirname != string.Empty) { dirname += "/"; }

            string audio_file = "sound/" + dirname + m_name;
            AudioClip clip = Resources.Load<AudioClip>(audio_file);
            // The stream is cached after the first call, so later calls return the same object.
            this.m_clip = new AudioInputStream(clip);
        }

        return this.m_clip;
    }

    public float getBaseVolume() { return m_baseVolume; }

    public float getBasePan() { return m_basePan; }

    public float getFadeLevel() { return m_fadeLevel; }

    // generates settings if it does not exist
    public SoundClipSettings getSoundClipSettings()
    {
        if (m_clipFilename == null) { return null; }

        if (this.m_settings == null)
        {
            // Settings take the clip's stream, loading it here if it has not been loaded yet.
            this.m_settings = new SoundClipSettings(this.m_name, this.getAudioInputStream(), this.getBaseVolume(), this.getBasePan(), false);
        }

        return this.m_settings;
    }

    private string getPublishedFilename() { return this.getGUID() + ".wav"; }
}
