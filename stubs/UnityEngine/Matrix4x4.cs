// Stand-in for part of the Unity engine, written for this project: the 4x4 matrix.
// Field mRC is row R, column C; the one-index indexer counts down the columns (row + 4 * column).
using System;
using System.Globalization;

namespace UnityEngine
{
  public struct Matrix4x4 : IEquatable<Matrix4x4>, IFormattable
  {
    public float m00, m10, m20, m30;
    public float m01, m11, m21, m31;
    public float m02, m12, m22, m32;
    public float m03, m13, m23, m33;

    public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
    {
      m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
      m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
      m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
      m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
    }

    public float this[int row, int column]
    {
      get { return this[row + column * 4]; }
      set { this[row + column * 4] = value; }
    }

    public float this[int index]
    {
      get
      {
        switch (index)
        {
          case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
          case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
          case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
          case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
          default: throw new IndexOutOfRangeException("Invalid matrix index!");
        }
      }
      set
      {
        switch (index)
        {
          case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
          case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
          case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
          case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
          default: throw new IndexOutOfRangeException("Invalid matrix index!");
        }
      }
    }

    public static Matrix4x4 zero { get { return new Matrix4x4(); } }

    public static Matrix4x4 identity
    {
      get
      {
        Matrix4x4 m = new Matrix4x4();
        m.m00 = m.m11 = m.m22 = m.m33 = 1;
        return m;
      }
    }

