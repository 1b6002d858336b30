using System;
using UnityEngine;

/// <summary>
/// Double-precision rectangle (x, y, width, height), often in proportional 0..1 units of another
/// rectangle. INVALID holds NaN everywhere.
/// </summary>
public struct Rectangle4d
{
  public static readonly Rectangle4d INVALID = new Rectangle4d(double.NaN, double.NaN, double.NaN, double.NaN);
  public static readonly Rectangle4d UNIT_RECTANGLE = new Rectangle4d(0, 0, 1, 1);

  private double m_x;
  private double m_y;
  private double m_width;
  private double m_height;

  public Rectangle4d(double x, double y, double width, double height)
  {
    m_x = x;
    m_y = y;
    m_width = width;
    m_height = height;
  }

  public Rectangle4d(Vector2 size) : this(0, 0, size.x, size.y)
  {
  }

  public Rectangle4d(Rect r) : this(r.x, r.y, r.width, r.height)
  {
  }

  public bool Invalid()
  {
    return double.IsNaN(m_x) || double.IsNaN(m_y) || double.IsNaN(m_width) || double.IsNaN(m_height);
  }

  public bool Valid()
  {
    return !Invalid();
  }

  public double getX() { return m_x; }
  public double getY() { return m_y; }
  public double getWidth() { return m_width; }
  public double getHeight() { return m_height; }
  public double getXMin() { return m_x; }
  public double getXMax() { return m_x + m_width; }
  public double getYMin() { return m_y; }
  public double getYMax() { return m_y + m_height; }
  public double getXCenter() { return m_x + m_width / 2; }
  public double getYCenter() { return m_y + m_height / 2; }

  public Vector2 getCenter()
  {
    return new Vector2((float)getXCenter(), (float)getYCenter());
  }

  public Vector2 getMinCorner()
  {
    return new Vector2((float)m_x, (float)m_y);
  }

  public Vector2 getSize()
  {
    return new Vector2((float)m_width, (float)m_height);
  }

  /// <summary>
  /// Maps a rectangle given in proportions of this one (0..1) into this one's coordinates.
  /// </summary>
  public Rectangle4d fromProportional(Rectangle4d r)
  {
    return new Rectangle4d(m_x + r.m_x * m_width, m_y + r.m_y * m_height, r.m_width * m_width, r.m_height * m_height);
  }

  public Vector2 fromProportional(Vector2 p)
  {
    return new Vector2((float)(m_x + p.x * m_width), (float)(m_y + p.y * m_height));
  }

  /// <summary>
  /// The inverse of fromProportional: expresses r in proportions of this rectangle.
  /// </summary>
  public Rectangle4d toProportional(Rectangle4d r)
  {
    return new Rectangle4d((r.m_x - m_x) / m_width, (r.m_y - m_y) / m_height, r.m_width / m_width, r.m_height / m_height);
  }

  /// <summary>
  /// Grows by the amount on every side; a negative amount shrinks.
  /// </summary>
  public Rectangle4d grow(double amount)
  {
    return new Rectangle4d(m_x - amount, m_y - amount, m_width + 2 * amount, m_height + 2 * amount);
  }

  /// <summary>
  /// Scales about the centre.
  /// </summary>
  public Rectangle4d scale(double factor)
  {
    double width = m_width * factor;
    double height = m_height * factor;
    return new Rectangle4d(getXCenter() - width / 2, getYCenter() - height / 2, width, height);
  }

  /// <summary>
  /// Takes the fraction of the width and height off every side: shrink(0.25) keeps the middle half.
  /// </summary>
  public Rectangle4d shrink(double fraction)
  {
    return new Rectangle4d(m_x + fraction * m_width, m_y + fraction * m_height, m_width * (1 - 2 * fraction), m_height * (1 - 2 * fraction));
  }

  public Rectangle4d offset(double dx, double dy)
  {
    return new Rectangle4d(m_x + dx, m_y + dy, m_width, m_height);
  }

  public Rectangle4d interpolate(Rectangle4d to, double fraction)
  {
    return new Rectangle4d(MathUtils.interpolate(fraction, m_x, to.m_x), MathUtils.interpolate(fraction, m_y, to.m_y),
      MathUtils.interpolate(fraction, m_width, to.m_width), MathUtils.interpolate(fraction, m_height, to.m_height));
  }

  public Rect asRect()
  {
    return new Rect((float)m_x, (float)m_y, (float)m_width, (float)m_height);
  }

  /// <summary>
  /// Grows this rectangle in place to the union with r.
  /// </summary>
  public void add(Rectangle4d r)
  {
    double xMax = Math.Max(getXMax(), r.getXMax());
    double yMax = Math.Max(getYMax(), r.getYMax());
    m_x = Math.Min(m_x, r.m_x);
    m_y = Math.Min(m_y, r.m_y);
    m_width = xMax - m_x;
    m_height = yMax - m_y;
  }

  public override string ToString()
  {
    return "Rectangle4d [x=" + m_x + ", y=" + m_y + ", w=" + m_width + ", h=" + m_height + "]";
  }
}
