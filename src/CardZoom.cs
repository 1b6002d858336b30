using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The phone view of one grid cell enlarged: Zoom moves the cell's card panels onto the zoom
/// canvas (Startup.GetZoomCanvas) and grows them from their place on the grid to this object's
/// rect; Shrink grows them back and returns them to the grid. Grid places are in the grid panel's
/// coordinates (x right, y down from its top-left corner).
/// </summary>
public class CardZoom : MonoBehaviour
{
  public float m_tweenTime = 0.25f;

  private List<CardViewer> m_viewers = new List<CardViewer>();

  private List<Transform> m_homeParents = new List<Transform>();

  private RectTransform m_gridRect;

  private Rect m_home;

  /// <summary>
  /// 0 at the grid place, 1 fully zoomed; it moves toward m_goal over m_tweenTime.
  /// </summary>
  private float m_fraction;

  private float m_goal;

  public bool tweening
  {
    get { return m_fraction != m_goal; }
  }

  /// <summary>
  /// Refused (false) while a tween runs, for no viewers, or without a zoom canvas. Cards already
  /// zoomed go back to the grid first.
  /// </summary>
  public bool Zoom(List<CardViewer> viewers, RectTransform gridRect, GridCoords coords)
  {
    RectTransform canvas = Startup.GetZoomCanvas();
    if (tweening || viewers.Count == 0 || canvas == null)
    {
      return false;
    }
    InstantShrink();
    m_gridRect = gridRect;
    m_home = viewers[0].getPanel().getBounds();
    foreach (CardViewer viewer in viewers)
    {
      m_viewers.Add(viewer);
      m_homeParents.Add(viewer.getPanel().transform.parent);
      viewer.getPanel().transform.SetParent(canvas, false);
    }
    m_goal = 1f;
    Place();
    return true;
  }

  public void Shrink()
  {
    m_goal = 0f;
    if (m_viewers.Count == 0)
    {
      m_fraction = 0f;
    }
  }

  public void InstantShrink()
  {
    m_fraction = 0f;
    m_goal = 0f;
    PutBack();
  }

  /// <summary>
  /// Moves the grid place the zoomed cards grow from and return to (a drag or a flight moved them).
  /// </summary>
  public void UpdateTarget(Rect bounds)
  {
    m_home = bounds;
    Place();
  }

  void Update()
  {
    if (m_viewers.Count == 0)
    {
      return;
    }
    float step = (m_tweenTime > 0f) ? Time.deltaTime / m_tweenTime : 1f;
    m_fraction = (m_fraction < m_goal) ? Mathf.Min(m_fraction + step, m_goal) : Mathf.Max(m_fraction - step, m_goal);
    if (m_fraction == 0f && m_goal == 0f)
    {
      PutBack();
    }
    else
    {
      Place();
    }
  }

  private void Place()
  {
    RectTransform canvas = Startup.GetZoomCanvas();
    if (m_viewers.Count == 0 || canvas == null)
    {
      return;
    }
    RectTransform self = (RectTransform)transform;
    Rect from = ToCanvas(m_gridRect, m_home, canvas);
    Rect to = ToCanvas(self, new Rect(0, 0, self.rect.width, self.rect.height), canvas);
    // Eased at both ends.
    float f = m_fraction * m_fraction * (3f - 2f * m_fraction);
    Rect bounds = new Rect(Mathf.Lerp(from.x, to.x, f), Mathf.Lerp(from.y, to.y, f),
                           Mathf.Lerp(from.width, to.width, f), Mathf.Lerp(from.height, to.height, f));
    foreach (CardViewer viewer in m_viewers)
    {
      viewer.getPanel().setBounds(bounds);
    }
  }

  private void PutBack()
  {
    for (int i = 0; i < m_viewers.Count; i++)
    {
      CardViewerPanel panel = m_viewers[i].getPanel();
      panel.transform.SetParent(m_homeParents[i], false);
      panel.setBounds(m_home);
    }
    m_viewers.Clear();
    m_homeParents.Clear();
  }

  /// <summary>
  /// A rect in one panel's coordinates expressed in the canvas's, through their corners on screen
  /// (neither is rotated).
  /// </summary>
  private static Rect ToCanvas(RectTransform from, Rect r, RectTransform canvas)
  {
    if (from == null)
    {
      return r;
    }
    Vector3[] f = new Vector3[4];
    Vector3[] c = new Vector3[4];
    from.GetWorldCorners(f);
    canvas.GetWorldCorners(c);
    // Corners run bottom-left, top-left, top-right, bottom-right.
    float fw = from.rect.width, fh = from.rect.height;
    float cw = c[2].x - c[1].x, ch = c[1].y - c[0].y;
    if (fw == 0f || fh == 0f || cw == 0f || ch == 0f)
    {
      return r;
    }
    float sx = (f[2].x - f[1].x) / fw, sy = (f[1].y - f[0].y) / fh;
    float x = (f[1].x + r.x * sx - c[1].x) / cw * canvas.rect.width;
    float y = (c[1].y - (f[1].y - r.y * sy)) / ch * canvas.rect.height;
    return new Rect(x, y, r.width * sx / cw * canvas.rect.width, r.height * sy / ch * canvas.rect.height);
  }
}
