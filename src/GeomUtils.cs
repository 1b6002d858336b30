using System;
using UnityEngine;

    public class GeomUtils
    {   
        private GeomUtils()
        {
        }

        /// <summary>
        /// Scales a rectangle's dimensions by {@code scaleX} and {@code scaleY}, while keeping its center in the same place.
        /// </summary>
        public static Rect centerScaleRect(Rect rect, float scaleX, float scaleY)
        {
            // MathUtils.interpolate takes the scale first and blends from the center toward the
            // corner, which moves the corner so the center stays put.
            float centerX = MathUtils.interpolate(scaleX, rect.center.x, rect.x);
            float centerY = MathUtils.interpolate(scaleY, rect.center.y, rect.y);
            float width = rect.width * scaleX;
            float height = rect.height * scaleY;

            // Every component is truncated to an integer, so fractional positions and sizes are
            // lost.
            return new Rect((int)centerX, (int)centerY, (int)width, (int)height);
        }


        /// <summary>
        /// Extracts the translation component of a 4x4 transformation matrix.
        /// </summary>
        /// <param name="matrix"> 4x4 transformation matrix </param>
        /// <returns> translation component </returns>
        public static Vector3 TranslationFromMatrix(Matrix4x4 matrix)
        {
            Vector3 position;
            // The translation is the fourth column of the matrix.
            position.x = matrix.m03;
            position.y = matrix.m13;
            position.z = matrix.m23;
            return position;
        }

        /// <summary>
        /// Extracts the rotation component of a 4x4 transformation matrix.
        /// </summary>
        /// <param name="matrix"> 4x4 transformation matrix </param>
        /// <returns> rotation component </returns>
        public static Quaternion RotationFromMatrix(Matrix4x4 matrix)
        {
            // The third column gives the forward axis and the second gives the up axis;
            // LookRotation builds the rotation from these two.
            Vector3 forward;
            forward.x = matrix.m02;
            forward.y = matrix.m12;
            forward.z = matrix.m22;

            Vector3 upwards;
            upwards.x = matrix.m01;
            upwards.y = matrix.m11;
            upwards.z = matrix.m21;

            return Quaternion.LookRotation(forward, upwards);
        }

        /// <summary>
        /// Extracts the scale component of a 4x4 transformation matrix.
        /// </summary>
        /// <param name="matrix"> 4x4 transformation matrix </param>
        /// <returns> scale component </returns>
        public static Vector3 ScaleFromMatrix(Matrix4x4 matrix)
        {
            Vector3 scale;
            // Each scale factor is the length of one basis column, so a negative scale comes back
            // positive.
            scale.x = new Vector4(matrix.m00, matrix.m10, matrix.m20, matrix.m30).magnitude;
            scale.y = new Vector4(matrix.m01, matrix.m11, matrix.m21, matrix.m31).magnitude;
            scale.z = new Vector4(matrix.m02, matrix.m12, matrix.m22, matrix.m32).magnitude;
            return scale;
        }

        /// <summary>
        /// Sets {@code transform} to the position, rotation and scale represented by {@code matrix}.
        /// </summary>
        /// <param name="transform"> to be updated </param>
        /// <param name="matrix"> source transformation </param>
        public static void SetTransformFromMatrix(Transform transform, Matrix4x4 matrix)
        {
            // Local values are set, so the matrix is read in the parent's space.
            transform.localPosition = TranslationFromMatrix(matrix);
            transform.localRotation = RotationFromMatrix(matrix);
            transform.localScale = ScaleFromMatrix(matrix);
        }

		/// <summary>
		/// The result is a position in the rect's own units, measured from its bottom-left corner,
		/// or from the top edge when flipY is set.
		/// </summary>
		public static Vector2 ScreenToPanelPosition(RectTransform bounds, Vector2 screenLocation, bool flipY)
        {
            //Elements of worldCorners are in the order: bottom left; top left; top right; bottom right. 
            Vector3[] worldCorners = new Vector3[4];
            Vector2[] screenCorners = new Vector2[4];
            bounds.GetWorldCorners(worldCorners);

            for (int i = 0; i < worldCorners.Length; ++i)
            {
				screenCorners[i] = RectTransformUtility.WorldToScreenPoint(
					AutoRenderTexture.GetCamera(AutoRenderTexture.Type.GAME), worldCorners[i]);
				// This second assignment overwrites the camera-based result, so the corners are
				// computed with a null camera.
				screenCorners[i] = RectTransformUtility.WorldToScreenPoint(
					null, worldCorners[i]);
            }

            // screenLocation controls which pixel we want to get. The corners tell you where pixel corresponds
            // of the four corners of OUR rect.
            Vector2 screenDelta = screenLocation - screenCorners[0];

            // The bottom-left corner (index 0) and the top-right corner (index 2) span the rect on
            // screen.
            Vector2 screenRange = screenCorners[2] - screenCorners[0];

            if (flipY)
            {
                // Flipping measures y down from the top edge.
                screenDelta.y = screenRange.y - screenDelta.y;
            }

            // This converts pixels to rect units; for example, a 200-pixel-wide screen span over a
            // 100-wide rect halves x. A zero-size span divides by zero.
            screenDelta.Scale(new Vector2(bounds.rect.width / screenRange.x, bounds.rect.height / screenRange.y));

            return screenDelta;
        }
    }
