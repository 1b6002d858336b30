/*
 * Keeps one margin image per screen side in a static table, filled as each instance's Start
 * registers its m_side; a later instance for the same side replaces the earlier one. The static
 * setters do nothing until that side is registered. An image draws only when it has a sprite and
 * an alpha above zero, whichever of SetSprite and SetAlpha runs last.
 */
using UnityEngine;
using UnityEngine.UI;

public class MarginImage : MonoBehaviour
{
    public enum Side
    {
        RIGHT,
        LEFT,
        TOP,
        BOTTOM,
        COUNT
    }

    /// <summary>
    /// COUNT sizes the table with one slot per real side.
    /// </summary>
    private static MarginImage[] s_theMargins = new MarginImage[(int)Side.COUNT];

    public Side m_side;

    private Image m_image;
    private RectTransform m_rectXForm;

    // Use this for initialization
	void Start () {
        m_image = GetComponent<Image>();
        m_rectXForm = GetComponent<RectTransform>();
        s_theMargins[(int)m_side] = this;
    }

    private static MarginImage Get(Side side)
    {
        return s_theMargins[(int)side];
    }

    public static void SetSprite(Side side, awt_BufferedImage image)
    {
        MarginImage mi = Get(side);

        if (null != mi)
        {
            if (image == null)
            {
                mi.m_image.sprite = null;
                mi.m_image.enabled = false;
            }
            else
            {
                mi.m_image.sprite = image.GetSprite();
                mi.m_image.enabled = (mi.m_image.color.a > 0f);
            }
        }
    }

    public static void SetAlpha(Side side, float alpha)
    {
        MarginImage mi = Get(side);

        if (null != mi)
        {
            Color col = Color.white;
            col.a = alpha;
            mi.m_image.color = col;
            mi.m_image.enabled = (mi.m_image.sprite) != null && (alpha > 0f);
        }
    }

    public static void SetRect(Side side, Rect rect)
    {
        MarginImage mi = Get(side);

        if (null != mi)
        {
            mi.m_rectXForm.anchoredPosition = rect.position;
            mi.m_rectXForm.sizeDelta = rect.size;
        }
    }
}
