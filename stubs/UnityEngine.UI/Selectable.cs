// Stand-in for Unity's UI controls (Selectable, Button, Toggle, Slider, ColorBlock), written for
// this project from the callers in src/. They hold their state and raise their events when the
// host presses them (onClick.Invoke(), isOn, value); nothing is drawn and no pointer events run.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
  public struct ColorBlock
  {
    private Color m_NormalColor;

    public Color normalColor
    {
      get { return m_NormalColor; }
      set { m_NormalColor = value; }
    }
  }

  public class Selectable : UIBehaviour
  {
    [SerializeField] private ColorBlock m_Colors = new ColorBlock { normalColor = Color.white };
    [SerializeField] private Graphic m_TargetGraphic;
    [SerializeField] private bool m_Interactable = true;

    public ColorBlock colors
    {
      get { return m_Colors; }
      set { m_Colors = value; }
    }

    public Graphic targetGraphic
    {
      get { return m_TargetGraphic; }
      set { m_TargetGraphic = value; }
    }

    public bool interactable
    {
      get { return m_Interactable; }
      set { m_Interactable = value; }
    }

  }

  public class Button : Selectable
  {
    public class ButtonClickedEvent : UnityEvent
    {
    }

    [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

    public ButtonClickedEvent onClick
    {
      get { return m_OnClick; }
      set { m_OnClick = value; }
    }
  }

  public class Toggle : Selectable
  {
    public class ToggleEvent : UnityEvent<bool>
    {
    }

    public ToggleEvent onValueChanged = new ToggleEvent();

    [SerializeField] private bool m_IsOn;

    // A change raises onValueChanged with the new value.
    public bool isOn
    {
      get { return m_IsOn; }
      set
      {
        if (m_IsOn != value)
        {
          m_IsOn = value;
          onValueChanged.Invoke(m_IsOn);
        }
      }
    }
  }

  public class Slider : Selectable
  {
    public class SliderEvent : UnityEvent<float>
    {
    }

    [SerializeField] private float m_MinValue = 0f;
    [SerializeField] private float m_MaxValue = 1f;
    [SerializeField] private bool m_WholeNumbers = false;
    [SerializeField] protected float m_Value;
    [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

    public float minValue
    {
      get { return m_MinValue; }
      set { m_MinValue = value; this.value = m_Value; }
    }

    public float maxValue
    {
      get { return m_MaxValue; }
      set { m_MaxValue = value; this.value = m_Value; }
    }

    public bool wholeNumbers
    {
      get { return m_WholeNumbers; }
      set { m_WholeNumbers = value; this.value = m_Value; }
    }

    public SliderEvent onValueChanged
    {
      get { return m_OnValueChanged; }
      set { m_OnValueChanged = value; }
    }

    // Clamped to minValue..maxValue (rounded with wholeNumbers); a change raises onValueChanged.
    public virtual float value
    {
      get { return m_Value; }
      set
      {
        float v = Mathf.Clamp(value, m_MinValue, m_MaxValue);
        if (m_WholeNumbers)
        {
          v = Mathf.Round(v);
        }
        if (m_Value != v)
        {
          m_Value = v;
          m_OnValueChanged.Invoke(v);
        }
      }
    }
  }
}
