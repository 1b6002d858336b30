/*
 * Tracks one card being dragged over the grid. startDrag records the grid cell under the pointer
 * and the card's offset from that cell, updateDrag moves the drag point while keeping the card's
 * visible region inside the grid bounds, and getDragCardBounds places the card at the current
 * point. updateAnimation raises a lift height by one per call up to the maximum, until endDrag
 * clears the drag state. While no drag is in progress, updateDrag, endDrag and updateAnimation do
 * nothing and getDragCardBounds returns an empty rectangle.
 */
using UnityEngine;

public class CardDragHandler {

  private GridViewerPanel m_gridViewerPanel;
  private int m_maxHeight;

  /// <summary>
  /// Cell where the current drag began; INVALID whenever no drag is in progress.
  /// </summary>
  private GridCoords m_dragStartGridCoords = GridCoords.INVALID;

  private bool m_dragInProgress = false;
  private Vector2 m_dragStartLocation;
  private Vector2 m_dragCurrentLocation;
  /// <summary>
  /// Allowed range for the drag point, derived so that the card's visible region stays inside the
  /// grid bounds.
  /// </summary>
  private Rect m_dragLocationLimits;
  /// <summary>
  /// Offset from the drag point to the grid cell's corner, sized to the card;
  /// m_dragRelativeBoundsVisible adds the viewer's visible region on top of that offset.
  /// </summary>
  private Rect m_dragRelativeBoundsGrid;
  private Rect m_dragRelativeBoundsVisible;
  private float m_dragSizeInterpFraction;

  private float m_cardHeight;

  public CardDragHandler(GridViewerPanel gridViewerPanel, int maxHeight) {
    m_gridViewerPanel = gridViewerPanel;
    m_maxHeight = maxHeight;
  }

  public Rect getDragCardBounds() {
    return getDragCardBounds(m_dragSizeInterpFraction);
  }

  public float getDragCardHeight() {
    return m_cardHeight;
  }

  public bool isDragInProgress() {
    return m_dragInProgress;
  }

  public GridCoords getDragStartGridCoords() {
    return m_dragStartGridCoords;
  }

  /// <summary>
  /// Height grows by one per call regardless of elapsed time, so a rise from 0 to a maximum of 6
  /// takes six calls.
  /// </summary>
  public void updateAnimation(int elapsedTicks, long elapsedMillis) {
    if (!isDragInProgress()) return;
    if (m_cardHeight < m_maxHeight) m_cardHeight++;
  }

  public bool isAnimating() {
    return isDragInProgress() && m_cardHeight < m_maxHeight;
  }

  public void startDrag(Vector2 location, CardViewer cardViewer) {
    PlayingGridLayout gridLayout = m_gridViewerPanel.getPlayingGridLayout();
    // A press outside any cell leaves the handler idle.
    GridCoords coords = gridLayout.getCellCoords(m_gridViewerPanel, location);
    if (coords.Invalid()) return;

    m_dragStartGridCoords = coords;
    m_dragCurrentLocation = m_dragStartLocation = location;
    m_dragSizeInterpFraction = 1;
    initDragRelativeBounds(coords, location, cardViewer);
    Rect constraints = getCardConstraints();
    // Example: grid bounds at x 0 with width 500 and a visible region at relative x -20 with width
    // 80 give limits at x 20 with width 420, so the visible left edge runs from 0 to 420 and its
    // right edge never passes 500.
    m_dragLocationLimits = new Rect(constraints.x - m_dragRelativeBoundsVisible.x, constraints.y - m_dragRelativeBoundsVisible.y, constraints.width - m_dragRelativeBoundsVisible.width, constraints.height - m_dragRelativeBoundsVisible.height);
    m_cardHeight = 0;
    m_dragInProgress = true;
    // Moving the panel to last sibling draws it above the other cards.
    cardViewer.getPanel().SetAsLastSibling();
  }

  public void updateDrag(Vector2 delta, CardViewer cardViewer) {
    if (!m_dragInProgress) return;
    // delta is added to the start point, so it is the total offset since the drag began, not a
    // per-event step.
    Vector2 updatedLocation = m_dragStartLocation;
    updatedLocation += delta;
    Vector2 restrictedLocation = Vector2.zero;
    restrictedLocation.x = MathUtils.clamp(updatedLocation.x, m_dragLocationLimits.x, m_dragLocationLimits.x + m_dragLocationLimits.width);
    restrictedLocation.y = MathUtils.clamp(updatedLocation.y, m_dragLocationLimits.y, m_dragLocationLimits.y + m_dragLocationLimits.height);
    m_dragCurrentLocation = restrictedLocation;
    cardViewer.getPanel().SetAsLastSibling();
  }

  public void endDrag() {
    if (!m_dragInProgress) return;
    m_dragStartGridCoords = GridCoords.INVALID;
    m_dragCurrentLocation = m_dragStartLocation = Vector2.zero;
    m_dragRelativeBoundsGrid = new Rect(0, 0, 0, 0);
    m_dragInProgress = false;
  }

  private void initDragRelativeBounds(GridCoords coords, Vector2 startLocation, CardViewer cardViewer) {
    PlayingGridLayout playingGridLayout = m_gridViewerPanel.getPlayingGridLayout();
    Vector2 cardSize = m_gridViewerPanel.getCardSize();
    Rect cardBounds = getVisibleRegion(cardViewer);

    GridCoords cellCoords = coords.getGridCoords();
    // If the cell coords are invalid, both relative rectangles keep their previous values.
    if (cellCoords.Valid()) {
      Vector2 cellLocation = playingGridLayout.getGridCellLocation(m_gridViewerPanel, cellCoords);
      // Example: a cell at (200, 100) and a pointer at (230, 140) give an offset of (-30, -40), so
      // the card keeps its position relative to the pointer while it is dragged.
      m_dragRelativeBoundsGrid = new Rect(cellLocation.x - startLocation.x, cellLocation.y - startLocation.y, cardSize.x, cardSize.y);
      m_dragRelativeBoundsVisible = new Rect(m_dragRelativeBoundsGrid.x + cardBounds.x, m_dragRelativeBoundsGrid.y + cardBounds.y, cardBounds.width, cardBounds.height);
    }
  }

  private Rect getVisibleRegion(CardViewer cardViewer) {
    return cardViewer.GetBounds();
  }

  private Rect getDragCardBounds(float sizeInterpFraction) {
    if (!m_dragInProgress) return new Rect(0, 0, 0, 0);
    // Coordinates are truncated to whole pixels.
    int x = (int) (m_dragRelativeBoundsGrid.x + m_dragCurrentLocation.x);
    int y = (int) (m_dragRelativeBoundsGrid.y + m_dragCurrentLocation.y);
    int width = (int) m_dragRelativeBoundsGrid.width;
    int height = (int) m_dragRelativeBoundsGrid.height;
    return new Rect(x, y, width, height);
  }

  private Rect getCardConstraints() {
    PlayingGridLayout playingGridLayout = m_gridViewerPanel.getPlayingGridLayout();
    return playingGridLayout.getGridBounds(m_gridViewerPanel);
  }

}
