/*
 * Drives a tuning panel. OnShow activates it, shows the real cursor and loads each Settings value
 * into its slider. OnHide hides the cursor, saves PlayerPrefs and deactivates it. Each slider or
 * toggle callback receives its control and updates a static flag, a Settings value or the border
 * color, and the slider callbacks also write the value into a child Text label. The static fields
 * hold toggle state for other code to read and are not saved here.
 */
using UnityEngine;
using UnityEngine.UI;

public class TweakerMenu : MonoBehaviour
{
    public static float s_hotspotButtonScale = 1f;
    public static bool  s_grayBorders = true;
    public static bool  s_magnetDirectional = true;
    public static bool  s_showVersion = true;

    public Slider m_dragSlider;
    public Slider m_joystickSpeed;
    public Slider m_joystickAccel;
    public Slider m_joystickDecel;
    public Slider m_magnetRadius;
    public Slider m_buttonRadius;
    public Slider m_magnetPower;
    public Slider m_panelSpeed;
    public Slider m_transitionSpeed;
    public GameObject m_versionNumber;

    public static bool s_developerMenu = false;
    public static bool s_forcePhone = false;
    public static bool s_closestHotspot = false;
    public static bool s_showMagnet = false;

    /// <summary>
    /// Tolerates a missing slider or label. The change handlers below instead assume the slider has
    /// a child Text.
    /// </summary>
    void SetSlider( Slider slider, float value )
    {
        if( null != slider )
        {
            // Setting value on a Unity Slider can fire its onValueChanged, so the matching handler
            // may run and write the same value back to Settings.
            slider.value = value;
            Text text = slider.GetComponentInChildren<Text>();
            if ( null != text )
            {
                text.text = value.ToString();
            }
        }
    }

    /// <summary>
    /// Re-reads every slider on each show, so they reflect the current Settings values.
    /// </summary>
    public void OnShow()
    {
        gameObject.SetActive( true );
        Startup.showRealCursor = true;
        SetSlider( m_dragSlider, Settings.GetDragThreshold() );
        SetSlider( m_joystickSpeed, Settings.GetJoystickSpeed() );
        SetSlider( m_joystickAccel, Settings.GetJoystickAccel() );
        SetSlider( m_joystickDecel, Settings.GetJoystickDecel() );
        SetSlider( m_magnetRadius, Settings.GetMagnetRadius() );
        SetSlider( m_buttonRadius, Settings.GetButtonRadius() );
        SetSlider( m_magnetPower, Settings.GetMagnetPower() );
        SetSlider( m_panelSpeed, Settings.GetPanelSpeed() );
        SetSlider( m_transitionSpeed, Settings.GetTransitionSpeed() );
    }

    /// <summary>
    /// PlayerPrefs is saved once here, on close, rather than on each change.
    /// </summary>
    public void OnHide()
    {
        Startup.showRealCursor = false;
        PlayerPrefs.Save();
        gameObject.SetActive( false );
    }

    /// <summary>
    /// Only the static scale changes. This slider and the border slider have no field refreshed by
    /// OnShow, so they start from their authored values.
    /// </summary>
    public void OnHotspotButtonScaleValueChanged( Slider slider )
    {
        if( slider != null )
        {
            s_hotspotButtonScale = slider.value;
            Text text = slider.GetComponentInChildren<Text>();
            text.text = s_hotspotButtonScale.ToString();            
        }
    }

    /// <summary>
    /// Also forwards the state to DeveloperOption.SetEnable, whereas the other toggles only set a
    /// flag.
    /// </summary>
    public void OnToggleDeveloperMenu( Toggle toggle )
    {
        if( toggle != null )
        {
            s_developerMenu = toggle.isOn;
            DeveloperOption.SetEnable( s_developerMenu );
        }
    }

    public void OnToggleForcePhone( Toggle toggle )
    {
        if( toggle != null )
        {
            s_forcePhone = toggle.isOn;
        }
    }

    public void OnToggleGrayBorder( Toggle toggle )
    {
        if( toggle != null )
        {
            s_grayBorders = toggle.isOn;
        }
    }
    
