/*
 * Describes one soundtrack sound read from XML attributes: its type, an optional path to a scene,
 * location or transition, an effect graphic, milestone, layer name, sound file and playback
 * values. Paths are kept as strings and resolved on each request by walking from the project
 * ancestor, and the audio is loaded from Unity Resources on first use and cached.
 * getSoundClipSettings builds playback settings once from these values, converting seconds to
 * milliseconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/*===============================================================
 * Sound Types (by increasing order)
 * AMBIENT - pertains to the environment
 * SFX     - special effects
 * OVERTURE - a set piece that is played under dialog (overture is 
 *            introduction in Italian)
 * MUSIC
 * INT_LIFT_CARD - interface sound on lifting a qrcode card
 * INT_DROP_CARD - interface sound on dropping a qrcode card
 *===============================================================*/

public class SoundtrackEntry : ProjectComponent
{
    public const string PATH_SEPARATOR = "/";

    // the "enum" form of sound type
    public enum SoundType
    {
        /// <summary>
        /// Lower-case names come first, so ambient is 0 through int_drop_card at 5; the upper-case
        /// names are aliases with the same values, and INT_CARD_BUSY is another name for the
        /// drop-card value.
        /// </summary>
        ambient, sfx, overture, music, int_lift_card, int_drop_card,
        AMBIENT = ambient, SFX = sfx, OVERTURE = overture, MUSIC = music, INT_LIFT_CARD = int_lift_card, INT_DROP_CARD = int_drop_card,
		INT_CARD_BUSY = INT_DROP_CARD,
    };

    public const string ELEMENT_NAME = "SoundtrackEntry";
    private const string ATTR_SOUND_TYPE = "type";
    private const string ATTR_LOCATION_PATH = "locPath";          // null if no location for this sound
    private const string ATTR_ANIMATION_PATH = "anim";            // graphic for sfx only - null if no graphic for this sound
    private const string ATTR_LAYER_NAME = "layer";
    private const string ATTR_SOUND_FILENAME = "soundFile";       // actual audio file name.
    private const string ATTR_MILESTONE_PATH = "milestone";
    private const string ATTR_VOLUME = "volume";
    private const string ATTR_PAN = "pan";
    private const string ATTR_START_DELAY_SECONDS = "startDelay";
    private const string ATTR_FADE_IN_SECONDS = "fadeIn";
    private const string ATTR_LOOP = "loop";
    private const string ATTR_MAX_LOOP_COUNT = "maxLoopCount";
    private const string ATTR_INTERRUPT = "interrupt";

    private SoundType m_soundType;
    private string m_locationPath;
    private string m_animationPath;        // only sfx
    private string m_milestonePath;
    private string m_userLayerName;
    private string m_fileName;
    private string m_name;
    private float m_baseVolume = 1.0f;
    private float m_basePan = 0.5f;
    private float m_startDelaySeconds;
    private float m_fadeInSeconds;
    /// <summary>
    /// Defaults for looping without limit (-1) and interrupting, restored below when their
    /// attributes are absent.
    /// </summary>
    private bool m_loop = true;
    private int m_maxLoopCount = -1;
    private bool m_interrupt = true;

    private AudioInputStream m_clip;

    private SoundClipSettings m_settings;


    public static Icon ICON = null;  


    #region import

    public SoundtrackEntry()
    {
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        // Only volume and pan decide the result; every other attribute is optional.
        bool retVal = true;

        // The typing of the attribute converts the string to the SoundType if
        // the attribute is supplied.
        base._ImportAttributes(attributes);
        // A missing type makes the entry ambient.
        if (!GetAttribute<SoundType>(attributes, ATTR_SOUND_TYPE, out m_soundType))
        {
            m_soundType = SoundType.ambient;
        }
        GetAttribute(attributes, ATTR_LOCATION_PATH, out m_locationPath);
        GetAttribute(attributes, ATTR_ANIMATION_PATH, out m_animationPath);
        GetAttribute(attributes, ATTR_LAYER_NAME, out m_userLayerName);
        GetAttribute(attributes, ATTR_SOUND_FILENAME, out m_fileName);
        // The resource name drops directory and extension, e.g. "amb/rain.ogg" gives "rain".
        m_name = Path.GetFileNameWithoutExtension(m_fileName);
        GetAttribute(attributes, ATTR_MILESTONE_PATH, out m_milestonePath);
        retVal &= GetAttribute(attributes, ATTR_VOLUME, out m_baseVolume);
        retVal &= GetAttribute(attributes, ATTR_PAN, out m_basePan);
        GetAttribute(attributes, ATTR_START_DELAY_SECONDS, out m_startDelaySeconds);
        GetAttribute(attributes, ATTR_FADE_IN_SECONDS, out m_fadeInSeconds);
        // Read through a local because an out argument is always written, which would otherwise
        // overwrite the default true when the attribute is missing.
        bool loop;
        if (GetAttribute(attributes, ATTR_LOOP, out loop))
        {
            m_loop = loop;
        }
        // These out arguments overwrite the fields even on failure, so the defaults are set again
        // explicitly.
        if(!GetAttribute(attributes, ATTR_MAX_LOOP_COUNT, out m_maxLoopCount))
        {
            m_maxLoopCount = -1;
        }
        if(!GetAttribute(attributes, ATTR_INTERRUPT, out m_interrupt))
        {
            m_interrupt = true;
        }
        // A non-interrupting sound gets at least 0.1 s of fade-in, e.g. fadeIn 0 becomes 0.1 and
        // later a 100 ms transition.
        if(!m_interrupt && m_fadeInSeconds < 0.1f)
        {
            m_fadeInSeconds = 0.1f;
        }

        return retVal;
    }

