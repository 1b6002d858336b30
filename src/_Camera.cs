/*
 * Represents a camera by a cumulative transform from camera space to global space. Points are
 * mapped from global to camera space through the inverse, then to projected coordinates by
 * dividing by depth, then to display coordinates through a viewport rectangle. The camera looks
 * down its own negative z axis. An invalid camera keeps a NaN matrix, but getCumulativeTransform
 * returns identity in its place, so transform-based mappings on an invalid camera behave as if the
 * camera sat at the origin.
 */
using System;
using UnityEngine;

public struct _Camera
{
	private static _Camera _INVALID = new _Camera(false);
	private static _Camera _IDENTITY = new _Camera(true);

	/// <summary>
	/// Static and shared by every camera, in radians; π/4 makes its tangent 1.
	/// </summary>
	public static float m_FOV = (float)(Math.PI/4d);

	public static Vector3 DEFAULT_LOOK_VECTOR = new Vector3(0, 0, -1f);
	public static Vector3 DEFAULT_UP_VECTOR = new Vector3(0, 1, 0f);

	private Transform3D m_cumulativeTransform;

	public _Camera(bool valid)
	{
		m_cumulativeTransform.m_matrix = valid ? Matrix4x4.identity : Transform3D.INVALID.m_matrix;
	}

	public _Camera(Transform3D transform)
	{
		m_cumulativeTransform = transform;
		// Only a valid transform is checked, so a NaN matrix is accepted; an exactly zero
		// determinant throws, because globalToCamera needs the inverse.
		if (m_cumulativeTransform.Valid() && m_cumulativeTransform.determinant() == 0)
		{
			throw new System.ArgumentException("Singular transform: " + transform);
		}
	}

	public static _Camera INVALID
	{
		get
		{
			return _INVALID;
		}
	}

	public static _Camera IDENTITY
	{
		get
		{
			return _IDENTITY;
		}
	}

	public bool Invalid()
	{
		return m_cumulativeTransform.Invalid();
	}

	public bool Valid()
	{
		return m_cumulativeTransform.Valid();
	}

	public Vector3 getGlobalPosition()
	{
		Vector3 result = Vector3.zero;
		getCumulativeTransform().transform(ref result);
		return result;
	}

	public double getGlobalScale()
	{
		return getCumulativeTransform().getScale();
	}

	/// <summary>
	/// Maps the point one unit ahead in camera space and subtracts the position, which leaves the
	/// look direction; normalising then removes any scale.
	/// </summary>
	public Vector3 getGlobalViewVector()
	{
		Vector3 result = DEFAULT_LOOK_VECTOR;
		getCumulativeTransform().transform(ref result);
		result -= getGlobalPosition();
		result.Normalize();

		return result;
	}

	public double getFOV()
	{
		return m_FOV;
	}

	public Vector3 fromCameraCoords(Vector3 point)
	{
		Vector3 result = point;
		getCumulativeTransform().transform(ref result);
		return result;
	}

	public Vector3 globalToCamera(Vector3 point)
	{
		var invTransform = getInverseTransform();
		var result = point;
		invTransform.transform(ref result);
		return result;
	}

	public Vector3 cameraToProjected(Vector3 point)
	{
		float invTanFOV = 1 / Mathf.Tan((float)getFOV());
		float cameraScale = -point.z;
		Vector3 projPoint = new Vector3(float.NaN, float.NaN, float.NaN);
		// A point at or behind the camera plane, with z of zero or more, gets an all-NaN result.
		if (cameraScale <= 0)
		{
			return projPoint;
		}

		// With the default FOV, (2, 1, -4) has depth 4 and scale 1/4, so it projects to (0.5,
		// 0.25, 4).
		float scale = invTanFOV / Mathf.Abs(cameraScale);
		projPoint.x = point.x * scale;
		projPoint.y = point.y * scale;
		projPoint.z = cameraScale;

		return projPoint;
	}

