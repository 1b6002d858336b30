using System.Xml;

/// <summary>
/// ComponentList read into an array.
/// </summary>
public static class ComponentArray<T> where T : _Component, new()
{
  public static T[] Import(XmlTextReader reader)
  {
    return ComponentList<T>.Import(reader).ToArray();
  }
}
