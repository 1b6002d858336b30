// Stand-in for part of the Unity engine, written for this project: shaders (by name) and
// materials, which keep the properties set on them.
using System.Collections.Generic;

namespace UnityEngine
{
  public class Shader : Object
  {
    private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
    private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

    // One id per property name, stable for the run.
    public static int PropertyToID(string name)
    {
      int id;
      if (!s_ids.TryGetValue(name, out id))
      {
        id = s_ids.Count + 1;
        s_ids[name] = id;
      }
      return id;
    }

    /// <summary>
    /// This never gives null: an unknown name makes a new, empty Shader under that name, whereas
    /// Unity's Shader.Find returns null for a shader it cannot find.
    /// </summary>
    public static Shader Find(string name)
    {
      Shader shader;
      if (!s_shaders.TryGetValue(name, out shader) || Object.IsNull(shader))
      {
        shader = new Shader();
        shader.name = name;
        s_shaders[name] = shader;
      }
      return shader;
    }
  }

  public class Material : Object
  {
    private readonly Dictionary<int, object> m_properties = new Dictionary<int, object>();

    public Material(Shader shader)
    {
      this.shader = shader;
      name = shader == null ? "" : shader.name;
    }

    public Material(Material source)
    {
      shader = source.shader;
      name = source.name;
      renderQueue = source.renderQueue;
      m_properties = new Dictionary<int, object>(source.m_properties);
    }

    public Shader shader { get; set; }

    public int renderQueue { get; set; } = -1;

    public Color color
    {
      get { return HasProperty("_Color") ? GetColor("_Color") : Color.white; }
      set { SetColor("_Color", value); }
    }

    public Texture mainTexture
    {
      get { return GetTexture("_MainTex"); }
      set { SetTexture("_MainTex", value); }
    }

    /// <summary>
    /// This is true only for properties already set on this material, unlike Unity, where
    /// HasProperty reports what the shader declares; so color gives white until _Color is set.
    /// </summary>
    public bool HasProperty(int nameID)
    {
      return m_properties.ContainsKey(nameID);
    }

    public bool HasProperty(string name)
    {
      return HasProperty(Shader.PropertyToID(name));
    }

    private T Get<T>(int nameID)
    {
      object value;
      return m_properties.TryGetValue(nameID, out value) && value is T ? (T)value : default(T);
    }

    public void SetColor(int nameID, Color value) { m_properties[nameID] = value; }
    public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
    public Color GetColor(int nameID) { return Get<Color>(nameID); }
    public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }

    public void SetTexture(int nameID, Texture value) { m_properties[nameID] = value; }
    public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
    public Texture GetTexture(int nameID) { return Get<Texture>(nameID); }
    public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }

    public void SetFloat(int nameID, float value) { m_properties[nameID] = value; }
    public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
    public float GetFloat(int nameID) { return Get<float>(nameID); }
    public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }

    public void SetInt(int nameID, int value) { SetFloat(nameID, value); }
    public void SetInt(string name, int value) { SetFloat(name, value); }
    public int GetInt(int nameID) { return (int)GetFloat(nameID); }
    public int GetInt(string name) { return (int)GetFloat(name); }
  }
}