    #endregion

    #region Accessors

    public SoundType getSoundType() { return m_soundType; }

    public string getLocationPath() { return m_locationPath; }

    public string getAnimationPath() { return m_animationPath; }

    public Scene getScene()
    {
        // Finds the scene whatever the path names: the scene itself, a location's parent scene, or
        // a transition's grandparent through its location; exact type checks mean a subclass of
        // these returns null.
        ProjectComponent comp = this.getComponentForPath(m_locationPath);
        if (comp != null)
        {
            if (comp.GetType() == typeof(Scene))
            {
                return (Scene)comp;
            }
            else if (comp.GetType() == typeof(SceneLocation))
            {
                return ((SceneLocation)comp).getParentComponent<Scene>();
            }
            else if (comp.GetType() == typeof(LocationTransition))
            {
                return ((LocationTransition)comp).getParentComponent<SceneLocation>().getParentComponent<Scene>();
            }
        }
        return null;

    }

    public LocationLayerGraphic getAnimation()
    {
        // Null when there is no anim path or it resolves to something other than a
        // LocationLayerGraphic.
        return getComponentForPath(m_animationPath) as LocationLayerGraphic;
    }

    public SceneLocation getLocation()
    {
        // Only an exact SceneLocation counts, so a path naming a scene or transition gives null
        // here.
        ProjectComponent comp = this.getComponentForPath(m_locationPath);
        if (comp != null && comp.GetType() == typeof(SceneLocation))
        {
            return (SceneLocation)comp;
        }
        return null;
    }

    public LocationTransition getTransition()
    {
        ProjectComponent comp = this.getComponentForPath(m_locationPath);
        if (comp != null && comp.GetType() == typeof(LocationTransition))
        {
            return (LocationTransition)comp;
        }
        return null;
    }

    public Milestone getMilestone()
    {
        // Same exact-type rule as the location lookup, using the milestone path.
        ProjectComponent comp = this.getComponentForPath(m_milestonePath);
        if (comp != null && comp.GetType() == typeof(Milestone))
        {
            return (Milestone)comp;
        }
        return null;
    }

    public string getUserLayerName() { return m_userLayerName; }

    public string getMilestonePath() { return m_milestonePath; }

    public string getSoundFile() { return m_fileName; }

    public float getBaseVolume() { return m_baseVolume; }

    public float getBasePan() { return m_basePan; }

    public float getStartDelaySeconds() { return m_startDelaySeconds; }

    public float getFadeInSeconds() { return m_fadeInSeconds; }

    public bool isLoop() { return m_loop; }

    public int getMaxLoopCount() { return m_maxLoopCount; }
    public bool isInterrupt() { return m_interrupt; }

    public SoundClipSettings getSoundClipSettings()
    {
        // No sound file means no settings, and nothing is cached, so a later call checks again.
        if (string.IsNullOrEmpty(m_fileName)) { return null; }

        if (this.m_settings == null)
        {
            // Settings take the clip's stream, loading it here if it has not been loaded yet.
            this.m_settings = new SoundClipSettings(this.m_name, this.getAudioInputStream(), this.getBaseVolume(), this.getBasePan(), isLoop());
            m_settings.setMaxLoopCount(m_maxLoopCount);
            // Seconds become whole milliseconds by truncation, e.g. a 2.5 s delay gives 2500 and
            // 0.0015 s gives 1.
            m_settings.setStartDelayMillis((int)(m_startDelaySeconds * 1000.0f));
            m_settings.setTransitionMillis((int)(m_fadeInSeconds * 1000.0f));
        }

        return this.m_settings;
    }

    public AudioInputStream getAudioInputStream()
    {
        if (this.m_clip == null)
        {
            if (string.IsNullOrEmpty(m_fileName)) { return null; }

            // Builds the Resources path under "sound/": "amb/rain.ogg" gives "sound/amb/rain", and
            // "rain.ogg" with an empty directory gives "sound/rain".
            string dirname = Path.GetDirectoryName(m_fileName);
            if (dirname != string.Empty) { dirname += "/"; }

            string audio_file = "sound/" + dirname + m_name;
            AudioClip clip = Resources.Load<AudioClip>(audio_file);
            // The stream is cached so LoadAudio and getSoundClipSettings share one load.
            this.m_clip = new AudioInputStream(clip);
        }

        return this.m_clip;
    }

    #endregion

    private ProjectComponent getComponentForPath(string path)
    {
        ProjectComponent retVal = null;

        if (path != null)
        {
            // Paths are resolved from the nearest PatchworkProject ancestor with "/" between IDs;
            // without such an ancestor or without a path, the result is null.
            PatchworkProject pp = this.getAncestorByType<PatchworkProject>();
            if (pp != null)
            {
                retVal = pp.getDescendantByIDPath(path, SoundtrackEntry.PATH_SEPARATOR);
            }
        }

        return retVal;
    }


    private string getPublishedFilename() { return this.getGUID() + ".wav"; }

    public override String Type()
    {
        return SoundtrackEntry.ELEMENT_NAME;
    }
}
