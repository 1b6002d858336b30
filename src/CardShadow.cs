/*
 * Keeps a lift height for one card, clamped to the range 0 to maxHeight, and turns it into the
 * rectangle of a shadow offset from the card. Shadow images are cached per whole-number height,
 * either all at construction or each on first use.
 */
using UnityEngine;

/**
 * Draws a card shadow behind a card, to give the appearance of motion.
 */
public class CardShadow {

  private CardViewer m_cardViewer;

  private Vector2 m_cachedRefSize;

  private int m_maxHeight;
  private float m_height;
  private awt_BufferedImage[] m_shadowImages;

  public CardShadow(CardViewer viewer, int maxHeight, bool pregenerate) {
    m_cardViewer = viewer;
    m_maxHeight = maxHeight;
    m_shadowImages = new awt_BufferedImage[maxHeight];
    m_cachedRefSize = PatchworkProject.CARD_DIMENSION;
    if (pregenerate) {
      for (int i = 1; i <= maxHeight; ++i) {
        getImageForHeight(i);
      }
    }
  }

  public float getHeight() {
    return m_height;
  }

  public int getMaxHeight() {
    return m_maxHeight;
  }

  public void setHeight(float height) {
    m_height = MathUtils.clamp(height, 0, m_maxHeight);
  }

  public Rect getBounds(int cardX, int cardY) {
    // Heights are rounded up, so 0.2 counts as 1 and only an exact 0 has no shadow.
    int height = (int) Mathf.Ceil(m_height);
    return getBounds(height, cardX, cardY);
  }

  public Rect getBounds(int height, int cardX, int cardY) {
    if (height == 0) {
      // NaN bounds mark the absence of a shadow at height zero.
      return new Rect(float.NaN, float.NaN, float.NaN, float.NaN);
    }
    // The shadow is shifted down and right by the height: a card at (100, 50) with height 3 gives
    // (103, 53).
    Vector2 loc = new Vector2(cardX + height, cardY + height);
    double ratio = 1, ratioY = 1;
    if (m_cardViewer != null) {
      Vector2 cardSize = m_cardViewer.getPanel().getSize();
      // The rescale applies when the width or the height differs from the reference card size.
      if (cardSize.x != m_cachedRefSize.x || cardSize.y != m_cachedRefSize.y) {
        // Image size is scaled per axis by the card's size relative to the reference card size.
        ratio = cardSize.x / m_cachedRefSize.x;
        ratioY = cardSize.y / m_cachedRefSize.y;
      }
    }
    awt_BufferedImage shadowImage = getImageForHeight(height);
    int imgWidth = (int) (shadowImage.getWidth() * ratio);
    int imgHeight = (int) (shadowImage.getHeight() * ratioY);
    return new Rect(loc.x, loc.y, imgWidth, imgHeight);
  }

  private awt_BufferedImage getImageForHeight(int height) {
    // Heights outside 1 to m_maxHeight share the nearest cache slot; the radius is 1.4 times the
    // height, truncated, so height 3 gives radius 4.
    int index = MathUtils.clamp(height, 1, m_maxHeight) - 1;
    if (m_shadowImages[index] == null) m_shadowImages[index] = generateShadow((int) (height * 1.4));
    return m_shadowImages[index];
  }

  private awt_BufferedImage generateShadow(int radius) {
    return new awt_BufferedImage();
  }
}
