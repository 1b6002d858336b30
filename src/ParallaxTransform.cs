/*
 * Wraps a 4x4 matrix that maps a layer drawn for its home camera and viewport onto the current
 * camera and viewport. A unit square around a reference point is projected through both, and the
 * matrix is the uniform scale and translation that carries the home rectangle onto the current
 * one. Further methods right-multiply translations, rotations, scales or other transforms. As a
 * struct, it is copied on assignment, so callers must store changes back.
 */
using System;
using UnityEngine;

public struct ParallaxTransform {
	private Matrix4x4 m_matrix;

	public ParallaxTransform(bool identity) {
		// false gives the invalid matrix that Valid reports on, rather than identity.
		m_matrix = identity ? Matrix4x4.identity : Transform3D.INVALID.mat();
	}

	public ParallaxTransform(_Camera homeCamera, Rectangle4d homeViewport, _Camera currentCamera, Rectangle4d currentViewport, Vector2 outputSize, Vector3 refPoint) {
		m_matrix = Transform3D.INVALID.mat();
		this.set( homeCamera, homeViewport, currentCamera, currentViewport, outputSize, refPoint );
	}
	
	public void set( _Camera homeCamera, Rectangle4d homeViewport, _Camera currentCamera, Rectangle4d currentViewport, Vector2 outputSize, Vector3 refPoint ) {
		// Both rectangles use half-size 1 in camera space around the same reference point.
		Rectangle4d fromRect = this.getRefRect(homeCamera, homeViewport, outputSize, refPoint, 1f);
		Rectangle4d toRect = this.getRefRect(currentCamera, currentViewport, outputSize, refPoint, 1f);
		
		this.setParallaxTransform(fromRect, toRect);
	}

	public Matrix4x4 mat() {
		return m_matrix;
	}

	private void setParallaxTransform(Rectangle4d fromRect, Rectangle4d toRect) {
		// The scale comes from widths only, and the translation is chosen so that toX equals fromX
		// times ratio plus x. From x 10, width 20 to x 30, width 40 gives ratio 2 and x 10.
		double ratio = toRect.getWidth() / fromRect.getWidth();
		double x = toRect.getX() - fromRect.getX() * ratio;
		double y = toRect.getY() - fromRect.getY() * ratio;
		Vector3 translationVector = new Vector3( (float)x, (float)y, 0f );
		Quaternion rotation = Quaternion.identity;
		Vector3 scale = new Vector3( (float)ratio, (float)ratio, 1f );
		m_matrix = Matrix4x4.identity;
		m_matrix.SetTRS( translationVector, rotation, scale );
	}
	
	private Rectangle4d getRefRect(_Camera camera, Rectangle4d viewport, Vector2 outputSize, Vector3 refPoint, float rectSize) {
		// A NaN reference point yields an invalid rectangle instead of projecting.
		if ( float.IsNaN( refPoint.x ) ) {
			return Rectangle4d.INVALID;
		}
		Vector3 cameraPoint = camera.globalToCamera(refPoint);
		// Corners at x-1,y+1 and x+1,y-1 at the point's depth, projected separately to display
		// coordinates.
		Vector3 p0 = new Vector3( cameraPoint.x-rectSize, cameraPoint.y+rectSize, cameraPoint.z);
		Vector3 p1 = new Vector3( cameraPoint.x+rectSize, cameraPoint.y-rectSize, cameraPoint.z);
		
		p0 = camera.cameraToDisplay( p0, viewport, outputSize );
		p1 = camera.cameraToDisplay( p1, viewport, outputSize );
		
		return new Rectangle4d( p0.x, p0.y, p1.x-p0.x, p1.y-p0.y );
	}

	public void setToTranslation(double x, double y) {
		m_matrix = Matrix4x4.identity;
		m_matrix.m03 = (float)x;
		m_matrix.m13 = (float)y;
	}
	
	public void translate(double x, double y) {
		m_matrix.m03 += (float)x;
		m_matrix.m13 += (float)y;
	}

	public void rotate(double angle) {
		// Converts radians to degrees for a rotation about Z.
		float angleDegrees = (float)(angle * 180 / Math.PI);
		Vector3 translationVector = Vector3.zero;
		Quaternion rotation = Quaternion.Euler( 0, 0, angleDegrees );
		Vector3 scale = new Vector3( 1f,1f,1f );
		Matrix4x4 rotationMatrix = Matrix4x4.identity;
		rotationMatrix.SetTRS( translationVector, rotation, scale );
		// Right-multiplied, so the rotation applies to points before the existing transform.
		m_matrix *= rotationMatrix;
	}
	
	public void concatenate(ParallaxTransform other) {
		m_matrix *= other.m_matrix;
	}
	
	public void scale(float x, float y) {
		Vector3 translationVector = Vector3.zero;
		Quaternion rotation = Quaternion.identity;
		Vector3 scale = new Vector3( x,y,1f );
		Matrix4x4 scaleMatrix = Matrix4x4.identity;
		scaleMatrix.SetTRS( translationVector, rotation, scale );
		m_matrix *= scaleMatrix;
	}

	public bool Valid() {
		// Checks only m00, for NaN or infinity.
		return ! ( float.IsNaN( m_matrix.m00 ) || float.IsInfinity( m_matrix.m00 ) );
	}
}
