using UnityEngine;

/// <summary>
/// Reads a Vector3 attribute written as "x,y,z", e.g. "0,1.5,-2".
/// </summary>
public static class XMLVector3
{
  public static Vector3 FromString(string str)
  {
    float[] values = StringArrayTo<float>.Convert(str.Split(','), float.Parse);
    return new Vector3(values[0], values[1], values[2]);
  }
}
