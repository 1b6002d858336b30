/*
 * Loads a localized string table from an XML asset and serves translations and per-language fonts
 * through a static instance set in Awake. Init picks the language and fills a dictionary of rows
 * keyed by string id. TextTranslator components register themselves so that SetLanguage can make
 * each one refresh its text and font. Static calls made before Awake log an error and return the
 * key or null.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using System;

public class TextTable : MonoBehaviour
{
    public enum Language
    {
        UNKNOWN = -1,
        ENGLISH = 0,
        SPANISH_EU,
        SPANISH_LA,
        GERMAN,
        FRENCH,
        ITALIAN,
        POLISH,
        PORTUGUESE_BR,
        TURKISH,
        THAI,
        DUTCH,
        JAPANESE,
        RUSSIAN,
        SWEDISH,
        CHINESE_SIMPLE,
        CHINESE_TRAD,
        ARABIC,
        KOREAN,

        TOTAL
    };

    public class TextLine
    {
        public string id;
        public string[] text;

        public TextLine()
        {
            // One slot per Language value from ENGLISH up to TOTAL; a language column missing from
            // a row leaves its slot null.
            text = new string[(int)Language.TOTAL];
        }
    }

    public TextAsset    m_tableXML;
    public Font[]       m_fonts;

    /// <summary>
    /// The last TextTable to run Awake; every static method goes through it.
    /// </summary>
    static TextTable    s_theTable;

    Dictionary<string, TextLine>            m_table;
    Language                                m_language;

    List<TextTranslator>                    m_textObj;

    /// <summary>
    /// XML column names indexed by Language. The order must match the enum, because Init and the
    /// log messages index this array with the enum value.
    /// </summary>
    static string[]                         s_langName = 
    {
        "English",
        "Spanish_EU",
        "Spanish_LA",
        "German",
        "French",
        "Italian",
        "Polish",
        "Brazilian_Portuguese",
        "Turkish",
        "Thai",
        "Dutch",
        "Japanese",
        "Russian",
        "Swedish",
        "Chinese_Simplified",
        "Chinese_Traditional",
        "Arabic",
        "Korean"
    };

    static SystemLanguage[] s_langSys;

    void Awake()
    {
        s_theTable = this;
    }

    public static TextTable Get()
    {
        return s_theTable;
    }

    public void Init()
    {
        // Fallback order: the saved setting, then Steam's preferred language only when Steam is
        // initialized, then English.
        m_language = Settings.GetLanguage();
        if ( m_language == Language.UNKNOWN && SteamManager.Initialized )
        {
            m_language = SteamSave.GetPreferredLanguage();
        }
        if ( m_language == Language.UNKNOWN )
        {
            m_language = Language.ENGLISH;
        }

        m_table = new Dictionary<string, TextLine>();

        // With no XML asset the dictionary stays empty, so every Translate logs an error and
        // returns its key.
        if( null != m_tableXML )
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml( m_tableXML.text );
            // Only top-level nodes named ns1:text are read. Each child is a row, and each row's
            // children are cells named StringID or a language column.
            foreach (XmlNode node in doc)
            {
                if (node.Name == "ns1:text" )
                {
                    foreach (XmlNode row in node.ChildNodes)
                    {
                        TextLine line = new TextLine();
                        foreach (XmlNode cell in row.ChildNodes)
                        {
                            if (cell.Name == "StringID")
                            {
                                line.id = cell.InnerText;
                            }
                            else
                            {
                                // A cell whose name matches no entry in s_langName is ignored.
                                for (int i = 0; i < (int)Language.TOTAL; ++i)
                                {
                                    if (cell.Name == s_langName[i])
                                    {
                                        line.text[i] = cell.InnerText;
                                        break;
                                    }
                                }
                            }
                        }
                        // Rows without a StringID are dropped, and a repeated id replaces the
                        // earlier row.
                        if (line.id != null && line.id != string.Empty)
                        {
                            m_table[line.id] = line;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// lang indexes s_langName in the log line, so UNKNOWN or TOTAL throws there before any
    /// translator is refreshed.
    /// </summary>
    public void SetLanguage(Language lang)
    {
        m_language = lang;
        Debug.Log("Set Language to " + s_langName[(int)m_language]);

        if ( m_textObj != null )
        {
            foreach (TextTranslator o in m_textObj)
            {
                o.OnLanguageChanged();
            }
        }
    }

    /// <summary>
    /// Returns the key unchanged when no table instance exists.
    /// </summary>
    public static string Translate(string key)
    {
        if ( s_theTable != null )
        {
            return s_theTable._Translate(key);
        }
        Debug.LogError("ERROR! TextTable Not Loaded Yet!");
        return key;
    }

    public static Font GetFont()
    {
        if ( s_theTable != null )
        {
            int lang = (int)s_theTable.m_language;
            // UNKNOWN maps to the first font. m_fonts needs an entry at the index of every
            // language that can be selected.
            if ( lang < 0 ) lang = 0;
            return s_theTable.m_fonts[lang];
        }
        return null;
    }

    public static void RegisterObj( TextTranslator obj )
    {
        if ( s_theTable == null )
        {
            Debug.LogError("ERROR! TextTable Not Loaded Yet!");
            return;
        }
        // The list is created on the first registration. Entries are never removed, so registering
        // the same object twice refreshes it twice.
        if ( s_theTable.m_textObj == null )
        {
            s_theTable.m_textObj = new List<TextTranslator>();
        }
        s_theTable.m_textObj.Add( obj );
    }

    /// <summary>
    /// Init must have run first, since m_table is null before it. Example: a key that is present
    /// but has an empty Thai cell logs an error and returns the key, with no fallback to English.
    /// </summary>
    string _Translate(string key)
    {
        if (m_table.ContainsKey(key))
        {
            int index = (int)m_language;
            if( index < 0 ) index = 0;
            string translation = m_table[key].text[index];
            if ( translation != null && translation != string.Empty )
            {
                return translation;
            }
        }
        Debug.LogError("String \"" + key + "\" not found in table for language " + s_langName[(int)m_language] );
        return key;
    }
    
}
