/*
 * Fades this object's Image toward m_maxAlpha while Startup.paused is set, and back to zero
 * otherwise, one step per frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class PauseOverlay : MonoBehaviour
{
    private Image m_image;
    public float m_maxAlpha = 0.6f;
    public float m_fadeTime = 0.1f;

    private void Start()
    {
        // Needs an Image on the same GameObject, because Update uses it every frame.
        m_image = GetComponent<Image>();
    }

    private void Update()
    {
        if (Startup.paused)
        {
            var c = m_image.color;
            m_image.enabled = true;

            if (c.a < (m_maxAlpha))
            {
                // Full fade takes m_fadeTime; e.g. 0.6 over 0.1s at 60 fps adds about 0.1 per
                // frame.
                c.a += (Time.deltaTime * m_maxAlpha) / m_fadeTime;
                if (c.a > (m_maxAlpha))
                {
                    c.a = (m_maxAlpha);
                }
                m_image.color = c;
            }
        }
        else
        {
            var c = m_image.color;
            if (c.a > 0)
            {
                c.a -= (Time.deltaTime * m_maxAlpha) / m_fadeTime;
                if (c.a < 0f)
                {
                    c.a = 0f;
                    // The image is hidden only once the fade-out clamps at zero.
                    m_image.enabled = false;
                }
                m_image.color = c;
            }
        }
    }
}
