/// <summary>
/// Map of strings to strings, e.g. a card's state container guids to state guids.
/// </summary>
public class StringMap : XmlMap<string, string>
{
  static StringMap()
  {
    SetFromStringFunctions(s => s, s => s);
  }
}
