/*
 * Builds the UI mesh for a card's frame. Each setter stores its state and calls SetAllDirty, so
 * Unity later calls OnPopulateMesh to rebuild the mesh. While progress is below 100 percent the
 * mesh comes from a ProgressRectanglePainter. At 100 percent it is drawn directly as border
 * strips, an outer outline, an inner outline and corner squares. A side listed in the active link
 * directions loses its strip and outline, which lets linked cards join edge to edge.
 * CardBorderShadow reuses the same geometry through the static OnPopulateMesh, reading another
 * border's state but using its own rectangle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The static OnPopulateMesh reads m_border's fields directly, so m_border must be assigned before
/// this graphic's mesh is rebuilt.
/// </summary>
public class CardBorderShadow : Graphic
{
    public CardBorder m_border;

    protected override void OnPopulateMesh(VertexHelper vbo)
    {
        // Geometry follows the linked border's state, but it is laid out in the shadow's own
        // rectTransform.
        CardBorder.OnPopulateMesh(vbo, m_border, rectTransform);
    }
}

public class CardBorder : Graphic
{
    public static Color SELECTED_FILL_COLOR = new Color32(225, 245, 255, 255);
    public static Color STANDARD_FILL_COLOR = Color.white;
    public static Color HOTSPOT_FILL_COLOR = Color.white;
    public static Color OUTLINE_COLOR = Color.gray;
    public static Color NONINTERACTIVE_COLOR = new Color(0.75f, 0.75f, 0.75f, 1.0f);
    /// <summary>
    /// The strip width is ceil(0.02 * card width) with a floor of 4. A width of 300 gives 6; a
    /// width of 150 gives 3, which is raised to 4.
    /// </summary>
    private static float BORDER_PERCENT = 0.02f;
    private static int ENABLED_LINK_DASH_COUNT = 8;
    private bool m_showStackIndicators = false;
    private bool m_showJoinIndicators = false;
    private bool m_showSlideIndicators = false;

    private ProgressRectanglePainter m_progressPainter;
    /// <summary>
    /// 100 or more selects the complete-border path in OnPopulateMesh, so a new border draws fully.
    /// </summary>
    private float m_percentComplete = 100.0f;
    private Vector2 m_size;
    private bool m_selected;
    private bool m_showSelection = true;
    private HashSet<Grid.Direction> m_enabledLinkDirs;
    /// <summary>
    /// Sides listed here get no strip or outline and may get corner squares; only this set affects
    /// painting.
    /// </summary>
    private HashSet<Grid.Direction> m_activeLinkDirs;
    private GridCoords m_displayedGridCoords = GridCoords.INVALID;
    private bool m_onGrid;
    private bool m_movingWindow;
    private Vector2 m_mouseOverPosition;
    /// <summary>
    /// 1 keeps the full fill colour and 0 gives NONINTERACTIVE_COLOR when the gray tweak is on.
    /// </summary>
    private float m_interactiveFade;

    public CardBorder()
    {
        m_size = Vector2.zero;
        m_activeLinkDirs = new HashSet<Grid.Direction>();
        m_enabledLinkDirs = new HashSet<Grid.Direction>();
        
        m_progressPainter = new ProgressRectanglePainter();
        m_progressPainter.setPercentComplete(100.0f);
        m_progressPainter.setOutlineColor(OUTLINE_COLOR);

        // Keeps the border from catching UI raycasts, so clicks reach whatever is under it.
        raycastTarget = false;

        m_interactiveFade = 1.0f;
    }

    public void setSize(Vector2 size)
    {
        m_size = size;
        SetAllDirty();
    }

    public void addActiveLinkDir(Grid.Direction dir)
    {
        m_activeLinkDirs.Add(dir);
        SetAllDirty();
    }

    public void removeActiveLinkDir(Grid.Direction dir)
    {
        m_activeLinkDirs.Remove(dir);
        SetAllDirty();
    }

    public HashSet<Grid.Direction> getActiveLinkDirs()
    {
        // Returns the live set; editing it directly skips SetAllDirty, so the mesh is not rebuilt
        // until something else dirties it.
        return m_activeLinkDirs;
    }

    public void addEnabledLinkDir(Grid.Direction dir)
    {
        m_enabledLinkDirs.Add(dir);
        SetAllDirty();
    }

    public void removeEnabledLinkDir(Grid.Direction dir)
    {
        m_enabledLinkDirs.Remove(dir);
        SetAllDirty();
    }

    public HashSet<Grid.Direction> getEnabledLinkDirs()
    {
        return m_enabledLinkDirs;
    }

    public void setDisplayedGridCoords(GridCoords coords, bool onGrid, bool movingWindow)
    {
        m_displayedGridCoords = coords;
        m_onGrid = onGrid;
        m_movingWindow = movingWindow;
        SetAllDirty();
    }

    public void setInteractive(float interactiveRatio)
    {
        m_interactiveFade = interactiveRatio;
        SetAllDirty();
    }

    public void setShowSelection(bool showSelection)
    {
        m_showSelection = showSelection;
        SetAllDirty();
    }

    public void setSelected(bool selected)
    {
        m_selected = selected;
        SetAllDirty();
    }
    public void setShowStackIndicators(bool showStackIndicators)
    {
        m_showStackIndicators = showStackIndicators;
        SetAllDirty();
    }

    public void setShowJoinIndicators(bool showJoinIndicators)
    {
        m_showJoinIndicators = showJoinIndicators;
        SetAllDirty();
    }

    public void setShowSlideIndicators(bool showSlideIndicators)
    {
        m_showSlideIndicators = showSlideIndicators;
        SetAllDirty();
    }

    public void setPercentComplete(float percentComplete)
    {
        // Rounding up means 99.2 is stored as 100 and draws the complete border, while the painter
        // still receives the unrounded value.
        m_percentComplete = Mathf.Ceil(percentComplete);
        m_progressPainter.setPercentComplete(percentComplete);
        SetAllDirty();
    }

    public void setMouseOverPosition(Vector2 position)
    {
        // Only stores the position; it does not dirty the mesh.
        if (!Vector2.Equals(m_mouseOverPosition, position))
            m_mouseOverPosition = position;
    }
    
    private Color getFillColor()
    {
        // The selected colour appears only when selection display is also on.
        Color fillColor = (m_selected && m_showSelection) ? SELECTED_FILL_COLOR : STANDARD_FILL_COLOR;
        
        if (TweakerMenu.s_grayBorders) //turn off the gray tint on cards.
        {
            // Example: white at a fade of 0.5 lerps halfway to 0.75 gray, giving 0.875 gray.
            fillColor = Color.Lerp(NONINTERACTIVE_COLOR, fillColor, m_interactiveFade);
        }

        return fillColor;
    }

    protected override void OnPopulateMesh(VertexHelper vbo)
    {
        vbo.Clear();
        if (m_percentComplete >= 100.0f)
        {
            paintCompleteBorder(vbo, rectTransform.rect);
        }
        else
        {
            m_progressPainter.setControlRectangle(rectTransform.rect);
            // Unlike getFillColor, this path checks only m_selected and ignores both showSelection
            // and the gray tint.
            m_progressPainter.setFillColor(m_selected ? SELECTED_FILL_COLOR : STANDARD_FILL_COLOR);

            // Sides that are not linked are inset by 7; linked sides get 0, so the fill reaches
            // the shared edge.
            int inset = 7;
            int north = m_activeLinkDirs.Contains(Grid.Direction.NORTH) ? 0 : inset;
            int south = m_activeLinkDirs.Contains(Grid.Direction.SOUTH) ? 0 : inset;
            int west = m_activeLinkDirs.Contains(Grid.Direction.WEST) ? 0 : inset;
            int east = m_activeLinkDirs.Contains(Grid.Direction.EAST) ? 0 : inset;
            // The insets are passed in the order north, west, south, east.
            m_progressPainter.setInsets(new awt_Insets(north, west, south, east));
            m_progressPainter.PopulateMesh(vbo, 1.0f);
        }
    }

    /// <summary>
    /// Repeats the instance version but reads all state from the given border, so a shadow and its
    /// border produce the same geometry.
    /// </summary>
    public static void OnPopulateMesh(VertexHelper vbo, CardBorder border, RectTransform rectTransform)
    {
        vbo.Clear();
        if (border.m_percentComplete >= 100.0f)
        {
            border.paintCompleteBorder(vbo, rectTransform.rect);
        }
        else
        {
            border.m_progressPainter.setControlRectangle(rectTransform.rect);
            border.m_progressPainter.setFillColor(border.m_selected ? SELECTED_FILL_COLOR : STANDARD_FILL_COLOR);

            int inset = 7;
            int north = border.m_activeLinkDirs.Contains(Grid.Direction.NORTH) ? 0 : inset;
            int south = border.m_activeLinkDirs.Contains(Grid.Direction.SOUTH) ? 0 : inset;
            int west = border.m_activeLinkDirs.Contains(Grid.Direction.WEST) ? 0 : inset;
            int east = border.m_activeLinkDirs.Contains(Grid.Direction.EAST) ? 0 : inset;
            border.m_progressPainter.setInsets(new awt_Insets(north, west, south, east));
            border.m_progressPainter.PopulateMesh(vbo, 1.0f);
        }
    }

    private void paintCompleteBorder(VertexHelper vbo, Rect exteriorRect)
    {
        // Edges are cut to whole units, so fractional rect positions are truncated before the
        // strips are placed.
        int x1 = (int)exteriorRect.x;
        int x2 = (int)(x1 + exteriorRect.width);
        int y1 = (int)exteriorRect.y;
        int y2 = (int)(y1 + exteriorRect.height);

        int borderWidth = (int)Mathf.Ceil(BORDER_PERCENT * m_size.x);
        borderWidth = Mathf.Max(borderWidth, 4);

        //Paint the light gray areas in the border...
        if (m_activeLinkDirs.Contains(Grid.Direction.NORTH) == false)
        {
            // The top strip sits at y2 minus the border width because y grows upward in the rect.
            paintBorderFill(vbo, x1, y2 - borderWidth, (int)exteriorRect.width, borderWidth, Grid.Direction.NORTH);
        }

        if (m_activeLinkDirs.Contains(Grid.Direction.SOUTH) == false)
        {
            paintBorderFill(vbo, x1, y1, (int)exteriorRect.width, borderWidth, Grid.Direction.SOUTH);
        }

        if (m_activeLinkDirs.Contains(Grid.Direction.EAST) == false)
        {
            paintBorderFill(vbo, x2 - borderWidth, y1, borderWidth, (int)exteriorRect.height, Grid.Direction.EAST);
        }

        if (m_activeLinkDirs.Contains(Grid.Direction.WEST) == false)
        {
            paintBorderFill(vbo, x1, y1, borderWidth, (int)exteriorRect.height, Grid.Direction.WEST);
        }

        //Paint the gray outline of the card...
        if (m_activeLinkDirs.Contains(Grid.Direction.NORTH) == false)
        {
            // The last argument is a unit vector pointing from that edge into the card.
            VBOUtil.DrawLine(vbo, new Vector2(x1, y2), new Vector2(x2, y2), OUTLINE_COLOR, new Vector2(0.0f, -1.0f));
        }
        if (m_activeLinkDirs.Contains(Grid.Direction.SOUTH) == false)
        {
            VBOUtil.DrawLine(vbo, new Vector2(x1, y1), new Vector2(x2, y1), OUTLINE_COLOR, new Vector2(0.0f, 1.0f));
        }
        if (m_activeLinkDirs.Contains(Grid.Direction.EAST) == false)
        {
            VBOUtil.DrawLine(vbo, new Vector2(x2, y1), new Vector2(x2, y2), OUTLINE_COLOR, new Vector2(-1.0f, 0.0f));
        }
        if (m_activeLinkDirs.Contains(Grid.Direction.WEST) == false)
        {
            VBOUtil.DrawLine(vbo, new Vector2(x1, y1), new Vector2(x1, y2), OUTLINE_COLOR, new Vector2(1.0f, 0.0f));
        }

        //Now outline the inner area of the card...
        int l = x1;
        int b = y1;
        int r = x2;
        int t = y2;

        // The inner rectangle shrinks only on sides that are not linked. Example: with the rect
        // 0..100 by 0..140, a border of 4 and only east linked, it becomes 4..100 by 4..136.
        t -= m_activeLinkDirs.Contains(Grid.Direction.NORTH) ? 0 : borderWidth;
        b += m_activeLinkDirs.Contains(Grid.Direction.SOUTH) ? 0 : borderWidth;
        r -= m_activeLinkDirs.Contains(Grid.Direction.EAST) ? 0 : borderWidth;
        l += m_activeLinkDirs.Contains(Grid.Direction.WEST) ? 0 : borderWidth;

        // The inner outline is drawn at a thickness of 1.
        VBOUtil.DrawRect(vbo, l, b, r - l, t - b, OUTLINE_COLOR, 1.0f);

        Color fillColor = getFillColor();

        // When both the bottom and one side are linked, neither strip covers that corner, so a
        // border-sized square is filled and outlined there. East takes precedence over west.
        if (m_activeLinkDirs.Contains(Grid.Direction.SOUTH))
        {
            if(m_activeLinkDirs.Contains(Grid.Direction.EAST))
            {
                Rect glowRect = new Rect(x2 - borderWidth, y1, borderWidth, borderWidth);
                VBOUtil.FillRect(vbo, glowRect.x, glowRect.y, glowRect.width, glowRect.height, fillColor);
                VBOUtil.DrawLine(vbo, new Vector2(x2 - 1, y1), new Vector2(x2, y1), OUTLINE_COLOR, new Vector2(0.0f, 1.0f));
                VBOUtil.DrawLine(vbo, new Vector2(glowRect.xMin - 1.0f, glowRect.yMax), new Vector2(glowRect.xMax, glowRect.yMax), OUTLINE_COLOR, new Vector2(0.0f, 1.0f));
                VBOUtil.DrawLine(vbo, new Vector2(glowRect.xMin - 1.0f, glowRect.yMin), new Vector2(glowRect.xMin - 1.0f, glowRect.yMax), OUTLINE_COLOR, new Vector2(1.0f, 0.0f));
            }
            else if(m_activeLinkDirs.Contains(Grid.Direction.WEST))
            {
                Rect glowRect = new Rect(x1, y1, borderWidth, borderWidth);
                VBOUtil.FillRect(vbo, glowRect.x, glowRect.y, glowRect.width, glowRect.height, fillColor);
                VBOUtil.DrawLine(vbo, glowRect.min, new Vector2(x1 + 1, y1), OUTLINE_COLOR, new Vector2(0.0f, 1.0f));
                VBOUtil.DrawLine(vbo, new Vector2(glowRect.x, glowRect.y + glowRect.height), new Vector2(glowRect.x + glowRect.width + 1.0f, glowRect.y + glowRect.height), OUTLINE_COLOR, new Vector2(0.0f, 1.0f));
                VBOUtil.DrawLine(vbo, new Vector2(glowRect.x + glowRect.width, glowRect.y), new Vector2(glowRect.x + glowRect.width, glowRect.y + glowRect.height), OUTLINE_COLOR, new Vector2(1.0f, 0.0f));
            }
        }

        // This mirrors the bottom-corner case for the top edge.
        if (m_activeLinkDirs.Contains(Grid.Direction.NORTH))
        {
            if (m_activeLinkDirs.Contains(Grid.Direction.EAST))
            {
                Rect glowRect = new Rect(x2 - borderWidth, y2 - borderWidth, borderWidth, borderWidth);
                VBOUtil.FillRect(vbo, glowRect.x, glowRect.y, glowRect.width, glowRect.height, fillColor);
                VBOUtil.DrawLine(vbo, new Vector2(x2 - 1, y2 - 1), new Vector2(x2, y2 - 1), OUTLINE_COLOR, new Vector2(0.0f, 1.0f));
                VBOUtil.DrawLine(vbo, new Vector2(glowRect.xMin - 1.0f, glowRect.yMin - 1.0f), new Vector2(glowRect.xMax, glowRect.yMin - 1.0f), OUTLINE_COLOR, new Vector2(0.0f, 1.0f));
                VBOUtil.DrawLine(vbo, new Vector2(glowRect.xMin - 1.0f, glowRect.yMin - 1.0f), new Vector2(glowRect.xMin - 1.0f, glowRect.yMax), OUTLINE_COLOR, new Vector2(1.0f, 0.0f));
            }
            else if (m_activeLinkDirs.Contains(Grid.Direction.WEST))
            {
                Rect glowRect = new Rect(x1, y2 - borderWidth, borderWidth, borderWidth);
                VBOUtil.FillRect(vbo, glowRect.x, glowRect.y, glowRect.width, glowRect.height, fillColor);
                VBOUtil.DrawLine(vbo, new Vector2(x1, y2 - 1), new Vector2(x1 + 1, y2 - 1), OUTLINE_COLOR, new Vector2(0.0f, 1.0f));
                VBOUtil.DrawLine(vbo, new Vector2(glowRect.x, glowRect.y - 1.0f), new Vector2(glowRect.x + glowRect.width, glowRect.y - 1.0f), OUTLINE_COLOR, new Vector2(0.0f, 1.0f));
                VBOUtil.DrawLine(vbo, new Vector2(glowRect.x + glowRect.width, glowRect.y), new Vector2(glowRect.x + glowRect.width, glowRect.y + glowRect.height), OUTLINE_COLOR, new Vector2(1.0f, 0.0f));
            }
        }
    }

    private void paintBorderFill(VertexHelper vbo, float x, float y, float w, float h, Grid.Direction dir)
    {
        // The colour is recomputed for each strip, so all four strips follow the current selection
        // and interactive fade.
        Color fillColor = getFillColor();

        VBOUtil.FillRect(vbo, x, y, w, h, fillColor);
    }
}
