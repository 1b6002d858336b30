/*
 * Groups active graphics into ParallaxLayer objects, one or more per scene location layer. For the
 * current camera and viewport it picks at most two displayable location layers to blend, and gives
 * each an alpha and a haze color. Callers register location layers with addLocationLayer, fill
 * them with setLayerGraphics and report view changes with setCurrentViewpoint. Each of these paths
 * ends in updateBlendLayers, which rebuilds m_blendParallaxLayers. GetGraphics reads that list,
 * either concatenating one layer's graphics or interleaving two layers' graphics by matching
 * names. Nothing is blended and isDisplayable stays false until a valid camera and viewport have
 * been set.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;


public class ParallaxLayerBlender : System.Object {

	private SceneLayer m_sceneLayer = null;
	/// <summary>
	/// Registered location layers; setLayerGraphics ignores any layer not in this set.
	/// </summary>
	private HashSet<SceneLocationLayer> m_sceneLocationLayers = null;
	/// <summary>
	/// Reused buffer filled by getClosestLocationLayers: zero to two location layers, nearest
	/// first, possibly reordered or trimmed by updateBlendLayers.
	/// </summary>
	private List<SceneLocationLayer> m_blendLocationLayers;
	/// <summary>
	/// Per location layer, its ParallaxLayers in display index order; setAlpha, setHazeColor and
	/// the per-layer setCurrentViewpoint all act through this map.
	/// </summary>
	private Dictionary<SceneLocationLayer, List<ParallaxLayer>> m_graphicsByLocLayer = null;
	/// <summary>
	/// Flat list of every ParallaxLayer across all location layers; the first entry supplies camera
	/// distance, offsets and the ToString ID.
	/// </summary>
	private List<ParallaxLayer> m_parallaxLayers = null;
	/// <summary>
	/// INVALID until the first setCurrentViewpoint; while either this or the viewport is invalid,
	/// updateBlendLayers selects nothing.
	/// </summary>
	private _Camera m_currentCamera = _Camera.INVALID;
	private Rectangle4d m_currentViewport = Rectangle4d.INVALID;
	/// <summary>
	/// ParallaxLayer lists of the selected blend location layers, in the same order as
	/// m_blendLocationLayers, which GetGraphics depends on.
	/// </summary>
	private List<List<ParallaxLayer>> m_blendParallaxLayers = null;
	private Vector2 m_outputSize;
	private Transform3D m_coordTransform = new Transform3D(false);

	private static ActiveGraphic_Comparer ACTIVE_GRAPHIC_COMPARATOR = new ActiveGraphic_Comparer();

	private static Logger LOGGER = Logger.getLogger( typeof(ParallaxLayerBlender) );

	/// <summary>
	/// Fully transparent haze given to the first layer of a two-layer blend, so that only the
	/// second layer carries the mixed haze.
	/// </summary>
	private static UnityEngine.Color s_noHaze = new UnityEngine.Color(0f,0f,0f,0f);

	private static bool s_oldStyle = true;
	
	/// <summary>
	/// outputSize and coordTransform are passed to every ParallaxLayer created in setLayerGraphics;
	/// coordTransform replaces the field's initial value.
	/// </summary>
	public ParallaxLayerBlender(SceneLayer sceneLayer, Vector2 outputSize, Transform3D coordTransform) {
		m_sceneLayer = sceneLayer;
		m_outputSize = outputSize;
		m_coordTransform = coordTransform;
		m_sceneLocationLayers = new HashSet<SceneLocationLayer>();
		m_blendLocationLayers = new List<SceneLocationLayer>();
		m_graphicsByLocLayer = new Dictionary<SceneLocationLayer, List<ParallaxLayer>>();
		m_parallaxLayers = new List<ParallaxLayer>();
		m_blendParallaxLayers = new List<List<ParallaxLayer>>();
	}
	
	/// <summary>
	/// Gets the scene layer.
	/// </summary>
	/// <returns>The scene layer.</returns>
	public SceneLayer getSceneLayer() {
		return m_sceneLayer;
	}
	
	/// <summary>
	/// Adds the location layer.
	/// </summary>
	/// <param name="locationLayer">Location layer.</param>
	public void addLocationLayer(SceneLocationLayer locationLayer) {
		// Duplicate registrations are ignored, so graphics already set for the layer survive.
		if ( ! m_sceneLocationLayers.Contains( locationLayer ) ) {
			m_sceneLocationLayers.Add( locationLayer );

			m_graphicsByLocLayer[ locationLayer ] = new List<ParallaxLayer>();
			// Passing null disposes nothing here but still runs updateBlendLayers, so the new,
			// empty layer takes part in selection immediately.
			setLayerGraphics( locationLayer, null );
		}
	}
	
	
	/// <summary>
	/// Orders location layers by proximity. If both share a home camera position, they are ordered
	/// by the distance of their viewport min corners from the given viewport position; otherwise by
	/// the distance of their home camera positions from the given camera position. This is the same
	/// metric CompareSceneLocationLayerDistances uses.
	/// </summary>
	public class SceneLocationLayer_Comparer : IComparer<SceneLocationLayer> {
		private ParallaxLayerBlender m_owner;
		private Vector3 m_cameraPosition;
		private Vector2 m_viewportPosition;

		public SceneLocationLayer_Comparer(ParallaxLayerBlender owner, Vector3 cameraPosition, Vector2 viewportPosition) {
			m_owner = owner;
			m_cameraPosition = cameraPosition;
			m_viewportPosition = viewportPosition;
		}

		public int Compare(SceneLocationLayer o1, SceneLocationLayer o2) {
			if ( m_owner.sameCamera( o1, o2 ) ) {
				Vector2 viewport0 = m_owner.getViewport(o1).getMinCorner();
				Vector2 viewport1 = m_owner.getViewport(o2).getMinCorner();
				double d0 = (m_viewportPosition - viewport0).magnitude;
				double d1 = (m_viewportPosition - viewport1).magnitude;
				return d0.CompareTo( d1 );

			} else {
				double d0 = (m_owner.getCameraPosition(o1) - m_cameraPosition).magnitude;
				double d1 = (m_owner.getCameraPosition(o2) - m_cameraPosition).magnitude;
				return d0.CompareTo( d1 );
			}
		}
	}
	
	/// <summary>
	/// Sets the layer graphics.
	/// </summary>
	/// <param name="locationLayer">Location layer.</param>
	/// <param name="graphics">Graphics.</param>
	public void setLayerGraphics(SceneLocationLayer locationLayer, List<ActiveGraphic> graphics) {
		// Unregistered location layers are silently ignored.
		if ( ! m_sceneLocationLayers.Contains( locationLayer ) ) {
			return;
		}

		//
		// Check if existing graphics will do
		//
		if ( graphics != null ) {
			List<ActiveGraphic> sortedGraphics = new List<ActiveGraphic>( graphics );
			sortedGraphics.Sort( ACTIVE_GRAPHIC_COMPARATOR );
			List<ParallaxLayer> layers = m_graphicsByLocLayer[ locationLayer ];
			bool allMatching = true;
			int layerNdx = 0;
			int layerInnerNdx = 0;
			ParallaxLayer cLayer = (layers == null || layers.Count == 0) ? null : layers[ layerNdx++ ];
			foreach ( ActiveGraphic graphic in sortedGraphics ) {
				if ( cLayer == null || graphic != cLayer.GetGraphic( layerInnerNdx++ ) ) {
					allMatching = false;
					break;
				}
				if ( layerInnerNdx >= cLayer.GraphicCount ) {
					if ( layerNdx < layers.Count ) {
						cLayer = layers[ layerNdx ];
					} else {
						cLayer = null;
					}
					layerNdx++;
					layerInnerNdx = 0;
				}
			}
			// A match also requires every existing layer to be consumed: new graphics [A,B]
			// against layers [A,B] and [C] leave cLayer at [C], so a rebuild happens.
			if ( cLayer == null && allMatching ) {
				return;
			}
		}

		// Toss old layers
		foreach ( ParallaxLayer layer in m_graphicsByLocLayer[ locationLayer ] ) {
			m_parallaxLayers.Remove( layer );
			layer.dispose();
		}
		m_graphicsByLocLayer[ locationLayer ].Clear();

		// A null list just clears the layer; the blend layers are recomputed without it.
		if ( graphics == null ) {
			this.updateBlendLayers();
			return;
		}

		// Create new layers
		ParallaxLayer parallaxLayer = null;
		// Sorts the caller's list in place, so the caller sees its list reordered by display
		// index.
		graphics.Sort( ACTIVE_GRAPHIC_COMPARATOR );
		foreach ( ActiveGraphic graphic in graphics ) {
			// Consecutive graphics share a ParallaxLayer while it accepts them as compatible; the
			// first incompatible graphic starts a new layer, so layers follow display index order.
			if ( parallaxLayer == null || ! parallaxLayer.isCompatibleGraphic( graphic ) ) {
				parallaxLayer = new ParallaxLayer( locationLayer, m_outputSize, m_coordTransform );
				m_parallaxLayers.Add( parallaxLayer );
				if ( !m_graphicsByLocLayer.ContainsKey(locationLayer) ) {
					m_graphicsByLocLayer.Add( locationLayer, new List<ParallaxLayer>() );
				}
				m_graphicsByLocLayer[ locationLayer ].Add( parallaxLayer );
			}
			parallaxLayer.addGraphic( graphic );
		}

		// The set of layers changed, so the blend selection and weights are recomputed.
		this.updateBlendLayers();
	}
	
	/**
	 * Set to true to show ref points for graphics.
	 */
	public void setShowRefs( bool showRefs ) {
		// Applies to every ParallaxLayer, including those not currently blended.
		foreach ( ParallaxLayer layer in m_parallaxLayers ) {
			layer.setShowRef( showRefs );
		}
	}
	
	/**
	 * Set to true to show boundaries for graphics.
	 */
	public void setShowBoundaries( bool showBoundaries ) {
		foreach ( ParallaxLayer layer in m_parallaxLayers ) {
			layer.setShowBoundaries( showBoundaries );
		}
	}
	
	/// <summary>
	/// Sets the current viewpoint.
	/// </summary>
	/// <param name="camera">Camera.</param>
	/// <param name="viewport">Viewport.</param>
	public void setCurrentViewpoint(_Camera camera, Rectangle4d viewport) {
		// A camera counts as changed when its cumulative transform differs, not when it is a
		// different object. The first valid call always counts as a change because both stored
		// values start INVALID.
		bool cameraChanged = m_currentCamera.Invalid() || ! m_currentCamera.getCumulativeTransform().Equals( camera.getCumulativeTransform() );
		bool viewportChanged = m_currentViewport.Invalid() || ! m_currentViewport.Equals(viewport);
		// Avoids recomputing blend weights when neither the camera nor the viewport has changed.
		if ( ! cameraChanged && ! viewportChanged ) {
			return;
		}
		
		m_currentCamera = camera;
		m_currentViewport = viewport;
		
		this.updateBlendLayers();
	}
	
	/// <summary>
	/// Determines whether this instance is displayable.
	/// </summary>
	/// <returns><c>true</c> if this instance is displayable; otherwise, <c>false</c>.</returns>
	public bool isDisplayable() {
		// True only when the last updateBlendLayers selected at least one location layer.
		return m_blendParallaxLayers.Count > 0;
	}
	
	/// <summary>
	/// Gets the camera distance.
	/// </summary>
	/// <returns>The camera distance.</returns>
	/// <param name="camera">Camera.</param>
	public double getCameraDistance(_Camera camera) {
		// Measured on the first ParallaxLayer created; with no layers the distance is 0.
		// getXOffset and getYOffset follow the same rule.
		if ( m_parallaxLayers.Count == 0 ) {
			return 0.0;
		}
		return m_parallaxLayers[0].getCameraZDistance( camera );
	}

	public int getXOffset() {
		if ( m_parallaxLayers.Count == 0 ) {
			return 0;
		}
		return m_parallaxLayers[0].getXOffset();
	}

	public int getYOffset() {
		if ( m_parallaxLayers.Count == 0 ) {
			return 0;
		}
		return m_parallaxLayers[0].getYOffset();
	}

	/// <summary>
	/// Gets the info.
	/// </summary>
	/// <returns>The info.</returns>
	public String getInfo() {
		return "ParallaxLayerBlender";
	}
	
	/// <summary>
	/// Return string representation of this instance.
	/// </summary>
	/// <returns>The string.</returns>
	public override String ToString() {
		// Shows the first layer's ID, or empty brackets when there are no layers.
		ParallaxLayer layer = (m_parallaxLayers.Count == 0) ? null : m_parallaxLayers[0];
		return this.GetType().ToString() + "[" + ((layer == null) ? String.Empty : layer.getID()) + "]";
	}
	
	/// <summary>
	/// Invoked when disposing layer.
	/// </summary>
	public void dispose() {
		// Disposes and forgets all ParallaxLayers; m_sceneLocationLayers and the blend lists are
		// not cleared here.
		foreach ( ParallaxLayer layer in m_parallaxLayers ) {
			layer.dispose();
		}
		m_parallaxLayers.Clear();
		m_graphicsByLocLayer.Clear();
	}
	
	/// <summary>
	/// Updates the blend layers.
	/// </summary>
	private void updateBlendLayers() {
		// Cleared first, so an invalid viewpoint or no displayable layer leaves the blender not
		// displayable.
		m_blendParallaxLayers.Clear();
		if ( m_currentCamera.Invalid() || m_currentViewport.Invalid() ) {
			return;
		}
		
		// for each location layer, decide of relative weights (if > 1 and they overlap)
		// Then set graphic transformation
		Vector3 cameraPosition = m_currentCamera.getGlobalPosition();
		// Zero results leave m_blendParallaxLayers empty; the final loop then adds nothing.
		getClosestLocationLayers( m_currentCamera, m_currentViewport, m_blendLocationLayers );
		if ( m_blendLocationLayers.Count == 1 ) {
			SceneLocationLayer layer = m_blendLocationLayers[0];
			// A single layer is shown fully opaque with its own haze color.
			this.setAlpha( layer, 1f );
			Color hazeColor = layer.getHazeBlendColor();
			this.setHazeColor( layer, hazeColor );
		} else if ( m_blendLocationLayers.Count == 2 ) {
			SceneLocationLayer layer0 = m_blendLocationLayers[0];
			SceneLocationLayer layer1 = m_blendLocationLayers[1];
			
			double distance01, distance0, distance1;
			bool isLowZFirst;
			bool sameCamera = this.sameCamera(layer0, layer1);
			bool isLateral = false;
			// When both layers share a home camera position, distances are between viewport min
			// corners. The layer with the narrower viewport counts as low Z, and viewports of
			// equal size within 0.001 mark the pair as lateral.
			if ( sameCamera ) {
				Rectangle4d viewport0 = getViewport( layer0 );
				Rectangle4d viewport1 = getViewport( layer1 );
				Vector2 vpPoint = m_currentViewport.getMinCorner();
				Vector2 vp0Point = viewport0.getMinCorner();
				Vector2 vp1Point = viewport1.getMinCorner();
				distance0 = (vpPoint - vp0Point).magnitude;
				distance1 = (vpPoint - vp1Point).magnitude;
				distance01 = (vp0Point - vp1Point).magnitude;
				isLowZFirst = viewport0.getWidth() < viewport1.getWidth();
				isLateral = MathUtils.epsilonEquals( viewport0.getWidth(), viewport1.getWidth(), 0.001 ) && MathUtils.epsilonEquals( viewport0.getHeight(), viewport1.getHeight(), 0.001 );

			} else {
				// Otherwise distances are between global home camera positions, and the order
				// depends on their Z in the current camera's space.
				Vector3 cam0Point = getCameraPosition( layer0 );
				Vector3 cam1Point = getCameraPosition( layer1 );
				distance0 = (cameraPosition - cam0Point).magnitude;
				distance1 = (cameraPosition - cam1Point).magnitude;
				distance01 = (cam0Point - cam1Point).magnitude;
				double z0 = m_currentCamera.globalToCamera( cam0Point ).z;
				double z1 = m_currentCamera.globalToCamera( cam1Point ).z;
				isLowZFirst = z1 > z0;
			}
			double totalDistance = distance0 + distance1;

			List<float> alphas = new List<float>();
			// Each alpha is the other layer's share of the total distance, so the nearer layer
			// weighs more: distance0 1 and distance1 3 give alphas 0.75 and 0.25. A lateral pair
			// gets 1 for both.
			alphas.Add( (isLateral) ? 1f : (float)(distance1 / totalDistance) );
			alphas.Add( (isLateral) ? 1f : (float)(distance0 / totalDistance) );
			
			if ( LOGGER.isDebugEnabled() ) {
				String msg = "" + layer0.getIDPath(1,".") + " = " + alphas[0] + ", " + layer1.getIDPath(1,".") + " = " + alphas[1] + ", d0to1 = " + distance01;
				if ( sameCamera ) {
					msg = "(same camera) " + msg;
				}
				if ( isLateral ) {
					msg = "(lateral) " + msg;
				}
				LOGGER.debug( msg );
			}
			
			// alphas[0] near 1 means distance0 is near 0, so the current view sits on layer0 and
			// layer1 is dropped; lateral pairs skip this test.
			if ( ! isLateral && MathUtils.epsilonEquals( alphas[0], 1.0, 0.001 ) ) {
				// close enough
				if ( LOGGER.isDebugEnabled() ) {
					LOGGER.debug( "Close enough: elminating second blend layer." );
				}
				m_blendLocationLayers.RemoveAt(1);
				this.setAlpha( layer0, 1f );
				Color hazeColor = layer0.getHazeBlendColor();
				this.setHazeColor( layer0, hazeColor );
			} else if ( distance1 >= distance01 ) {
				// camera outside of relative motion range: eliminate layer1
				if ( LOGGER.isDebugEnabled() ) {
					LOGGER.debug( "Camera outside range: elminating second blend layer." );
				}
				m_blendLocationLayers.RemoveAt(1);
				this.setAlpha( layer0, 1f );
				Color hazeColor = layer0.getHazeBlendColor();
				this.setHazeColor( layer0, hazeColor );
			} else {
				if ( isLowZFirst ) {
					// Both lists are reversed together so each alpha stays with its layer, and
					// layer0 and layer1 are re-read to match the new order.
					m_blendLocationLayers.Reverse();
					alphas.Reverse();
					layer0 = m_blendLocationLayers[0];
					layer1 = m_blendLocationLayers[1];
				}
				// Compute interp fraction
				// Invert on layer1.getApproachTransition()
				float approachTrans = m_blendLocationLayers[1].getApproachTransition();
				float alpha0 = RampInterpFunction.getInterpFraction( alphas[0], 0f, 1f - approachTrans );
				float alpha1 = RampInterpFunction.getInterpFraction( alphas[1], 0f, approachTrans );
				this.setAlpha( layer0, alpha0 );
				this.setAlpha( layer1, alpha1 );
				// Mixes the two haze colors by the second layer's weight: with alphas[1] 0.25 the
				// result is 75% of layer0's haze and 25% of layer1's haze. Only the last
				// ParallaxLayer of layer1 receives it.
				Color hazeColor = Color.Lerp( layer0.getHazeBlendColor(), layer1.getHazeBlendColor(), alphas[1] );
				this.setHazeColor( layer0, s_noHaze );
				this.setHazeColor( layer1, hazeColor );
			}
		}
		
		// set viewports & cameras
		foreach ( SceneLocationLayer ll in m_blendLocationLayers ) {
			// Only the selected location layers get the new viewpoint; unselected layers keep
			// whatever viewpoint they last received.
			this.setCurrentViewpoint(ll, m_currentCamera, m_currentViewport);
			m_blendParallaxLayers.Add( m_graphicsByLocLayer[ ll ] );
		}
	}
	
	/// <summary>
	/// True only when o1 is strictly closer, so ties return false.
	/// </summary>
	public bool CompareSceneLocationLayerDistances(SceneLocationLayer o1, SceneLocationLayer o2, Vector3 cameraPosition, Vector2 viewportPosition) {
		if ( sameCamera( o1, o2 ) ) {
			Vector2 viewport0 = getViewport(o1).getMinCorner();
			Vector2 viewport1 = getViewport(o2).getMinCorner();
			double d0 = (viewportPosition - viewport0).magnitude;
			double d1 = (viewportPosition - viewport1).magnitude;
			return d0 < d1;

		} else {
			double d0 = (getCameraPosition(o1) - cameraPosition).magnitude;
			double d1 = (getCameraPosition(o2) - cameraPosition).magnitude;
			return d0 < d1;
		}
	}
	
	private List<SceneLocationLayer> getClosestLocationLayers(_Camera camera, Rectangle4d viewport, List<SceneLocationLayer> result) {
		Vector3 cameraPosition = camera.getGlobalPosition();
		Vector2 viewportPosition = viewport.getMinCorner();
		// Sized for every registered layer; only the first closeCount slots hold the displayable
		// ones.
		SceneLocationLayer[] closestArray = new SceneLocationLayer[ m_sceneLocationLayers.Count ];
		int closeCount = 0;
		foreach ( SceneLocationLayer layer in m_sceneLocationLayers ) {
			if ( isDisplayable(layer, camera) ) {
				closestArray[closeCount] = layer;
				closeCount++;
			}
		}
		result.Clear();
		if ( closeCount == 1 ) {
			result.Add( closestArray[0] );
		} else if ( closeCount == 2 ) {
			// With exactly two candidates they are simply ordered nearest first.
			if ( CompareSceneLocationLayerDistances( closestArray[0], closestArray[1], cameraPosition, viewportPosition ) ) {
				result.Add( closestArray[0] );
				result.Add( closestArray[1] );
			} else {
				result.Add( closestArray[1] );
				result.Add( closestArray[0] );
			}
		} else if ( closeCount > 0 ) {
			// get two closest
			int first = 0;
			// Linear scan for the nearest layer; because ties return false, the later of equally
			// distant layers wins.
			for ( int i = 1; i < closeCount; i++ ) {
				if ( ! CompareSceneLocationLayerDistances( closestArray[first], closestArray[i], cameraPosition, viewportPosition ) ) {
					first = i;
				}
			}
			result.Add( closestArray[first] );
			// Starts second on an index other than first. When first is 0, the loop compares index
			// 1 with itself, which returns false and keeps it.
			int second = (first == 0) ? 1 : 0;
			for ( int i = 1; i < closeCount; i++ ) {
				if ( i != first ) {
					if ( ! CompareSceneLocationLayerDistances( closestArray[second], closestArray[i], cameraPosition, viewportPosition ) ) {
						second = i;
					}
				}
			}
			result.Add( closestArray[second] );
		}
		// Returns the same list that was passed in, after clearing and refilling it.
		return result;
	}

	/// <summary>
	/// A layer's home camera is taken from its first ParallaxLayer; a layer with no graphics yields
	/// a NaN vector.
	/// </summary>
	private Vector3 getCameraPosition(SceneLocationLayer layer) {
		if ( m_graphicsByLocLayer[ layer ].Count > 0 ) {
			ParallaxLayer pLayer = m_graphicsByLocLayer[ layer ][ 0 ];
			if ( pLayer != null ) {
				return pLayer.getHomeCameraPosition();
			}
		}
		return new Vector3( float.NaN, float.NaN, float.NaN );
	}
	
	/// <summary>
	/// Layers without graphics fall back to the shared BLENDER_VIEWPORT.
	/// </summary>
	private Rectangle4d getViewport(SceneLocationLayer layer) {
		if ( m_graphicsByLocLayer[ layer ].Count > 0 ) {
			ParallaxLayer pLayer = m_graphicsByLocLayer[ layer ][ 0 ];
			if ( pLayer != null ) {
				return pLayer.getHomeViewport();
			}
		}
		return PatchworkComposerApp.BLENDER_VIEWPORT;
	}

	/// <summary>
	/// Background layers and layers without graphics use the origin as their reference point.
	/// </summary>
	private Vector3 getRefPoint(SceneLocationLayer layer) {
		if ( m_graphicsByLocLayer[ layer ].Count > 0 ) {
			ParallaxLayer pLayer = m_graphicsByLocLayer[ layer ][ 0 ];
			if ( ! layer.isBackground() && pLayer != null ) {
				return pLayer.getRefPoint();
			}
		}
		return Vector3.zero;
	}

	private void setAlpha(SceneLocationLayer layer, float alpha) {
		foreach ( ParallaxLayer pLayer in m_graphicsByLocLayer[ layer ] ) {
			pLayer.setAlpha( alpha );
		}
	}

	/// <summary>
	/// Only the last ParallaxLayer of the location layer gets the haze color; the others keep
	/// theirs.
	/// </summary>
	private void setHazeColor(SceneLocationLayer layer, Color hazeColor) {
		List<ParallaxLayer> layers = m_graphicsByLocLayer[ layer ];
		if ( layers.Count > 0 ) {
			layers[ layers.Count - 1 ].setHazeColor( hazeColor );
		}
	}

	private void setCurrentViewpoint(SceneLocationLayer layer, _Camera camera, Rectangle4d viewport) {
		foreach ( ParallaxLayer pLayer in m_graphicsByLocLayer[ layer ] ) {
			pLayer.setCurrentViewpoint( camera, viewport );
		}
	}
	
	// more general would be same graphic
	private bool sameCamera(SceneLocationLayer layer0, SceneLocationLayer layer1) {
		// Compares the two home camera positions by exact equality of the boxed vectors, with no
		// tolerance.
		return object.Equals( getCameraPosition(layer0), getCameraPosition(layer1) );

	}

	/// <summary>
	/// A layer is displayable only if it has ParallaxLayers and its parent SceneLocation has a
	/// viewpoint. Background layers then always pass.
	/// </summary>
	private bool isDisplayable(SceneLocationLayer layer, _Camera camera) {
		if ( ! m_graphicsByLocLayer.ContainsKey( layer ) ) {
			return false;
		}
		List<ParallaxLayer> pLayers = m_graphicsByLocLayer[ layer ];
		if ( pLayers.Count == 0 ) {
			return false;
		}
		SceneLocation locationParent = layer.getParentComponent<SceneLocation>();
		Viewpoint locationViewpoint = locationParent.getViewpoint();
		if ( locationViewpoint == null ) {
			return false;
		}
		if ( layer.isBackground() ) {
			return true;
		}
		Vector3 refPoint = this.getRefPoint( layer );
		// A non-background layer must have its reference point at camera-space z at or below minus
		// the clip distance: with clip distance 10, z of -12 passes and z of -5 is rejected.
		if ( camera.globalToCamera( refPoint ).z > -locationViewpoint.getClipDistance() ) {
			return false;
		}

		return true;
	}
	
	/// <summary>
	/// Collects textures from every ParallaxLayer, blended or not.
	/// </summary>
	public List<VirtualTexture> GetTextures() {
		List<VirtualTexture> result = new List<VirtualTexture>();
		foreach ( ParallaxLayer layer in m_parallaxLayers ) {
			result.AddRange( layer.GetTextures() );
		}
		return result;
	}
	
	public List<ActiveGraphicImage> GetGraphics( Matrix4x4 mat ) {
		List<ActiveGraphicImage> result = ActiveGraphicImage.GetList();
		if ( ! this.isDisplayable() ) {
			return result;
		}
		// With zero or one blend list, the graphics are concatenated in layer order.
		if ( m_blendParallaxLayers.Count != 2 ) {
			foreach ( List<ParallaxLayer> layers in m_blendParallaxLayers ) {
				foreach ( ParallaxLayer layer in layers ) {
					layer.GetGraphics( mat, ref result );
				}
			}
		} else {
			List<ParallaxLayer> layers0 = m_blendParallaxLayers[0];
			List<ParallaxLayer> layers1 = m_blendParallaxLayers[1];
			List<ActiveGraphicImage> graphics0 = ActiveGraphicImage.GetList();
			foreach ( ParallaxLayer layer in layers0 ) {
				layer.GetGraphics( mat, ref graphics0 );
			}
			List<ActiveGraphicImage> graphics1 = ActiveGraphicImage.GetList();
			foreach ( ParallaxLayer layer in layers1 ) {
				layer.GetGraphics( mat, ref graphics1 );
			}
			int j0 = 0;
			// Interleaves the two lists by name. Each first-list graphic is emitted, then, if a
			// same-named graphic appears at or after j0 in the second list, every second-list
			// graphic from j0 up to it is emitted. Second-list leftovers follow at the end. First
			// [a,b,c] and second [x,b,y] give a, b, x, b, c, y.
			foreach ( ActiveGraphicImage gi0 in graphics0 ) {
				int ndx1 = -1;
				for ( int j1 = j0; j1 < graphics1.Count; j1++ ) {
					ActiveGraphicImage gi1 = graphics1[j1];
					if ( gi0.m_name == gi1.m_name ) {
						ndx1 = j1;
						break;
					}
				}
				result.Add( gi0 );
				if ( ndx1 >= 0 ) {
					for ( int j = j0; j <= ndx1; j++ ) {
						result.Add( graphics1[j] );
					}
					j0 = ndx1 + 1;
				}
			}
			for ( int j = j0; j < graphics1.Count; j++ ) {
				result.Add( graphics1[j] );
			}
		}
		return result;
	}

	/// <summary>
	/// Orders active graphics by display index.
	/// </summary>
	private class ActiveGraphic_Comparer : IComparer<ActiveGraphic> {

		public ActiveGraphic_Comparer() {
		}

		/// <summary>
		/// Equal display indexes return 0; List.Sort is unstable, so such graphics may end up in
		/// either order.
		/// </summary>
		public int Compare(ActiveGraphic o1, ActiveGraphic o2) {
			int d0 = o1.getDisplayIndex();
			int d1 = o2.getDisplayIndex();
			if ( d0 < d1 ) {
				return -1;
			}
			else if ( d0 > d1 ) {
				return 1;
			}
			return 0;
		}
	}

	private class _Filter : Filter<SceneLocationLayer> {
		private ParallaxLayerBlender m_owner;
		private _Camera m_camera = _Camera.INVALID;

		public _Filter(ParallaxLayerBlender owner, _Camera camera) {
			m_owner = owner;
			m_camera = camera;
		}

		/// <summary>
		/// Accepts exactly the layers that isDisplayable allows for the camera given at
		/// construction.
		/// </summary>
		public bool accept(SceneLocationLayer layer) {
			return m_owner.isDisplayable(layer, m_camera);
		}
	}
}
