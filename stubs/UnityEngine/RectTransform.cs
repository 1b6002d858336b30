// Stand-in for part of the Unity engine, written for this project: RectTransform, whose rect comes
// from the parent's rect, its anchors, sizeDelta and pivot as in uGUI; and RectTransformUtility.
// A root canvas that is not in world space takes the screen's size (or its camera's target size),
// so that on an overlay canvas world coordinates are screen pixels from the bottom-left corner.
namespace UnityEngine
{
  public sealed class RectTransform : Transform
  {
    internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
    internal Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
    internal Vector2 m_anchoredPosition;
    internal Vector2 m_sizeDelta = new Vector2(100f, 100f);
    internal Vector2 m_pivot = new Vector2(0.5f, 0.5f);

    internal RectTransform()
    {
    }

    // The canvas that drives this transform's size, if it is a root canvas not in world space.
    private Canvas DrivingCanvas()
    {
      if (m_gameObject == null)
      {
        return null;
      }
      Canvas canvas = m_gameObject.GetComponent<Canvas>();
      if (canvas == null || canvas.renderMode == RenderMode.WorldSpace || !canvas.isRootCanvas)
      {
        return null;
      }
      return canvas;
    }

    private static Vector2 Pixels(Canvas canvas)
    {
      if (canvas.renderMode == RenderMode.ScreenSpaceCamera && canvas.worldCamera != null)
      {
        return new Vector2(canvas.worldCamera.pixelWidth, canvas.worldCamera.pixelHeight);
      }
      return new Vector2(Screen.width, Screen.height);
    }

    public Vector2 anchorMin
    {
      get { return DrivingCanvas() != null ? Vector2.zero : m_anchorMin; }
      set { m_anchorMin = value; }
    }

    public Vector2 anchorMax
    {
      get { return DrivingCanvas() != null ? Vector2.zero : m_anchorMax; }
      set { m_anchorMax = value; }
    }

    public Vector2 pivot
    {
      get { return DrivingCanvas() != null ? new Vector2(0.5f, 0.5f) : m_pivot; }
      set { m_pivot = value; }
    }

    public Vector2 sizeDelta
    {
      get
      {
        Canvas canvas = DrivingCanvas();
        if (canvas != null)
        {
          Vector2 px = Pixels(canvas);
          float s = canvas.scaleFactor == 0f ? 1f : canvas.scaleFactor;
          return new Vector2(px.x / s, px.y / s);
        }
        return m_sizeDelta;
      }
      set { m_sizeDelta = value; }
    }

    public Vector2 anchoredPosition
    {
      get
      {
        if (DrivingCanvas() != null)
        {
          Vector3 lp = GetLocalPosition();
          return new Vector2(lp.x, lp.y);
        }
        return m_anchoredPosition;
      }
      set { m_anchoredPosition = value; }
    }

    public Vector3 anchoredPosition3D
    {
      get
      {
        Vector2 a = anchoredPosition;
        return new Vector3(a.x, a.y, m_localPosition.z);
      }
      set
      {
        m_anchoredPosition = new Vector2(value.x, value.y);
        m_localPosition.z = value.z;
      }
    }

    public Vector2 offsetMin
    {
      get
      {
        Vector2 a = anchoredPosition, s = sizeDelta, p = pivot;
        return new Vector2(a.x - s.x * p.x, a.y - s.y * p.y);
      }
      set
      {
        Vector2 o = offsetMin, p = pivot;
        float dx = value.x - o.x, dy = value.y - o.y;
        m_sizeDelta = new Vector2(m_sizeDelta.x - dx, m_sizeDelta.y - dy);
        m_anchoredPosition = new Vector2(m_anchoredPosition.x + dx * (1f - p.x), m_anchoredPosition.y + dy * (1f - p.y));
      }
    }

    public Vector2 offsetMax
    {
      get
      {
        Vector2 a = anchoredPosition, s = sizeDelta, p = pivot;
        return new Vector2(a.x + s.x * (1f - p.x), a.y + s.y * (1f - p.y));
      }
      set
      {
        Vector2 o = offsetMax, p = pivot;
        float dx = value.x - o.x, dy = value.y - o.y;
        m_sizeDelta = new Vector2(m_sizeDelta.x + dx, m_sizeDelta.y + dy);
        m_anchoredPosition = new Vector2(m_anchoredPosition.x + dx * p.x, m_anchoredPosition.y + dy * p.y);
      }
    }

