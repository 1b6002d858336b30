using UnityEngine;

/// <summary>
/// A haze colour carries its tint in rgb and its strength in alpha: alpha 1 replaces the image
/// colour, alpha 0 leaves it.
/// </summary>
public static class HazeColour
{
  /// <summary>
  /// The single haze equal to applying the accumulated haze and then the new one on top of it.
  /// </summary>
  public static Color Accumulate(Color accumulated, Color haze)
  {
    float alpha = 1f - (1f - accumulated.a) * (1f - haze.a);
    if (alpha <= 0f)
    {
      return new Color(0f, 0f, 0f, 0f);
    }
    float under = accumulated.a * (1f - haze.a);
    return new Color(
      (accumulated.r * under + haze.r * haze.a) / alpha,
      (accumulated.g * under + haze.g * haze.a) / alpha,
      (accumulated.b * under + haze.b * haze.a) / alpha,
      alpha);
  }
}
