/// <summary>
/// Map of strings to longs (the project's deletion log: guid to time).
/// </summary>
public class LongMap : XmlMap<string, long>
{
  static LongMap()
  {
    SetFromStringFunctions(s => s, long.Parse);
  }
}