	public Vector3 projectedToDisplay(Vector3 source, Rectangle4d viewPort, Vector2 viewportDisplaySize, Vector3 result)
	{
		double unityX = MathUtils.rangeFraction(source.x, viewPort.getX(), viewPort.getX() + viewPort.getWidth());
		// Y is negated, the same flip getProjectedBounds applies, so the viewport is expressed in
		// that flipped y.
		double unityY = MathUtils.rangeFraction(-source.y, viewPort.getY(), viewPort.getY() + viewPort.getHeight());
		result.x = (float)MathUtils.interpolate(unityX, 0.0, viewportDisplaySize.x);
		result.y = (float)MathUtils.interpolate(unityY, 0.0, viewportDisplaySize.y);
		// Only x and y are set, so z keeps the value passed in; globalToDisplay and
		// cameraToDisplay pass the projected point, which leaves the depth in z.
		return result;
	}

	public Vector3 globalToDisplay(Vector3 point, Rectangle4d viewPort, Vector2 viewportDisplaySize)
	{
		// convert to camera coords
		Vector3 cameraSpacePt = globalToCamera(point);

		// convert to projection coords
		Vector3 projCoords = cameraToProjected(cameraSpacePt);

		// convert to display coords
		return projectedToDisplay(projCoords, viewPort, viewportDisplaySize, projCoords);
	}

	public Vector3 globalToProjected(Vector3 point)
	{
		// convert to camera coords
		Vector3 cameraSpacePt = globalToCamera(point);

		// convert to projection coords
		return cameraToProjected(cameraSpacePt);
	}

	public Vector3 cameraToDisplay(Vector3 point, Rectangle4d viewPort, Vector2 viewportDisplaySize)
	{
		// convert to projection coords
		Vector3 projCoords = cameraToProjected(point);

		// convert to display coords
		return projectedToDisplay(projCoords, viewPort, viewportDisplaySize, projCoords);
	}

	/// <summary>
	/// Takes points in camera space; with no points the infinite start values remain, giving
	/// negative infinite width and height.
	/// </summary>
	public Rectangle4d getProjectedBounds(System.Collections.Generic.IEnumerable<Vector3> points)
	{
		float xMin = float.PositiveInfinity;
		float yMin = float.PositiveInfinity;
		float xMax = float.NegativeInfinity;
		float yMax = float.NegativeInfinity;

		foreach (Vector3 camera in points)
		{
			// convert to projection coords
			Vector3 projection = cameraToProjected(camera);
			xMin = Mathf.Min(xMin, projection.x);
			xMax = Mathf.Max(xMax, projection.x);
			yMin = Mathf.Min(yMin, -projection.y);
			yMax = Mathf.Max(yMax, -projection.y);
		}

		return new Rectangle4d(xMin, yMin, xMax - xMin, yMax - yMin);
	}

	public _Camera createOffsetCamera(Vector3 offset, bool local)
	{
		Transform3D translationMatrix = new Transform3D(true);
		translationMatrix.setTranslation(offset);

		Transform3D newTransform = new Transform3D(true);
		// A local offset is applied before the camera transform, so it moves along the camera's
		// own axes, with (0, 0, -1) pointing along the look direction; otherwise the offset is
		// added in global space after the transform.
		if (local)
		{
			newTransform.mul(getCumulativeTransform(), translationMatrix);
		}
		else
		{
			newTransform.mul(translationMatrix, getCumulativeTransform());
		}

		return new _Camera(newTransform);
	}

	public Transform3D getCumulativeTransform()
	{
		if (m_cumulativeTransform.Valid())
		{
			return m_cumulativeTransform;
		}
		return new Transform3D(true);
	}

	public Transform3D getInverseTransform()
	{
		Transform3D copy = new Transform3D(getCumulativeTransform());
		copy.invert();

		return copy;
	}

	public override string ToString()
	{
		return GetType().ToString();
	}

	private void setCumulativeTransform(Transform3D cumulativeTransform)
	{
		m_cumulativeTransform = cumulativeTransform;
	}
}
