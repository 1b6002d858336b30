using UnityEngine;

/// <summary>
/// Slides a menu page or panel in and out of view: ON (and PageSlider, the pause menu's page
/// shown) slide it to the place it had at start; SLIDE_OFF (and SwipeSlider, the page tucked away
/// while playing) slide it off past its own width in m_offDirection. It stays active either way.
/// </summary>
public class PageSlider : MonoBehaviour
{
  public enum Mode
  {
    ON,
    SLIDE_OFF,
    PageSlider,
    SwipeSlider
  }

  public float m_slideTime = 0.3f;

  public Vector2 m_offDirection = new Vector2(-1f, 0f);

  private Mode m_mode = Mode.ON;

  private Vector2 m_onPosition;

  private bool m_hasOnPosition;

  /// <summary>
  /// 0 in view, 1 off.
  /// </summary>
  private float m_fraction;

  public void SetMode(Mode mode)
  {
    if (!m_hasOnPosition)
    {
      m_onPosition = ((RectTransform)transform).anchoredPosition;
      m_hasOnPosition = true;
    }
    m_mode = mode;
  }

  private bool IsOff()
  {
    return m_mode == Mode.SLIDE_OFF || m_mode == Mode.SwipeSlider;
  }

  void Update()
  {
    if (!m_hasOnPosition)
    {
      return;
    }
    float goal = IsOff() ? 1f : 0f;
    float step = (m_slideTime > 0f) ? Time.unscaledDeltaTime / m_slideTime : 1f;
    m_fraction = (m_fraction < goal) ? Mathf.Min(m_fraction + step, goal) : Mathf.Max(m_fraction - step, goal);
    RectTransform rt = (RectTransform)transform;
    Vector2 off = new Vector2(m_offDirection.x * rt.rect.width, m_offDirection.y * rt.rect.height);
    float f = m_fraction * m_fraction * (3f - 2f * m_fraction);
    rt.anchoredPosition = m_onPosition + off * f;
  }
}
