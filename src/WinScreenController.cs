using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The end-of-game screen over the board. It shows while the win transition is above zero, its
/// backdrop as opaque as the transition is far; FadeTitle then fades the title in. While it is
/// up the pause button does nothing (Startup.PauseClicked).
/// </summary>
public class WinScreenController : MonoBehaviour
{
  public Graphic m_backdrop;

  public Graphic m_title;

  public float m_titleFadeTime = 2f;

  /// <summary>
  /// Seconds since FadeTitle, or below zero while the title is hidden.
  /// </summary>
  private float m_titleTime = -1f;

  public void SetTransitionFraction(float fraction)
  {
    gameObject.SetActive(fraction > 0f);
    SetAlpha(m_backdrop, fraction);
    if (fraction <= 0f)
    {
      m_titleTime = -1f;
      SetAlpha(m_title, 0f);
    }
  }

  public void FadeTitle()
  {
    gameObject.SetActive(true);
    m_titleTime = 0f;
    SetAlpha(m_title, 0f);
  }

  void Update()
  {
    if (m_titleTime >= 0f)
    {
      m_titleTime += Time.deltaTime;
      SetAlpha(m_title, (m_titleFadeTime > 0f) ? Mathf.Min(m_titleTime / m_titleFadeTime, 1f) : 1f);
    }
  }

  private static void SetAlpha(Graphic graphic, float alpha)
  {
    if (graphic != null)
    {
      Color color = graphic.color;
      color.a = alpha;
      graphic.color = color;
    }
  }
}
