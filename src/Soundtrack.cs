/*
 * Collects soundtrack entries imported from XML and serves them grouped for playback: ambient
 * sounds by location, scene or transition, music by location or scene, effects by graphic, card
 * sounds by type, user layer names by scene, plus one overture and a list of scene-less music.
 * Import only appends entries; each grouping is built lazily on its first request and then cached,
 * and PostImport fills the overture and global score list. All of them read the full entry list,
 * so import must finish before any getter or PostImport runs.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

// Soundtrack holds a list of soundtrack entries and groups them by type,
// scene, location, transition and graphic.

public class Soundtrack : ProjectComponent
{
    public const string ELEMENT_NAME = "Soundtrack";

    public static Icon ICON = null;


    /// <summary>
    /// Named list type so the grouping dictionaries share one value type; effects use a plain List
    /// instead.
    /// </summary>
    public class SoundtrackEntrySet : List<SoundtrackEntry>
    {
    }


    /// <summary>
    /// Every imported entry in file order; the source for every grouping below.
    /// </summary>
    private List<SoundtrackEntry> m_soundtrackEntries;

    private SoundtrackEntry m_overtureEntry;
    /// <summary>
    /// These caches are null until their getter first runs and are never rebuilt, so entries added
    /// afterwards do not appear in them.
    /// </summary>
    private Dictionary<SceneLocation, SoundtrackEntrySet> m_ambientEntriesByLocation;
    private Dictionary<Scene, SoundtrackEntrySet> m_ambientEntriesByScene;
    private Dictionary<LocationTransition, SoundtrackEntrySet> m_ambientEntriesByTransition;
    private Dictionary<SceneLocation, SoundtrackEntrySet> m_localScoreEntriesByLocation;
    private Dictionary<Scene, SoundtrackEntrySet> m_localScoreEntriesByScene;
    /// <summary>
    /// Unlike the caches this starts empty and is filled only by PostImport.
    /// </summary>
    private List<SoundtrackEntry> m_globalScoreEntries = new List<SoundtrackEntry>();
    private Dictionary<LocationLayerGraphic, List<SoundtrackEntry>> m_sfxEntriesByGraphic;
    private Dictionary<SoundtrackEntry.SoundType, SoundtrackEntrySet> m_interfaceEntriesByType;
    /// <summary>
    /// Scene to the set of user layer names used by its entries.
    /// </summary>
    private Dictionary<Scene, HashSet<string>> m_userLayersByScene;

    #region import
    /// <summary>
    /// Both constructors start with an empty entry list so import can append at once.
    /// </summary>
    public Soundtrack()
    {
        m_soundtrackEntries = new List<SoundtrackEntry>();
    }

    public Soundtrack(string id)
    {
        SetId(id);
        m_soundtrackEntries = new List<SoundtrackEntry>();
    }

    public override bool _Import(XmlTextReader reader)
    {
        bool retVal = base._Import(reader);

        if (!retVal)
        {
            // Child elements the base import does not take are tried as entries; other element
            // names leave the result false and other node kinds are logged and rejected.
            if (reader.NodeType == XmlNodeType.Element)
            {
                switch (reader.Name)
                {
                    case SoundtrackEntry.ELEMENT_NAME:
                        SoundtrackEntry se = new SoundtrackEntry();
                        // A failed entry import is dropped but the element still counts as
                        // handled, so the result stays true.
                        if (se.Import(reader))
                        {
                            addSoundtrackEntry(se);
                        }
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

    public SoundtrackEntrySet getAmbientEntriesForLocation(SceneLocation location)
    {
        // Each of these lookups returns null, not an empty set, when nothing matches.
        SoundtrackEntrySet set = null;
        getAmbientEntriesByLocation().TryGetValue(location, out set);
        return set;
    }

    /// <summary>
    /// Only returns ambient entries which have a scene and no location
    /// </summary>
    public SoundtrackEntrySet getAmbientEntriesForScene(Scene scene)
    {
        SoundtrackEntrySet set = null;
        getAmbientEntriesByScene().TryGetValue(scene, out set);
        return set;
    }

    public SoundtrackEntrySet getAmbientEntriesForTransition(LocationTransition transition)
    {
        SoundtrackEntrySet set = null;
        getAmbientEntriesByTransition().TryGetValue(transition, out set);
        return set;
    }

    public SoundtrackEntrySet getLocalScoreEntriesForLocation(SceneLocation location)
    {
        SoundtrackEntrySet set = null;
        getLocalScoreEntriesByLocation().TryGetValue(location, out set);
        return set;
    }

    public SoundtrackEntrySet getLocalScoreEntriesForScene(Scene scene)
    {
        SoundtrackEntrySet set = null;
        getLocalScoreEntriesByScene().TryGetValue(scene, out set);
        return set;
    }

    public SoundtrackEntrySet getInterfaceEntriesForType(SoundtrackEntry.SoundType type)
    {
        SoundtrackEntrySet set = null;
        getInterfaceEntriesByType().TryGetValue(type, out set);
        return set;
    }

    /// <summary>
    /// Null until PostImport sees an overture entry.
    /// </summary>
    public SoundtrackEntry getOvertureEntry()
    {
        return m_overtureEntry;
    }

    public List<SoundtrackEntry> getGlobalScoreEntries()
    {
        // Empty until PostImport runs.
        return m_globalScoreEntries;
    }

    public Dictionary<SceneLocation, SoundtrackEntrySet> getAmbientEntriesByLocation()
    {
        if (m_ambientEntriesByLocation == null)
        {
            m_ambientEntriesByLocation = new Dictionary<SceneLocation, SoundtrackEntrySet>();
            // Keeps ambient entries whose location path resolves to exactly a SceneLocation; a
            // path naming a scene or transition gives a null location and is skipped. Several
            // entries for one location share a set in file order.
            foreach (SoundtrackEntry entry in m_soundtrackEntries)
            {
                if (entry.getSoundType() != SoundtrackEntry.SoundType.ambient) { continue; }
                SceneLocation loc = entry.getLocation();
                if (loc == null) { continue; }
                if (!m_ambientEntriesByLocation.ContainsKey(loc)) { m_ambientEntriesByLocation[loc] = new SoundtrackEntrySet(); }
                m_ambientEntriesByLocation[loc].Add(entry);
            }
        }
        return m_ambientEntriesByLocation;
    }

    /// <summary>
    /// Only entries which have a scene and no location
    /// </summary>
    public Dictionary<Scene, SoundtrackEntrySet> getAmbientEntriesByScene()
    {
        if (m_ambientEntriesByScene == null)
        {
            m_ambientEntriesByScene = new Dictionary<Scene, SoundtrackEntrySet>();
            foreach (SoundtrackEntry entry in m_soundtrackEntries)
            {
                if (entry.getSoundType() != SoundtrackEntry.SoundType.ambient) { continue; }
                SceneLocation loc = entry.getLocation();
                Scene scene = entry.getScene();
                // A transition path yields no location but does yield a scene through the
                // transition's parents, so a transition ambient lands both here and in the
                // by-transition map.
                if (scene == null || loc != null) { continue; }
                if (!m_ambientEntriesByScene.ContainsKey(scene)) { m_ambientEntriesByScene[scene] = new SoundtrackEntrySet(); }
                m_ambientEntriesByScene[scene].Add(entry);
            }
        }
        return m_ambientEntriesByScene;
    }

    public Dictionary<LocationTransition, SoundtrackEntrySet> getAmbientEntriesByTransition()
    {
        if (m_ambientEntriesByTransition == null)
        {
            m_ambientEntriesByTransition = new Dictionary<LocationTransition, SoundtrackEntrySet>();
            foreach (SoundtrackEntry entry in m_soundtrackEntries)
            {
                if (entry.getSoundType() != SoundtrackEntry.SoundType.ambient) { continue; }
                LocationTransition transition = entry.getTransition();
                // An entry whose path names a scene or location has no transition and is skipped.
                if (transition == null) { continue; }
                if (!m_ambientEntriesByTransition.ContainsKey(transition)) { m_ambientEntriesByTransition[transition] = new SoundtrackEntrySet(); }
                m_ambientEntriesByTransition[transition].Add(entry);
            }
        }
        return m_ambientEntriesByTransition;
    }

    public Dictionary<SceneLocation, SoundtrackEntrySet> getLocalScoreEntriesByLocation()
    {
        if (m_localScoreEntriesByLocation == null)
        {
            m_localScoreEntriesByLocation = new Dictionary<SceneLocation, SoundtrackEntrySet>();
            foreach (SoundtrackEntry entry in m_soundtrackEntries)
            {
                // Same grouping as the ambient location map, but for music.
                if (entry.getSoundType() != SoundtrackEntry.SoundType.music) { continue; }
                SceneLocation loc = entry.getLocation();
                if (loc == null) { continue; }
                if (!m_localScoreEntriesByLocation.ContainsKey(loc)) { m_localScoreEntriesByLocation[loc] = new SoundtrackEntrySet(); }
                m_localScoreEntriesByLocation[loc].Add(entry);
            }
        }
        return m_localScoreEntriesByLocation;
    }

    public Dictionary<Scene, SoundtrackEntrySet> getLocalScoreEntriesByScene()
    {
        if (m_localScoreEntriesByScene == null)
        {
            m_localScoreEntriesByScene = new Dictionary<Scene, SoundtrackEntrySet>();
            foreach (SoundtrackEntry entry in m_soundtrackEntries)
            {
                if (entry.getSoundType() != SoundtrackEntry.SoundType.music) { continue; }
                SceneLocation loc = entry.getLocation();
                Scene scene = entry.getScene();
                // Music with a scene and no location, transition paths included; music with no
                // scene at all is left to PostImport's global list.
                if (scene == null || loc != null) { continue; }
                if (!m_localScoreEntriesByScene.ContainsKey(scene)) { m_localScoreEntriesByScene[scene] = new SoundtrackEntrySet(); }
                m_localScoreEntriesByScene[scene].Add(entry);
            }
        }
        return m_localScoreEntriesByScene;
    }

    public List<SoundtrackEntry> getSFXEntryForGraphic(LocationLayerGraphic graphic)
    {
        List<SoundtrackEntry> result;
        if (getSFXEntriesByGraphic().TryGetValue(graphic, out result)) { return result; }
        return null;
    }

    /// <summary>
    /// Effects use a plain List per graphic and are reached through getSFXEntryForGraphic, which
    /// returns null for a graphic without effects.
    /// </summary>
    public Dictionary<LocationLayerGraphic, List<SoundtrackEntry>> getSFXEntriesByGraphic()
    {
        if (m_sfxEntriesByGraphic == null)
        {
            m_sfxEntriesByGraphic = new Dictionary<LocationLayerGraphic, List<SoundtrackEntry>>();
            foreach (SoundtrackEntry entry in m_soundtrackEntries)
            {
                // Effects are keyed by the graphic their anim path resolves to; an entry whose
                // path is missing or names something other than a LocationLayerGraphic is skipped.
                if (entry.getSoundType() != SoundtrackEntry.SoundType.sfx) { continue; }
                LocationLayerGraphic graphic = entry.getAnimation();
                if (graphic == null) { continue; }
                if (!m_sfxEntriesByGraphic.ContainsKey(graphic)) { m_sfxEntriesByGraphic[graphic] = new List<SoundtrackEntry>(); }
                m_sfxEntriesByGraphic[graphic].Add(entry);
            }
        }
        return m_sfxEntriesByGraphic;
    }

    public Dictionary<Scene, HashSet<string>> getUserLayersByScene()
    {
        if (m_userLayersByScene == null)
        {
            m_userLayersByScene = new Dictionary<Scene, HashSet<string>>();
            foreach (SoundtrackEntry entry in m_soundtrackEntries)
            {
                // Collects layer names from entries of every sound type; the HashSet keeps each
                // name once per scene, e.g. two entries in one scene on layer "rain" give one
                // "rain".
                Scene scene = entry.getScene();
                string layerName = entry.getUserLayerName();
                if (scene == null || layerName == null) { continue; }
                HashSet<string> layerNames;
                m_userLayersByScene.TryGetValue(scene, out layerNames);
                // TryGetValue leaves layerNames null on a miss, which triggers creating and
                // storing the set.
                if (layerNames == null)
                {
                    layerNames = new HashSet<string>();
                    m_userLayersByScene[scene] = layerNames;
                }
                layerNames.Add(layerName);
            }
        }
        return m_userLayersByScene;
    }

    public Dictionary<SoundtrackEntry.SoundType, SoundtrackEntrySet> getInterfaceEntriesByType()
    {
        if (m_interfaceEntriesByType == null)
        {
            m_interfaceEntriesByType = new Dictionary<SoundtrackEntry.SoundType, SoundtrackEntrySet>();
            foreach (SoundtrackEntry entry in m_soundtrackEntries)
            {
                SoundtrackEntry.SoundType type = entry.getSoundType();
                // Only the two card sounds are kept; because INT_CARD_BUSY shares the drop-card
                // value, it finds the drop-card set.
                if (type != SoundtrackEntry.SoundType.int_lift_card && type != SoundtrackEntry.SoundType.int_drop_card) { continue; }
                if (!m_interfaceEntriesByType.ContainsKey(type)) { m_interfaceEntriesByType[type] = new SoundtrackEntrySet(); }
                m_interfaceEntriesByType[type].Add(entry);
            }
        }
        return m_interfaceEntriesByType;
    }

    private void addSoundtrackEntry(SoundtrackEntry entry)
    {
        // Appends without checking for duplicates, and caches already built are not updated.
        m_soundtrackEntries.Add (entry);
        registerChild(entry);
    }

    // ------

    public override String Type()
    {
        return Soundtrack.ELEMENT_NAME;
    }

    #region Audio Managment

    public bool LoadAudio ()
    {
        // Requests each entry's stream so every clip is loaded up front and cached in its entry;
        // the result is always true.
        foreach (SoundtrackEntry entry in m_soundtrackEntries)
        {
            entry.getAudioInputStream();
        }

        return true;
    }

    public void PostImport ()
    {
        // Only music and overture entries change state; other types fall through.
        foreach (SoundtrackEntry entry in m_soundtrackEntries)
        {
            switch (entry.getSoundType())
            {
                case SoundtrackEntry.SoundType.ambient:
                    break;

                case SoundtrackEntry.SoundType.int_drop_card:
                    break;

                case SoundtrackEntry.SoundType.int_lift_card:
                    break;

                case SoundtrackEntry.SoundType.music:
                    Scene scene = entry.getScene();
                    // Music whose path is missing or unresolved has no scene and becomes global
                    // score; each call appends again, so this list grows with every run.
                    if (scene == null)
                    {
                        m_globalScoreEntries.Add(entry);
                    }
                    break;

                case SoundtrackEntry.SoundType.overture:
                    // With several overture entries, the last one in file order wins.
                    m_overtureEntry = entry;
                    break;

                case SoundtrackEntry.SoundType.sfx:
                    break;

                default:
                    break;
            }
        }
    }

    #endregion
}
