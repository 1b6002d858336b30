using UnityEngine;

/// <summary>
/// Per-axis access to a Vector3 by GeometricAxis.
/// </summary>
public static class VectorExtensions
{
  public static double getComponent(this Vector3 v, GeometricAxis axis)
  {
    switch (axis)
    {
      case GeometricAxis.X:
        return v.x;
      case GeometricAxis.Y:
        return v.y;
      case GeometricAxis.Z:
        return v.z;
      default:
        throw new System.ArgumentException("No component for axis " + axis);
    }
  }
}
