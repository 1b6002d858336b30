/*
 * Declares an always-animated script with a one-second cycle and three variable slots, each of
 * which must hold a LocationLayerGraphic. initialize only runs the base setup and the variable
 * check. reset and update do nothing, and none of the members shown here produce graphics.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TwinkleScript : AbstractScriptObject {
	public const string VAR_STAR_GRAPHIC = "starGraphic";
	public const string VAR_STAR2_GRAPHIC = "star2Graphic";
	public const string VAR_CLOUD_GRAPHIC = "cloudGraphic";

	public const float MIN_ALPHA = 0.1f;

	private float[] alphaValues = new float[0];

	public override Dictionary<string, Type> getVariableTypes() {
		return new Dictionary<string, Type>() {
			{ VAR_STAR_GRAPHIC, typeof(LocationLayerGraphic) },
			{ VAR_STAR2_GRAPHIC, typeof(LocationLayerGraphic) },
			{ VAR_CLOUD_GRAPHIC, typeof(LocationLayerGraphic) }
		};
	}

	public override void initialize(Script script, Dictionary<string, ProjectComponent> variableValues) {
		base.initialize(script, variableValues);
		if (!variablesAreSatisfied()) {
			return;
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
	/// Together with isAnimated returning true, this value gives the script a 1000 ms animation
	/// cycle.
	/// </summary>
	public override int getDurationInMillis(ScriptedGraphic graphic) {
		return 1000;
	}

	private float getAlpha(float elapsedFraction) {
		int i = (int) (elapsedFraction * (alphaValues.Length - 1));
		i = MathUtils.clamp(i, 0, alphaValues.Length - 1);
		return alphaValues[i];
	}

}
