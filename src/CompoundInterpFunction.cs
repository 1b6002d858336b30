/// <summary>
/// Applies the functions of the chain in order, each to the result of the one before.
/// </summary>
public class CompoundInterpFunction : InterpolationFunction
{
  private InterpolationFunction[] m_chain;

  public CompoundInterpFunction(InterpolationFunction[] chain)
  {
    m_chain = chain;
  }

  public float getInterpFraction(float inputFraction)
  {
    float fraction = inputFraction;
    foreach (InterpolationFunction function in m_chain)
    {
      fraction = function.getInterpFraction(fraction);
    }
    return fraction;
  }
}
