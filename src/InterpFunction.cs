/// <summary>
/// Maps an input fraction to an output fraction through an optional wrapped InterpolationFunction,
/// returning the input unchanged when none is wrapped. Named static instances are built from sine,
/// acceleration, reverse and compound functions, and fromString looks them up by exact name.
/// SlowStart and SlowEnd override the mapping to ease only the first or last tenth of the range.
/// </summary>
public class InterpFunction : InterpolationFunction
{
	/// <summary>
	/// Leaves m_func null; used by the nested subclasses, which override getInterpFraction and
	/// never read m_func.
	/// </summary>
	protected 
    InterpFunction()
	{
	}

    public
    InterpFunction( InterpolationFunction func )
    {
        m_func = func;
    }

    public virtual
    float
    getInterpFraction( float inputFraction )
    {
        // A null function makes this the identity mapping, which is how NONE behaves.
        if ( m_func == null )
        {
            return inputFraction;
        }

        return m_func.getInterpFraction( inputFraction );
    }

    public
    static
    InterpFunction
    fromString( string func )
    {
        // Matching is exact and case-sensitive; an unknown name, or a null string, returns null,
        // so callers must handle null.
        switch( func )
        {
        case "NONE":
            return InterpFunction.NONE;
        case "SINE":
            return InterpFunction.SINE;
        case "ACCELERATION":
            return InterpFunction.ACCELERATION;
        case "REVERSE":
            return InterpFunction.REVERSE;
        case "REVERSE_SINE":
            return InterpFunction.REVERSE_SINE;
        case "REVERSE_FROM_SINE":
            return InterpFunction.REVERSE_FROM_SINE;
        case "REVERSE_TO_SINE":
            return InterpFunction.REVERSE_TO_SINE;
        case "FROM_SINE":
            return InterpFunction.FROM_SINE;
        case "TO_SINE":
            return InterpFunction.TO_SINE;
        case "SLOW_START":
            return InterpFunction.SLOW_START;
        case "SLOW_END":
            return InterpFunction.SLOW_END;
        default:
            break;
        }

        return null;
    }

    /// Constant values
    public static InterpFunction NONE = new InterpFunction( null );
    public static InterpFunction SINE = new InterpFunction( new SineInterpFunction() );
    public static InterpFunction ACCELERATION = new InterpFunction( new AccelerationInterpFunction( 0.2f, 0.2f, 1.0f ) );
    
    public static InterpFunction REVERSE = new InterpFunction( new ReverseInterpFunction() );
    
    /// <summary>
    /// Reverse and sine are combined by CompoundInterpFunction in the array order given here.
    /// </summary>
    public static InterpFunction REVERSE_SINE = new InterpFunction( 
        new CompoundInterpFunction(
            new InterpolationFunction[]
            {
                new ReverseInterpFunction(),
                new SineInterpFunction()
            } ) );

    public static InterpFunction REVERSE_FROM_SINE = new InterpFunction(
        new CompoundInterpFunction(
            new InterpolationFunction[]
            {
                new SineInterpFunction( -1, 0 ),
                new ReverseInterpFunction()
            } ) );
    
    public static InterpFunction REVERSE_TO_SINE = new InterpFunction(
        new CompoundInterpFunction(
            new InterpolationFunction[]
            {
                new SineInterpFunction( 0, 1 ),
                new ReverseInterpFunction()
            } ) );
    
    public static InterpFunction FROM_SINE = new InterpFunction( new SineInterpFunction( -1, 0 ) );
    public static InterpFunction TO_SINE = new InterpFunction( new SineInterpFunction( 0, 1 ) );

    public static InterpFunction SLOW_START = new SlowStart();
    class SlowStart : InterpFunction
    {
        public SlowStart()
        {
        }
        public override
        float
        getInterpFraction( float inputFraction )
        {
            float rampIn = 0.10f;
            // Below 0.10 the position inside the first tenth goes through FROM_SINE and is mapped
            // back into the span 0 to 0.10; at or above 0.10 the input passes through unchanged.
            if ( inputFraction < rampIn )
            {
                float subFraction = InterpFunction.FROM_SINE.getInterpFraction( 
                    MathUtils.rangeFraction( inputFraction, 0, rampIn ) );

                return MathUtils.interpolate( subFraction, 0, rampIn );
            }
            return inputFraction;
        }
    }

    public static InterpFunction SLOW_END = new SlowEnd();
    class SlowEnd : InterpFunction
    {
        public SlowEnd()
        {
        }
        public override
        float
        getInterpFraction( float inputFraction )
        {
            float rampOut = 0.90f;
            if ( inputFraction > rampOut )
            {
                // Above 0.90 the position inside the last tenth goes through TO_SINE and is mapped
                // back into the span 0.90 to 1; at or below 0.90 the input passes through
                // unchanged.
                float subFraction = InterpFunction.TO_SINE.getInterpFraction(
                    MathUtils.rangeFraction( inputFraction, rampOut, 1 ) );

                return MathUtils.interpolate( subFraction, rampOut, 1 );
            }
            return inputFraction;
        }
    }

    /// <summary>
    /// Null means identity; set only by the public constructor.
    /// </summary>
    private 
    InterpolationFunction
    m_func;
}
