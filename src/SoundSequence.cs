/*
 * Defines a sequence as a list of entries imported from XML, and each entry as a reference to a
 * clip plus loop, volume, pan, start delay, transition time and layer settings. The sequence reads
 * only an entries child list; entries read attributes only and resolve their clip reference when
 * asked.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/*===============================================================
 * An Audio Sequence runs a sequence clip at the specified volume/pan.
 *===============================================================*/


public class SoundSequence : SoundComponent
{
    public const string ELEMENT_NAME = "SoundSequence";

    public static Icon ICON = null;

    // Sub-elements
    private const string FIELD_ENTRIES = "entries";

    private List<SoundSequenceEntry> m_entries;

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

        // Child elements go to the base import first; only ones it does not take are matched
        // against the entries name, and any other name leaves the result false.
        if (!retVal)
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                   switch (reader.Name)
                   {
                       case SoundSequence.FIELD_ENTRIES:
                           // Each entries element replaces the stored list, so getEntries returns
                           // null until one is read.
                           m_entries = ComponentList<SoundSequenceEntry>.Import (reader);
                           this.RegisterChildren(m_entries);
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

    // -----------

    public override String Type()
    {
        return SoundSequence.ELEMENT_NAME;
    }

    // ---------- Accessors

    public List<SoundSequenceEntry> getEntries() { return m_entries; }
}

// A sound sequence is composed of one or more of these entries.
public class SoundSequenceEntry : SoundComponent
{
    /// <summary>
    /// Unlike the other sound components this element name is private, so only Type exposes it.
    /// </summary>
    private const string ELEMENT_NAME = "SoundSequenceEntry";

    private const string ATTR_SOUND_CLIP = "soundClip";
    private const string ATTR_LOOP = "loop";
    private const string ATTR_VOLUME = "volume";
    private const string ATTR_PAN = "pan";
    private const string ATTR_START_DELAY = "startDelayMillis";
    private const string ATTR_TRANSITION = "transitionMillis";
    private const string ATTR_LAYER_ID = "layerID";

    private Reference<SoundClip> m_soundClip;
    private bool m_loop;
    private float m_volume;
    private float m_pan;
    private int m_startDelayMillis;
    private int m_transitionMillis;
    private string m_layerID;

    #region import
    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool retVal = base._ImportAttributes(attributes);

        // The clip is kept as a reference tied to this entry and the layer ID is optional; neither
        // affects the result, which needs loop, volume, pan, delay and transition all read.
        GetAttribute<SoundClip>(attributes, ATTR_SOUND_CLIP, this, out m_soundClip);
        retVal &= GetAttribute(attributes, ATTR_LOOP, out m_loop);
        retVal &= GetAttribute(attributes, ATTR_VOLUME, out m_volume);
        retVal &= GetAttribute(attributes, ATTR_PAN, out m_pan);
        retVal &= GetAttribute(attributes, ATTR_START_DELAY, out m_startDelayMillis);
        retVal &= GetAttribute(attributes, ATTR_TRANSITION, out m_transitionMillis);
        GetAttribute(attributes, ATTR_LAYER_ID, out m_layerID);

        return retVal;
    }


    public override bool _Import(XmlTextReader reader)
    {
        bool retVal = base._Import(reader);

        // no inner elements

        return retVal;
    }
    #endregion
    // ------

    public override string Type()
    {
        return SoundSequenceEntry.ELEMENT_NAME;
    }

    // ---- Accessors

    public SoundClip getSoundClip() { return m_soundClip.resolve(); }
    public bool isLoop() { return m_loop; }
    public float getVolume() { return m_volume; }
    public float getPan() { return m_pan; }
    /// <summary>
    /// Delay and transition are in milliseconds here, while SoundtrackEntry reads its timings in
    /// seconds.
    /// </summary>
    public int getStartDelayMillis() { return m_startDelayMillis; }
    public int getTransitionMillis() { return m_transitionMillis; }
    public string getLayerID() { return m_layerID; }
}
