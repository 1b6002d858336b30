/// <summary>
/// Map keyed by enum member names, kept as strings (a location's filename formats).
/// </summary>
public class EnumMap : XmlMap<string, string>
{
  static EnumMap()
  {
    SetFromStringFunctions(s => s, s => s);
  }
}
