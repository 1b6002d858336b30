/*
 * Generates a flame as a triangle mesh that follows one keyframed motion path. The constructor
 * measures the path, derives a spark lifetime from it and scatters randomly sized SparkParticles
 * over the timeline. Each GetGraphics call recomputes 40 cross-section widths and offsets from the
 * living sparks and cuts the slices into runs of positive width. It outlines each run along the
 * path with getShape, triangulates it and loads the result into the one Mesh the Flame owns.
 * getEnergy shapes spawning and cutoff so the flame grows over the first 0.2 of progress and dies
 * down after 0.8.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Flame {
	public const float MAX_SPAWN_RATE = 0.3f;
	public const float MAX_FLAME_WIDTH = 0.15f;
	public const float MAX_FLAME_WIDTH_FRACTION = 0.3f;
	public const float MAX_SPARK_SIZE = 0.07f;
	public const float SPARK_VELOCITY = 2.2f;

	private static InterpolationFunction FLAME_SHAPE_INTERP = new _InterpolationFunction();

	private MotionKeyframes m_motionKeyframes;
	private Vector2 m_canvasSize;

	/// <summary>
	/// Holds one entry per slice, and slice i sits at path fraction i/39. Both arrays are zeroed
	/// and refilled on every GetGraphics call.
	/// </summary>
	private float[] m_crossSectionWidths;
	private float[] m_crossSectionOffsets;
	private List<SparkParticle> m_sparkParticles;
	private Color m_color;
	/// <summary>
	/// Spark lifetime as a fraction of the animation, equal to pathLength / SPARK_VELOCITY; for
	/// example, a path of length 1.1 gives 0.5.
	/// </summary>
	private float m_maxSparkLifetime;
	private Mesh m_mesh;

	public Flame(MotionKeyframes frames, Vector2 canvasSize, int randomSeed, Color color) {
		m_motionKeyframes = frames;
		m_canvasSize = canvasSize;

		int numCrossSectionSlices = 40;
		m_crossSectionWidths = new float[numCrossSectionSlices];
		m_crossSectionOffsets = new float[numCrossSectionSlices];
		m_sparkParticles = new List<SparkParticle>();

		m_color = color;

		double pathLength = getPathLength(frames);
		m_maxSparkLifetime = (float) (pathLength / SPARK_VELOCITY);
		generateParticles(m_sparkParticles);

		// This 12-point mesh only gives m_mesh content until the first GetGraphics call, which
		// clears and replaces it. Its UVs are the same points divided by 150.
		Vector2[] points = {
			new Vector2(   0f,   0f),
			new Vector2(   0f,  50f),
			new Vector2(  50f,  50f),
			new Vector2(  50f, 100f),
			new Vector2(   0f, 100f),
			new Vector2(   0f, 150f),
			new Vector2( 150f, 150f),
			new Vector2( 150f, 100f),
			new Vector2( 100f, 100f),
			new Vector2( 100f,  50f),
			new Vector2( 150f,  50f),
			new Vector2( 150f,   0f)
		};

		// Calculate uv points.
		Vector2[] uvpoints = {
			new Vector2(  0f,   0f) / 150f,
			new Vector2(  0f,  50f) / 150f,
			new Vector2( 50f,  50f) / 150f,
			new Vector2( 50f, 100f) / 150f,
			new Vector2(  0f, 100f) / 150f,
			new Vector2(  0f, 150f) / 150f,
			new Vector2(150f, 150f) / 150f,
			new Vector2(150f, 100f) / 150f,
			new Vector2(100f, 100f) / 150f,
			new Vector2(100f,  50f) / 150f,
			new Vector2(150f,  50f) / 150f,
			new Vector2(150f,   0f) / 150f
		};

		List<int> trianglesList = Triangulator.Triangulate(points);

		Vector3[] vertices3D = new Vector3[points.Length];
		for (int i = 0; i < vertices3D.Length; ++i)  {
			vertices3D[i] = new Vector3(points[i].x, points[i].y, 0.0f);
		}

		m_mesh = new Mesh();
		m_mesh.name = "FlameMesh";
		m_mesh.vertices = vertices3D;
		m_mesh.triangles = trianglesList.ToArray();
		m_mesh.uv = uvpoints;
		m_mesh.RecalculateNormals();
		m_mesh.RecalculateBounds();
	}

	public void GetGraphics(List<ActiveGraphicImage> images, float elapsedFraction, bool doScale, GridCoords gridCoords,
			Matrix4x4 mat) {
		ActiveGraphicImage img = ActiveGraphicImage.Get();
		img.m_sprite = null;
		img.m_name = "Flame";
		img.m_aspect = 1.0f;

		if (mat.m23 != 0) {
			Debug.Log("oops!");
		}

		img.m_matrix = mat;
		img.m_alpha = 1f;

		// The current energy also serves as a cutoff on spark path position, so sparks beyond it
		// add no width while the flame fades in or out.
		computeWidthsAndOffsets(m_crossSectionWidths, m_crossSectionOffsets, elapsedFraction, getEnergy(elapsedFraction));

		List<Vector2> points = new List<Vector2>();
		List<Vector3> vertices3D = new List<Vector3>();
		List<int> trianglesList = new List<int>();

		int offset = 0;

		int currentPolygonStart = -1;
		int previousPolygonEnd = -1;
		// A run is a stretch of consecutive slices with positive width. The last slice never
		// counts as inside a run, so the final iteration closes any run still open.
		for (int i = 0; i < m_crossSectionWidths.Length; ++i) {
			if (m_crossSectionWidths[i] > 0 && i < m_crossSectionWidths.Length - 1) {
				if (currentPolygonStart < 0) {
					currentPolygonStart = i;
				}
				previousPolygonEnd = i;
			} else if (currentPolygonStart >= 0) {
				// Only runs of three or more slices are outlined. For example, slices 5..7 give a
				// difference of 2 and are kept, while 5..6 are skipped.
				if (previousPolygonEnd - currentPolygonStart > 1) {
					Vector2[] shape = getShape(m_crossSectionWidths, m_crossSectionOffsets, currentPolygonStart, previousPolygonEnd);
					List<int> tri = Triangulator.Triangulate(shape);
					// Each run's triangle indices are shifted by offset, the number of points
					// already added, so all runs share one vertex array.
					for (int j = 0; j < tri.Count; ++j) {
						trianglesList.Add(tri[j] + offset);
					}

					offset += shape.Length;
					points.AddRange(shape);
				}

				currentPolygonStart = -1;
				previousPolygonEnd = -1;
			}
		}

		Vector3[] vertexArray = new Vector3[points.Count];
		for (int i = 0; i < vertexArray.Length; ++i) {
			vertexArray[i] = new Vector3(points[i].x, points[i].y, 0.0f);
		}

		// The same Mesh instance is rebuilt on every call and given to each returned image. Its
		// UVs are the raw outline coordinates, not normalized ones.
		m_mesh.Clear();
		m_mesh.vertices = vertexArray;
		m_mesh.triangles = trianglesList.ToArray();
		m_mesh.uv = points.ToArray();
		m_mesh.RecalculateNormals();
		m_mesh.RecalculateBounds();

		img.m_mesh = m_mesh;
		img.m_meshColor = m_color;

		images.Add(img);
	}

	private void generateParticles(List<SparkParticle> result) {
		float numSpawnChances = 100f;
		float lastSpawnStart = 1f - m_maxSparkLifetime;
		float spawnRate = MAX_SPAWN_RATE;
		float maxSize = MAX_SPARK_SIZE;
		// Tries 101 spawn times (i runs 0..100 inclusive), spread from 0 to 1 -
		// m_maxSparkLifetime, so a spark started at the last one ends exactly at 1. Each try
		// succeeds with probability energy × 0.3, drawn from UnityEngine.Random.
		for (int i = 0; i <= numSpawnChances; ++i) {
			float startOfSpawn = i / numSpawnChances * lastSpawnStart;
			float energy = getEnergy(startOfSpawn);
			if (UnityEngine.Random.Range(0f, 1f) < energy * spawnRate) {
				// The spawn energy also becomes the spark's pathFraction, so sparks born during
				// fade-in or fade-out are smaller and travel less far.
				result.Add(new SparkParticle(energy * maxSize, startOfSpawn, startOfSpawn + m_maxSparkLifetime, energy));
			}
		}
	}

	/// <summary>
	/// Returns a SINE-eased rise over 0..0.2, exactly 1 over 0.2..0.8, and the mirrored fall over
	/// 0.8..1.
	/// </summary>
	private float getEnergy(float elapsedFraction) {
		float fadeInTime = 0.2f;
		float fadeOutTime = 0.8f;
		if (elapsedFraction < fadeInTime) {
			return InterpFunction.SINE.getInterpFraction(MathUtils.rangeFraction(elapsedFraction, 0f, fadeInTime));
		} else if (elapsedFraction > fadeOutTime) {
			return InterpFunction.SINE.getInterpFraction(1f - MathUtils.rangeFraction(elapsedFraction, fadeOutTime, 1f));
		} else {
			return 1f;
		}
	}

	/// <summary>
	/// Outlines slices start..end as one closed polygon of 2n - 2 points for n slices. The end
	/// slices are zero-width caps giving one point each, and every inner slice gives one point per
	/// side. One side fills indices 0..n-1 in slice order, and the other is written at
	/// points.Length - pointIdx, which is indices n..2n-3 in reverse. For example, n = 3 gives
	/// points 0, 1 and 2, with the inner slice's other side at 3.
	/// </summary>
	private Vector2[] getShape(float[] widths, float[] offsets, int start, int end) {
		int numPoints = end - start + 1;
		Vector2[] points = new Vector2[(numPoints)*2-2];

		Vector3 p;
		p = new Vector3();
		
		Vector3 f;
		f = new Vector3();
		
		Vector3 shapeTangent;
		shapeTangent = new Vector3();
		Vector3 shapeStart;
		shapeStart = new Vector3();
		Vector3 shapeEnd;
		shapeEnd = new Vector3();

		int sliceIdx = start;
		int pointIdx = 0;
		while (sliceIdx <= end) {
			float sliceFraction = sliceIdx / ((float) widths.Length - 1);
			m_motionKeyframes.getValueForFraction(sliceFraction, MotionKeyframes.Channel.POSITION, out p);
			m_motionKeyframes.getValueForFraction(sliceFraction, MotionKeyframes.Channel.ROTATION, out f);

			float angle = f.z;
			bool endcap = sliceIdx == start || sliceIdx == end;
			float width = endcap ? 0 : widths[sliceIdx];
			float offset = offsets[sliceIdx];
			shapeTangent = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0);

			// The section lies along the ROTATION z angle. It reaches width/2 - offset toward
			// shapeStart and width/2 + offset toward shapeEnd, so a positive offset moves it
			// toward shapeEnd.
			float s = width*0.5f - offset;
			float s2 = width*0.5f + offset;
			shapeStart = new Vector3((p.x - (shapeTangent.x * s)), (p.y - (shapeTangent.y * s)), 0);
			shapeEnd = new Vector3((p.x + (shapeTangent.x * s2)), (p.y + (shapeTangent.y * s2)), 0);

			points[pointIdx].x = MathUtils.interpolate(shapeStart.x, 0, m_canvasSize.x);
			points[pointIdx].y = -MathUtils.interpolate(shapeStart.y, 0, m_canvasSize.y);

			if (!endcap) {
				points[points.Length - pointIdx].x = MathUtils.interpolate(shapeEnd.x, 0, m_canvasSize.x);
				points[points.Length - pointIdx].y = -MathUtils.interpolate(shapeEnd.y, 0, m_canvasSize.y);
			}

			sliceIdx++;
			pointIdx++;
		}

		return points;
	}

	/// <summary>
	/// Every living spark within the cutoff adds a linear tent, full size at its position and zero
	/// at twice its size away. For example, a spark at 0.5 of size 0.05 spreads over 0.4..0.6 and
	/// touches slices floor(15.6) = 15 through ceil(23.4) = 24. Slice 19 (at 0.487) gains (1 -
	/// 0.0128/0.1) × 0.05 ≈ 0.044 of width.
	/// </summary>
	private void computeWidthsAndOffsets(float[] widths, float[] offsets, float elapsedFraction, float max_particleCutoff) {
		for (int i = 0; i < widths.Length; i++) {
			widths[i] = 0f;
			offsets[i] = 0f;
		}

		float sliceSpacing = 1f / (widths.Length - 1);

		foreach (SparkParticle particle in m_sparkParticles) {
			if (particle.isAlive(elapsedFraction)) {
				float particlePos = particle.getPosition(elapsedFraction);
				if (particlePos <= max_particleCutoff) {
					float particleSize = particle.getSize(elapsedFraction);
					float particleOffset = particle.getOffset(elapsedFraction);
					float spreadDistance = particle.getEffectRadius(elapsedFraction);

					float spreadStart = MathUtils.clamp(particlePos - spreadDistance, 0f, 1f);
					float spreadEnd = MathUtils.clamp(particlePos + spreadDistance, 0f, 1f);

					int firstSlice = (int) Mathf.Floor(spreadStart / sliceSpacing);
					int lastSlice = (int) Mathf.Ceil(spreadEnd / sliceSpacing);
					lastSlice = Mathf.Max(firstSlice, lastSlice);

					for (int index = firstSlice; index <= lastSlice; index++) {
						float slicePosition = (float) index / (widths.Length - 1);
						float dist_to_particle = Mathf.Abs(slicePosition - particlePos);
						float width_magnitude = Mathf.Max(1f - dist_to_particle / spreadDistance, 0f);
						widths[index] = (widths[index] + (width_magnitude * particleSize));
						offsets[index] = (offsets[index] + (width_magnitude * particleOffset));
					}
				}
			}
		}
	}

	/// <summary>
	/// Sums the straight-line distances between consecutive POSITION keyframes. Fewer than two
	/// keyframes gives 0, and so a spark lifetime of 0.
	/// </summary>
	private double getPathLength(MotionKeyframes motionKeyframes) {
		Vector3 pt = Vector3.zero;
		Vector3 ptPrev = Vector3.zero;
		bool firstpt = true;
		double ret = 0;
		foreach (double frame in motionKeyframes.getKeyframeTimes(MotionKeyframes.Channel.POSITION)) {
			motionKeyframes.getValueForFrame(frame, MotionKeyframes.Channel.POSITION, out pt);
			if (!firstpt) {
				ret += (pt - ptPrev).magnitude;
			}
			ptPrev = pt;
			firstpt = false;
		}
		return ret;
	}

	private class SparkParticle {
		private float m_maxSize;
		private float m_startTimeFraction;
		private float m_endTimeFraction;
		private float m_pathFraction;
		private float m_offset;

		public SparkParticle(float size, float startFraction, float endFraction, float pathFraction) {
			m_maxSize = size;
			m_startTimeFraction = startFraction;
			m_endTimeFraction = endFraction;
			m_pathFraction = pathFraction;

			// The offset has a magnitude of up to size/2.5 and a random sign, since Range(0, 2)
			// returns 0 or 1. For example, size 0.07 gives an offset within ±0.028, fixed for the
			// spark's whole life.
			float rand = UnityEngine.Random.Range(0f, 1f) * (size / 2.5f);
			if (UnityEngine.Random.Range(0, 2) == 0) {
				m_offset = rand;
			} else {
				m_offset = -rand;
			}
		}

		public bool isAlive(float animationFraction) {
			float leftAlive = getLifeFraction(animationFraction);
			return (leftAlive >= 0) && animationFraction < 1f;
		}

		public float getPosition(float animationFraction) {
			float alpha = MathUtils.rangeFraction(animationFraction, m_startTimeFraction, m_endTimeFraction);
			// Equals alpha × (pathFraction + 0.1), so the spark runs 0.1 × alpha past its
			// pathFraction; with pathFraction 1 it reaches 1.1 at the end of its window.
			return alpha*m_pathFraction + 0.1f*alpha;
		}

		public float getSize(float animationFraction) {
			return Math.Max(0, getEffectScale(getLifeFraction(animationFraction)) * m_maxSize);
		}

		public float getEffectRadius(float animationFraction) {
			return getSize(animationFraction)*2;
		}

		public float getOffset(float animationFraction) {
			return m_offset;
		}

		/// <summary>
		/// Position reaches pathFraction at alpha = pathFraction / (pathFraction + 0.1), before the
		/// time window ends; for pathFraction 1 that is alpha ≈ 0.91.
		/// </summary>
		public float getLifeFraction(float animationFraction) {
			return MathUtils.rangeFraction(getPosition(animationFraction), 0f, m_pathFraction);
		}

		public float getEffectScale(float lifeFraction) {
			return FLAME_SHAPE_INTERP.getInterpFraction(lifeFraction);
		}

	}

	private class _InterpolationFunction : InterpolationFunction {

		public _InterpolationFunction() {}

		/// <summary>
		/// Rises over life fraction 0..0.3 and falls over 0.3..1, both through SINE. For example,
		/// 0.15 and 0.65 both give a param of 0.5, and width peaks at 0.3 of a spark's life.
		/// </summary>
		public float getInterpFraction(float inputFraction) {
			float param = 0f;
			if (inputFraction < MAX_FLAME_WIDTH_FRACTION) {
				param = MathUtils.rangeFraction(inputFraction, 0f, MAX_FLAME_WIDTH_FRACTION);
			} else {
				param = 1f - MathUtils.rangeFraction(inputFraction, MAX_FLAME_WIDTH_FRACTION, 1f);
			}

			return InterpFunction.SINE.getInterpFraction(param);
		}
	}
}
