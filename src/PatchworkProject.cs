/*
 * Loads and holds a project's content tree from XML: cards, sound clips, sound folders, milestone
 * sequences, margin graphics and a deletion log, plus references to a starting card and
 * scene-layer states and several image filenames. StaticImport builds a project and runs the
 * inherited Import, which passes attributes to _ImportAttributes and each child node to _Import.
 * It then runs PostLoad over the tree. Every imported list is registered as children, so parent
 * links, GUID lookup and tree queries reach them. Audio comes later: LoadAudio builds the
 * soundtrack, then LoadClips loads its clips.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using UnityEngine;

public class PatchworkProject : ProjectComponent
{
	public const string ELEMENT_NAME = "project";

	public enum PublishedResourceCategory
	{
		GRAPHICS,
		SOUNDS,
		LOGIC,
	}

	public static Icon PROJECT_ICON = null;

	public static Color32 GRID_BG_COLOR = new Color32(242, 242, 240, 255);

	// Adjust to handle the scale from the project browser card icons
	// to the actual card grid.
	public static int CARD_SIZE = 350;
	/// <summary>
	/// These are computed once when the class is initialized, so assigning CARD_SIZE later at
	/// runtime does not resize CARD_RECT or CARD_DIMENSION.
	/// </summary>
	public static Rectangle4d CARD_RECT = new Rectangle4d(0, 0, CARD_SIZE, CARD_SIZE);
	public static Vector2 CARD_DIMENSION = new Vector2(CARD_SIZE, CARD_SIZE);

	private const string FIELD_CARDS = "cards";
	private const string FIELD_SOUND_CLIPS = "soundClips";
	private const string FIELD_SOUND_FOLDERS = "soundFolders";
	private const string FIELD_MILESTONE_SEQUENCES = "milestoneSequences";
	private const string FIELD_MARGIN_GRAPHICS = "marginGraphics";

	private const string FIELD_DELETION_LOG = "deletionLog";

	/// <summary>
	/// Keys must match the saved XML exactly; each one read is removed from the attribute
	/// dictionary, and ImportAttributes logs any key left over as unused.
	/// </summary>
	private const string ATTR_STARTING_CARD = "staringCard";
	private const string ATTR_PROLOGUE_END_STATE = "prologueEndState";
	private const string ATTR_EPILOGUE_BEGIN_STATE = "epilogueBeginState";
	private const string ATTR_ENDING_TRANSITION_STATE = "endingTransitionState";
	private const string ATTR_TITLE_FILENAME = "titleImageFilename";
	private const string ATTR_BG_TEXTURE_FILENAME = "bgTextureFilename";
	private const string ATTR_FINAL_TRANS_OVERLAY_FILENAME = "finalTransOverlayFilename";
	private const string ATTR_WIN_SCREEN_TEXTURE_FILENAME = "winScreenTextureFilename";
	private const string ATTR_WIN_SCREEN_FOREGROUND_FILENAME = "winScreenForegroundFilename";

	/// <summary>
	/// Each list stays null until its element appears in the XML, so the matching getter returns
	/// null for a project that lacks it.
	/// </summary>
	private List<Card> m_cards;
	private Soundtrack m_soundtrack;
	private List<SoundClip> m_soundClips;
	private List<SoundFolder> m_soundFolders;
	private List<MilestoneSequence> m_milestoneSequences;
	private List<MarginGraphics> m_marginGraphics;

	/// <summary>
	/// Set only by _ImportAttributes, which always assigns an object even when the attribute is
	/// absent; before import these are null and the resolving getters throw NullReferenceException.
	/// </summary>
	private Reference<Card> m_startingCard;
	private Reference<SceneLayerState> m_prologueEndState;
	private Reference<SceneLayerState> m_epilogueBeginState;
	private Reference<SceneLayerState> m_endingTransitionState;
	private string m_titleImageFilename;

	/// <summary>
	/// Stays null unless a deletionLog element holds at least one LongMap.
	/// </summary>
	private Dictionary<string, long> m_deletionLog;

	private string m_backgroundTextureFilename;
	private string m_finalTransitionOverlayFilename;
	private string m_winScreenTextureFilename;
	private string m_winScreenForegroundFilename;

	private Texture2D m_backgroundTextureResource;
	private awt_BufferedImage m_backgroundTextureImage;
	private Sprite m_finalTransitionOverlayResource;
	private awt_BufferedImage m_finalTransitionOverlayImage;
	private Sprite m_winScreenTextureResource;
	private awt_BufferedImage m_winScreenTextureImage;
	private Sprite m_winScreenForegroundResource;
	private awt_BufferedImage m_winScreenForegroundImage;

	private string m_creditsString;

	public PatchworkProject()
	{	
	}

	/// <summary>
	/// Called by Import for every child node after the base class had first chance, which accepts
	/// only comments. Each known element name reads a whole list of components and registers them
	/// as children; any other name leaves resolved false, so Import logs it and reports failure.
	/// </summary>
	public override bool _Import(XmlTextReader reader)
	{
		bool resolved = base._Import(reader);

		if (!resolved)
		{
			if (reader.NodeType != XmlNodeType.Element)
			{
				Debug.Log("**" + reader.NodeType + " : " + reader.Name);
				return false;
			}

			switch (reader.Name)
			{
				case FIELD_CARDS:
					m_cards = ComponentList<Card>.Import(reader, null);
					RegisterChildren(m_cards);
					resolved = true;
					break;
				case FIELD_SOUND_CLIPS:
					m_soundClips = ComponentList<SoundClip>.Import(reader, null);
					RegisterChildren(m_soundClips);
					resolved = true;
					break;
				case FIELD_SOUND_FOLDERS:
					m_soundFolders = ComponentList<SoundFolder>.Import(reader, null);
					RegisterChildren(m_soundFolders);
					resolved = true;
					break;
				case FIELD_MARGIN_GRAPHICS:
					m_marginGraphics = ComponentList<MarginGraphics>.Import(reader, null);
					RegisterChildren(m_marginGraphics);
					resolved = true;
					break;
				case FIELD_MILESTONE_SEQUENCES:
					m_milestoneSequences = ComponentList<MilestoneSequence>.Import(reader, null);
					foreach (MilestoneSequence milestoneSequence in m_milestoneSequences)
					{
						registerChild(milestoneSequence);
					}
					resolved = true;
					break;
				case FIELD_DELETION_LOG:
					List<LongMap> logLongList = ComponentList<LongMap>.Import(reader, null);
					// An empty list leaves m_deletionLog as it was; with several maps, all but the
					// first are ignored.
					if (logLongList.Count > 0)
					{
						m_deletionLog = logLongList[0].getDictionary();
					}
					resolved = true;
					break;
			}
		}

		return resolved;
	}

	/// <summary>
	/// Returns a loaded project or null. PostLoad runs only after Import succeeds, and its own
	/// result does not change what is returned.
	/// </summary>
	public static PatchworkProject StaticImport(XmlTextReader reader)
	{
		if (reader.NodeType != XmlNodeType.Element && reader.Name != PatchworkProject.ELEMENT_NAME)
		{
			Debug.Log("Using project element reader to parse " + reader.NodeType + " : " + reader.Name);
			return null;
		}

		PatchworkProject project = new PatchworkProject();
		if (project.Import(reader))
			{
				project.PostLoad();
				return project;
			}
		return null;
	}

	/// <summary>
	/// The base call reads id and GUID first and registers the GUID. Only the title filename,
	/// starting card, epilogue and prologue states and background filename count toward success. A
	/// missing string reads as null, which the image getters test; a missing reference reads as an
	/// empty reference object.
	/// </summary>
	public override bool _ImportAttributes(Dictionary<string, string> attributes)
	{
		bool success = base._ImportAttributes(attributes);

		success &= _Component.GetAttribute(attributes, ATTR_TITLE_FILENAME, out m_titleImageFilename);

		success &= _Component.GetAttribute<Card>(attributes, ATTR_STARTING_CARD, this, out m_startingCard);
		success &= _Component.GetAttribute<SceneLayerState>(attributes, ATTR_EPILOGUE_BEGIN_STATE, this, out m_epilogueBeginState);
		_Component.GetAttribute<SceneLayerState>(attributes, ATTR_ENDING_TRANSITION_STATE, this, out m_endingTransitionState);
		success &= _Component.GetAttribute<SceneLayerState>(attributes, ATTR_PROLOGUE_END_STATE, this, out m_prologueEndState);
		success &= _Component.GetAttribute(attributes, ATTR_BG_TEXTURE_FILENAME, out m_backgroundTextureFilename);
		_Component.GetAttribute(attributes, ATTR_FINAL_TRANS_OVERLAY_FILENAME, out m_finalTransitionOverlayFilename);
		_Component.GetAttribute(attributes, ATTR_WIN_SCREEN_TEXTURE_FILENAME, out m_winScreenTextureFilename);
		_Component.GetAttribute(attributes, ATTR_WIN_SCREEN_FOREGROUND_FILENAME, out m_winScreenForegroundFilename);

		return success;
	}

	public override string Type() 
	{
		return PatchworkProject.ELEMENT_NAME;
	}

	/// <summary>
	/// An empty name passes, since the pattern allows zero characters, and a null name throws
	/// inside IsMatch. Example: "Level 2.final" is valid, " Level" fails the Trim check and "a-b"
	/// fails the pattern.
	/// </summary>
	public static bool isValidName(string name)
	{
		// Letters, digits, spaces, dots and underscores only, with no leading or trailing space.
		Regex rgx = new Regex("^[a-zA-Z0-9 \\._]*$");

		if (rgx.IsMatch(name) && name.Trim().Equals(name))
		{
			return true;
		}

		return false;
	}

	public bool isPublished(PublishedResourceCategory category)
	{
		return true;
	}

	public Soundtrack getSoundtrack()
	{
		return this.m_soundtrack;
	}

	public List<Card> getCards()
	{
		return m_cards;
	}
	public Card getStartingCard()
	{
		return m_startingCard.resolve();
	}
	public List<SoundClip> getSoundClips()
	{
		return m_soundClips;
	}
	public List<SoundFolder> getSoundFolders()
	{
		return m_soundFolders;
	}

	public List<MilestoneSequence> getMilestoneSequences()
	{
		return m_milestoneSequences;
	}

	/// <summary>
	/// Linear search returning the first sequence whose ID equals the string by value; null when
	/// the list was never imported or nothing matches.
	/// </summary>
	public MilestoneSequence getMilestoneSequence(string id)
	{
		if (m_milestoneSequences != null) {
			foreach (MilestoneSequence ms in m_milestoneSequences)
			{
				if (ms.getID() == id)
				{
					return ms;
				}
			}
		}
		return null;
	}

	public List<MarginGraphics> getMarginGraphics()
	{
		return m_marginGraphics;
	}

	public SceneLayerState getPrologueEndState()
	{
		return m_prologueEndState.resolve();
	}
	public SceneLayerState getEpilogueBeginState()
	{
		return m_epilogueBeginState.resolve();
	}
	public SceneLayerState getEndingTransitionState()
	{
		return m_endingTransitionState.resolve();
	}
	public string getTitleImageFilename()
	{
		return this.m_titleImageFilename;
	}
	public string getBackgroundTextureFilename()
	{
		return this.m_backgroundTextureFilename;
	}
	public string getFinalTransitionOverlayFilename()
	{
		return this.m_finalTransitionOverlayFilename;
	}
    /// <summary>
    /// Returns null whenever no filename was imported; otherwise the wrapper is built on the first
    /// call and the same instance returned after. The two getters below work the same way.
    /// </summary>
    public awt_BufferedImage getFinalTransitionOverlayImage ()
    {
        if (m_finalTransitionOverlayFilename == null)
            return null;
        if (this.m_finalTransitionOverlayImage == null)
            this.m_finalTransitionOverlayImage = new awt_BufferedImage(this.m_finalTransitionOverlayResource);
    	return this.m_finalTransitionOverlayImage;
    }
    public string getWinScreenTextureFilename()
    {
        return this.m_winScreenTextureFilename;
    }
    public awt_BufferedImage getWinScreenTextureImage()
    {
        if (m_winScreenTextureFilename == null)
            return null;
        if (this.m_winScreenTextureImage == null)
            this.m_winScreenTextureImage = new awt_BufferedImage(this.m_winScreenTextureResource);
        return this.m_winScreenTextureImage;
    }
    public string getWinScreenForegroundFilename()
    {
        return this.m_winScreenForegroundFilename;
    }
    public awt_BufferedImage getWinScreenForegroundImage()
    {
        if (m_winScreenForegroundFilename == null)
            return null;
        if (this.m_winScreenForegroundImage == null)
            this.m_winScreenForegroundImage = new awt_BufferedImage(this.m_winScreenForegroundResource);
        return this.m_winScreenForegroundImage;
    }
	public Dictionary<string, long> getDeletionLog()
	{
		return m_deletionLog;
	}

	public override string getDisplayName(bool htmlOK)
	{
		return getID();
	}

	/// <summary>
	/// Switches the thread culture to en-US while parsing so culture-dependent parsing, such as
	/// float.Parse in _Component, reads decimal points alike on every system; the old culture is
	/// restored at the end. All assets go into one new soundtrack in array order, each unloaded
	/// once parsed, before PostImport runs.
	/// </summary>
	public void LoadAudio(TextAsset[] audioXML)
	{
		CultureInfo backupCulture = Thread.CurrentThread.CurrentCulture;
		Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
		m_soundtrack = new Soundtrack(getID() + "_soundtrack");

		for (int i = 0; i < audioXML.Length; ++i) {

			TextAsset asset = audioXML[i];

			using (StringReader reader = new StringReader(asset.text))
			{
				using (XmlTextReader xmlReader = new XmlTextReader(reader))
				{
					xmlReader.XmlResolver = null;
					// Moves past the declaration, comments and whitespace onto the root element,
					// because Import expects to start on the component's own element.
					xmlReader.MoveToContent();
					m_soundtrack.Import(xmlReader);
				}
			}
			Resources.UnloadAsset(asset);
		}

		m_soundtrack.PostImport();
		registerChild(m_soundtrack);

		Thread.CurrentThread.CurrentCulture = backupCulture;
	}


	/// <summary>
	/// Does nothing until LoadAudio has created the soundtrack, so it must be called after
	/// LoadAudio.
	/// </summary>
	public void LoadClips()
	{
		if (m_soundtrack != null)
		{
			m_soundtrack.LoadAudio();
		}
	}
}
