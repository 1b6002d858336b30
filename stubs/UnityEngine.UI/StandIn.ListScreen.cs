// Part of the engine stand-in's driver, written for this project: lists what the UI would show,
// since nothing is drawn. One line per active, enabled Graphic in hierarchy order.
using System;
using System.Globalization;
using System.Text;
using UnityEngine.UI;

namespace UnityEngine
{
  public static partial class StandIn
  {
    // Each line: the indented path, the graphic's type, its sprite, texture or font, its rect on
    // screen (x y w h, from the bottom left), the colour's alpha, the text of a Text, the vertex
    // count its mesh builds (or the exception building it threw, which the canvas would log and
    // carry on), and the state of a control on the same object.
    public static string ListScreen()
    {
      StringBuilder sb = new StringBuilder();
      foreach (Transform root in s_roots.ToArray())
      {
        ListObject(sb, root, root.name, 0);
      }
      return sb.ToString();
    }

    private static void ListObject(StringBuilder sb, Transform t, string path, int depth)
    {
      if (!t.gameObject.activeInHierarchy)
      {
        return;
      }
      foreach (Graphic g in t.GetComponents<Graphic>())
      {
        if (g.enabled)
        {
          sb.Append(new string(' ', depth * 2)).Append(path).Append(' ').Append(DescribeGraphic(g)).Append('\n');
        }
      }
      // A mesh set straight on the CanvasRenderer of an object whose Graphic is off is drawn too.
      CanvasRenderer cr = t.GetComponent<CanvasRenderer>();
      Graphic own = t.GetComponent<Graphic>();
      if (cr != null && cr.mesh != null && (own == null || !own.enabled))
      {
        sb.Append(new string(' ', depth * 2)).Append(path).Append(' ').Append(DescribeMesh(cr, t as RectTransform)).Append('\n');
      }
      for (int i = 0; i < t.childCount; i++)
      {
        Transform child = t.GetChild(i);
        ListObject(sb, child, path + "/" + child.name, depth + 1);
      }
    }

    private static string DescribeGraphic(Graphic g)
    {
      CultureInfo inv = CultureInfo.InvariantCulture;
      StringBuilder sb = new StringBuilder(g.GetType().Name);
      Object shown = g.mainTexture;
      if (g is Image)
      {
        shown = ((Image)g).sprite;
      }
      else if (g is RawImage)
      {
        shown = ((RawImage)g).texture;
      }
      else if (g is Text)
      {
        shown = ((Text)g).font;
      }
      sb.Append(" [").Append(shown != null ? shown.name : "-").Append(']');
      RectTransform rt = g.rectTransform;
      if (rt != null)
      {
        Rect r = ScreenRect(g, rt);
        sb.AppendFormat(inv, " ({0},{1} {2}x{3})", Mathf.RoundToInt(r.x), Mathf.RoundToInt(r.y), Mathf.RoundToInt(r.width), Mathf.RoundToInt(r.height));
      }
      sb.AppendFormat(inv, " a={0:0.##}", g.color.a);
      if (g is Text)
      {
        sb.Append(" \"").Append(((Text)g).text.Replace("\n", "\\n")).Append('"');
      }
      VertexHelper vh = new VertexHelper();
      try
      {
        g.Rebuild(vh);
        sb.Append(" v=").Append(vh.currentVertCount);
      }
      catch (Exception e)
      {
        sb.Append(" v=! ").Append(e.GetType().Name).Append(": ").Append(e.Message);
      }
      Selectable s = g.GetComponent<Selectable>();
      if (s != null)
      {
        sb.Append(" <").Append(s.GetType().Name);
        if (s is Toggle)
        {
          sb.Append(((Toggle)s).isOn ? " on" : " off");
        }
        else if (s is Slider)
        {
          sb.Append(' ').Append(((Slider)s).value.ToString("0.##", inv));
        }
        if (!s.interactable || !s.enabled)
        {
          sb.Append(" disabled");
        }
        sb.Append('>');
      }
      return sb.ToString();
    }

    // Mesh name, the screen bounds of its vertices, the material colour's alpha, the vertex count.
    private static string DescribeMesh(CanvasRenderer cr, RectTransform rt)
    {
      Mesh mesh = cr.mesh;
      StringBuilder sb = new StringBuilder("CanvasRenderer [").Append(mesh.name).Append(']');
      if (rt != null && mesh.vertices.Length > 0)
      {
        Vector3 min = mesh.vertices[0], max = mesh.vertices[0];
        foreach (Vector3 v in mesh.vertices)
        {
          min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), 0f);
          max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), 0f);
        }
        Rect r = ScreenRect(rt, rt.localToWorldMatrix, new Rect(min.x, min.y, max.x - min.x, max.y - min.y));
        sb.AppendFormat(CultureInfo.InvariantCulture, " ({0},{1} {2}x{3})", Mathf.RoundToInt(r.x), Mathf.RoundToInt(r.y), Mathf.RoundToInt(r.width), Mathf.RoundToInt(r.height));
      }
      Material m = cr.GetMaterial();
      sb.AppendFormat(CultureInfo.InvariantCulture, " a={0:0.##}", m != null ? m.color.a : 1f);
      return sb.Append(" v=").Append(mesh.vertices.Length).ToString();
    }

    // The rect's world corners, through the canvas camera when the root canvas has one.
    private static Rect ScreenRect(Graphic g, RectTransform rt)
    {
      return ScreenRect(rt, rt.localToWorldMatrix, rt.rect);
    }

    // A rect in rt's local space, through the matrix to world space and on to the screen.
    private static Rect ScreenRect(RectTransform rt, Matrix4x4 m, Rect r)
    {
      Vector3[] corners = { m.MultiplyPoint(new Vector3(r.xMin, r.yMin, 0f)), m.MultiplyPoint(new Vector3(r.xMin, r.yMax, 0f)),
        m.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0f)), m.MultiplyPoint(new Vector3(r.xMax, r.yMin, 0f)) };
      Transform root = MaskUtilities.FindRootSortOverrideCanvas(rt);
      Canvas canvas = root != null ? root.GetComponent<Canvas>() : null;
      float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
      foreach (Vector3 c in corners)
      {
        Vector2 p = c;
        if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay && canvas.worldCamera != null)
        {
          p = RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, c);
        }
        xMin = Math.Min(xMin, p.x);
        yMin = Math.Min(yMin, p.y);
        xMax = Math.Max(xMax, p.x);
        yMax = Math.Max(yMax, p.y);
      }
      return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
    }
  }
}
