/*
 * Base class for a graphic layer placed in a scene location. It reads its settings from XML
 * attributes and child elements, then turns them into ActiveGraphicImage entries for each frame.
 * _ImportAttributes fills the fields and prepares the clip polygon, _Import takes a predicate
 * child element, and LocationLayerGraphicFactory picks a subclass from the element name. At draw
 * time GetGraphics builds a matrix from the static offset, flips, rotation and an optional clip
 * shape, then hands image creation to GetGraphicsImpl, which subclasses override. The margins
 * region and viewpoint fall back to the ancestor SceneLocation when they are not set on the layer
 * itself.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using System;

public class LocationLayerGraphic : ProjectComponent {

	public const string ELEMENT_NAME = "LocationLayerGraphic";
	
	private const string FIELD_PREDICATE = "predicate"; 

	// Attributes
	private const string ATTR_ENABLED                      = "enabled";
	private const string ATTR_DURATION_IN_MILLIS           = "durationInMillis";
	private const string ATTR_MARGINS_REGION               = "marginsRegion";
	private const string ATTR_GRAPHIC_TRACKING_MODE        = "attrGraphicTrackingMode";
	private const string ATTR_TRACK_CAMERA                 = "trackCamera";
	private const string ATTR_PREFERRED_CACHE_POLICY       = "preferredCachePolicy";
	private const string ATTR_SOURCE_GRID_OFFSET           = "sourceOffset";
	private const string ATTR_SOURCE_PIXEL_OFFSET          = "sourcePixelOffset";
	private const string ATTR_SOURCE_PROPORTIONAL_OFFSET   = "sourceProportionalOffset";
	private const string ATTR_FLIP_HORIZONTAL              = "flipHorizontal";
	private const string ATTR_FLIP_VERTICAL                = "flipVertical";
	private const string ATTR_ROTATION_RADIANS             = "rotationRadians";
	private const string ATTR_OVERRIDE_VIEWPOINT           = "overrideViewpoint";
	private const string ATTR_INTERP_FUNCTION              = "interpFunction";
	private const string ATTR_INTERACTIVE_WHEN_ANIMATING   = "interactiveWhenAnimating";	
	private const string ATTR_HAZE_COLOR                   = "hazeColor";
	private const string ATTR_HAZE_AMOUNT                  = "hazeAmount";
	private const string ATTR_MARGIN_FADE                  = "marginFade";
	private const string ATTR_BLUR_RADIUS                  = "blurRadius";
	private const string ATTR_CLIP_SHAPE_POINTS            = "clipShapePoints";
	private const string ATTR_CLIP_SHAPE_VALUE_MODE        = "clipShapeValueMode";
	private const string ATTR_SOUND_TRACK_ENABLED          = "soundtrackEnabled";
	

	/// <summary>
	/// While false, GetGraphics returns an empty list unless the caller passes ignoreEnabling.
	/// </summary>
	private bool         m_isEnabled = false;
	private int          m_durationMillis;
	/// <summary>
	/// Guard for getDurationInMillis: 0 means not yet computed, 1 means computing and 2 means done.
	/// A nested call made while the value is 1 returns the current m_durationMillis instead of
	/// recursing.
	/// </summary>
	private int          m_cachedDuration;
	
	/// <summary>
	/// INVALID marks the region as unset, so getMarginsRegion falls back to the parent scene or the
	/// unit rectangle.
	/// </summary>
	private Rectangle4d  m_marginsRegion = Rectangle4d.INVALID;
	
	private GraphicTrackingMode	          m_graphicTrackingMode;
	private CachePolicy                   m_preferredCachePolicy;
	private bool                          m_tracksCamera = false;
	
	private Vector2 m_sourceGridOffset;
	private Vector2 m_sourcePixelOffset;
	private Vector2 m_sourceProportionalOffset;
	
	private bool m_flipHorizontal;
	private bool m_flipVertical;
	private double m_rotationRadians;
	
	private Reference<AbstractViewpoint> m_overrideViewpoint;
	
	private InterpFunction m_interpFunction = InterpFunction.NONE;
	private bool m_interactiveWhenAnimating = false;
	
	private Color m_hazeColor;
	private float m_hazeAmount;
	private float m_marginFade;
	private int   m_blurRadius;
	private Reference<SoundComponent> m_soundTrack;
	private bool m_soundtrackEnabled;

	/// <summary>
	/// The clip shape takes effect only with three or more points. Each point is read either in the
	/// graphic's own space or as a proportion of the card, depending on m_clipShapeValueMode.
	/// </summary>
	private Vector2[] m_clipShapePoints;
	private PositionValueMode m_clipShapeValueMode;
	private CompoundPredicate m_predicate;

	private awt_BufferedImage blankImage;
	/// <summary>
	/// Cached only for RELATIVE_TO_GRAPHIC points, because getClipPolygon builds a fresh polygon on
	/// every call in card-relative mode.
	/// </summary>
	private awt_Polygon m_clipPolygon;
	private awt_Polygon m_clipInversePolygon;

	public LocationLayerGraphic() {
	}
	
	/// <summary>
	/// Base attributes are read first, then each field from its own attribute name.
	/// </summary>
	public override bool _ImportAttributes (Dictionary<string, string> attributes) {
		bool result = base._ImportAttributes(attributes);
	
		_Component.GetAttribute(attributes, ATTR_ENABLED,                     out m_isEnabled);
		_Component.GetAttribute(attributes, ATTR_DURATION_IN_MILLIS,          out m_durationMillis);
		_Component.GetAttribute(attributes, ATTR_MARGINS_REGION,              out m_marginsRegion);
		
		string graphicTrackingMode;
		_Component.GetAttribute(attributes, ATTR_GRAPHIC_TRACKING_MODE,       out graphicTrackingMode);
		// Enum.Parse throws if the string read is null or names no GraphicTrackingMode member, so
		// this attribute has to hold a valid member name.
		m_graphicTrackingMode = (GraphicTrackingMode) Enum.Parse (typeof(GraphicTrackingMode), graphicTrackingMode);
		_Component.GetAttribute(attributes, ATTR_TRACK_CAMERA,                out m_tracksCamera);
		
		string cachePolicyStr;
		_Component.GetAttribute(attributes, ATTR_PREFERRED_CACHE_POLICY,   out cachePolicyStr);
		// Like the tracking mode, this throws unless the string names a CachePolicy member.
		m_preferredCachePolicy = (CachePolicy) Enum.Parse (typeof(CachePolicy), cachePolicyStr);
		_Component.GetAttribute(attributes, ATTR_SOURCE_GRID_OFFSET,          out m_sourceGridOffset         );
		_Component.GetAttribute(attributes, ATTR_SOURCE_PIXEL_OFFSET,         out m_sourcePixelOffset        );
		_Component.GetAttribute(attributes, ATTR_SOURCE_PROPORTIONAL_OFFSET,  out m_sourceProportionalOffset );
		
		_Component.GetAttribute(attributes, ATTR_FLIP_HORIZONTAL,             out m_flipHorizontal);
		_Component.GetAttribute(attributes, ATTR_FLIP_VERTICAL,               out m_flipVertical);
		_Component.GetAttribute(attributes, ATTR_ROTATION_RADIANS,            out m_rotationRadians);
		_Component.GetAttribute<AbstractViewpoint>(attributes, ATTR_OVERRIDE_VIEWPOINT, this, out  m_overrideViewpoint);
		
		string interpFunction;
		_Component.GetAttribute(attributes, ATTR_INTERP_FUNCTION,             out interpFunction);
		// Unlike the two enums above, the interpolation function is parsed through
		// InterpFunction.fromString.
		m_interpFunction = InterpFunction.fromString(interpFunction);
		_Component.GetAttribute(attributes, ATTR_INTERACTIVE_WHEN_ANIMATING,  out m_interactiveWhenAnimating);
		
		_Component.GetAttribute(attributes, ATTR_HAZE_COLOR,                  out m_hazeColor);
		_Component.GetAttribute(attributes, ATTR_HAZE_AMOUNT,                 out m_hazeAmount);
		_Component.GetAttribute(attributes, ATTR_MARGIN_FADE,                 out m_marginFade);
		_Component.GetAttribute(attributes, ATTR_BLUR_RADIUS,                 out m_blurRadius);
		
		// Points are split on ";" within the attribute value.
		_Component.GetAttribute(attributes, ATTR_CLIP_SHAPE_POINTS,           out m_clipShapePoints, ";");
		_Component.GetAttribute(attributes, ATTR_CLIP_SHAPE_VALUE_MODE,       out m_clipShapeValueMode);

		_Component.GetAttribute(attributes, ATTR_SOUND_TRACK_ENABLED,         out m_soundtrackEnabled);
		
		// Has to run after the clip points and value mode are read, because it reads both. Only
		// graphic-relative shapes are cached here; the returned polygon is discarded.
		getClipPolygon();
		
		return result;
	}

	/// <summary>
	/// Child elements that the base class does not consume reach the switch below. Only element
	/// nodes are looked at, and anything other than a predicate element returns the base result
	/// unchanged.
	/// </summary>
	public override bool _Import(XmlTextReader reader) {
		bool     result = base._Import(reader);
		
		if(result == false) {
			XmlNodeType nType = reader.NodeType;
			if(nType != XmlNodeType.Element) {
				return result;
			}
			switch(reader.Name) {
				case FIELD_PREDICATE:
					// Only the first imported predicate is kept. The element counts as consumed,
					// returning true, even when the list is empty.
					List<CompoundPredicate>  predicates = ComponentList<CompoundPredicate>.Import(reader);
					if (predicates.Count > 0) {
						setPredicate(predicates[0]);
					}
					result = true;
					break;
					
			}
		}
		return result;
	}

	public override string Type() {
		return ELEMENT_NAME;
	}

	/// <summary>
	/// Builds the subclass matching the element name. It returns null for an unknown name, a
	/// failed import, or a reader that is not positioned on an element.
	/// </summary>
	public static LocationLayerGraphic LocationLayerGraphicFactory(XmlTextReader reader) {
		// A reader on a non-element node, such as whitespace or an end tag, is logged and yields
		// null.
		if (reader.NodeType != XmlNodeType.Element) {
			Debug.Log("Using LocationLayerGraphicFactory to parse "+reader.NodeType.ToString() + " : " + reader.Name);
			return null;
		}
	
		LocationLayerGraphic result = null;
	
		// Each case builds the matching subclass and keeps it only if its Import returns true.
		// Otherwise result stays null and the caller gets nothing for that element.
		switch(reader.Name) {
			case LinkedGraphic.ELEMENT_NAME:
				LinkedGraphic linkedGraphic = new LinkedGraphic();
				if (linkedGraphic.Import(reader)) {
					result = linkedGraphic;
				}
				break;
			case LayeredImageGraphic.ELEMENT_NAME:
				LayeredImageGraphic layeredImageGraphic = new LayeredImageGraphic();
				if (layeredImageGraphic.Import(reader)) {
					result = layeredImageGraphic;
				}
				break;
			case ShadowGraphic.ELEMENT_NAME:
				ShadowGraphic shadowGraphic = new ShadowGraphic();
				if (shadowGraphic.Import(reader)) {
					result = shadowGraphic;
				}
				break;
			case MotionKeyframesGraphic.ELEMENT_NAME:
				MotionKeyframesGraphic motionGraphic = new MotionKeyframesGraphic();
				if (motionGraphic.Import(reader)) {
					result = motionGraphic;
				}
				break;
			case PlayListGraphic.ELEMENT_NAME:
				PlayListGraphic playListGraphic = new PlayListGraphic();
				if (playListGraphic.Import(reader)) {
					result = playListGraphic;
				}
				break;
			case HoleGraphic.ELEMENT_NAME:
				HoleGraphic holeGraphic = new HoleGraphic();
				if (holeGraphic.Import(reader)) {
					result = holeGraphic;
				}
				break;
			case SpriteSequenceGraphic.ELEMENT_NAME:
				SpriteSequenceGraphic spriteGraphic = new SpriteSequenceGraphic();
				if (spriteGraphic.Import(reader)) {
					result = spriteGraphic;
				}
				break;
			case ConditionalGraphic.ELEMENT_NAME:
				ConditionalGraphic conditionalGraphic = new ConditionalGraphic();
				if (conditionalGraphic.Import(reader)) {
					result = conditionalGraphic;
				}
				break;
			case ConditionalOffsetGraphic.ELEMENT_NAME:
				ConditionalOffsetGraphic conditionalOffsetGraphic = new ConditionalOffsetGraphic();
				if (conditionalOffsetGraphic.Import(reader)) {
					result = conditionalOffsetGraphic;
				}
				break;
			case ScriptedGraphic.ELEMENT_NAME:
				ScriptedGraphic scriptedGraphic = new ScriptedGraphic();
				if (scriptedGraphic.Import(reader)) {
					result = scriptedGraphic;
				}
				break;
			case ProgressiveRevealGraphic.ELEMENT_NAME:
				ProgressiveRevealGraphic revealGraphic = new ProgressiveRevealGraphic();
				if (revealGraphic.Import(reader)) {
					result = revealGraphic;
				}
				break;

			// Unknown element names are logged with the reader's line number and produce null.
			default:
				Debug.Log("@" + reader.LineNumber + ": Unknown graphic type " + reader.Name );
				break;
		}
		
		return result;
	}

	public virtual void preload() {
	}
	
	public bool isEnabled() {
		return m_isEnabled;
	}
	
	public virtual awt_AlphaComposite getAlphaComposite() {
		return awt_AlphaComposite.SrcOver;
	}
	
	public virtual bool canSetMarginsRegion() {
		return true;
	}
	
	public virtual Rectangle4d getMarginsRegion() {
		return getMarginsRegion(true);
	}

	/// <summary>
	/// Resolution order: a valid region on this layer wins. Otherwise INVALID is returned when
	/// inheritance is off, then the parent SceneLocation's region, and UNIT_RECTANGLE when there is
	/// no such scene.
	/// </summary>
	public Rectangle4d getMarginsRegion(bool inheritFromScene) {
		if (m_marginsRegion.Valid()){
			return m_marginsRegion;
		}
		
		if (!inheritFromScene) {
			return Rectangle4d.INVALID;
		}
		
		SceneLocation parentScene = getAncestorByType<SceneLocation>();
		if (parentScene != null){
			return parentScene.getMarginsRegion();
		}
		
		return Rectangle4d.UNIT_RECTANGLE;
	}
	
	public Rectangle4d getViewport(bool includeMargins) {
		Rectangle4d result = getViewpoint().getViewport();
		// With margins, the viewpoint's viewport is narrowed by the proportional margins region;
		// without them, the full viewport is returned.
		return includeMargins ? result.fromProportional(getMarginsRegion()) : result;
	}

	public CachePolicy getPreferredCachePolicy() {
		return m_preferredCachePolicy;
	}
	
	public bool isMovingWindow() {
		// Any of the three grid tracking modes counts as a moving window; only TRACK_TILE does
		// not.
		return ! getGraphicTrackingMode().Equals(GraphicTrackingMode.TRACK_TILE);
	}
	
	public GraphicTrackingMode getGraphicTrackingMode() {
		return m_graphicTrackingMode;
	}
	
	public Vector2 getSourceGridOffset() {
		return m_sourceGridOffset;
	}


	public Vector2 getSourcePixelOffset() {
		return m_sourcePixelOffset;
	}


	public Vector2 getSourceProportionalOffset() {
		return m_sourceProportionalOffset;
	}

	public bool isFlipHorizontal() {
		return m_flipHorizontal;
	}


	public bool isFlipVertical() {
		return m_flipVertical;
	}
	
	public double getRotationRadians() {
		return m_rotationRadians;
	}

	public AbstractViewpoint getOverrideViewpoint() {
		return m_overrideViewpoint.resolve();
	}
	
	public InterpFunction getInterpFunction() {
		return m_interpFunction;
	}

	public bool isInteractiveWhenAnimating() {
		return m_interactiveWhenAnimating;
	}
	
	public Color getHazeColor() {
		return m_hazeColor;
	}
	
	/**
	 * @return the color and alpha-blend for the haze, combined
	 */
	public Color getHazeBlendColor() {
		// The haze amount becomes the alpha of the haze colour, so an amount of 0 gives a fully
		// transparent haze.
		return new Color(m_hazeColor.r, m_hazeColor.g, m_hazeColor.b, m_hazeAmount);
	}
		
	public float getHazeAmount() {
		return m_hazeAmount;
	}
	
	public float getMarginFade() {
		return m_marginFade;
	}
	
	public int getBlurRadius() {
		return m_blurRadius;
	}
	
	public bool isSoundtrackEnabled() {
		return m_soundtrackEnabled;
	}
	
	public bool tracksCamera() {
		return m_tracksCamera;
	}	
	
 	public enum CachePolicy {
		NO_CACHE,
		CACHE_CROPPED,
		CACHE_UNCROPPED
	}
	
	/**
	 * These represent possible methods to choose an offset source.
	 */
	public enum GraphicTrackingMode{
		TRACK_TILE,
		TRACK_GRID,
		TRACK_GRID_VERTICAL,
		TRACK_GRID_HORIZONTAL
	}
	
	/**
	 * A set of transforms that can be specified as part of a ActiveGraphicImage.
	 */
	public enum ImageEffect {
		SCALE_TO_OUTPUT,
		HAZE,
		BLUR,
		FLIP,
		ROTATE,
		MARGIN_FADE
	}

	public enum PaintQuality {
		HIGH,
		MEDIUM,
		LOW
	}

	public enum PositionValueMode {
		RELATIVE_TO_GRAPHIC,
		RELATIVE_TO_CARD
	};
	


	public List<Vector2> getClipShapePoints() {
		// Hands out a new list, so callers cannot change the stored array through it; null stays
		// null.
		return m_clipShapePoints ==  null ? null : new List<Vector2>(m_clipShapePoints);
	}

	public PositionValueMode getClipShapeValueMode() {
		return m_clipShapeValueMode;
	}
	
	public bool isEffectedByGridCoords() {
		return isMovingWindow();
	}
	
	public virtual bool isAnimated() {
		return false;
	}
	
	public virtual bool isEmpty() {
		return true;
	}

	/// <summary>
	/// The base layer adds only itself. Composite subclasses can override this to add their parts
	/// to the supplied list.
	/// </summary>
	public virtual FixedCapacityList<LocationLayerGraphic> getComponentGraphics(FixedCapacityList<LocationLayerGraphic> result) {
		result.Add(this);
		return result;
	}

	public int getDurationInMillis() { 
		// The virtual _getDurationInMillis runs only once; later calls return the stored result.
		if(m_cachedDuration == 0) {
			m_cachedDuration = 1;
			m_durationMillis = _getDurationInMillis();
			m_cachedDuration = 2;
		}
		return m_durationMillis;
	}
	
	/// <summary>
	/// The base version returns the imported duration; subclasses override it to compute their own.
	/// </summary>
	public virtual int _getDurationInMillis() {
		return m_durationMillis;
	}
	
	public Viewpoint getViewpoint() {
		// An override viewpoint takes priority over the scene's viewpoint. Null is returned when
		// neither exists.
		Viewpoint resolved = getOverrideViewpoint();
		if (resolved != null){
			return resolved;
		}
		
		SceneLocation parentScene = getAncestorByType<SceneLocation>();
		if (parentScene == null){
			return null;
		}
		return getAncestorByType<SceneLocation>().getViewpoint();
	}

	/// <summary>
	/// Sums three offsets per axis: grid cells times CARD_SIZE, the proportional offset converted
	/// through CARD_RECT and truncated to int, and the raw pixel offset. For example, a grid x of 2
	/// with pixel x of 3 gives 2 * CARD_SIZE + 3 plus the truncated proportional part.
	/// </summary>
	public Vector2 getStaticOffset() {
		Vector2 gridOffset = getSourceGridOffset();
		Vector2 propOffset = getSourceProportionalOffset();
		Vector2 offsetInPixels = PatchworkProject.CARD_RECT.fromProportional(propOffset);
		Vector2 pixelOffset = getSourcePixelOffset();
		return new Vector2(
			gridOffset.x * PatchworkProject.CARD_SIZE + (int)offsetInPixels.x + pixelOffset.x, 
			gridOffset.y * PatchworkProject.CARD_SIZE + (int)offsetInPixels.y + pixelOffset.y);
	}
	
	/// <summary>
	/// TRACK_GRID moves on both axes, TRACK_GRID_HORIZONTAL only on x and TRACK_GRID_VERTICAL only
	/// on y. TRACK_TILE gets no grid movement, only the additional offset.
	/// </summary>
	public Vector2 getDynamicOffset(GridCoords gridCoords, float elapsedFraction) {
		Vector2 result = Vector2.zero;
		if (m_graphicTrackingMode == GraphicTrackingMode.TRACK_GRID 
		 || m_graphicTrackingMode == GraphicTrackingMode.TRACK_GRID_HORIZONTAL) {
			// The offset runs opposite to the column and is rounded. A column of 1.5 gives -1.5 *
			// CARD_SIZE rounded to the nearest int.
			int horizOffsetFromGridCoords = (int)System.Math.Round(PatchworkProject.CARD_SIZE * - gridCoords.getColDouble());
			result.x += horizOffsetFromGridCoords;
		}
		if (m_graphicTrackingMode == GraphicTrackingMode.TRACK_GRID 
		 || m_graphicTrackingMode == GraphicTrackingMode.TRACK_GRID_VERTICAL) {
			int vertOffsetFromGridCoords = (int)System.Math.Round(PatchworkProject.CARD_SIZE * - gridCoords.getRowDouble());
			result.y += vertOffsetFromGridCoords;
		}

		// The elapsed fraction is first reshaped by the interpolation function before subclasses
		// turn it into an extra offset.
		Vector2 additionalOffset = getAdditionalOffset(m_interpFunction.getInterpFraction(elapsedFraction));
		result += additionalOffset;
		
		return result;
	}
	
	public Rectangle4d getOutputBounds() {
		// The output bounds are the card rectangle narrowed by the margins region, so unset
		// margins with no parent scene give the full card.
		return PatchworkProject.CARD_RECT.fromProportional(getMarginsRegion());
	}
	
	public Vector2 getOutputSize() {
		return getOutputBounds().getSize();
	}
	
	public CompoundPredicate getPredicate() {
		return m_predicate;
	}
	
	public bool hasEffects() {
		// True when any image effect is active. Rotation counts only when MathUtils.epsilonEquals,
		// at a tolerance of 0.01, finds it different from zero.
		return m_blurRadius > 0 
			|| m_flipHorizontal 
			|| m_flipVertical 
			|| m_marginFade > 0f 
			|| m_hazeAmount > 0f 
			|| ! MathUtils.epsilonEquals(m_rotationRadians, 0.0, 0.01);
	}
	
	public virtual CachePolicy getCachePolicy() {
		return m_preferredCachePolicy;
	}
	
	protected PaintQuality getDefaultQuality() {
		return PaintQuality.MEDIUM;
	}
	
	public virtual Vector2 getAdditionalOffset(float elapsedFraction) {
		return Vector2.zero;
	}	

	public virtual void freeResources() {
	}

	// Subclasses can use this to adjust the length of time that the layer plays
	// For instance, the playlistgraphic might adjust the timing of its subentries
	// Another use is trimming
	protected void setDurationInMillis(int durationInMillis) {
		// This changes only the stored value. Once getDurationInMillis has cached its result, that
		// cached result is what later calls return.
		m_durationMillis = durationInMillis;
	}

	protected bool isPreloadEnabled() {
		// Without a Card ancestor, preloading is reported as off.
		Card card = getAncestorByType<Card>();
		if (card == null){
			return false;
		}
		return card.isPreloadEnabled();
	}
	
	protected bool isPublishEnabled() {
		// Without a Card ancestor, publishing is reported as off.
		Card card = getAncestorByType<Card>();
		if (card == null){
			return false;
		}
		return card.isPublishEnabled();
	}
	
	protected awt_Polygon getClipPolygon() {
		// With fewer than three points, nothing is built and the cached field, normally null, is
		// returned.
		if (m_clipPolygon == null && m_clipShapePoints != null && m_clipShapePoints.Length > 2){
			if (m_clipShapeValueMode == PositionValueMode.RELATIVE_TO_CARD) {
				Rectangle4d cardSize = PatchworkProject.CARD_RECT;
				Vector2[] normed = new Vector2[m_clipShapePoints.Length];
				for (int i = 0; i < m_clipShapePoints.Length; i++) {
					// Card-relative points are treated as proportions of CARD_RECT and truncated
					// to whole pixels. A new polygon is returned on each call and never stored.
					Vector2 result = cardSize.fromProportional(m_clipShapePoints[i]);
					normed[i] = new Vector2((int)result.x, (int)result.y);
				}
				return new awt_Polygon(normed);
			} else {
				m_clipPolygon = new awt_Polygon(m_clipShapePoints);
				return m_clipPolygon;
			}
		}
		return m_clipPolygon;
	}

	private void setPredicate(CompoundPredicate predicate) {
		// A non-null predicate is also registered as a child component; null just clears the
		// field.
		m_predicate = predicate;
		if (m_predicate != null) {
			registerChild(predicate);
		}
	}

	protected GameObject m_go;
	/// <summary>
	/// This does nothing until a subclass has assigned m_go.
	/// </summary>
	public void SetActive(bool active) {
		if(m_go != null) {
			m_go.SetActive(active);
		}
	}
	/// <summary>
	/// One shared empty list is returned by every layer that has no textures, so callers must not
	/// add to it.
	/// </summary>
	static List<VirtualTexture> s_empty = new List<VirtualTexture>();
	public virtual List<VirtualTexture> GetTextures() { return s_empty; }

	/// <summary>
	/// Builds the matrix for this frame and returns the images to draw. Subclasses supply the
	/// images through GetGraphicsImpl, and this method layers offset, flip, rotation, clip and haze
	/// around them.
	/// </summary>
	public List<ActiveGraphicImage> GetGraphics(float elapsedFraction, GridCoords currentGridCoords, Matrix4x4 mat, bool ignoreEnabling=false) {
		if(isEnabled() == false && ignoreEnabling == false) {
			return ActiveGraphicImage.GetList();
		}

		// The interpolated fraction is computed once here and passed to GetGraphicsImpl.
		float interpFract = m_interpFunction.getInterpFraction(elapsedFraction);
		// The incoming matrix is kept for the clip wrapper, while the children are built in their
		// own identity space.
		Matrix4x4 templateMat = mat;

		bool clipPath = m_clipShapePoints != null && m_clipShapePoints.Length >= 3;
		if(clipPath) {
			mat = Matrix4x4.identity;
		}

		Vector3 offsetV = getStaticOffset();
		// The static offset is mapped through the current matrix and added to its translation
		// column.
		Vector3 offsetP = (Vector3)(mat * offsetV);
		mat.m03 += offsetP.x;
		mat.m13 += offsetP.y;

		// FLIPS
		bool needsFlip = m_flipHorizontal || m_flipVertical;
		
		Rect rect = getOutputBounds().asRect();
		if(needsFlip) {
			// The scale of -1 mirrors the image about the origin, and the translation by the card
			// dimension moves it back onto the card. A horizontal flip maps x to CARD_DIMENSION.x
			// - x.
			Vector3 tV = new Vector3(m_flipHorizontal ? PatchworkProject.CARD_DIMENSION.x : 0, m_flipVertical ? PatchworkProject.CARD_DIMENSION.y : 0, 0);
			Quaternion tQ = Quaternion.identity;
			Vector3 tS = new Vector3(m_flipHorizontal ? -1 : 1, m_flipVertical ? -1 : 1, 1);
			Matrix4x4 tMat = Matrix4x4.TRS(tV, tQ, tS);
			
			mat = mat * tMat;
		}
		
		// ROTATIONS
		if(m_rotationRadians != 0) {
			// translate center of card to origin
			// rotate
			// translate back

			Vector3 tC = new Vector3(PatchworkProject.CARD_SIZE / 2, PatchworkProject.CARD_SIZE / 2, 0);
			Vector3 scale1 = new Vector3(1, 1, 1);
			float degs = Mathf.Rad2Deg * (float)m_rotationRadians;
			Quaternion pivotR = Quaternion.Euler(0, 0, degs);
			Matrix4x4 axisT1 = Matrix4x4.TRS(Vector3.zero, pivotR, scale1);
			
			// The translation is removed so that the rotation acts only on the linear part. It is
			// restored afterwards, together with the mapped card centre.
			float offsetX = mat.m03;
			float offsetY = mat.m13;
			mat.m03 = 0;
			mat.m13 = 0;

			// rotate about origin in our local space, then add offset back
			tC = (Vector3)(mat * (Vector4)tC);
			mat.m03 -= tC.x;
			mat.m13 -= tC.y;
			// The rotation is pre-multiplied, so it applies after the existing scale and flip.
			mat = axisT1 * mat;
			mat.m03 += offsetX;
			mat.m13 += offsetY;
			mat.m03 += tC.x;
			mat.m13 += tC.y;
		}
			
		// RETURN THE FINAL RESULT
		List<ActiveGraphicImage> result = null;
		if(clipPath) {
			
			// With a clip shape, the result is one wrapper entry. The children are drawn in
			// identity space, and the wrapper carries the caller's matrix and the clip polygon.
			result = ActiveGraphicImage.GetList();
			ActiveGraphicImage clip = ActiveGraphicImage.Get();
			clip.m_aspect = 1.0f;
			clip.m_apparentSize = PatchworkProject.CARD_DIMENSION;
			clip.m_bounds = rect;
			clip.m_alpha = 1f;
			clip.m_matrix = templateMat;
			clip.m_children = GetGraphicsImpl(interpFract, true, currentGridCoords, mat);
			clip.m_clip = getClipPolygon();
			// With no children, the mask is inverted, so the clip polygon acts as a cutout.
			clip.m_invertMask = clip.m_children == null || clip.m_children.Count == 0;
			clip.m_hole = true;
			result.Add(clip);
		} else {
			result = GetGraphicsImpl(interpFract, true, currentGridCoords, mat);
			
			// Flip flags and haze are copied only onto unclipped images. Each image's existing
			// haze is combined with this layer's haze blend colour.
			foreach(ActiveGraphicImage agi in result) {
				if(needsFlip) { 
					agi.m_flipHorizontal = m_flipHorizontal;
					agi.m_flipVertical = m_flipVertical;
				}
				agi.m_haze = HazeColour.Accumulate(agi.m_haze, getHazeBlendColor());
			}
		}

		return result;
	}

	/// <summary>
	/// The base layer produces no images; subclasses override this to supply them.
	/// </summary>
	protected virtual List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale, GridCoords gridCoords, Matrix4x4 mat) {
		return ActiveGraphicImage.GetList();
	}

	public override bool PostLoadImpl()
	{
		return base.PostLoadImpl();
	}

}
