/*
 * Pooled, short-lived UI images for hotspots. Get takes a button from a static queue or builds a
 * new GameObject with a RectTransform and an Image that ignores raycasts. It then records the
 * owner and parent rect. Set must be called at least every other frame: it resets a two-tick
 * lifetime, and when that runs out Update releases the button. Release removes it from its owner,
 * parks it inactive under Startup's transform and queues it for reuse.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class HotspotButton : MonoBehaviour
{
    private LocationTransition m_owner;
    /// <summary>
    /// Frames left before release; Set sets it to 2 and each Update decrements it.
    /// </summary>
    private int m_ticksLeft;
    private static Queue<HotspotButton> s_pool = new Queue<HotspotButton>();
    private Image m_image;
    private RectTransform m_imageRect;
    private RectTransform m_parentRect;

	// Use this for initialization
	void Start ()
    {
		
	}
	
	// Update is called once per frame
	void Update ()
    {
        // Fires on the second Update after the last Set.
        if (--m_ticksLeft <= 0)
        {
            Release(m_owner);
        }
	}

    public static HotspotButton Get(string id, LocationTransition owner, RectTransform parentRect)
    {
        if (null == parentRect)
        {
            return null;
        }

        HotspotButton ret = null;
        if (s_pool.Count > 0)
        {
            ret = s_pool.Dequeue();
            ret.name = id;
            ret.gameObject.SetActive(true);
            ret.gameObject.transform.SetParent(parentRect.transform);
        }
        else
        {
            GameObject go = new GameObject(id);
            go.transform.SetParent(parentRect.transform);
            go.transform.localPosition = Vector3.zero;
            ret = go.AddComponent<HotspotButton>();
            ret.m_imageRect = go.AddComponent<RectTransform>();
            ret.m_image = go.AddComponent<Image>();
            ret.m_image.raycastTarget = false;
            // Anchored at the parent's bottom-left with a centred pivot, so scale and rotation act
            // about the sprite's centre.
            ret.m_imageRect.anchorMin = Vector2.zero;
            ret.m_imageRect.anchorMax = Vector2.zero;
            ret.m_imageRect.pivot = new Vector2(0.5f, 0.5f);
        }
        ret.m_owner = owner;
        ret.m_parentRect = parentRect;
        return ret;
    }

    public void Set(Sprite sprite, Vector2 center, double alpha, double scale, double rotation)
    {
        m_imageRect.sizeDelta = sprite.rect.size;
        m_ticksLeft = 2;
        m_image.sprite = sprite;
        m_image.color = new Color(m_image.color.r, m_image.color.g, m_image.color.b, (float)alpha);
        // Flips y from a top-down coordinate to Unity's upward one: a parent height of 600 and a
        // centre of (100, 50) give (100, 550).
        m_imageRect.localPosition = new Vector3(center.x, m_parentRect.rect.height - center.y);
        m_imageRect.localScale = new Vector3((float)scale, (float)scale, 1f);
        // Rotation arrives in radians and is negated because y was flipped: π/2 becomes -90
        // degrees.
        m_imageRect.localRotation =
            Quaternion.Euler(0f, 0f, (float)(-rotation * 180d / Mathf.PI));
    }

    public void Release(LocationTransition owner)
    {
        m_owner.RemoveButton(this);
        base.gameObject.transform.SetParent(Startup.GetTransform());
        base.gameObject.SetActive(false);
        s_pool.Enqueue(this);
        m_owner = null;
    }

    public void OnDestroy()
    {
        // A pooled button being destroyed leaves a destroyed object in the queue that Get could
        // hand out later.
        if (s_pool.Contains(this))
        {
            Debug.Log("Hells bells - destroyed a hotspot button in pool");
        }
    }
}
