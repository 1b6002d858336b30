/*
 * Holds the saved state of one grid card as GUID strings: its card, scene location, grid coords,
 * captured cards below and above it, whether it is in play, and pairs of state container and layer
 * state. It is filled either from a live viewer through the public constructor or from XML through
 * _ImportAttributes and _Import, and Export writes it back in the matching format. The accessors
 * turn GUIDs back into objects only after setProject has supplied the project; before that they
 * return null, false or an empty map.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml;

[System.Serializable]
public class CardSaveData : _Component, ISerializationCallbackReceiver {

  private const string ELEM_NAME = "CardSaveData";
  private const string ATTR_CARD_GUID = "cardGUID";
  private const string ATTR_LOCATION_GUID = "locationGUID";
  private const string ATTR_GRID_COORDS = "gridCoords";
  private const string ATTR_UNDER_CARD_GUIDS = "underCardGUIDs";
  private const string ATTR_OVER_CARD_GUIDS = "overCardGUIDs";
  private const string FIELD_STATE_GUID_MAP = "stateGUIDMap";
  private const string FIELD_IS_IN_PLAY = "isInPlay";

  [SerializeField] private string m_cardGUID;
  [SerializeField] private string m_sceneLocationGUID;
  [SerializeField] private GridCoords m_cardCoords;
  /// <summary>
  /// The map is kept as two parallel lists, with index i of one pairing with index i of the other,
  /// because Unity's serializer does not handle Dictionary fields.
  /// </summary>
  [SerializeField] private List<string> m_stateGUIDMapKeys;
  [SerializeField] private List<string> m_stateGUIDMapValues;
  [SerializeField] private string[] m_underCardGUIDs;
  [SerializeField] private string[] m_overCardGUIDs;
  [SerializeField] private bool m_isInPlay;
  /// <summary>
  /// Not serialized; it must be set through setProject before any GUID can be resolved.
  /// </summary>
  private PatchworkProject m_project;

  public CardSaveData() {
    
  }

  public CardSaveData(GridViewerPanel gridViewer, CardViewer cardViewer) {
    m_cardGUID = cardViewer.getCard().getGUID();
    m_stateGUIDMapKeys = new List<string>();
    m_stateGUIDMapValues = new List<string>();
    Dictionary<StateContainer, SceneLayerState> layerStates = cardViewer.getCurrentLayerStates();
    // Keys and values are added together, which keeps both lists the same length; entries with a
    // null layer state are skipped.
    foreach (KeyValuePair<StateContainer, SceneLayerState> kvPair in layerStates) {
      StateContainer key = kvPair.Key;
      SceneLayerState value = kvPair.Value;
      if (value != null) {
        m_stateGUIDMapKeys.Add(key.getGUID());
        m_stateGUIDMapValues.Add(value.getGUID());
      }
    }
    // Release comes only after the map has been copied into the lists.
    cardViewer.releaseCurrentLayerStates();
    SceneLocation currentLocation = cardViewer.getCurrentLocation();
    // A card with no location is stored with an empty location GUID.
    m_sceneLocationGUID = currentLocation == null ? string.Empty : currentLocation.getGUID();
    m_cardCoords = gridViewer.getCoords(cardViewer.getCard());
    List<CardViewer> underCards = cardViewer.getUnderCapturedCards();
    m_underCardGUIDs = new string[underCards.Count];
    int index = 0;
    foreach (CardViewer viewer in underCards) {
      m_underCardGUIDs[index++] = viewer.getCard().getGUID();
    }
    List<CardViewer> overCards = cardViewer.getOverCapturedCards();
    m_overCardGUIDs = new string[overCards.Count];
    index = 0;
    foreach (CardViewer viewer in overCards) {
      m_overCardGUIDs[index++] = viewer.getCard().getGUID();
    }
    m_isInPlay = cardViewer.isInPlay();
  }

  private CardSaveData(
      string cardGUID,
      List<string> stateGUIDMapKeys,
      List<string> stateGUIDMapValues,
      string sceneLocationGUID,
      GridCoords cardCoords,
      List<string> underCardGUIDs,
      List<string> overCardGUIDs,
      bool isInPlay) {
    m_cardGUID = cardGUID;
    m_stateGUIDMapKeys = stateGUIDMapKeys;
    m_stateGUIDMapValues = stateGUIDMapValues;
    m_sceneLocationGUID = sceneLocationGUID;
    m_cardCoords = cardCoords;
    m_underCardGUIDs = underCardGUIDs.ToArray();
    m_overCardGUIDs = overCardGUIDs.ToArray();
    m_isInPlay = isInPlay;
  }

  /// <summary>
  /// The card GUID, location GUID and in-play flag decide the returned validity; coords and the two
  /// card lists are optional.
  /// </summary>
  public override bool _ImportAttributes(Dictionary<string, string> attributes) {
    bool allValid = base._ImportAttributes(attributes);
    allValid &= GetAttribute(attributes, ATTR_CARD_GUID, out m_cardGUID);
    allValid &= GetAttribute(attributes, ATTR_LOCATION_GUID, out m_sceneLocationGUID);
    allValid &= GetAttribute(attributes, FIELD_IS_IN_PLAY, out m_isInPlay);
    GetAttribute(attributes, ATTR_GRID_COORDS, out m_cardCoords);
    // Card lists are pipe-separated, matching Export; a missing attribute becomes an empty array,
    // so the loops over these lists need no null check.
    GetAttribute(attributes, ATTR_UNDER_CARD_GUIDS, out m_underCardGUIDs, "|");
    if (m_underCardGUIDs == null) m_underCardGUIDs = new string[0];
    GetAttribute(attributes, ATTR_OVER_CARD_GUIDS, out m_overCardGUIDs, "|");
    if (m_overCardGUIDs == null) m_overCardGUIDs = new string[0];
    return allValid;
  }

  public override bool _Import(XmlTextReader reader) {
    // process the first element normally using base class
    bool processed = base._Import(reader);
    // Attributes and elements the base class already handled are done.
    if (processed) return true;

    if (reader.NodeType == XmlNodeType.Element) {
      switch (reader.Name) {
        // All StringMap children are merged into one dictionary, so a key repeated across maps
        // keeps its last value.
        case FIELD_STATE_GUID_MAP:
          List<StringMap> stringMaps = ComponentList<StringMap>.Import(reader, null);
          Dictionary<string, string> dict = new Dictionary<string, string>();
          foreach (StringMap stringMap in stringMaps) {
            Dictionary<string, string> dictionary = stringMap.getDictionary();
            foreach (string key in dictionary.Keys) {
              dict[key] = dictionary[key];
            }
          }
          // Keys and Values of the same Dictionary enumerate in matching order, so the two lists
          // stay paired.
          m_stateGUIDMapKeys = new List<string>(dict.Keys);
          m_stateGUIDMapValues = new List<string>(dict.Values);
          return true;
        default:
          break;
      }
    } else {
      return false;
    }
    return false;
  }

  public override string Type() {
    return ELEM_NAME;
  }

  public void Export(XmlWriter writer) {
    writer.WriteStartElement(Type());

    writer.WriteAttributeString(ATTR_CARD_GUID, m_cardGUID);
    writer.WriteAttributeString(ATTR_LOCATION_GUID, m_sceneLocationGUID);
    writer.WriteAttributeString(FIELD_IS_IN_PLAY, m_isInPlay ? "true" : "false");
    // Invalid coords and empty card lists are omitted; import then reads them as absent.
    if (m_cardCoords.Valid()) {
      writer.WriteAttributeString(ATTR_GRID_COORDS, m_cardCoords.encode());
    }
    if (m_underCardGUIDs != null && m_underCardGUIDs.Length > 0) {
      writer.WriteAttributeString(ATTR_UNDER_CARD_GUIDS, string.Join("|", m_underCardGUIDs));
    }
    if (m_overCardGUIDs != null && m_overCardGUIDs.Length > 0) {
      writer.WriteAttributeString(ATTR_OVER_CARD_GUIDS, string.Join("|", m_overCardGUIDs));
    }

    writer.WriteStartElement(FIELD_STATE_GUID_MAP);
    writer.WriteStartElement("StringMap");
    // Only as many entries as the shorter list holds are written.
    for (int i = 0; i < m_stateGUIDMapKeys.Count && i < m_stateGUIDMapValues.Count; ++i) {
      writer.WriteStartElement("entry");
      writer.WriteAttributeString("key", m_stateGUIDMapKeys[i]);
      writer.WriteAttributeString("value", m_stateGUIDMapValues[i]);
      writer.WriteEndElement();
    }
    writer.WriteEndElement();
    writer.WriteEndElement();

    writer.WriteEndElement();
  }

  /// <summary>
  /// Unity saves strings as non-null, so a null location is stored as empty, and OnAfterDeserialize
  /// turns an empty value back into null.
  /// </summary>
  public void OnBeforeSerialize() {
    if (m_sceneLocationGUID == null) m_sceneLocationGUID = string.Empty;
  }

  public void OnAfterDeserialize() {
    if (string.IsNullOrEmpty(m_sceneLocationGUID)) m_sceneLocationGUID = null;
  }

  public bool isValid() {
    // Only the card GUID is checked; the location and captured cards may still fail to resolve.
    if (m_project == null) return false;
    return m_project.resolveGUID(m_cardGUID) != null;
  }

  public Card getCard() {
    if (m_project == null) return null;
    return m_project.resolveGUID(m_cardGUID) as Card;
  }

  public SceneLocation getSceneLocation() {
    if (m_project == null) return null;
    return m_project.resolveGUID(m_sceneLocationGUID) as SceneLocation;
  }

  public List<Card> getUnderCards() {
    if (m_project == null) return null;
    List<Card> cards = new List<Card>();
    foreach (string guid in m_underCardGUIDs) {
      // An unresolved GUID or a non-Card object adds a null entry, so the list keeps one slot per
      // stored GUID.
      cards.Add(m_project.resolveGUID(guid) as Card);
    }
    return cards;
  }

  public List<Card> getOverCards() {
    if (m_project == null) return null;
    List<Card> cards = new List<Card>();
    foreach (string guid in m_overCardGUIDs) {
      cards.Add(m_project.resolveGUID(guid) as Card);
    }
    return cards;
  }

  public bool isInPlay() {
    return m_isInPlay;
  }

  public GridCoords getGridCoords() {
    return m_cardCoords;
  }

  public Dictionary<StateContainer, SceneLayerState> getLayerStates() {
    Dictionary<StateContainer, SceneLayerState> layerStates = new Dictionary<StateContainer, SceneLayerState>();
    if (m_project != null) {
      // Lists of different lengths give an empty map instead of mismatched pairs; pairs where
      // either side fails to resolve are dropped.
      if (m_stateGUIDMapKeys.Count == m_stateGUIDMapValues.Count) {
        for (int i = 0; i < m_stateGUIDMapKeys.Count; ++i) {
          StateContainer stateContainer = m_project.resolveGUID(m_stateGUIDMapKeys[i]) as StateContainer;
          SceneLayerState layerState = m_project.resolveGUID(m_stateGUIDMapValues[i]) as SceneLayerState;
          if (stateContainer != null && layerState != null) {
            layerStates[stateContainer] = layerState;
          }
        }
      }
    }
    return layerStates;
  }

  public void setProject(PatchworkProject project) {
    m_project = project;
  }
}
