// Stand-in for part of the Unity engine, written for this project: the 3D vector.
using System;
using System.Globalization;

namespace UnityEngine
{
  public struct Vector3 : IEquatable<Vector3>, IFormattable
  {
    public const float kEpsilon = 1e-5f;

    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
      this.x = x;
      this.y = y;
      this.z = z;
    }

    public Vector3(float x, float y)
    {
      this.x = x;
      this.y = y;
      z = 0;
    }

    public float this[int index]
    {
      get
      {
        switch (index)
        {
          case 0: return x;
          case 1: return y;
          case 2: return z;
          default: throw new IndexOutOfRangeException("Invalid Vector3 index!");
        }
      }
      set
      {
        switch (index)
        {
          case 0: x = value; break;
          case 1: y = value; break;
          case 2: z = value; break;
          default: throw new IndexOutOfRangeException("Invalid Vector3 index!");
        }
      }
    }

    public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
    public static Vector3 one { get { return new Vector3(1, 1, 1); } }
    public static Vector3 up { get { return new Vector3(0, 1, 0); } }
    public static Vector3 down { get { return new Vector3(0, -1, 0); } }
    public static Vector3 left { get { return new Vector3(-1, 0, 0); } }
    public static Vector3 right { get { return new Vector3(1, 0, 0); } }
    public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
    public static Vector3 back { get { return new Vector3(0, 0, -1); } }

    public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
    public float sqrMagnitude { get { return x * x + y * y + z * z; } }

    public Vector3 normalized
    {
      get
      {
        Vector3 v = this;
        v.Normalize();
        return v;
      }
    }

    public void Normalize()
    {
      float m = magnitude;
      if (m > kEpsilon)
      {
        x /= m;
        y /= m;
        z /= m;
      }
      else
      {
        x = 0;
        y = 0;
        z = 0;
      }
    }

    public void Scale(Vector3 scale)
    {
      x *= scale.x;
      y *= scale.y;
      z *= scale.z;
    }

    public static Vector3 Normalize(Vector3 v) { return v.normalized; }
    public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
    public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

    public static Vector3 Cross(Vector3 a, Vector3 b)
    {
      return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

    public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
    {
      return LerpUnclamped(a, b, Mathf.Clamp01(t));
    }

    public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t)
    {
      return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
    public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    public static Vector3 operator *(float d, Vector3 a) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

    // Like the engine: vectors closer than kEpsilon count as equal.
    public static bool operator ==(Vector3 lhs, Vector3 rhs) { return (lhs - rhs).sqrMagnitude < kEpsilon * kEpsilon; }
    public static bool operator !=(Vector3 lhs, Vector3 rhs) { return !(lhs == rhs); }

    public override bool Equals(object other) { return other is Vector3 && Equals((Vector3)other); }
    public bool Equals(Vector3 other) { return x == other.x && y == other.y && z == other.z; }
    public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }

    public override string ToString() { return ToString(null, null); }
    public string ToString(string format) { return ToString(format, null); }

    public string ToString(string format, IFormatProvider formatProvider)
    {
      if (string.IsNullOrEmpty(format))
        format = "F2";
      if (formatProvider == null)
        formatProvider = CultureInfo.InvariantCulture;
      return "(" + x.ToString(format, formatProvider) + ", " + y.ToString(format, formatProvider) + ", "
        + z.ToString(format, formatProvider) + ")";
    }
  }
}
