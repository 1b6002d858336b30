/*
 * Sets a RawImage's uv rectangle from the screen size on every frame, in edit mode too, so the
 * texture repeats at its native pixel size.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class TileTexture: MonoBehaviour
{
    RawImage m_image;

    void Start()
    {
        m_image = gameObject.GetComponent<RawImage>();
        SetUV();
    }

    void Update()
    {
        SetUV();
    }

    void SetUV()
    {
        if( m_image && m_image.texture )
        {
            // A 1920-pixel-wide screen with a 64-pixel-wide texture gives x = 30, so the texture
            // spans 30 repeats across.
            float x = (float)Screen.width / (float)m_image.texture.width;
            float y = (float)Screen.height / (float)m_image.texture.height;
            m_image.uvRect = new Rect( 0, 0, x, y );
        }
    }

}
