using System;

/// <summary>
/// Numeric helpers. interpolate takes the fraction first: interpolate(0.25, 10, 20) is 12.5.
/// </summary>
public static class MathUtils
{
  public const double TWO_PI = 2 * Math.PI;

  public static float interpolate(float fraction, float from, float to)
  {
    return from + (to - from) * fraction;
  }

  public static double interpolate(double fraction, double from, double to)
  {
    return from + (to - from) * fraction;
  }

  /// <summary>
  /// Where value lies between min and max: rangeFraction(15, 10, 20) is 0.5.
  /// </summary>
  public static float rangeFraction(float value, float min, float max)
  {
    return (value - min) / (max - min);
  }

  public static double rangeFraction(double value, double min, double max)
  {
    return (value - min) / (max - min);
  }

  public static int clamp(int value, int min, int max)
  {
    return Math.Max(min, Math.Min(max, value));
  }

  public static float clamp(float value, float min, float max)
  {
    return Math.Max(min, Math.Min(max, value));
  }

  public static bool epsilonEquals(double a, double b, double epsilon)
  {
    return Math.Abs(a - b) <= epsilon;
  }

  /// <summary>
  /// Modulus in [0, modulus): positiveModulus(-1, 4) is 3.
  /// </summary>
  public static double positiveModulus(double value, double modulus)
  {
    double result = value % modulus;
    return result < 0 ? result + modulus : result;
  }

  /// <summary>
  /// Snaps value to the nearest multiple of step when it lies within tolerance of it.
  /// </summary>
  public static double snap(double value, double step, double tolerance)
  {
    double snapped = Math.Round(value / step) * step;
    return Math.Abs(value - snapped) <= tolerance ? snapped : value;
  }
}
