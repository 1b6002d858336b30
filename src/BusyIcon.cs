using System;
using UnityEngine;

/// <summary>
/// Kept only so existing callers still compile; it shows nothing and only plays the non-interactive
/// sound.
/// </summary>
public class BusyIcon : MonoBehaviour
{
    public float m_fadeTime = 0.25f; // How long to fade in and fade out for.
    public float m_holdTime = 1.0f; // How long to wait before fading out.

    private State m_state;
    private float m_fadeTimer;

    private static BusyIcon s_theBusyIcon;

    private enum State
    {
        OFF, //Has completed and is no longer visible.
        FADE_IN, //Is appearing.
        HOLD, //Is in view.
        FADE_OUT, //Is disappearing
    }

    public static void Show(Vector2 screenPos)
    {
        // We should only start the sound effect when the user is performing
        // an action that cause RSF to be busy. 
        Startup.Get().PlaySFX(Startup.Get().m_sfxNonInteractive);

        //The busy icon is dumb now and the cursor manager handles it.
        return;
    }

    /// <summary>
    /// Any instance placed in a scene removes its own GameObject; Destroy is deferred until after
    /// the current update.
    /// </summary>
    void Start()
    {
        //We are dumb now and don't actually do anything but becasue the delete coulddo something tricky
        //due to ordering problems we just defer our destruction - this is to be safe
        //it'll will occur next update tick.
        UnityEngine.Object.Destroy(this.gameObject);
    }
}
