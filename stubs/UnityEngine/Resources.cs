// Stand-in for part of the Unity engine, written for this project: Resources, loading from the
// folder StandIn.ResourcesPath by path without extension. .png gives a Texture2D (or a Sprite over
// it), .wav an AudioClip, text files a TextAsset. Loaded assets are kept by path until unloaded.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
  public sealed class Resources
  {
    private static readonly string[] s_textExtensions = { ".xml", ".txt", ".bytes", ".json", ".csv", ".html", ".htm", ".yaml" };
    private static readonly Dictionary<string, Object> s_cache = new Dictionary<string, Object>();

    internal static void ClearCache()
    {
      s_cache.Clear();
    }

    public static Object Load(string path)
    {
      return Load(path, typeof(Object));
    }

    public static T Load<T>(string path) where T : Object
    {
      return Load(path, typeof(T)) as T;
    }

    public static Object Load(string path, Type systemTypeInstance)
    {
      string dir = Path.GetDirectoryName(path.Replace('\\', '/')) ?? "";
      string name = Path.GetFileName(path);
      foreach (string file in Files(dir, name))
      {
        Object asset = LoadFile(file, systemTypeInstance);
        if (asset != null)
        {
          return asset;
        }
      }
      return null;
    }

    public static ResourceRequest LoadAsync(string path)
    {
      ResourceRequest request = new ResourceRequest();
      // The asset is loaded before the request is returned, whereas Unity loads it in the
      // background over later frames.
      request.m_asset = Load(path);
      return request;
    }

    // Every asset of the type in the folder and the folders under it.
    public static T[] LoadAll<T>(string path) where T : Object
    {
      List<T> found = new List<T>();
      string root = StandIn.ResourcesPath;
      string folder = root == null ? null : Folder(root, path.Replace('\\', '/'));
      if (folder != null)
      {
        string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        foreach (string file in files)
        {
          T asset = LoadFile(file, typeof(T)) as T;
          if (asset != null)
          {
            found.Add(asset);
          }
        }
      }
      return found.ToArray();
    }

    // The asset stops being valid (== null) and is read again when next loaded.
    public static void UnloadAsset(Object assetToUnload)
    {
      if (Object.IsNull(assetToUnload))
      {
        return;
      }
      List<string> keys = new List<string>();
      foreach (KeyValuePair<string, Object> p in s_cache)
      {
        if (ReferenceEquals(p.Value, assetToUnload))
        {
          keys.Add(p.Key);
        }
      }
      foreach (string key in keys)
      {
        s_cache.Remove(key);
      }
      assetToUnload.m_destroyed = true;
    }

    private static IEnumerable<string> Files(string dir, string name)
    {
      string root = StandIn.ResourcesPath;
      if (root == null)
      {
        yield break;
      }
      string folder = Folder(root, dir);
      if (folder == null)
      {
        yield break;
      }
      string[] files = Directory.GetFiles(folder);
      Array.Sort(files, StringComparer.Ordinal);
      foreach (string file in files)
      {
        if (string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
        {
          yield return file;
        }
      }
    }

    // Resources paths do not heed case; the folders here may.
    private static string Folder(string root, string dir)
    {
      string folder = root;
      foreach (string part in dir.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
      {
        string next = Path.Combine(folder, part);
        if (!Directory.Exists(next))
        {
          next = Array.Find(Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0],
            d => string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase));
          if (next == null)
          {
            return null;
          }
        }
        folder = next;
      }
      return Directory.Exists(folder) ? folder : null;
    }

    private static Object LoadFile(string file, Type type)
    {
      string ext = Path.GetExtension(file).ToLowerInvariant();
      Type kind;
      if (ext == ".png")
      {
        // Any .png loads as a Sprite covering the whole texture with a centred pivot, whereas in
        // Unity a Sprite loads only from a texture imported as a sprite.
        kind = type == typeof(Sprite) ? typeof(Sprite) : typeof(Texture2D);
      }
      else if (ext == ".wav")
      {
        kind = typeof(AudioClip);
      }
      else if (Array.IndexOf(s_textExtensions, ext) >= 0)
      {
        kind = typeof(TextAsset);
      }
      else
      {
        // Any other extension gives null here, whereas Unity also loads other asset kinds such as
        // prefabs, materials and other image formats.
        return null;
      }
      if (!type.IsAssignableFrom(kind))
      {
        return null;
      }
      string key = file + "|" + kind.Name;
      Object asset;
      if (s_cache.TryGetValue(key, out asset) && !Object.IsNull(asset))
      {
        return asset;
      }
      string name = Path.GetFileNameWithoutExtension(file);
      byte[] bytes = File.ReadAllBytes(file);
      if (kind == typeof(Sprite))
      {
        Texture2D texture = (Texture2D)LoadFile(file, typeof(Texture2D));
        asset = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
      }
      else if (kind == typeof(Texture2D))
      {
        asset = Texture2D.FromPng(bytes);
      }
      else if (kind == typeof(AudioClip))
      {
        asset = AudioClip.FromWav(bytes);
      }
      else
      {
        asset = new TextAsset(bytes);
      }
      asset.name = name;
      s_cache[key] = asset;
      return asset;
    }
  }

  public class TextAsset : Object
  {
    private readonly byte[] m_bytes;

    public TextAsset(string text)
    {
      m_bytes = System.Text.Encoding.UTF8.GetBytes(text);
    }

    internal TextAsset(byte[] bytes)
    {
      m_bytes = bytes;
    }

    public byte[] bytes
    {
      get { return (byte[])m_bytes.Clone(); }
    }

    // The bytes read as UTF-8, without a byte order mark.
    public string text
    {
      get
      {
        int skip = m_bytes.Length >= 3 && m_bytes[0] == 0xEF && m_bytes[1] == 0xBB && m_bytes[2] == 0xBF ? 3 : 0;
        return System.Text.Encoding.UTF8.GetString(m_bytes, skip, m_bytes.Length - skip);
      }
    }

    public override string ToString()
    {
      return text;
    }
  }
}
