/*
 * Wraps a Unity Matrix4x4 as a mutable value type whose transforms compose by
 * right-multiplication, so an argument's matrix acts on points before the existing one does. A NaN
 * in m00 marks the invalid transform, and copies of the struct share no state.
 */
using UnityEngine;

public struct Transform3D
{
	/// <summary>
	/// Starts as an all-zero matrix; the INVALID getter fills it with NaN on first use.
	/// </summary>
	private static Transform3D _INVALID;

	public Matrix4x4 m_matrix;

	public Transform3D(bool identity)
	{
		m_matrix = identity ? Matrix4x4.identity : INVALID.m_matrix;
	}

	public Transform3D(Matrix4x4 matrix)
	{
		m_matrix = matrix;
	}

	public Transform3D(Transform3D other)
	{
		m_matrix = other.m_matrix;
	}

	/// <summary>
	/// Reads 16 values in row-major order, so matrix[3] lands in row 0, column 3, which holds the x
	/// translation.
	/// </summary>
	public Transform3D(float[] matrix)
	{
		m_matrix = Matrix4x4.identity;
		int k = 0;
		for (int i = 0; i < 4; i++) 
		{
			for (int j = 0; j < 4; j++) {
				m_matrix[i, j] = matrix [k];
				k++;
			}
		}
	}

	public static Transform3D INVALID
	{
		get
		{
			// set the members all to nan so that computations based on this are invalid.
		    if (!float.IsNaN(_INVALID.m_matrix.m00)) 
		    {
				_INVALID.m_matrix = Matrix4x4.identity;
				for (int i = 0; i < 4; i++) 
				{
					for (int j = 0; j < 4; j++) {
						_INVALID.m_matrix [i,j] = float.NaN;
					}
				}
		    }
		    return _INVALID;
		}
	}

	public bool Invalid()
	{
		return float.IsNaN (m_matrix.m00);
	}

	public bool Valid()
	{
		return !Invalid ();
	}

	public Matrix4x4 mat()
	{
		return m_matrix;
	}

	/// <summary>
	/// Scaling on the right multiplies only the first three columns by the scalar, so the
	/// translation column stays as it was.
	/// </summary>
	public void mul(double scalar)
	{
		m_matrix *= Matrix4x4.Scale (new Vector3 ((float)scalar, (float)scalar, (float)scalar));
	}

	public void mul(Transform3D other)
	{
		m_matrix *= other.m_matrix;
	}

	public void mul(Transform3D a, Transform3D b)
	{
		m_matrix = a.m_matrix * b.m_matrix;
	}

	public void setTranslation(Vector3 trans)
	{
		m_matrix [0, 3] = trans.x;
		m_matrix [1, 3] = trans.y;
		m_matrix [2, 3] = trans.z;
	}

	public double determinant()
	{
		return m_matrix.determinant;
	}

	public void transform(Vector3 point, out Vector3 pointOut)
	{
		pointOut = m_matrix.MultiplyPoint (point);
	}

	public void transform(ref Vector3 point)
	{
		point = m_matrix.MultiplyPoint (point);
	}

	public void invert()
	{
		m_matrix = m_matrix.inverse;
	}


	public void invert(Transform3D other)
	{
		m_matrix = other.m_matrix.inverse;
	}

	/// <summary>
	/// The scale along each axis: the lengths of the matrix's first three columns.
	/// </summary>
	public void getScale(out Vector3 scale)
	{
		scale = new Vector3(new Vector3(m_matrix[0, 0], m_matrix[1, 0], m_matrix[2, 0]).magnitude,
			new Vector3(m_matrix[0, 1], m_matrix[1, 1], m_matrix[2, 1]).magnitude,
			new Vector3(m_matrix[0, 2], m_matrix[1, 2], m_matrix[2, 2]).magnitude);
	}

	/// <summary>
	/// Returns the largest axis scale; columns of length 2, 3 and 1 give 3.
	/// </summary>
	public double getScale()
	{
		Vector3 scale;
		getScale (out scale);
		return Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
	}
}
