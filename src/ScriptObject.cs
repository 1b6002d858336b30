/*
 * Contract for a scripted object that is also a PredicateEvaluator. It declares typed variables
 * and is initialized with a Script and named ProjectComponent values. It is reset with a Card and
 * updated with a GridViewerPanel. It answers queries on location-layer graphics, keyframe maps,
 * origins, scales and cutout bounds. It also reports animation, emptiness, caching, duration and
 * change for each ScriptedGraphic.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public interface ScriptObject : PredicateEvaluator {

	  Dictionary<String, Type> getVariableTypes();

	  void initialize(Script script, Dictionary<String, ProjectComponent> variableValues);

	  void reset(Card card);

	  void update(GridViewerPanel panel);

	  List<LocationLayerGraphic> getGraphics(SceneLocationLayer locLayer);

	  HashSet<SceneLocationLayer> getChangedLocationLayers(Scene scene);

	  /// <summary>
	  /// Unlike getChangedLocationLayers, which returns the set of layers for a Scene, this reports
	  /// only whether any state container changed.
	  /// </summary>
	  bool getChangedStateContainers();

	  CheapSortedList getKeyframeMap(MotionKeyframes keyframes, int channel);

	  Vector3 getKeyframesShapeOrigin(MotionKeyframes motionKeyframes);

	  Vector3 getKeyframesBaseScale(MotionKeyframes motionKeyframes);

	  Rectangle4d getKeyframesCutoutBounds(MotionKeyframes motionKeyframes);

	  LocationLayerGraphic chooseConditionalGraphic(ConditionalGraphic conditionalGraphic, List<LocationLayerGraphic> graphics);

	  bool isAnimated(ScriptedGraphic graphic);

	  bool isEmpty(ScriptedGraphic graphic);

	  LocationLayerGraphic.CachePolicy getCachePolicy(ScriptedGraphic graphic);

	  int getDurationInMillis(ScriptedGraphic graphic);

	  bool isDynamic(ScriptedGraphic graphic);

	  bool isGraphicChanged(ScriptedGraphic graphic);

	  List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale, GridCoords gridCoords, Matrix4x4 mat);
}
