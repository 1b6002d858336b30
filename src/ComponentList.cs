using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Reads the child elements of a list field, e.g. &lt;cards&gt;&lt;Card .../&gt;&lt;/cards&gt;, one
/// component each, and leaves the reader on the field's end tag (or on the field itself when it is
/// self-closing). Text, whitespace and comments between the children are passed over. A child that
/// fails to import is left out of the list.
/// </summary>
public static class ComponentList<T> where T : _Component, new()
{
  public static List<T> Import(XmlTextReader reader)
  {
    return Import(reader, null);
  }

  /// <summary>
  /// Without a factory each child is built as a T and imports itself; a factory builds and imports
  /// the child itself and returns null when it cannot.
  /// </summary>
  public static List<T> Import(XmlTextReader reader, Func<XmlTextReader, T> factory)
  {
    List<T> result = new List<T>();
    if (reader.IsEmptyElement)
    {
      return result;
    }

    int fieldDepth = reader.Depth;
    while (reader.Read())
    {
      switch (reader.NodeType)
      {
        case XmlNodeType.Element:
          T component;
          if (factory != null)
          {
            component = factory(reader);
          }
          else
          {
            component = new T();
            if (!component.Import(reader))
            {
              component = null;
            }
          }
          if (component != null)
          {
            result.Add(component);
          }
          break;

        case XmlNodeType.EndElement:
          if (reader.Depth == fieldDepth)
          {
            return result;
          }
          break;

        default:
          break;
      }
    }
    UnityEngine.Debug.Log("Unexpectedly ran out of data importing a list of " + typeof(T));
    return result;
  }
}
