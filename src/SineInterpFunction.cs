using System;

/// <summary>
/// Follows a sine curve between two phases given in quarter turns, rescaled to run from 0 to 1:
/// (-1, 1) eases in and out, (-1, 0) starts slowly, (0, 1) ends slowly.
/// </summary>
public class SineInterpFunction : InterpolationFunction
{
  private float m_startPhase;
  private float m_endPhase;

  public SineInterpFunction() : this(-1, 1)
  {
  }

  public SineInterpFunction(float startPhase, float endPhase)
  {
    m_startPhase = startPhase;
    m_endPhase = endPhase;
  }

  public float getInterpFraction(float inputFraction)
  {
    double phase = MathUtils.interpolate((double)inputFraction, m_startPhase, m_endPhase);
    double start = Math.Sin(m_startPhase * Math.PI / 2);
    double end = Math.Sin(m_endPhase * Math.PI / 2);
    return (float)MathUtils.rangeFraction(Math.Sin(phase * Math.PI / 2), start, end);
  }
}