    public Vector4 GetColumn(int index) { return new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]); }
    public Vector4 GetRow(int index) { return new Vector4(this[index, 0], this[index, 1], this[index, 2], this[index, 3]); }

    public Vector3 MultiplyPoint(Vector3 point)
    {
      Vector3 r = MultiplyPoint3x4(point);
      float w = m30 * point.x + m31 * point.y + m32 * point.z + m33;
      w = 1f / w;
      return new Vector3(r.x * w, r.y * w, r.z * w);
    }

    public Vector3 MultiplyPoint3x4(Vector3 point)
    {
      return new Vector3(
        m00 * point.x + m01 * point.y + m02 * point.z + m03,
        m10 * point.x + m11 * point.y + m12 * point.z + m13,
        m20 * point.x + m21 * point.y + m22 * point.z + m23);
    }

    public float determinant
    {
      get
      {
        double[] a = toArray();
        double det = 0;
        for (int c = 0; c < 4; c++)
          det += a[c] * cofactor(a, 0, c);
        return (float)det;
      }
    }

    // The inverse; a matrix that has none gives the zero matrix.
    public Matrix4x4 inverse
    {
      get
      {
        double[] a = toArray();
        double det = 0;
        for (int c = 0; c < 4; c++)
          det += a[c] * cofactor(a, 0, c);
        Matrix4x4 inv = new Matrix4x4();
        if (det == 0)
          return inv;
        for (int r = 0; r < 4; r++)
          for (int c = 0; c < 4; c++)
            inv[c, r] = (float)(cofactor(a, r, c) / det);
        return inv;
      }
    }

    // Row-major copy in doubles: a[r * 4 + c].
    double[] toArray()
    {
      double[] a = new double[16];
      for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
          a[r * 4 + c] = this[r, c];
      return a;
    }

    static double cofactor(double[] a, int row, int col)
    {
      double[] m = new double[9];
      int k = 0;
      for (int r = 0; r < 4; r++)
      {
        if (r == row)
          continue;
        for (int c = 0; c < 4; c++)
        {
          if (c != col)
            m[k++] = a[r * 4 + c];
        }
      }
      double minor = m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6]) + m[2] * (m[3] * m[7] - m[4] * m[6]);
      return ((row + col) % 2 == 0) ? minor : -minor;
    }

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
    {
      Matrix4x4 m = Rotate(q);
      m.m00 *= s.x; m.m10 *= s.x; m.m20 *= s.x;
      m.m01 *= s.y; m.m11 *= s.y; m.m21 *= s.y;
      m.m02 *= s.z; m.m12 *= s.z; m.m22 *= s.z;
      m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
      return m;
    }

    public void SetTRS(Vector3 pos, Quaternion q, Vector3 s)
    {
      this = TRS(pos, q, s);
    }

    public static Matrix4x4 Scale(Vector3 vector)
    {
      Matrix4x4 m = new Matrix4x4();
      m.m00 = vector.x; m.m11 = vector.y; m.m22 = vector.z; m.m33 = 1;
      return m;
    }

    public static Matrix4x4 Translate(Vector3 vector)
    {
      Matrix4x4 m = identity;
      m.m03 = vector.x; m.m13 = vector.y; m.m23 = vector.z;
      return m;
    }

    public static Matrix4x4 Rotate(Quaternion q)
    {
      float x = q.x, y = q.y, z = q.z, w = q.w;
      Matrix4x4 m = new Matrix4x4();
      m.m00 = 1 - 2 * (y * y + z * z); m.m01 = 2 * (x * y - w * z); m.m02 = 2 * (x * z + w * y);
      m.m10 = 2 * (x * y + w * z); m.m11 = 1 - 2 * (x * x + z * z); m.m12 = 2 * (y * z - w * x);
      m.m20 = 2 * (x * z - w * y); m.m21 = 2 * (y * z + w * x); m.m22 = 1 - 2 * (x * x + y * y);
      m.m33 = 1;
      return m;
    }

    public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
    {
      Matrix4x4 m = new Matrix4x4();
      for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
          m[r, c] = lhs[r, 0] * rhs[0, c] + lhs[r, 1] * rhs[1, c] + lhs[r, 2] * rhs[2, c] + lhs[r, 3] * rhs[3, c];
      return m;
    }

    public static Vector4 operator *(Matrix4x4 lhs, Vector4 vector)
    {
      return new Vector4(
        lhs.m00 * vector.x + lhs.m01 * vector.y + lhs.m02 * vector.z + lhs.m03 * vector.w,
        lhs.m10 * vector.x + lhs.m11 * vector.y + lhs.m12 * vector.z + lhs.m13 * vector.w,
        lhs.m20 * vector.x + lhs.m21 * vector.y + lhs.m22 * vector.z + lhs.m23 * vector.w,
        lhs.m30 * vector.x + lhs.m31 * vector.y + lhs.m32 * vector.z + lhs.m33 * vector.w);
    }

    public static bool operator ==(Matrix4x4 lhs, Matrix4x4 rhs)
    {
      return lhs.GetColumn(0) == rhs.GetColumn(0) && lhs.GetColumn(1) == rhs.GetColumn(1)
        && lhs.GetColumn(2) == rhs.GetColumn(2) && lhs.GetColumn(3) == rhs.GetColumn(3);
    }

    public static bool operator !=(Matrix4x4 lhs, Matrix4x4 rhs) { return !(lhs == rhs); }

    public override bool Equals(object other) { return other is Matrix4x4 && Equals((Matrix4x4)other); }

    public bool Equals(Matrix4x4 other)
    {
      return GetColumn(0).Equals(other.GetColumn(0)) && GetColumn(1).Equals(other.GetColumn(1))
        && GetColumn(2).Equals(other.GetColumn(2)) && GetColumn(3).Equals(other.GetColumn(3));
    }

    public override int GetHashCode()
    {
      return GetColumn(0).GetHashCode() ^ (GetColumn(1).GetHashCode() << 2) ^ (GetColumn(2).GetHashCode() >> 2) ^ (GetColumn(3).GetHashCode() >> 1);
    }

    public override string ToString() { return ToString(null, null); }
    public string ToString(string format) { return ToString(format, null); }

    // Four rows, one a line, values separated by tabs.
    public string ToString(string format, IFormatProvider formatProvider)
    {
      if (string.IsNullOrEmpty(format))
        format = "F5";
      if (formatProvider == null)
        formatProvider = CultureInfo.InvariantCulture;
      string s = "";
      for (int r = 0; r < 4; r++)
        s += this[r, 0].ToString(format, formatProvider) + "\t" + this[r, 1].ToString(format, formatProvider) + "\t"
          + this[r, 2].ToString(format, formatProvider) + "\t" + this[r, 3].ToString(format, formatProvider) + "\n";
      return s;
    }
  }
}
