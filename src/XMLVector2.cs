using UnityEngine;

/// <summary>
/// Reads a Vector2 attribute written as "x,y", e.g. "0.5,0.25".
/// </summary>
public static class XMLVector2
{
  public static Vector2 FromString(string str)
  {
    float[] values = StringArrayTo<float>.Convert(str.Split(','), float.Parse);
    return new Vector2(values[0], values[1]);
  }
}
