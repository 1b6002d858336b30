/// <summary>
/// Speeds up evenly over the first part of the time, runs at constant speed, and slows evenly over
/// the last part, reaching the end value at 1. (0.2, 0.2, 1) accelerates over the first fifth and
/// decelerates over the last fifth.
/// </summary>
public class AccelerationInterpFunction : InterpolationFunction
{
  private float m_acceleration;
  private float m_deceleration;
  private float m_endValue;

  public AccelerationInterpFunction(float acceleration, float deceleration, float endValue)
  {
    m_acceleration = acceleration;
    m_deceleration = deceleration;
    m_endValue = endValue;
  }

  public float getInterpFraction(float inputFraction)
  {
    // The constant speed that covers the whole distance once the two ramps are taken into account.
    float runRate = 1f / (1f - m_acceleration / 2f - m_deceleration / 2f);
    float distance;
    if (inputFraction < m_acceleration)
    {
      distance = runRate * inputFraction * inputFraction / (2f * m_acceleration);
    }
    else if (inputFraction > 1f - m_deceleration)
    {
      float intoDeceleration = inputFraction - (1f - m_deceleration);
      float decelerationFraction = intoDeceleration / m_deceleration;
      distance = runRate * (1f - m_acceleration / 2f - m_deceleration + intoDeceleration * (2f - decelerationFraction) / 2f);
    }
    else
    {
      distance = runRate * (inputFraction - m_acceleration / 2f);
    }
    return distance * m_endValue;
  }
}
