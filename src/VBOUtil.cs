using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Solid-colour shapes added to a Graphic's mesh: quads, filled and outlined rectangles and lines,
/// in the Graphic's local units.
/// </summary>
public static class VBOUtil
{
  /// <summary>
  /// A quad through four corners in order around it (two triangles a-b-c and c-d-a).
  /// </summary>
  public static void DrawQuad(VertexHelper vbo, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
  {
    UIVertex[] quad = new UIVertex[4];
    Vector2[] corners = { a, b, c, d };
    for (int i = 0; i < 4; i++)
    {
      UIVertex vertex = UIVertex.simpleVert;
      vertex.position = corners[i];
      vertex.color = color;
      quad[i] = vertex;
    }
    vbo.AddUIVertexQuad(quad);
  }

  /// <summary>
  /// A line from one point to another, as thick as the offset is long, drawn on the side the
  /// offset points to (callers pass an inward normal so the line stays inside their shape).
  /// </summary>
  public static void DrawLine(VertexHelper vbo, Vector2 from, Vector2 to, Color color, Vector2 offset)
  {
    DrawQuad(vbo, from, from + offset, to + offset, to, color);
  }

  public static void FillRect(VertexHelper vbo, float x, float y, float w, float h, Color color)
  {
    DrawQuad(vbo, new Vector2(x, y), new Vector2(x, y + h), new Vector2(x + w, y + h), new Vector2(x + w, y), color);
  }

  /// <summary>
  /// The outline of a rectangle, lineWidth thick, inside its edges.
  /// </summary>
  public static void DrawRect(VertexHelper vbo, float x, float y, float w, float h, Color color, float lineWidth)
  {
    FillRect(vbo, x, y, w, lineWidth, color);
    FillRect(vbo, x, y + h - lineWidth, w, lineWidth, color);
    FillRect(vbo, x, y + lineWidth, lineWidth, h - 2 * lineWidth, color);
    FillRect(vbo, x + w - lineWidth, y + lineWidth, lineWidth, h - 2 * lineWidth, color);
  }
}