    private Rect ParentRect()
    {
      RectTransform p = m_parent as RectTransform;
      return p == null ? new Rect(0f, 0f, 0f, 0f) : p.rect;
    }

    public Rect rect
    {
      get
      {
        Vector2 size = sizeDelta;
        if (DrivingCanvas() == null)
        {
          Rect pr = ParentRect();
          size = new Vector2(pr.width * (m_anchorMax.x - m_anchorMin.x) + size.x, pr.height * (m_anchorMax.y - m_anchorMin.y) + size.y);
        }
        Vector2 pv = pivot;
        return new Rect(-pv.x * size.x, -pv.y * size.y, size.x, size.y);
      }
    }

    // The pivot's place in the parent's rect, less anchoredPosition.
    private Vector2 AnchorReference()
    {
      Rect pr = ParentRect();
      return new Vector2(pr.x + pr.width * (m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * m_pivot.x),
        pr.y + pr.height * (m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * m_pivot.y));
    }

    internal override Vector3 GetLocalPosition()
    {
      Canvas canvas = DrivingCanvas();
      if (canvas != null)
      {
        if (m_parent != null)
        {
          return m_localPosition;
        }
        Vector2 px = Pixels(canvas);
        return new Vector3(px.x * 0.5f, px.y * 0.5f, 0f);
      }
      Vector2 r = AnchorReference();
      return new Vector3(r.x + m_anchoredPosition.x, r.y + m_anchoredPosition.y, m_localPosition.z);
    }

    internal override void SetLocalPosition(Vector3 value)
    {
      Vector2 r = AnchorReference();
      m_anchoredPosition = new Vector2(value.x - r.x, value.y - r.y);
      m_localPosition = value;
    }

    internal override Vector3 GetLocalScale()
    {
      Canvas canvas = DrivingCanvas();
      if (canvas != null && m_parent == null)
      {
        float s = canvas.scaleFactor == 0f ? 1f : canvas.scaleFactor;
        return new Vector3(s, s, s);
      }
      // A camera's canvas is scaled to fill its camera's view (as Unity drives it).
      if (canvas != null && canvas.renderMode == RenderMode.ScreenSpaceCamera && canvas.worldCamera != null && canvas.worldCamera.orthographic)
      {
        float s = 2f * canvas.worldCamera.orthographicSize / canvas.worldCamera.pixelHeight;
        return new Vector3(s, s, s);
      }
      return m_localScale;
    }

    // Bottom-left, top-left, top-right, bottom-right, in world space.
    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
      Rect r = rect;
      Matrix4x4 m = localToWorldMatrix;
      // A null array or one with fewer than four elements throws here, whereas Unity logs an error
      // and leaves the array unfilled.
      fourCornersArray[0] = m.MultiplyPoint(new Vector3(r.xMin, r.yMin, 0f));
      fourCornersArray[1] = m.MultiplyPoint(new Vector3(r.xMin, r.yMax, 0f));
      fourCornersArray[2] = m.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0f));
      fourCornersArray[3] = m.MultiplyPoint(new Vector3(r.xMax, r.yMin, 0f));
    }

    internal override void CopyLocalTo(Transform to)
    {
      base.CopyLocalTo(to);
      RectTransform rt = to as RectTransform;
      if (rt != null)
      {
        rt.m_anchorMin = m_anchorMin;
        rt.m_anchorMax = m_anchorMax;
        rt.m_anchoredPosition = m_anchoredPosition;
        rt.m_sizeDelta = m_sizeDelta;
        rt.m_pivot = m_pivot;
      }
    }
  }

  public sealed class RectTransformUtility
  {
    // With no camera (an overlay canvas) world coordinates are screen pixels.
    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
    {
      if (cam == null)
      {
        return new Vector2(worldPoint.x, worldPoint.y);
      }
      Vector3 s = cam.WorldToScreenPoint(worldPoint);
      return new Vector2(s.x, s.y);
    }
  }
}
