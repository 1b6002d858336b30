// Stand-in for Unity's UI CanvasScaler and AspectRatioFitter, written for this project from the
// callers in src/. The scaler works out the canvas scale factor from the screen size each frame.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
  public class CanvasScaler : UIBehaviour
  {
    public enum ScaleMode
    {
      ConstantPixelSize,
      ScaleWithScreenSize
    }

    [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
    [SerializeField] protected float m_ScaleFactor = 1f;
    [SerializeField] protected Vector2 m_ReferenceResolution = new Vector2(800, 600);
    [SerializeField] protected float m_MatchWidthOrHeight = 0f;

    public float scaleFactor
    {
      get { return m_ScaleFactor; }
      set { m_ScaleFactor = Mathf.Max(0.01f, value); }
    }

    // 0 scales with the screen width, 1 with its height, between them on a log scale.
    public float matchWidthOrHeight
    {
      get { return m_MatchWidthOrHeight; }
      set { m_MatchWidthOrHeight = value; }
    }

    protected override void OnEnable()
    {
      base.OnEnable();
      Handle();
    }

    protected override void OnDisable()
    {
      SetScaleFactor(1f);
      base.OnDisable();
    }

    protected virtual void Update()
    {
      Handle();
    }

    protected virtual void Handle()
    {
      if (m_UiScaleMode == ScaleMode.ScaleWithScreenSize)
      {
        double logWidth = Math.Log2(Screen.width / m_ReferenceResolution.x);
        double logHeight = Math.Log2(Screen.height / m_ReferenceResolution.y);
        double logScale = logWidth + (logHeight - logWidth) * m_MatchWidthOrHeight;
        SetScaleFactor((float)Math.Pow(2, logScale));
      }
      else
      {
        SetScaleFactor(m_ScaleFactor);
      }
    }

    protected void SetScaleFactor(float scale)
    {
      Canvas canvas = GetComponent<Canvas>();
      if (canvas != null)
      {
        canvas.scaleFactor = scale;
      }
    }
  }

  // Kept by the slide show; it holds no settings the code reads.
  public class AspectRatioFitter : UIBehaviour
  {
  }
}
