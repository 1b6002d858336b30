using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// A map read from &lt;entry key="..." value="..."/&gt; children, as CardSaveData writes its
/// StringMap. The element may have any name (the component type is "generic"). Keys and values are
/// read with the functions set for each K,V pair.
/// </summary>
public class XmlMap<K, V> : _Component
{
  public const string ELEMENT_ENTRY = "entry";
  public const string ATTR_KEY = "key";
  public const string ATTR_VALUE = "value";

  private static Func<string, K> s_keyFromString;
  private static Func<string, V> s_valueFromString;

  private Dictionary<K, V> m_dictionary = new Dictionary<K, V>();

  public XmlMap()
  {
  }

  public static void SetFromStringFunctions(Func<string, K> keyFromString, Func<string, V> valueFromString)
  {
    s_keyFromString = keyFromString;
    s_valueFromString = valueFromString;
  }

  public override string Type()
  {
    return "generic";
  }

  public override bool _Import(XmlTextReader reader)
  {
    if (base._Import(reader))
    {
      return true;
    }
    if (reader.NodeType != XmlNodeType.Element || reader.Name != ELEMENT_ENTRY)
    {
      return false;
    }
    // A repeated key keeps its last value.
    m_dictionary[s_keyFromString(reader.GetAttribute(ATTR_KEY))] = s_valueFromString(reader.GetAttribute(ATTR_VALUE));
    return true;
  }

  public Dictionary<K, V> getDictionary()
  {
    return m_dictionary;
  }
}
