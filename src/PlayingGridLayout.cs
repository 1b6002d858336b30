/*
 * Maps grid coordinates to pixel rectangles inside a container and places components on them. The
 * usable area is the container minus its insets and an 8-unit margin on each side. The grid there
 * is either cols×rows card-sized cells, centred, or, when stretching is allowed, the largest
 * centred square. Cells divide the grid evenly in whole units. setComponentCoords records a
 * component's cell and sets its bounds at once, and layoutContainer later reapplies the recorded
 * cells.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/**
 * Lays out components in a grid of card-sized cells.
 */
public class PlayingGridLayout : awt_LayoutManager {

	private const int m_margins = 8;
	private const int m_hGap = 20;

	private int m_rows;
	private int m_cols;
	private Vector2 m_cardSize;
	
	/// <summary>
	/// Cell assigned to each component; layoutContainer leaves components without an entry where
	/// they are.
	/// </summary>
	private Dictionary<awt_Component, GridCoords> m_componentCoords;
	private bool m_allowGridStretch;
	
	public PlayingGridLayout(int rows, int cols, Vector2 cardSize)
	{
		// Only the case where both are zero is rejected; a single zero dimension is accepted.
		if(rows == 0 && cols == 0) 
		{
			throw new System.ArgumentOutOfRangeException("rows and cols cannot both be zero");
		}
		m_rows = rows;
		m_cols = cols;
		m_cardSize = cardSize;
		m_componentCoords = new Dictionary<awt_Component, GridCoords>();
	}

	public int getRows() {
		return m_rows;
	}
	public void setRows(int rows) {
		m_rows = rows;
	}
	public int getColumns() {
		return m_cols;
	}
	public void setColumns(int cols) {
		m_cols = cols;
	}

	public bool isAllowGridStretch() {
		return m_allowGridStretch;
	}
	public void setAllowGridStretch(bool allowGridStretch) {
		m_allowGridStretch = allowGridStretch;
	}
	
	/** Get the bounds of the interior of the container in which cells are placed. */
	public Rect getInteriorBounds(awt_Container parent)
	{
		awt_Insets insets = parent.getInsets();
		int width = parent.getWidth() - (insets.left + insets.right + 2 * m_margins);
		int height = parent.getHeight() - (insets.top + insets.bottom + 2 * m_margins);
		// E.g. a 500×400 parent with zero insets gives (8, 8, 484, 384).
		return new Rect(insets.left + m_margins, insets.top + m_margins, width, height);
	}

	/** Get the bounds of the whole grid in which cards are placed. */
	public Rect getGridBounds(awt_Container parent)
	{
		Rect interiorBounds = getInteriorBounds(parent);
		Rect gridBounds;
		if(!m_allowGridStretch) {
			int width = (int) (m_cols * m_cardSize.x);
			int height = (int) (m_rows * m_cardSize.y);
			// Centred at fixed card size; with 3 columns and 2 rows of 100×150 cards in a 484×384
			// interior this is 300×300 at (100, 50). A grid larger than the interior gets a
			// negative offset and extends past it.
			gridBounds = new Rect(
				interiorBounds.x + (interiorBounds.width - width) / 2,
				interiorBounds.y + (interiorBounds.height - height) / 2,
				width, height);
		} else {
			// The square's side is the shorter interior dimension; a 484×384 interior gives a 384
			// square at x = 8 + 50 = 58.
			if(interiorBounds.width > interiorBounds.height) {
				gridBounds = new Rect(
					interiorBounds.x + (interiorBounds.width - interiorBounds.height) / 2,
					interiorBounds.y,
					interiorBounds.height, interiorBounds.height);
			} else {
				gridBounds = new Rect(
					interiorBounds.x,
					interiorBounds.y + (interiorBounds.height - interiorBounds.width) / 2,
					interiorBounds.width, interiorBounds.width);
			}
		}
		return gridBounds;		
	}
	
	/** Get the bounds of the cell at the specified location on the grid. */
	public Rect getCellBounds(awt_Container parent, GridCoords coords)
	{
		if(coords.Invalid()) {
			return new Rect(0, 0, 0, 0);
		}

		GridCoords gridCoords = coords.getGridCoords();
		return getGridCellBounds(parent, gridCoords);
	}
	
	/** Get the upper left corner of the cell at the specified location on the grid. */
	public Vector2 getCellLocation(awt_Container parent, GridCoords coords)
	{
		if(coords.Invalid()) {
			return Vector2.zero;
		}

		return getCellBounds(parent, coords).position;
	}
	
	/** Get the coordinates of the cell containing the given point on the grid.<br>
	*   The point must be relative to the parent container's coordinate system.
	*/
	public GridCoords getCellCoords(awt_Container parent, Vector2 point)
	{
		return getGridCellCoords(parent, point);
	}
	
	/** Get the coordinates of the cell whose center is closest to the given point.<br>
	*   The point must be relative to the parent container's coordinate system.
	*/
	public GridCoords getClosestCellCenterCoords(awt_Container parent, Vector2 location)
	{
		return getClosestGridCenterCoords(parent, location);
	}

	public Rect getGridCellBounds(awt_Container parent, GridCoords coords)
	{
		Rect gridBounds = getGridBounds(parent);
		// Truncated to whole units, so a 100-wide grid with 3 columns has 33-wide cells and leaves
		// 1 unit unused on the right.
		int width = (int) (gridBounds.width / m_cols);
		int height = (int) (gridBounds.height / m_rows);
		return new Rect(gridBounds.x + coords.getCol() * width, gridBounds.y + coords.getRow() * height, 
			width, height);
	}
	
