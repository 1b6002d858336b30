/*
 * Drives a looping fire effect on a card. initialize builds two parallel lists of Flame objects,
 * one pair per keyframe path of the path graphic. GetGraphicsImpl asks those flames for meshes at
 * staggered points of a 7500 ms loop. The script ID chooses which color table the flames draw
 * from. reset and update do nothing, so everything set up in initialize stays in use for every
 * frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FireScript : AbstractScriptObject {
	public const string VAR_FLAME_PATH_GRAPHIC = "flamePathGraphic";
	public const string VAR_COLOR_GRAPHIC = "colorGraphic";

	public const int FLAME_DURATION = 3000;

	/// <summary>
	/// Both lists hold one Flame per keyframe path and share the same paths. They differ only in
	/// color and in which part of the loop they burn, so their bursts overlap.
	/// </summary>
	private List<Flame> flames = new List<Flame>();
	private List<Flame> alternateFlames = new List<Flame>();

	/// <summary>
	/// Each color table holds RGB components in 0..255, which initialize divides by 255. It takes
	/// two consecutive entries per keyframe path, so 20 entries cover at most 10 paths, 8 entries
	/// cover 4 and 10 entries cover 5.
	/// </summary>
	private static Vector3[] s_sdFlameColor = {
		new Vector3(99, 45, 41),
		new Vector3(101, 47, 43),
		new Vector3(101, 47, 43),
		new Vector3(102, 47, 44),
		new Vector3(102, 48, 44),
		new Vector3(99, 45, 41),
		new Vector3(99, 45, 41),
		new Vector3(102, 47, 44),
		new Vector3(101, 47, 43),
		new Vector3(101, 47, 43),
		new Vector3(102, 48, 44),
		new Vector3(102, 47, 44),
		new Vector3(102, 48, 44),
		new Vector3(102, 47, 44),
		new Vector3(101, 47, 43),
		new Vector3(101, 47, 43),
		new Vector3(101, 47, 43),
		new Vector3(102, 48, 44),
		new Vector3(102, 47, 44),
		new Vector3(99, 45, 41),
	};

	private static Vector3[] s_flameColor = {
		new Vector3(255, 210, 0),
		new Vector3(255, 240, 0),
		new Vector3(255, 240, 0),
		new Vector3(255, 250, 0),
		new Vector3(255, 255, 0),
		new Vector3(255, 210, 0),
		new Vector3(255, 210, 0),
		new Vector3(255, 250, 0),
	};

	private static Vector3[] s_fruitFlamesColor = {
		new Vector3(144, 144, 144), new Vector3(150, 150, 150), new Vector3(150, 150, 150), new Vector3(152, 152, 152),
		new Vector3(153, 153, 153), new Vector3(144, 144, 144), new Vector3(144, 144, 144), new Vector3(152, 152, 152),
		new Vector3(150, 150, 150), new Vector3(150, 150, 150)
	};


	public override Dictionary<string, Type> getVariableTypes() {
		return new Dictionary<string, Type>() {
			{ VAR_FLAME_PATH_GRAPHIC, typeof(MotionKeyframesGraphic) },
			{ VAR_COLOR_GRAPHIC, typeof(LayeredImageGraphic) }
		};
	}

	public override void initialize(Script script, Dictionary<string, ProjectComponent> variableValues) {
		base.initialize(script, variableValues);
		if (!variablesAreSatisfied()) {
			return;
		}

		LayeredImageGraphic colorGraphic = (LayeredImageGraphic) getVariableValue(VAR_COLOR_GRAPHIC);

		// A script ID that is not recognized is logged and still uses this first table.
		Vector3[] flameColors = s_sdFlameColor;
		string scriptId = script.getID();
		if (scriptId == "FlameScript") {
			flameColors = s_flameColor;
		} else if (scriptId == "FruitFlamesScript") {
			flameColors = s_fruitFlamesColor;
		} else if (scriptId != "SDFlameScript") {
			Debug.LogError("Unknown flame type: " + scriptId);
		}

		// Fixed seed; this generator is not used further.
		RandomJava random = new RandomJava(7);

		MotionKeyframesGraphic flamePathGraphic = (MotionKeyframesGraphic) getVariableValue(VAR_FLAME_PATH_GRAPHIC);

		int seed = 10;

		int idx = 0;

		// idx advances twice per path, so path k takes entries 2k and 2k+1. For example, the third
		// path (k = 2) gets entry 4 for flames and entry 5 for alternateFlames.
		foreach (MotionKeyframes frames in flamePathGraphic.getKeyframes()) {
			Vector3 c1 = flameColors[idx++];
			c1 = c1 / 255.0f;
			Color color1 = new Color(c1.x, c1.y, c1.z, 1);

			flames.Add(new Flame(frames, new Vector2(PatchworkProject.CARD_SIZE, PatchworkProject.CARD_SIZE), seed, color1));
			seed += 11;

			Vector3 c2 = flameColors[idx++];
			c2 = c2 / 255.0f;
			Color color2 = new Color(c2.x, c2.y, c2.z, 1);
			alternateFlames.Add(new Flame(frames, new Vector2(PatchworkProject.CARD_SIZE, PatchworkProject.CARD_SIZE), seed, color2));
			seed += 11;
		}
	}

	public override void reset(Card card) {
	}

	public override void update(GridViewerPanel panel) {
	}

	public override bool isEmpty(ScriptedGraphic graphic) {
		return false;
	}

	public override bool isAnimated(ScriptedGraphic graphic) {
		return true;
	}

	/// <summary>
	/// The loop is split into windows 0.4 wide, so each burst lasts 0.4 × 7500 = 3000 ms, the value
	/// of FLAME_DURATION.
	/// </summary>
	public override int getDurationInMillis(ScriptedGraphic graphic) {
		return 7500;
	}

	public override List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale,
			GridCoords gridCoords, Matrix4x4 mat) {

		List<ActiveGraphicImage> list = ActiveGraphicImage.GetList();

		// Each list burns twice per loop: flames over 0..0.4 and 0.4..0.8, alternateFlames over
		// 0.2..0.6 and 0.6..1.0. Each flame gets the rangeFraction of its window as its own
		// progress. Strictly between 0.2 and 0.8 both lists draw; for example, at 0.5 flames are
		// in their second window and alternateFlames in their first. Up to and including 0.2 only
		// flames draw, and from 0.8 on only alternateFlames do.
		if (elapsedFraction < 0.4f) {
			foreach (Flame flame in flames) {
				flame.GetGraphics(list, MathUtils.rangeFraction(elapsedFraction, 0.0f, 0.4f),
					doScale, gridCoords, mat);
			}
		}

		if (elapsedFraction > 0.2f && elapsedFraction < 0.6f) {
			foreach (Flame flame in alternateFlames) {
				flame.GetGraphics(list, MathUtils.rangeFraction(elapsedFraction, 0.2f, 0.6f),
					doScale, gridCoords, mat);
			}
		}

		if (elapsedFraction >= 0.4f && elapsedFraction < 0.8f) {
			foreach (Flame flame in flames) {
				flame.GetGraphics(list, MathUtils.rangeFraction(elapsedFraction, 0.4f, 0.8f),
					doScale, gridCoords, mat);
			}
		}

		if (elapsedFraction >= 0.6f) {
			foreach (Flame flame in alternateFlames) {
				flame.GetGraphics(list, MathUtils.rangeFraction(elapsedFraction, 0.6f, 1.0f),
					doScale, gridCoords, mat);
			}
		}

		return list;
	}

	private class RandomJava {
		private long m_seed;

		public RandomJava(long seed) {
			m_seed = (seed ^ 0x5DEECE66DL) & ((1L << 48) - 1);
		}

		public int nextInt(int n) {
			if ((n & -n) == n) // i.e., n is a power of 2
				return (int)((n * (long)next(31)) >> 31);

			int bits, val;
			do {
				bits = next(31);
				val = bits % n;
			} while (bits - val + (n - 1) < 0);
			return val;
		}

		protected int next(int bits) {
			int result = (int)(m_seed >> (48 - bits));
			m_seed = (m_seed * 0x5DEECE66DL + 0xBL) & ((1L << 48) - 1);
			return result;
		}
	}

}
