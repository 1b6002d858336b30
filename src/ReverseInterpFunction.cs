/// <summary>
/// Runs time backwards: 0 gives 1 and 1 gives 0.
/// </summary>
public class ReverseInterpFunction : InterpolationFunction
{
  public ReverseInterpFunction()
  {
  }

  public float getInterpFraction(float inputFraction)
  {
    return 1f - inputFraction;
  }
}
