using UnityEngine;

/// <summary>
/// An image held as a Sprite. The empty image has no sprite and a size of zero.
/// </summary>
public class awt_BufferedImage
{
    private Sprite m_sprite;

    public awt_BufferedImage()
    {
    }

    public awt_BufferedImage(Sprite sprite)
    {
        m_sprite = sprite;
    }

    public Sprite GetSprite()
    {
        return m_sprite;
    }

    public int getWidth()
    {
        return m_sprite == null ? 0 : (int)m_sprite.rect.width;
    }

    public int getHeight()
    {
        return m_sprite == null ? 0 : (int)m_sprite.rect.height;
    }
}
