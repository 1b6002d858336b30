/*
 * Builds the UI mesh for the playing grid. The grid is a background quad whose colour fades in
 * from transparent, inner row and column lines that grow in one after another, and a border drawn
 * by ProgressRectanglePainter, all driven by one prologue fraction. An optional instruction
 * animation is drawn on top. Each frame it also sizes and fades four margin images around the
 * grid. When a margin image is replaced, the old texture is unloaded unless the new image shares
 * it. Init must run before any mesh is built or any fraction is set, because it creates the layout
 * reference and the border painter that both of those use.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class PlayingGridPainter : Graphic
{
	public InstructionAnimation
		m_instructionAnimation;
	private PlayingGridLayout
		m_layout;
	private awt_Container
		m_container;
	private ProgressRectanglePainter
		m_borderPainter;
	private float
		m_fractionComplete,
		gridScale	= 1,
		gridAlpha	= 1,
		marginAlpha	= 1;
	private GridCoords
		m_selectedGridCoords;
	private InterpolationFunction
		m_interpFunc;
	private awt_BufferedImage
		m_backgroundImage,
		scaledLeftMarginImage,
		scaledRightMarginImage,
		scaledTopMarginImage,
		scaledBottomMarginImage;
	private static Color32
		BOUNDARY_LINE_COLOR = new Color32(200, 200, 200, 255);

	public PlayingGridPainter() {
		// Pointer events pass through this graphic to whatever lies beneath it.
		raycastTarget = false;
	}

	public override Texture mainTexture {
		get {
			// With the plain white texture, the vertex colours alone decide what is drawn.
			return Graphic.s_WhiteTexture;
		}
	}

	/// <summary>
	/// Called by the UI system whenever the graphic is dirty, which Update forces every frame. The
	/// order of steps is background quad, inner lines, border, then instruction animation, so each
	/// later part is drawn over the earlier ones.
	/// </summary>
	protected override void OnPopulateMesh(VertexHelper vbo) {
		float
			fractionComplete = getAdjustedFractionComplete();
		Rect
			bounds = rectTransform.rect;

		vbo.Clear();

		Vector2
			vecBottomLeft,
			vecTopLeft,
			vecTopRight,
			vecBottomRight;
		Color
			clearColor = Color.white;
		// Lerping from transparent white gives full transparency at fraction 0 and exactly
		// GRID_BG_COLOR at fraction 1.
		clearColor.a = 0;
		Color
			color = Color.Lerp(clearColor, PatchworkProject.GRID_BG_COLOR, fractionComplete);

		color.a *= gridAlpha;

		// The grid is scaled about the centre of the rect. For example, a 400-wide rect with
		// gridScale 0.5 gives a 200-wide grid whose xMin sits 100 in from the rect's xMin.
		float
			proportionX = gridScale * PatchworkProject.CARD_SIZE,
			proportionY = gridScale * PatchworkProject.CARD_SIZE,
			gridBoundsWidth = bounds.width * gridScale,
			gridBoundsHeight = bounds.height * gridScale;
		Rect
			gridBounds = new Rect (bounds.xMin + (bounds.width - gridBoundsWidth) / 2,
				                   bounds.yMin + (bounds.height - gridBoundsHeight) / 2,
				                   gridBoundsWidth,
				                   gridBoundsHeight);

		vecBottomLeft = new Vector2
		(gridBounds.xMin, gridBounds.yMin);
		vecTopLeft = new Vector2
		(gridBounds.xMin, gridBounds.yMax);
		vecTopRight = new Vector2
		(gridBounds.xMax, gridBounds.yMax);
		vecBottomRight = new Vector2
		(gridBounds.xMax, gridBounds.yMin);

		VBOUtil.DrawQuad(vbo, vecBottomLeft, vecTopLeft, vecTopRight, vecBottomRight, color);

		Color
			lineColor0 = BOUNDARY_LINE_COLOR;
		lineColor0.a *= gridAlpha;
		float
			thickness = 1;

		// Only inner row boundaries get lines (1 to rows-1); the outer edges are covered by the
		// border painter. For 2 rows, row 1 has startFraction 0.5 - 0.125 = 0.375, and higher rows
		// start earlier. Each line is drawn from its right end towards its left.
		for (int row = 1, n = m_layout.getRows(); row < n; row++) {
			float
				y = gridBounds.yMin + row * proportionY;
			Vector2
				start = new Vector2(gridBounds.xMin, y),
				end = new Vector2(gridBounds.xMin + gridBounds.width, y);
			float
				startFraction = 0.5f - 0.25f / m_layout.getRows() * row,
				lineFraction = MathUtils.clamp(MathUtils.rangeFraction(fractionComplete, startFraction, 1f), 0f, 1f);

			// A thickness vector of (0, thickness) widens a horizontal line vertically.
			drawLine(vbo, end, start, lineFraction, lineColor0, new Vector2(0, thickness));
		}

		for (int column = 1, n = m_layout.getColumns(); column < n; column++) {
			float
				x = gridBounds.xMin + column * proportionX;
			Vector2
				start = new Vector2(x, gridBounds.yMin),
				end = new Vector2(x, gridBounds.yMin + gridBounds.height);
			// Column starts rise with the column index. For 2 columns, column 1 starts at 0.125.
			// Each line is drawn from its top end down.
			float
				startFraction = 0.25f / m_layout.getColumns() * column,
				lineFraction = MathUtils.clamp(MathUtils.rangeFraction(fractionComplete, startFraction, 1f), 0f, 1f);

			drawLine(vbo, end, start, lineFraction, lineColor0, new Vector2(thickness, 0));
		}

		// The border follows the scaled grid bounds on every rebuild. Its percent is set only in
		// setPrologueFractionComplete.
		m_borderPainter.setControlRectangle(gridBounds);
		m_borderPainter.PopulateMesh(vbo, gridAlpha);

		if(m_instructionAnimation != null) {
			// This receives the unscaled rect bounds, not the grid bounds.
			m_instructionAnimation.PopulateMesh(vbo, bounds);
		}
	}

	/// <summary>
	/// Draws the part of a line that runs from <paramref name="from"/> towards <paramref name="to"/>.
	/// </summary>
	/// <param name="vbo">vertex helper</param>
	/// <param name="from">from.</param>
	/// <param name="to">to.</param>
	/// <param name="fractionComplete">how much of the line to draw</param>
	/// <param name="color">color</param>
	/// <param name="thickness">thickness.</param>
	private void drawLine(VertexHelper vbo, Vector2 from, Vector2 to, float fractionComplete, Color color, Vector2 thickness) {
		// The int casts truncate the end point to whole units. At fraction 0 the line has zero
		// length, starting and ending at from.
		Vector2 point = new Vector2(
				           (int) MathUtils.interpolate(fractionComplete, from.x, to.x),
				           (int) MathUtils.interpolate(fractionComplete, from.y, to.y));

		VBOUtil.DrawLine(vbo, from, point, color, thickness);
	}

	public void Init(PlayingGridLayout layout, awt_Container container) {
		m_layout = layout;
		m_container = container;
		m_borderPainter = new ProgressRectanglePainter();
		m_selectedGridCoords = new GridCoords(0, 0);

		setPrologueFractionComplete(0);
	}

	/// <summary>
	/// Left and right images are scaled so their height matches the grid height from the layout;
	/// top and bottom images are scaled to match its width. For example, a 600-high grid and a
	/// 300-high left image give scale 2. Alpha is set for each side even when that side has no
	/// image.
	/// </summary>
	private void UpdateMargins() {
		Rect
			bounds = rectTransform.rect;
		Rect
			gridBounds = m_layout.getGridBounds(m_container);

		MarginImage.SetAlpha(MarginImage.Side.LEFT, marginAlpha);

		if (scaledLeftMarginImage != null) {
			float
				scale = gridBounds.height / scaledLeftMarginImage.getHeight();
			Rect
				rect = new Rect(bounds.center.x - (scale * scaledLeftMarginImage.getWidth()),
					            bounds.center.y,
					            scale * scaledLeftMarginImage.getWidth(),
					            scale * scaledLeftMarginImage.getHeight());

			MarginImage.SetRect(MarginImage.Side.LEFT, rect);
		}
		MarginImage.SetAlpha(MarginImage.Side.RIGHT, marginAlpha);

		if (scaledRightMarginImage != null) {
			float
				scale = gridBounds.height / scaledRightMarginImage.getHeight();
			Rect
				rect = new Rect(bounds.center.x + bounds.width,
					            bounds.center.y,
					            scale * scaledRightMarginImage.getWidth(),
					            scale * scaledRightMarginImage.getHeight());

			MarginImage.SetRect(MarginImage.Side.RIGHT, rect);
		}
		MarginImage.SetAlpha(MarginImage.Side.TOP, marginAlpha);

		if (scaledTopMarginImage != null) {
			float
				scale = gridBounds.width / scaledTopMarginImage.getWidth();
			Rect
				rect = new Rect(bounds.center.x,
					            bounds.center.y + bounds.height,
					            scale * scaledTopMarginImage.getWidth(),
					            scale * scaledTopMarginImage.getHeight());

			MarginImage.SetRect(MarginImage.Side.TOP, rect);
		}
		MarginImage.SetAlpha(MarginImage.Side.BOTTOM, marginAlpha);

		if (scaledBottomMarginImage != null) {
			float
				scale = gridBounds.width / scaledBottomMarginImage.getWidth();
			Rect
				rect = new Rect(bounds.center.x,
					            -scale * scaledBottomMarginImage.getHeight(),
					            scale * scaledBottomMarginImage.getWidth(),
					            scale * scaledBottomMarginImage.getHeight());

			MarginImage.SetRect(MarginImage.Side.BOTTOM, rect);
		}
	}

	void Update() {
		UpdateMargins();
		// Marking the graphic dirty every frame rebuilds the mesh each frame. This is why
		// setGridScale and setGridAlpha take effect without marking it dirty themselves.
		SetAllDirty();
	}

	public void setSelectedGridCoords(GridCoords selectedGridCoords) {
		m_selectedGridCoords = selectedGridCoords;
	}

	/// <summary>
	/// Unloads the old image's texture unless the new image uses the same texture. A null old
	/// image, or an old image with no texture, does nothing.
	/// </summary>
	private void UnloadIfUnused(awt_BufferedImage oldImage, awt_BufferedImage newImage) {
		if (oldImage != null) {
			Texture2D
				oldTexture = oldImage.GetSprite().texture;
			if (null != oldTexture) {
				if (newImage != null) {
					Texture2D
						newTexture = newImage.GetSprite().texture;
					if (null != newTexture && newTexture.Equals(oldTexture)) {
						return;
					}
				}
				Resources.UnloadAsset(oldTexture);
			}
		}
	}

	public awt_BufferedImage getLeftMarginImage() {
		return scaledLeftMarginImage;
	}

	public void setLeftMarginImage(awt_BufferedImage leftMarginImage) {
		// Each margin setter hands the new sprite over first, then unloads the old texture, then
		// stores the new image. This keeps the stored reference pointing at the old image until
		// its texture has been handled.
		MarginImage.SetSprite(MarginImage.Side.LEFT, leftMarginImage);
		UnloadIfUnused(scaledLeftMarginImage, leftMarginImage);
		scaledLeftMarginImage = leftMarginImage;
	}

	public awt_BufferedImage getRightMarginImage() {
		return scaledRightMarginImage;
	}

	public void setRightMarginImage(awt_BufferedImage rightMarginImage) {
		MarginImage.SetSprite(MarginImage.Side.RIGHT, rightMarginImage);
		UnloadIfUnused(scaledRightMarginImage, rightMarginImage);
		scaledRightMarginImage = rightMarginImage;
	}

	public awt_BufferedImage getTopMarginImage() {
		return scaledTopMarginImage;
	}

	public void setTopMarginImage(awt_BufferedImage topMarginImage) {
		MarginImage.SetSprite(MarginImage.Side.TOP, topMarginImage);
		UnloadIfUnused(scaledTopMarginImage, topMarginImage);
		scaledTopMarginImage = topMarginImage;
	}

	public awt_BufferedImage getBottomMarginImage() {
		return scaledBottomMarginImage;
	}

	public void setBottomMarginImage(awt_BufferedImage bottomMarginImage) {
		MarginImage.SetSprite(MarginImage.Side.BOTTOM, bottomMarginImage);
		UnloadIfUnused(scaledBottomMarginImage, bottomMarginImage);
		scaledBottomMarginImage = bottomMarginImage;
	}

	/// <summary>
	/// Column 0 puts the button just left of the cell (x -0.12); any other column puts it just
	/// right (x 1.06). Row 0 puts it at y 0 and any other row at y 0.94. In each case the size is
	/// 0.06 of the cell, mapped through fromProportional onto the cell bounds.
	/// </summary>
	public Rect getDeleteButtonBounds(GridCoords coords) {
		Rectangle4d
			proportionalBounds;
		if (coords.getCol() == 0) {
			if (coords.getRow() == 0) {
				proportionalBounds = new Rectangle4d(-0.12f, 0, 0.06f, 0.06f);
			} else {
				proportionalBounds = new Rectangle4d(-0.12f, 0.94f, 0.06f, 0.06f);
			}
		} else {
			if (coords.getRow() == 0) {
				proportionalBounds = new Rectangle4d(1.06f, 0, 0.06f, 0.06f);
			} else {
				proportionalBounds = new Rectangle4d(1.06f, 0.94f, 0.06f, 0.06f);
			}
		}
		Rect
			cellBounds = m_layout.getGridCellBounds(m_container, coords);

		return new Rectangle4d(cellBounds).fromProportional(proportionalBounds).asRect();
	}

	public void setPrologueFractionComplete(float fractionComplete) {
		m_fractionComplete = fractionComplete;
		// The border's percent uses the adjusted fraction. For example, an adjusted 0.6 becomes 60
		// percent.
		m_borderPainter.setPercentComplete(getAdjustedFractionComplete() * 100);
		SetAllDirty();
	}

	public void setInterpFunc(InterpolationFunction interpFunc) {
		m_interpFunc = interpFunc;
		SetAllDirty();
	}

	public void setGridScale(float gridScale) {
		this.gridScale = gridScale;
	}

	public void setGridAlpha(float gridAlpha) {
		this.gridAlpha = gridAlpha;
	}

	public void setMarginAlpha(float marginAlpha) {
		this.marginAlpha = marginAlpha;
	}

	public float getMarginAlpha() {
		return marginAlpha;
	}

	/// <summary>
	/// With an interpolation function set, the raw prologue fraction is mapped through it;
	/// otherwise the raw fraction is returned unchanged.
	/// </summary>
	private float getAdjustedFractionComplete() {
		if (m_interpFunc != null) {
			return m_interpFunc.getInterpFraction(m_fractionComplete);
		}
		return m_fractionComplete;
	}
}