	public Vector2 getGridCellLocation(awt_Container parent, GridCoords coords)
	{
		return getGridCellBounds(parent, coords).position;
	}
	
	public GridCoords getGridCellCoords(awt_Container parent, Vector2 point)
	{
		for(int row = 0; row < m_rows; row++) {
			for(int col = 0; col < m_cols; col++) {
				GridCoords coords = new GridCoords(row, col);
				// Unity's Rect.Contains includes the min edge and excludes the max, so a point on
				// a shared edge belongs to the right or lower cell; a point outside every cell
				// gives INVALID.
				if(getGridCellBounds(parent, coords).Contains(point)) {
					return coords;
				}
			}
		}
		return GridCoords.INVALID;
	}
	public GridCoords getClosestGridCenterCoords(awt_Container parent, Vector2 location)
	{
		GridCoords closestCenterCoords = GridCoords.INVALID;
		float centerDist = float.PositiveInfinity;
		for(int row = 0; row < m_rows; row++) {
			for(int col = 0; col < m_cols; col++) {
				GridCoords cellCoords = new GridCoords(row, col);
				Vector2 center = getGridCellBounds(parent, cellCoords).center;
				float dist = (center - location).magnitude;
				// The strict comparison keeps the earliest cell in row-major order on ties; an
				// empty grid returns INVALID.
				if(closestCenterCoords.Invalid() || dist < centerDist) {
					closestCenterCoords = cellCoords;
					centerDist = dist;
				}
			}
		}
		return closestCenterCoords;
	}
	public GridCoords getClosestGridCellCoords(awt_Container parent, Vector2 location, bool includeFractions)
	{
		Rect gridBounds = getGridBounds(parent);
		int width = (int) (gridBounds.width / m_cols);
		int height = (int) (gridBounds.height / m_rows);
		int xOffset = (int) (location.x - gridBounds.x);
		int yOffset = (int) (location.y - gridBounds.y);
		// Clamped so the result stays on the grid; e.g. with 100-wide cells and 3 columns, an x
		// offset of 350 gives 3.5, which is clamped to 2, and a negative offset gives 0.
		float colFraction = MathUtils.clamp((float) xOffset / width, 0, m_cols - 1);
		float rowFraction = MathUtils.clamp((float) yOffset / height, 0, m_rows - 1);

		if(includeFractions) {
			return new GridCoords(rowFraction, colFraction);
		} else {
			return new GridCoords((int) System.Math.Floor(rowFraction), (int) System.Math.Floor(colFraction));
		}
	}
	
	public void setComponentCoords(awt_Container parent, awt_Component component, GridCoords coords)
	{
		m_componentCoords[component] = coords;
		// Bounds are applied at once, so the component moves without waiting for the next layout
		// pass.
		Rect bounds = getGridCellBounds(parent, coords);
		component.setBounds(bounds);
	}	

	// Layout //
	
	public void addLayoutComponent(string name, awt_Component comp)
	{
	}

	public void removeLayoutComponent(awt_Component comp)
	{
		// Forgets the component's cell, so later layouts leave it where it is.
		m_componentCoords.Remove(comp);
	}

	public Vector2 preferredLayoutSize(awt_Container parent)
	{
		awt_Insets insets = parent.getInsets();
		Rectangle4d gridBounds = new Rectangle4d(getGridBounds(parent));
		// Adds the insets and margins back around the grid; with stretching on, the grid, and so
		// this size, depends on the container's current size.
		int width = (int) (insets.left + insets.right + (2 * m_margins) + gridBounds.getWidth());
		int height = (int) (insets.top + insets.bottom + (2 * m_margins) + gridBounds.getHeight());
		return new Vector2(width, height);
	}
	
	public Vector2 minimumLayoutSize(awt_Container parent)
	{
		return preferredLayoutSize(parent);
	}
	
	public void layoutContainer(awt_Container parent)
	{
		int componentCount = parent.getComponentCount();
		int rows = m_rows;
		int cols = m_cols;
 		if(componentCount == 0)
			return;

		Rect gridBounds = getGridBounds(parent);
		int width = (int) (gridBounds.width / cols);
		int height = (int) (gridBounds.height / rows);
		int dim = System.Math.Min(width, height);
		width = height = dim;
		for(int i = 0; i < componentCount; i++) {
			awt_Component component = parent.getComponent(i);
			Rect bounds = getComponentBounds(parent, component);
			// Zero-size bounds come from a component with no recorded cell or from a zero-size
			// cell; such a component keeps its current bounds.
			if(!(bounds.width==0f || bounds.height==0f)) {
				parent.getComponent(i).setBounds((int)bounds.x, (int)bounds.y, (int)bounds.width, (int)bounds.height);
			}
		}
	}

	public string toString()
	{
		return GetType() + "[rows=" + m_rows + ",cols=" + m_cols + "]";
	}

	private Rect getComponentBounds(awt_Container parent, awt_Component component)
	{
		GridCoords coords = getGridCoords(component);
		if(coords.Valid()) {
			return getGridCellBounds(parent, coords);
		}
		return new Rect(0, 0, 0, 0);
	}

	private GridCoords getGridCoords(awt_Component component)
	{
		if(m_componentCoords.ContainsKey(component)) {
			return m_componentCoords[component];
		}
		return GridCoords.INVALID;
	}
	
}
