/*
 * Captures and restores game progress (story phase, selected card, per-card save data, game time
 * and action count) as XML. Saving writes a placeholder comment, exports the data, then computes a
 * rolling hash over the text from offset 64 to the end. It writes the hash as 16 lowercase hex
 * digits starting at offset 43 and passes the string to SteamSave. Loading recomputes the hash,
 * rejects the text if any digit differs, then parses it through the _Component import hooks.
 * Importing attributes also pushes time and click counts straight into Startup and Achievements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using UnityEngine;

[Serializable]
public class GameSaveData : _Component {
	public const string FILE_EXTENSION = "sav.xml";
	
	// XML Tokens
	private const string ELEM_NAME = "GameSaveData";
	private const string FIELD_CARDS = "cards";
    private const string FIELD_AUDIO = "adio";

    private const string ATTR_SELECTED_CARD_GUID = "selectedCardGUID";
	private const string ATTR_STORY_PHASE = "storyPhase";

    private const string ATTR_ACHIEVE_TIME = "time";
    private const string ATTR_ACHIEVE_CLICK = "clicks";

    [SerializeField]
	private List<CardSaveData> m_cardSaveData;
	[SerializeField]
	private GridViewerPanel.StoryPhase m_storyPhase;
	[SerializeField]
	private string m_selectedCardGUID;
	
	/// <summary>
	/// One CardSaveData per viewer; with no selected viewer the stored GUID is the empty string.
	/// </summary>
	public GameSaveData(GridViewerPanel grid) {
		m_cardSaveData = new List<CardSaveData>();
		List<CardViewer> viewers = grid.getCardViewers();
		foreach (CardViewer viewer in viewers) {
			m_cardSaveData.Add(new CardSaveData(grid, viewer));
		}
		
		CardViewer selected = grid.getSelectedCardViewer();
		m_selectedCardGUID = selected == null ? string.Empty : selected.getCard().getGUID();
		m_storyPhase = grid.getStoryPhase();
	}
    /// <summary>
    /// Starting point for loadFromXMLString, whose Import then fills the fields.
    /// </summary>
    protected GameSaveData() {
        m_cardSaveData = new List<CardSaveData>();
        m_selectedCardGUID = string.Empty;
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes) {
        bool consumed = base._ImportAttributes(attributes);

        GetAttribute(attributes, ATTR_STORY_PHASE, out m_storyPhase);
		GetAttribute(attributes, ATTR_SELECTED_CARD_GUID, out m_selectedCardGUID);

        // Time and clicks are not kept on this object; importing applies them at once to Startup
        // and Achievements, so loading a save overwrites both.
        float time;
        GetAttribute(attributes, ATTR_ACHIEVE_TIME, out time);
        // remember time?
        Startup.Get().SetGameTime(time);

        int clicks;
        GetAttribute(attributes, ATTR_ACHIEVE_CLICK, out clicks);
        // remember action count?
        Achievements.SetActionCount(clicks);

        return consumed;
    }

    /// <summary>
    /// Runs its own handling only when the base class did not consume the node. An element with an
    /// unknown name leaves consumed false without logging; only non-element nodes are logged.
    /// </summary>
    public override bool _Import(XmlTextReader reader) {
        bool consumed = base._Import(reader);

        if (!consumed) {
			switch (reader.NodeType) {
                case XmlNodeType.Element:
                    switch (reader.Name) {
                        case FIELD_CARDS:
                            // Replaces the whole card list with the imported one.
                            m_cardSaveData = ComponentList<CardSaveData>.Import(reader, null);
                            consumed = true;
                            break;
                        case FIELD_AUDIO:
                            reader.Skip(); // don't save/restore audio settings. Easter eg.
                            consumed = true;
                            break;
                    }
                    break;
                default:
                    Debug.Log("Unexpected element - " + reader.NodeType.ToString() + " : " + reader.Name);
                    consumed = false;
                    break;
            }
        }

		return consumed;
	}


    public override string Type() {
		return ELEM_NAME;
	}

	public static GameSaveData loadFromFile(string fileName) {
        return loadFromXMLFile(fileName);
    }

	public static GameSaveData loadFromResources(string fileName) {
		TextAsset file = Resources.Load<TextAsset>(fileName);
		GameSaveData saveData = loadFromString(file.ToString());
		Resources.UnloadAsset(file);
		return saveData;
	}

    // parse a hex nibble of 0..9 A..F
	private static byte fromNibble(char nibble) {
		if (nibble >= '0' && nibble <= '9') {
			return (byte)(nibble - '0');
		}
		if (nibble >= 'a' && nibble <= 'f') {
			return (byte)(0xa + nibble - 'a');
		}
		if (nibble >= 'A' && nibble <= 'F') {
			return (byte)(0xa + nibble - 'A');
		}
		return 0;
	}

    // parse two hex nibbles for an 8-bit value
    private static byte fromNibbles(char lo, char high) {
		return (byte)(fromNibble(lo) | (fromNibble(high) << 4));
	}

    public static GameSaveData loadFromXMLFile(string fileName) {
		string save = "";
		SteamSave.Load(ref save, fileName);
		return loadFromString(save);
	}

	private static GameSaveData loadFromString(string save) {
        // create a hash of XML inside comment 
        // (should ideally be md5 hash, but it's game security, easily broken)
        int commentStartOffset = 64;
        int commentEndOffset = save.Length;
        UInt64 hash = 0;
        for (int ih = commentStartOffset; ih < commentEndOffset; ih++) {
            hash = hash * 23 + save[ih];
        }
        int commentOffset = 43;
        for (int ih = 0; ih < 16; ih ++) {
                // A string shorter than 59 characters has no hash to read, so it fails the check.
                char ch = (commentOffset < save.Length) ? save[commentOffset] : '\0';
                // Digits run most significant first: ih=0 takes bits 60–63, ih=15 takes bits 0–3;
                // a value of 11 must appear as 'b'.
                int hexValue = (int)((hash >> ((15 - ih)*4)) & 0xf);
                char correctChar = (hexValue > 9 ? (char)('a'+hexValue-10) : (char)('0'+hexValue));
                if (ch != correctChar) {
                    Debug.LogError("GameSave Data Wrong hash ");
                    return null;
                }

            commentOffset++;
        }
		
		// A parse exception returns null, the same as a hash mismatch, so callers see one failure
		// value.
		try {
			return loadFromXMLString(save);
		} catch {
			Debug.LogError("GameSave Exception");
			return null;
		}
	}

    /// <summary>
    /// Parses the asset text directly, with no hash check.
    /// </summary>
    public static GameSaveData loadFromXMLAsset(TextAsset saveXML) {
		return loadFromXMLString(saveXML.text);
	}
	
	public static GameSaveData loadFromXMLString(string saveXML) {
        GameSaveData saveData = new GameSaveData();

        using (StringReader stringReader = new StringReader(saveXML))
        using (XmlTextReader xmlReader = new XmlTextReader(stringReader)) {
		    // With no resolver, external resources are not fetched. MoveToContent skips the
		    // declaration and the hash comment to reach the root element.
		    xmlReader.XmlResolver = null;
		    xmlReader.MoveToContent();
		    saveData.Import(xmlReader);

	    }
		return saveData;
	}
	
	/// <summary>
	/// Attributes must be written before the cards element, since XmlWriter cannot add attributes
	/// after child content. Time and clicks come from the globals at export time, not from this
	/// snapshot.
	/// </summary>
	public void Export(XmlWriter writer) {
		writer.WriteStartElement(Type());
		
		writer.WriteAttributeString(ATTR_STORY_PHASE, m_storyPhase.ToString());
		writer.WriteAttributeString(ATTR_SELECTED_CARD_GUID, m_selectedCardGUID.ToString());

        // save time and clicks
        writer.WriteAttributeString(ATTR_ACHIEVE_TIME, Startup.Get().GetGameTime().ToString());
        writer.WriteAttributeString(ATTR_ACHIEVE_CLICK, Achievements.GetActionCount().ToString());

		writer.WriteStartElement(FIELD_CARDS);
		foreach (CardSaveData cardData in m_cardSaveData) {
			cardData.Export(writer);
		}
		writer.WriteEndElement();

        // don't save audio settings. Easter eg.

        writer.WriteEndElement();      
		
	}
	
	public void saveToXMLFile(string fileName) {
		StringBuilder result = new StringBuilder();
		using (XmlWriter writer = XmlWriter.Create(result)) {
			writer.WriteStartDocument();

            // write place-holder hash
            writer.WriteComment("001122334455667788");

            Export(writer);
			writer.WriteEndDocument();
			writer.Close();
		}

        // create a hash of XML inside comment (section from 64 to end)
        int commentStartOffset = 64;
        int commentEndOffset = result.Length;
        UInt64 hash = 0;
        for (int ih = commentStartOffset; ih < commentEndOffset; ih++) {
            hash = hash * 23 + result[ih];
        }

        int commentOffset = 43;
        for (int ih = 0; ih < 16; ih++) {
            int hexValue = (int)((hash >> ((15 - ih) * 4)) & 0xf);
            char correctChar = (hexValue > 9 ? (char)('a' + hexValue - 10) : (char)('0' + hexValue));
            result[commentOffset] = correctChar;

            commentOffset++;
        }

        SteamSave.Save(result.ToString(), fileName);
	}
	
	/// <summary>
	/// Each entry is bound to the project before its validity check; invalid entries are left out
	/// of the result but stay stored here.
	/// </summary>
	public List<CardSaveData> getCardSaveData(PatchworkProject project) {		
		List<CardSaveData> result = new List<CardSaveData>(m_cardSaveData.Count);	
		foreach (CardSaveData saveData in m_cardSaveData) {
			saveData.setProject(project);
			if (saveData.isValid()) {
				result.Add(saveData);
			}
		}
		return result;
	}
	
	public Card getSelectedCard(PatchworkProject project) {
		// Only null skips the lookup; an empty GUID is still passed to resolveGUID.
		if (m_selectedCardGUID != null) {
			return project.resolveGUID(m_selectedCardGUID) as Card;
		}
		return null;
	}
	public GridViewerPanel.StoryPhase getStoryPhase() {
		return m_storyPhase;
	}

    /// <summary>
    /// Any exception during saving is caught and only logged.
    /// </summary>
    public void writeToFile(string fileName) {
        try {
            saveToXMLFile(fileName);
        } catch {
            Debug.Log("Save failed");
        }
    }
}
