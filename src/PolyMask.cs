/*
 * Draws a maskable, white-textured UI polygon from triangles handed in through SetTriangles.
 * OnPopulateMesh maps each stored vertex into the bounds rectangle, which is offset from the
 * RectTransform's rect corner, and emits the stored index list unchanged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PolyMask : MaskableGraphic
{
    private Vector2[]         m_vertices;
    private List<int>         m_indices;
    private Rect              m_bounds;

    public CachedData         m_cachedData = new CachedData();

    public override Texture mainTexture
    {
        get
        {
            return s_WhiteTexture;
        }
    }

    /// <summary>
    /// Keeps the caller's array and list by reference and does not mark the graphic dirty, so the
    /// new shape appears at the next mesh rebuild; it must run before the first rebuild.
    /// </summary>
    public void SetTriangles( Vector2[] vertices, List<int> indices, Rect bounds )
    {
        m_vertices = vertices;
        m_indices = indices;
        m_bounds = bounds;
    }

    protected override void OnPopulateMesh( VertexHelper vbo )
    {
        vbo.Clear();
        List<UIVertex> v = new List<UIVertex>( m_vertices.Length );
        Rect r = rectTransform.rect;
        // Bounds are relative to the rect's lower-left corner: a rect x of -50 with a bounds x of
        // 10 gives a mesh rectangle starting at x = -40.
        Rect m = new Rect( r.x + m_bounds.x, r.y + m_bounds.y, m_bounds.width, m_bounds.height );
        for ( int i = 0; i < m_vertices.Length; ++i )
        {
            UIVertex vert = UIVertex.simpleVert;
            vert.color      = color;
            vert.position.x = MathUtils.interpolate( m_vertices[i].x, m.xMin, m.xMax );
            // The y limits are passed as yMax then yMin, the reverse of the x order, while uv0
            // keeps the raw stored coordinate.
            vert.position.y = MathUtils.interpolate( m_vertices[i].y, m.yMax, m.yMin );
            vert.uv0        = m_vertices[i];
            v.Add( vert );
        }

        vbo.AddUIVertexStream( v, m_indices );
    }
}
