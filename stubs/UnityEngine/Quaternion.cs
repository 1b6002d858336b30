// Stand-in for part of the Unity engine, written for this project: the rotation quaternion.
// Euler angles are in degrees and apply Z, then X, then Y, as the engine's do.
using System;
using System.Globalization;

namespace UnityEngine
{
  public struct Quaternion : IEquatable<Quaternion>, IFormattable
  {
    public const float kEpsilon = 1e-6f;

    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
      this.x = x;
      this.y = y;
      this.z = z;
      this.w = w;
    }

    public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
      axis = axis.normalized;
      double half = angle * Mathf.Deg2Rad * 0.5;
      float s = (float)Math.Sin(half);
      return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
    }

    public static Quaternion Euler(float x, float y, float z)
    {
      return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    }

    public static Quaternion Euler(Vector3 euler) { return Euler(euler.x, euler.y, euler.z); }

    public Vector3 eulerAngles
    {
      get
      {
        // Rows of the rotation matrix R = Ry * Rx * Rz.
        float m02 = 2 * (x * z + w * y), m12 = 2 * (y * z - w * x), m22 = 1 - 2 * (x * x + y * y);
        float m10 = 2 * (x * y + w * z), m11 = 1 - 2 * (x * x + z * z);
        float m00 = 1 - 2 * (y * y + z * z), m20 = 2 * (x * z - w * y);
        double ax, ay, az;
        float sx = -m12;
        if (sx >= 0.99999f || sx <= -0.99999f)
        {
          ax = Math.Sign(sx) * Math.PI / 2;
          ay = Math.Atan2(-m20, m00);
          az = 0;
        }
        else
        {
          ax = Math.Asin(sx);
          ay = Math.Atan2(m02, m22);
          az = Math.Atan2(m10, m11);
        }
        return new Vector3(wrapDegrees(ax), wrapDegrees(ay), wrapDegrees(az));
      }
      set { this = Euler(value); }
    }

    static float wrapDegrees(double radians)
    {
      float d = (float)(radians * 180.0 / Math.PI) % 360f;
      return d < 0 ? d + 360f : d;
    }

    public static Quaternion LookRotation(Vector3 forward)
    {
      return LookRotation(forward, Vector3.up);
    }

    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
      // A zero forward vector gives identity silently in this stub, whereas Unity returns identity
      // and also logs "Look rotation viewing vector is zero".
      if (forward.sqrMagnitude < Vector3.kEpsilon * Vector3.kEpsilon)
        return identity;
      Vector3 zAxis = forward.normalized;
      Vector3 xAxis = Vector3.Cross(upwards, zAxis);
      if (xAxis.sqrMagnitude < Vector3.kEpsilon * Vector3.kEpsilon)
      {
        // up is parallel to forward: turn from forward the shortest way instead.
        return FromToRotation(Vector3.forward, zAxis);
      }
      xAxis.Normalize();
      Vector3 yAxis = Vector3.Cross(zAxis, xAxis);
      return fromBasis(xAxis, yAxis, zAxis);
    }

    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
      Vector3 a = fromDirection.normalized, b = toDirection.normalized;
      float d = Vector3.Dot(a, b);
      if (d < -1 + kEpsilon)
      {
        Vector3 axis = Vector3.Cross(Vector3.right, a);
        if (axis.sqrMagnitude < Vector3.kEpsilon)
          axis = Vector3.Cross(Vector3.up, a);
        return AngleAxis(180, axis);
      }
      Vector3 c = Vector3.Cross(a, b);
      return new Quaternion(c.x, c.y, c.z, 1 + d).normalized;
    }

    // The rotation whose matrix has the columns x, y, z.
    static Quaternion fromBasis(Vector3 c0, Vector3 c1, Vector3 c2)
    {
      float m00 = c0.x, m10 = c0.y, m20 = c0.z;
      float m01 = c1.x, m11 = c1.y, m21 = c1.z;
      float m02 = c2.x, m12 = c2.y, m22 = c2.z;
      float trace = m00 + m11 + m22;
      Quaternion q;
      if (trace > 0)
      {
        float s = (float)Math.Sqrt(trace + 1) * 2;
        q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
      }
      else if (m00 > m11 && m00 > m22)
      {
        float s = (float)Math.Sqrt(1 + m00 - m11 - m22) * 2;
        q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
      }
      else if (m11 > m22)
      {
        float s = (float)Math.Sqrt(1 + m11 - m00 - m22) * 2;
        q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
      }
      else
      {
        float s = (float)Math.Sqrt(1 + m22 - m00 - m11) * 2;
        q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
      }
      return q.normalized;
    }

    public Quaternion normalized
    {
      get
      {
        float m = (float)Math.Sqrt(Dot(this, this));
        return m < Mathf.Epsilon ? identity : new Quaternion(x / m, y / m, z / m, w / m);
      }
    }

    public static Quaternion Inverse(Quaternion rotation)
    {
      float n = Dot(rotation, rotation);
      if (n < Mathf.Epsilon)
        return rotation;
      return new Quaternion(-rotation.x / n, -rotation.y / n, -rotation.z / n, rotation.w / n);
    }

    public static float Dot(Quaternion a, Quaternion b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

    public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
    {
      return new Quaternion(
        lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
        lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
        lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
        lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
    }

    public static Vector3 operator *(Quaternion rotation, Vector3 point)
    {
      // v' = v + 2w(q x v) + 2 q x (q x v)
      Vector3 q = new Vector3(rotation.x, rotation.y, rotation.z);
      Vector3 t = Vector3.Cross(q, point) * 2;
      return point + t * rotation.w + Vector3.Cross(q, t);
    }

    public static bool operator ==(Quaternion lhs, Quaternion rhs) { return Dot(lhs, rhs) > 1 - kEpsilon; }
    public static bool operator !=(Quaternion lhs, Quaternion rhs) { return !(lhs == rhs); }

    public override bool Equals(object other) { return other is Quaternion && Equals((Quaternion)other); }
    public bool Equals(Quaternion other) { return x == other.x && y == other.y && z == other.z && w == other.w; }
    public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }

    public override string ToString() { return ToString(null, null); }
    public string ToString(string format) { return ToString(format, null); }

    public string ToString(string format, IFormatProvider formatProvider)
    {
      if (string.IsNullOrEmpty(format))
        format = "F5";
      if (formatProvider == null)
        formatProvider = CultureInfo.InvariantCulture;
      return "(" + x.ToString(format, formatProvider) + ", " + y.ToString(format, formatProvider) + ", "
        + z.ToString(format, formatProvider) + ", " + w.ToString(format, formatProvider) + ")";
    }
  }
}
