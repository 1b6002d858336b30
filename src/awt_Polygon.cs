using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A clip polygon: its corner points and the triangles (index triples into them) that fill it.
/// </summary>
public class awt_Polygon
{
    public Vector2[] vertices;
    public List<int> indices;

    public awt_Polygon(Vector2[] points)
    {
        vertices = points;
        indices = Triangulator.Triangulate(points);
    }
}
