using System;

/// <summary>
/// Converts each string of an array, e.g. the pieces of a split attribute.
/// </summary>
public static class StringArrayTo<T>
{
  public static T[] Convert(string[] strings, Func<string, T> fromString)
  {
    T[] result = new T[strings.Length];
    for (int i = 0; i < strings.Length; i++)
    {
      result[i] = fromString(strings[i]);
    }
    return result;
  }
}
