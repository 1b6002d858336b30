/// <summary>
/// 0 up to the start, 1 from the end, rising linearly between: (0.2, 1) gives 0.5 at 0.6.
/// </summary>
public class RampInterpFunction : InterpolationFunction
{
  private float m_start;
  private float m_end;

  public RampInterpFunction(float start, float end)
  {
    m_start = start;
    m_end = end;
  }

  public float getInterpFraction(float inputFraction)
  {
    return getInterpFraction(inputFraction, m_start, m_end);
  }

  public static float getInterpFraction(float inputFraction, float start, float end)
  {
    if (inputFraction <= start)
    {
      return 0f;
    }
    if (inputFraction >= end)
    {
      return 1f;
    }
    return MathUtils.rangeFraction(inputFraction, start, end);
  }
}
