using UnityEngine;

/// <summary>
/// Reads a Rect attribute written as "x,y,width,height", e.g. "0,0,0.5,0.5".
/// </summary>
public static class XMLRect
{
  public static Rect FromString(string str)
  {
    float[] values = StringArrayTo<float>.Convert(str.Split(','), float.Parse);
    return new Rect(values[0], values[1], values[2], values[3]);
  }
}
