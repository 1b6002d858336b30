/*
 * Folder component that reads two optional child lists, clips and sequences, from XML and
 * registers their items as its children. Each child element goes to the base import first; only
 * when the base does not take it are the two list names tried.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

// A sound folder holds a list of sound clips and a list of sound sequences.

public class SoundFolder : SoundComponent
{
    public const string ELEMENT_NAME = "SoundFolder";

    private const string FIELD_SOUND_CLIPS = "soundClips";
    private const string FIELD_SOUND_SEQUENCES = "soundSequences";

    private List<SoundClip> m_soundClips;
    private List<SoundSequence> m_soundSequences;


    public static Icon ICON = null;

    #region import
    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool retVal = base._ImportAttributes(attributes);

        // no attributes

        return retVal;
    }


    public override bool _Import(XmlTextReader reader)
    {
        bool retVal = base._Import(reader);

        // A child element with any other name leaves the result false, and a node that is not an
        // element is logged and rejected.
        if (!retVal)
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                   switch (reader.Name)
                   {
                       case SoundFolder.FIELD_SOUND_CLIPS:
                           // Each soundClips element read replaces the stored list.
                           m_soundClips = ComponentList<SoundClip>.Import(reader);
                           this.RegisterChildren(m_soundClips);
                           retVal = true;
                           break;

                       case SoundFolder.FIELD_SOUND_SEQUENCES:
                           m_soundSequences = ComponentList<SoundSequence>.Import(reader);
                           this.RegisterChildren(m_soundSequences);
                           retVal = true;
                           break;
				   }
            }
            else
            {
                Debug.Log("Unexpected element - " + reader.NodeType.ToString() + " : " + reader.Name);
                retVal = false;
            }
        }

        return retVal;
    }
    #endregion

    // -------

    public override String Type()
    {
        return SoundFolder.ELEMENT_NAME;
    }

    /// <summary>
    /// Both getters return null until the matching element has been imported.
    /// </summary>
    public List<SoundClip> getSoundClips() { return m_soundClips; }
    public List<SoundSequence> getSoundSequences() { return m_soundSequences; }

}
