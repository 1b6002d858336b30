/*
 * Holds one sound clip's playback settings (a clip reference, volume, pan and target layer), read
 * from the attributes of a SoundSequenceEntry element and exposed through getters. Import runs
 * through _ImportAttributes, which lets the base class read its attributes first and then fills
 * each field. Nested element content is handled entirely by the base class. The clip reference is
 * resolved only when getSoundClip is called.
 */
using System;
using System.Collections.Generic;
using System.Xml;

/**
* Specify a sound sequence to play at a scene location.
*/
public class AmbientSoundEntry : ProjectComponent
{
    //-----------------------------------------------------------------------------------------
    // Constants
    //-----------------------------------------------------------------------------------------

    /**
    * XML element name.
    */
    public new const String ELEMENT_NAME = "SoundSequenceEntry";


    private const string ATTR_SOUND_CLIP = "soundClip";
    private const string ATTR_VOLUME = "volume";
    private const string ATTR_PAN = "pan";
    private const string ATTR_LAYER_ID = "layerID";

    //-----------------------------------------------------------------------------------------
    // Member variables
    //-----------------------------------------------------------------------------------------

    // The soundclip
    private Reference<SoundClip> m_soundClip;

    // Master volume for the clip
    private float m_volume;

    // Left-right channel panning, -1 is L, 1 is R
    private float m_pan;

    /// <summary>
    /// GetAttribute assigns this through an out parameter, so this initializer holds only until
    /// _ImportAttributes runs.
    /// </summary>
    private string m_layerID = LayeredAudioPlayer.AMBIENT;

    //-----------------------------------------------------------------------------------------
    // Constructors
    //-----------------------------------------------------------------------------------------

    /**
     * Constructor
     */
    public AmbientSoundEntry()
        : base()
    {
    }

    //-----------------------------------------------------------------------------------------
    // Import/Export methods
    //-----------------------------------------------------------------------------------------

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool shallSucceed = base._ImportAttributes(attributes);

        // This result is not folded into shallSucceed, so a missing or unreadable clip attribute
        // does not make the import report failure.
        _Component.GetAttribute(attributes, ATTR_SOUND_CLIP, this, out m_soundClip);

        // The non-short-circuiting &= still reads pan and layer after a failure here. Any single
        // failure makes the whole import return false.
        shallSucceed &= _Component.GetAttribute(attributes, ATTR_VOLUME, out m_volume);
        shallSucceed &= _Component.GetAttribute(attributes, ATTR_PAN, out m_pan);
        shallSucceed &= _Component.GetAttribute(attributes, ATTR_LAYER_ID, out m_layerID);
        return shallSucceed;
    }

    public override bool _Import(XmlTextReader reader)
    {
        return base._Import(reader);
    }

    public override string Type()
    {
        return ELEMENT_NAME;
    }

    //-----------------------------------------------------------------------------------------
    // API
    //-----------------------------------------------------------------------------------------

    /**
    * Returns the clip to play
    */
    public SoundClip getSoundClip()
    {
        // The reference is resolved on each call rather than at import, so the result reflects
        // whatever it points to at call time.
        return m_soundClip.resolve();
    }


    /**
    * Returns the volume of this clip
    */
    public float getVolume()
    {
        return m_volume;
    }

    /**
    * Returns the left (-1) right (1) pan for this clip
    */
    public float getPan()
    {
        return m_pan;
    }

    /// <summary>
    /// Returns the ID of the audio layer this entry targets.
    /// </summary>
    public string getLayerID()
    {
        return m_layerID;
    }
}
