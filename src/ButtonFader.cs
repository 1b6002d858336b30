using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A button that fades out and stops taking presses while it is disabled (the pause button during
/// the splash and the end), and fades back in when enabled.
/// </summary>
public class ButtonFader : Button
{
  public float m_fadeTime = 0.5f;

  private bool m_enabled = true;

  private float m_alpha = 1f;

  public void Enable(bool on)
  {
    m_enabled = on;
    interactable = on;
  }

  void Update()
  {
    float goal = m_enabled ? 1f : 0f;
    if (m_alpha == goal || targetGraphic == null)
    {
      return;
    }
    float step = (m_fadeTime > 0f) ? Time.unscaledDeltaTime / m_fadeTime : 1f;
    m_alpha = (m_alpha < goal) ? Mathf.Min(m_alpha + step, goal) : Mathf.Max(m_alpha - step, goal);
    Color color = targetGraphic.color;
    color.a = m_alpha;
    targetGraphic.color = color;
  }
}
