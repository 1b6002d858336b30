/*
 * Describes image regions packed into sheet textures loaded from Resources, and loads and unloads
 * those sheets on demand. PackedTextures reads an XML list of sheets and Texture elements into a
 * map from source path to VirtualTexture, and each new entry registers itself in static maps keyed
 * by its sheet path. GetVirtualTexture touches an entry, which loads its sheet through GetTexture
 * if needed and stamps the current tick. The ReleaseTextures coroutine advances that tick and
 * unloads any sheet whose entries have gone untouched too long, clearing their references so the
 * next Touch loads it again.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Collections;
using UnityEngine;

/// <summary>
/// One region of a sheet: u, v, w and h locate it, and the offset and original size values are kept
/// as read and exposed through properties. m_sheet is filled lazily and can be dropped again by
/// ReleaseTextures.
/// </summary>
public class VirtualTexture
{
    private string m_source;
    private string m_texturePath;
    private string m_name;
    private Texture2D m_sheet;
    private int m_u;
    private int m_v;
    private int m_w;
    private int m_h;
    private int m_offsetX;
    private int m_offsetY;
    private int m_originalW;
    private int m_originalH;
    /// <summary>
    /// Holds the tick of the last Touch. ReleaseTextures compares the newest value across a sheet's
    /// entries with s_clearTick.
    /// </summary>
    private int m_lastTick;

    /// <summary>
    /// Advances by one for each sheet path ReleaseTextures checks, and it checks one path per
    /// frame.
    /// </summary>
    static int s_clearTick = 0;
    /// <summary>
    /// Maps a sheet path to its loaded texture; a null value means the path is known but not
    /// loaded.
    /// </summary>
    static Dictionary<string, Texture2D> s_pathToTexture = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Maps a source path to its entry. GetTexture also stores null here for a path that failed to
    /// load, so that failure is logged once.
    /// </summary>
    static Dictionary<string, VirtualTexture> s_originalPathToVirtualTexture = new Dictionary<string, VirtualTexture>();
    /// <summary>
    /// Maps a sheet path to every entry cut from it; ReleaseTextures walks these keys.
    /// </summary>
    static Dictionary<string, HashSet<VirtualTexture>> s_pathToVirtualTextureSet = new Dictionary<string, HashSet<VirtualTexture>>();

    /// <summary>
    /// Wraps a whole texture as one region at 0,0 with the texture's own size. It is not added to
    /// the static maps, so ReleaseTextures never drops its sheet.
    /// </summary>
    public VirtualTexture(string path, Texture2D texture)
    {
        m_source = path;
        m_texturePath = path;
        m_name = texture.name;
        m_sheet = texture;
        m_u = 0;
        m_v = 0;
        m_w = texture.width;
        m_h = texture.height;
        m_offsetX = 0;
        m_offsetY = 0;
        m_originalW = m_w;
        m_originalH = m_h;
        m_lastTick = s_clearTick;
    }

    /// <summary>
    /// Builds an entry from a Texture element's attributes without loading the sheet; the first
    /// Touch loads it. ImportVirtualTexture only calls this when source is present, since the
    /// static map indexer would throw on a null m_source.
    /// </summary>
    public VirtualTexture(Dictionary<string, string> attributes, string sheet)
    {
        m_texturePath = sheet;
        m_sheet = null;
        int parsedAttributes = 0;
        if (attributes.ContainsKey("source"))
        {
            m_source = attributes["source"];

            // The name is the text after the last backslash, so source "Art\Icons\star.png" gives
            // "star.png". With no backslash, the name is the whole source.
            int lastSlash = m_source.LastIndexOf('\\');
            m_name = lastSlash >= 0 ? m_source.Substring(lastSlash + 1) : m_source;
        }

        if (attributes.ContainsKey("u"))
        {
            // int.Parse reads with the current culture, which PackedTextures.Import sets to en-US;
            // a non-numeric value throws.
            m_u = int.Parse(attributes["u"]);
            ++parsedAttributes;
        }
        if (attributes.ContainsKey("v"))
        {
            m_v = int.Parse(attributes["v"]);
            ++parsedAttributes;
        }
        if (attributes.ContainsKey("w"))
        {
            m_w = int.Parse(attributes["w"]);
            ++parsedAttributes;
        }
        if (attributes.ContainsKey("h"))
        {
            m_h = int.Parse(attributes["h"]);
            ++parsedAttributes;
        }
        if (attributes.ContainsKey("offsetX"))
        {
            m_offsetX = int.Parse(attributes["offsetX"]);
            ++parsedAttributes;
        }
        if (attributes.ContainsKey("offsetY"))
        {
            m_offsetY = int.Parse(attributes["offsetY"]);
            ++parsedAttributes;
        }
        if (attributes.ContainsKey("originalW"))
        {
            m_originalW = int.Parse(attributes["originalW"]);
            ++parsedAttributes;
        }
        if (attributes.ContainsKey("originalH"))
        {
            m_originalH = int.Parse(attributes["originalH"]);
            ++parsedAttributes;
        }
        // Each of the eight numeric attributes counts once. A missing one stays 0, and this log is
        // the only report of it.
        if (parsedAttributes != 8) UnityEngine.Debug.Log("Missing attributes!");

        m_lastTick = Time.frameCount;
        s_originalPathToVirtualTexture[m_source] = this;
        if (!s_pathToVirtualTextureSet.ContainsKey(m_texturePath))
        {
            s_pathToVirtualTextureSet[m_texturePath] = new HashSet<VirtualTexture>();
        }
        s_pathToVirtualTextureSet[m_texturePath].Add(this);
        // Registers the sheet path with no texture yet, so the first Touch loads it through
        // GetTexture.
        s_pathToTexture[m_texturePath] = null;
    }

    public static Texture2D LoadTexture(string resourceName)
    {
        return Resources.Load<Texture2D>(resourceName);
    }

    public static void BeginTextureLog( string filename )
    {
    }

    public static void EndTextureLog( string filename )
    {
    }

    public static void SetCurrentCard(string card)
    {
    }

    /// <summary>
    /// Returns the cached sheet, or loads it from Resources when the cache holds none. A successful
    /// load also ensures a set exists for the path, so ReleaseTextures will check it. A failed load
    /// returns null and is tried again on the next call. Only the first failure for a path that is
    /// not a known source gets logged.
    /// </summary>
    static private Texture2D GetTexture(string path)
    {
        Texture2D tex;
        s_pathToTexture.TryGetValue(path, out tex);
        if (tex == null)
        {
            tex = Resources.Load<Texture2D>(path);
            if (tex != null)
            {
                s_pathToTexture[path] = tex;
                if (!s_pathToVirtualTextureSet.ContainsKey(path))
                {
                    s_pathToVirtualTextureSet[path] = new HashSet<VirtualTexture>();
                }
            }
            else if (!s_originalPathToVirtualTexture.ContainsKey(path))
            {
                s_originalPathToVirtualTexture[path] = null;
                UnityEngine.Debug.Log("Could not load raw texture " + path);
            }
        }
        return tex;
    }

    /// <summary>
    /// Runs as a coroutine that never ends. Each frame it checks one sheet path, going in turn over
    /// a snapshot of the keys, and advances s_clearTick; with no paths it just waits a frame. When
    /// a sheet's newest Touch is more than 60 ticks old, every entry loses its texture and the
    /// sheet is unloaded.
    /// </summary>
    static public IEnumerator ReleaseTextures()
    {
        while (true)
        {
            int clearThreshold = 60;
            if (s_pathToVirtualTextureSet.Count == 0)
            {
                yield return (new WaitForEndOfFrame());
            }
            // The keys are copied because the yield below lets other code add paths, and changing
            // a dictionary while enumerating it throws.
            foreach (string path in new List<string>(s_pathToVirtualTextureSet.Keys))
            {
                {
                    HashSet<VirtualTexture> virtualTextureSet = s_pathToVirtualTextureSet[path];
                    // An empty set leaves this at -100, and s_clearTick never drops below 0, so
                    // the test below holds and such a sheet is unloaded at its first check.
                    int lastMaxTick = -100;

                    foreach (VirtualTexture vt in virtualTextureSet)
                    {
                        if (vt.m_lastTick > lastMaxTick)
                        {
                            lastMaxTick = vt.m_lastTick;
                        }
                    }
                    // For example, with the last Touch at tick 40, at tick 101 the difference is
                    // 61 > 60 and the sheet is released; at tick 100 it is kept.
                    if (s_clearTick - lastMaxTick > clearThreshold)
                    {
                        foreach (VirtualTexture vt in virtualTextureSet)
                        {
                            // The entries drop their reference before the unload, so their next
                            // Touch sees null and loads the sheet again.
                            vt.m_sheet = null;
                        }
                        Texture oldTexture = s_pathToTexture[path];
                        if (oldTexture != null)
                        {
                            s_pathToTexture[path] = null;
                            Resources.UnloadAsset(oldTexture);
                        }
                    }
                }
                s_clearTick++;
                yield return (new WaitForEndOfFrame());
            }
        }
    }

    /// <summary>
    /// Call this before using texture. It reloads the sheet if ReleaseTextures dropped it, and
    /// stamps the current tick, which keeps the sheet from release for the next 60 ticks.
    /// </summary>
    public void Touch()
    {
        if (m_sheet == null)
        {
            m_sheet = GetTexture(m_texturePath);
        }
        m_lastTick = s_clearTick;
    }

    public string name { get { return m_name; } }
    public int u { get { return m_u; } }
    public int v { get { return m_v; } }
    public int width { get { return m_w; } }
    public int height { get { return m_h; } }
    public Texture2D texture { get { return m_sheet; } }

    public int offsetX { get { return m_offsetX; } }
    public int offsetY { get { return m_offsetY; } }
    public int originalW { get { return m_originalW; } }
    public int originalH { get { return m_originalH; } }
}

/// <summary>
/// Maps each source path from the XML to its VirtualTexture. Import fills the map;
/// GetVirtualTexture reads it and touches the entry so its sheet is loaded.
/// </summary>
public class PackedTextures : Dictionary<string, VirtualTexture>
{
    public PackedTextures()
    {
    }

    static VirtualTexture s_missing = null;
    /// <summary>
    /// Built on first use from Startup.MissingImage. If that returns null, nothing is cached and
    /// the next access tries again.
    /// </summary>
    static private VirtualTexture missing
    {
        get
        {
            if (s_missing == null)
            {
                Sprite missingSprite = Startup.MissingImage();
                if ( missingSprite != null )
                {
                    s_missing = new VirtualTexture("missing", missingSprite.texture);
                }
            }
            return s_missing;
        }
    }


    /// <summary>
    /// Copies every attribute of the current element. MoveToElement then returns the reader to the
    /// element, so callers can still test IsEmptyElement and Read from it.
    /// </summary>
    static Dictionary<string, string> GetAttributes(XmlTextReader reader)
    {
        Dictionary<string, string> result = new Dictionary<string, string>();
        if (reader.HasAttributes)
        {
            while (reader.MoveToNextAttribute())
            {
                result[reader.Name] = reader.Value;
            }
        }
        reader.MoveToElement();
        return result;
    }

    void ImportVirtualTexture( XmlTextReader reader, string sheet )
    {
        Dictionary<string, string> attributes = GetAttributes(reader);
        
        // A non-empty element is consumed up to its end tag; the reader is left on the element's
        // last node, so the caller's Read moves on to the node after it.
        bool isempty = reader.IsEmptyElement;
        if (!isempty)
        {
            reader.Read();
            while (reader.NodeType == XmlNodeType.Whitespace)
            {
                reader.Read();
            }
        }

        // The reader has already moved past the element's content, so skipping a sourceless
        // element keeps the parse in step.
        if ( !attributes.ContainsKey("source"))
        {
            UnityEngine.Debug.Log("No source for texture!");
            return;
        }

        string source = attributes["source"];

        VirtualTexture virtualTexture = new VirtualTexture(attributes, sheet);
        // Add throws ArgumentException on a repeated source, which ends Import.
        Add(source, virtualTexture);
    }

    /// <summary>
    /// Reads the Texture children of one PackedTexture element. Each texture gets the sheet path
    /// basePath + "." + index, so "ui" and 2 give "ui.2". The method returns on the first end tag,
    /// the PackedTexture's own, and leaves the reader there for the caller's Read.
    /// </summary>
    void ImportSheet( XmlTextReader reader, string basePath, int index )
    {
        string thisPath = basePath + "." + index.ToString();

        reader.Read();
        do
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    if (reader.Name == "Texture")
                    {
                        ImportVirtualTexture(reader, thisPath);
                    }
                    else
                    {
                        UnityEngine.Debug.Log("Unexpected node while parsing packed texture xml - " + reader.NodeType.ToString() + " : " + reader.Name);
                    }
                    break;
                case XmlNodeType.EndElement:
                    return;
                case XmlNodeType.Whitespace:
                    break;
                default:
                    UnityEngine.Debug.Log("Sheet: Unexpected xml node - " + reader.NodeType.ToString() + " : " + reader.Name);
                    break;
            }
        } while (reader.Read());
    }

    /// <summary>
    /// Walks the PackedTexture children of the root. The first Read steps off the root's start tag,
    /// and the method returns on the root's end tag.
    /// </summary>
    void ImportSheets( XmlTextReader reader, string basePath )
    {
        reader.Read();
        do
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    if (reader.Name == "PackedTexture")
                    {
                        Dictionary<string, string> attributes = GetAttributes(reader);
                        // Without an index attribute, the sheet path ends in ".-1".
                        int index = -1;
                        if ( attributes.ContainsKey("index") )
                        {
                            index = int.Parse(attributes["index"]);
                        }
                        ImportSheet(reader, basePath, index);
                    }
                    else
                    {
                        UnityEngine.Debug.Log("Unexpected node while parsing packed texture xml - " + reader.NodeType.ToString() + " : " + reader.Name);
                    }
                    break;
                case XmlNodeType.EndElement:
                    return;
                case XmlNodeType.Whitespace:
                    break;
                default:
                    UnityEngine.Debug.Log("Sheets: Unexpected xml node - " + reader.NodeType.ToString() + " : " + reader.Name);
                    break;
            }
        } while (reader.Read());
    }

    public void Import( StringReader xmlFile, string sheetBasePath )
    {
        System.Globalization.CultureInfo originalCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
        // Fixes the culture so int.Parse reads numbers the same everywhere; it is restored at the
        // end, even when the import throws.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

        try
        {
            using (XmlTextReader reader = new XmlTextReader(xmlFile))
            {
                // With no resolver, the reader does not fetch external DTDs or entities.
                reader.XmlResolver = null;
                // MoveToContent skips the declaration and comments to reach the root, so the
                // do-while handles the root before its first Read.
                reader.MoveToContent();
                do
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.Name == "PackedTextures")
                            {
                                ImportSheets(reader, sheetBasePath);
                            }
                            else
                            {
                                UnityEngine.Debug.Log("Unexpected node while parsing packed texture xml - " + reader.NodeType.ToString() + " : " + reader.Name);
                            }
                            break;
                        case XmlNodeType.Whitespace:
                            break;
                        default:
                            UnityEngine.Debug.Log("PackedTextures: Unexpected xml root node - " + reader.NodeType.ToString() + " : " + reader.Name);
                            break;
                    }
                } while (reader.Read());
            }
        }
        finally
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = originalCulture;
        }
    }

    /// <summary>
    /// An unknown path is logged, stored as null so later lookups find the key, and answered with
    /// the placeholder, which may itself be null. Any non-null result is touched, which loads its
    /// sheet.
    /// </summary>
    public VirtualTexture GetVirtualTexture(string texturePath)
    {
        VirtualTexture result;
        if (!TryGetValue(texturePath, out result))
        {
            UnityEngine.Debug.Log("Missing texture " + texturePath);
            this[texturePath] = null;
            result = missing;
        }
        if (result != null)
        {
            result.Touch();
        }
        return result;
    }
}
