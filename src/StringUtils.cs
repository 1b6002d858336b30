using System.Collections.Generic;

public static class StringUtils
{
  /// <summary>
  /// Joins the strings with the delimiter between them: ("a","b") with "," gives "a,b".
  /// </summary>
  public static string toDelimitedList(IEnumerable<string> strings, string delimiter)
  {
    return string.Join(delimiter, strings);
  }
}