    /// <summary>
    /// The label shows the raw slider value, for example 12.5 as "12.5", and Settings receives the
    /// same value unscaled; the other Settings handlers follow this pattern.
    /// </summary>
    public void OnDragThresholdChanged( Slider slider )
    {
        if( slider != null )
        {
            float Value = slider.value;
            Text text = slider.GetComponentInChildren<Text>();
            text.text = Value.ToString();
            Settings.SetDragThreshold( Value );
        }
    }

    public void OnJoystickSpeedChanged( Slider slider )
    {

        if( slider != null )
        {
            float Value = slider.value;
            Text text = slider.GetComponentInChildren<Text>();
            text.text = Value.ToString();
            Settings.SetJoystickSpeed( Value );
        }
    }

    public void OnJoystickAccelChanged( Slider slider )
    {
        if( slider != null )
        {
            float Value = slider.value;
            Text text = slider.GetComponentInChildren<Text>();
            text.text = Value.ToString();
            Settings.SetJoystickAccel( Value );
        }
    }

    public void OnJoystickDecelChanged( Slider slider )
    {
        if( slider != null )
        {
            float Value = slider.value;
            Text text = slider.GetComponentInChildren<Text>();
            text.text = Value.ToString();
            Settings.SetJoystickDecel( Value );
        }
    }

    public void OnMagnetDirectionalToggle( Toggle toggle )
    {        
        if( toggle != null )
        {
            s_magnetDirectional = toggle.isOn;
        }
    }
    
    public void OnClosestHotspotToggle( Toggle toggle )
    {
        if( toggle != null )
        {
            s_closestHotspot = toggle.isOn;
        }
    }

    public void OnShowMagnetToggle( Toggle toggle )
    {
        if( toggle != null )
        {
            s_showMagnet = toggle.isOn;
        }
    }

    /// <summary>
    /// m_versionNumber must be assigned, because it is shown or hidden along with the toggle.
    /// </summary>
    public void OnShowVersionToggle( Toggle toggle )
    {
        if( toggle != null )
        {
            s_showVersion = toggle.isOn;
            m_versionNumber.SetActive( s_showVersion );
        }
    }

    public void OnMagnetRadiusChanged( Slider slider )
    {
        if( slider != null )
        {
            float Value = slider.value;
            Text text = slider.GetComponentInChildren<Text>();
            text.text = Value.ToString();
            Settings.SetMagnetRadius( Value );
        }
    }

    public void OnButtonRadiusChanged( Slider slider )
    {
        if( slider != null )
        {
            float Value = slider.value;
            Text text = slider.GetComponentInChildren<Text>();
            text.text = Value.ToString();            
            Settings.SetButtonRadius( Value );
        }
    }

    public void OnMagnetPowerChanged( Slider slider )
    {
        if( slider != null )
        {
            float Value = slider.value;
            Text text = slider.GetComponentInChildren<Text>();
            text.text = Value.ToString();
            Settings.SetMagnetPower( Value );
        }
    }

    public void OnPanelSpeedChanged( Slider slider )
    {
        if( slider != null )
        {
            float Value = slider.value;
            Text text = slider.GetComponentInChildren<Text>();
            text.text = Value.ToString();
            Settings.SetPanelSpeed( Value );
        }
    }

    public void OnBorderChanged( Slider slider )
    {
        if( slider != null )
        {
            float Value = slider.value;
            Text text = slider.GetComponentInChildren<Text>();
            text.text = Value.ToString();
            // The slider is in percent: 50 sets the non-interactive border color to gray (0.5,
            // 0.5, 0.5) with full alpha. This value is not stored in Settings.
            Value /= 100.0f;
            CardBorder.NONINTERACTIVE_COLOR = new Color( Value, Value, Value, 1.0f );
        }
    }

    /// <summary>
    /// Pairs with m_transitionSpeed, which OnShow fills from Settings.GetTransitionSpeed.
    /// </summary>
    public void OnTransitionChanged( Slider slider )
    {
        if( slider != null )
        {
            float Value = slider.value;
            Text text = slider.GetComponentInChildren<Text>();
            text.text = Value.ToString();
            Settings.SetTransitionSpeed( Value );
        }
    }
}
