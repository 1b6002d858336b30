/*
 * Holds one step of a play list: a referenced graphic, the part of its animation to play (start
 * and end fractions times a duration scale), and a start delay, holds at start and end, fade-in
 * and fade-out spans and an easing function, all read from attributes on import. getDurationMillis
 * works out the entry's total length and caches the animated part. getGraphicFraction and getAlpha
 * turn an elapsed fraction of that total into a source-animation fraction and an opacity. The
 * offset, bounds and image queries each resolve the graphic and pass it the mapped fraction,
 * returning zero, INVALID or null when the reference resolves to null.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;


public class PlayListEntry : ProjectComponent
{
    public const string ELEMENT_NAME = "PlayListEntry";

    private const string ATTR_GRAPHIC = "graphic";
    private const string ATTR_START_FRACTION = "startFraction";
    private const string ATTR_END_FRACTION = "endFraction";
    private const string ATTR_DURATION_SCALE = "durationScale";

    private const string ATTR_START_DELAY = "startDelayMillis";
    private const string ATTR_HOLD_AT_START = "holdAtStartMillis";
    private const string ATTR_HOLD_AT_END = "holdAtEndMillis";
    private const string ATTR_FADE_IN_FRACTION = "fadeInFraction";
    private const string ATTR_FADE_OUT_FRACTION = "fadeOutFraction";
    private const string ATTR_INTERP_FUNCTION = "interpFunction";

    private Reference<LocationLayerGraphic> m_graphic;
    private float m_startFraction;
    private float m_endFraction;
    private float m_durationScale;

    private int m_startDelayMillis;
    private int m_holdAtStartMillis;
    private int m_holdAtEndMillis;
    private float m_fadeInFraction;
    private float m_fadeOutFraction;
    private InterpFunction m_interpFunction = InterpFunction.NONE;

    /// <summary>
    /// Cached animated part of the duration in milliseconds; -1 means not yet computed.
    /// getDurationMillis fills it on its first call and reuses it from then on.
    /// </summary>
    private int m_intrinsicDurationMillis = -1;

    // Public Methods >>

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool success = base._ImportAttributes(attributes);

        // Only this attribute's result is left out of success, so whatever it reports cannot fail
        // the import; later queries handle a null graphic.
        _Component.GetAttribute(attributes, ATTR_GRAPHIC, this, out m_graphic);
        success &= _Component.GetAttribute(attributes, ATTR_START_FRACTION, out m_startFraction);
        success &= _Component.GetAttribute(attributes, ATTR_END_FRACTION, out m_endFraction);
        success &= _Component.GetAttribute(attributes, ATTR_DURATION_SCALE, out m_durationScale);

        success &= _Component.GetAttribute(attributes, ATTR_START_DELAY, out m_startDelayMillis);
        success &= _Component.GetAttribute(attributes, ATTR_HOLD_AT_START, out m_holdAtStartMillis);
        success &= _Component.GetAttribute(attributes, ATTR_HOLD_AT_END, out m_holdAtEndMillis);
        success &= _Component.GetAttribute(attributes, ATTR_FADE_IN_FRACTION, out m_fadeInFraction);
        success &= _Component.GetAttribute(attributes, ATTR_FADE_OUT_FRACTION, out m_fadeOutFraction);
        success &= _Component.GetAttribute(attributes, ATTR_INTERP_FUNCTION, out m_interpFunction);



        return success;
    }


    public override bool _Import(XmlTextReader reader)
    {
        return base._Import(reader);
    }


    public override string Type() { return ELEMENT_NAME; }

    public float getStartFraction() { return m_startFraction; }
    public float getEndFraction() { return m_endFraction; }
    public int getStartDelayMillis() { return m_startDelayMillis; }
    public float getDurationScale() { return m_durationScale; }
    public int getHoldAtStartMillis() { return m_holdAtStartMillis; }
    public int getHoldAtEndMillis() { return m_holdAtEndMillis; }
    /// <summary>
    /// A negative end hold means hold indefinitely. getDurationMillis counts it as zero and
    /// getAlpha then skips the fade-out.
    /// </summary>
    public bool isHoldIndefinite() { return m_holdAtEndMillis < 0; }
    public float getFadeInFraction() { return m_fadeInFraction; }
    public float getFadeOutFraction() { return m_fadeOutFraction; }
    public InterpFunction getInterpFunction() { return m_interpFunction; }
    public LocationLayerGraphic getGraphic() { return m_graphic.resolve(); }

    public int getDurationMillis()
    {
        // Compute if necessary
        if (m_intrinsicDurationMillis < 0)
        {
            LocationLayerGraphic graphic = getGraphic();
            if (graphic == null)
            {
                m_intrinsicDurationMillis = 0;
            }
            else if (graphic.isAnimated())
            {
                // Abs makes a reversed range, with end before start, last as long as the forward
                // one: start 0.75 and end 0.25 give 0.5.
                float fractionalRange = Mathf.Abs(getEndFraction() - getStartFraction());

                // Example: a range of 0.5 over a 2000 ms animation at scale 1 gives 1000 ms. The
                // cast truncates toward zero.
                m_intrinsicDurationMillis = (int)(fractionalRange * graphic.getDurationInMillis() * m_durationScale);
            }
            else
            {
                // Non-animated graphics always have duration == 0
                m_intrinsicDurationMillis = 0;
            }
        }

        // Example: a 200 ms delay, a 100 ms start hold, the 1000 ms above and an indefinite
        // (negative) end hold give 200 + 100 + 1000 + 0 = 1300.
        return m_startDelayMillis
            + m_holdAtStartMillis
            + m_intrinsicDurationMillis
            + Mathf.Max(m_holdAtEndMillis, 0);
    }


    /** Returns an alpha in [0,1] for the specified elapsed time and using fade in/out and start delay
     *  where the range corresponds to the duration of this entry.
     */
    public float getAlpha(
        float elapsedFraction)
    {
        float result = elapsedFraction;
        // The delay is cut off first, so fades are measured over the part after the delay. While
        // the delay is running, result clamps to 0.
        if (m_startDelayMillis > 0)
        {
            float durationMillis = getDurationMillis();
            float delayFraction = m_startDelayMillis / durationMillis;
            result = MathUtils.clamp(MathUtils.rangeFraction(result, delayFraction, 1f), 0f, 1f);
        }

        float fadeIn = getFadeInFraction();
        float fadeOut = getFadeOutFraction();

        // Fade-in is checked first and wins where the two spans overlap. Alpha is result's
        // position within [0, fadeIn].
        if (fadeIn > 0f && result < fadeIn)
        {
            return MathUtils.rangeFraction(result, 0f, fadeIn);
        }
        else if (!isHoldIndefinite() && fadeOut > 0f && (1f - result) < fadeOut)
        {
            // The range runs from 1 down to 1 - fadeOut, so alpha is taken relative to the end of
            // the entry. The clamp keeps it within [0,1].
            return MathUtils.clamp(MathUtils.rangeFraction(result, 1f, 1f - fadeOut), 0f, 1f);
        }
        else
        {
            return 1f;
        }

    }

    /** Determines if this entry represents a snapshot (representing no movement).
    */
    public bool isSnapshot()
    {
        // A snapshot plays no span of the source and has no holds. Delay and fades are not
        // considered.
        return getStartFraction() == getEndFraction()
            && getHoldAtStartMillis() == 0
            && getHoldAtEndMillis() == 0;
    }

    public Vector2 getAdditionalOffset(
        float elapsedFraction)
    {
        LocationLayerGraphic graphic = getGraphic();
        if (graphic == null)
        {
            return Vector2.zero;
        }

        float sourceFraction = getGraphicFraction(elapsedFraction);

        return graphic.getAdditionalOffset(sourceFraction);
    }

    public Vector2 getCurrentOffset(
        float elapsedFraction)
    {
        LocationLayerGraphic graphic = getGraphic();
        if (graphic == null)
        {
            return Vector2.zero;
        }

        float sourceFraction = getGraphicFraction(elapsedFraction);

        return graphic.getDynamicOffset(GridCoords.ORIGIN, sourceFraction);
    }


    public Rectangle4d getOutputBounds()
    {
        LocationLayerGraphic graphic = getGraphic();
        if (graphic == null)
        {
            return Rectangle4d.INVALID;
        }

        return graphic.getOutputBounds();
    }


    /// <summary>
    /// Splits the elapsed fraction into delay, start hold, playing span and end hold, each sized as
    /// its milliseconds over getDurationMillis. Example: a total of 1000 ms with a 100 ms delay, a
    /// 100 ms start hold and a 200 ms end hold puts the delay below 0.1, the start hold up to 0.2
    /// and the end hold from 0.8. An elapsed 0.5 is placed within [0.2, 0.8], and that position is
    /// mapped onto the start-to-end range before wrapping and easing.
    /// </summary>
    private float getGraphicFraction(
        float elapsedFraction)
    {
        float playListStartFraction = 0f;
        float playListEndFraction = 1f;
        float entryDurationMillis = getDurationMillis();

        if (m_startDelayMillis > 0)
        {
            float delayFraction = m_startDelayMillis / entryDurationMillis;
            if (elapsedFraction < delayFraction) {
                 // During the delay the easing function is applied to 0 directly, not to the
                 // wrapped start fraction.
                 return m_interpFunction.getInterpFraction(0f);
            }

            playListStartFraction = delayFraction;
        }

        if (m_holdAtStartMillis > 0)
        {
            float delayAndHoldFraction = (m_startDelayMillis + m_holdAtStartMillis) / entryDurationMillis;
            // The <= gives the exact boundary to the hold, so the playing span begins just after
            // it.
            if (elapsedFraction <= delayAndHoldFraction)
            {
                return getWrappedFraction(m_startFraction);
            }

            playListStartFraction = delayAndHoldFraction;
        }

        // Only a positive end hold shrinks the playing span; an indefinite (negative) hold leaves
        // it ending at 1.
        if (m_holdAtEndMillis > 0)
        {
            playListEndFraction -= m_holdAtEndMillis / entryDurationMillis;
            if (elapsedFraction >= playListEndFraction)
            {
                return getWrappedFraction(m_endFraction);
            }
        }

        float entryFraction = MathUtils.rangeFraction(elapsedFraction, playListStartFraction, playListEndFraction);

        float sourceAnimFraction = MathUtils.interpolate(entryFraction, m_startFraction, m_endFraction);
        return getWrappedFraction(sourceAnimFraction);
    }


    /// <summary>
    /// Folds a source fraction into [0,1] before easing so that ranges past 1 loop: 1.25 becomes
    /// 0.25 and negatives become 0. A whole number of at least 1 maps to 1 rather than 0, so an
    /// entry ending at 1.0 or 2.0 shows its last frame rather than its first.
    /// </summary>
    private float getWrappedFraction(float unwrappedFraction)
    {
        unwrappedFraction = Mathf.Max(0f, unwrappedFraction);
        float wrappedResult = unwrappedFraction % 1f;
        if (wrappedResult == 0f && unwrappedFraction >= 1f)
        {
            wrappedResult = 1f;
        }

        return m_interpFunction.getInterpFraction(wrappedResult);
    }

    public List<ActiveGraphicImage> GetGraphics(
        float elapsedFraction, bool doScale, GridCoords gridCoords, Matrix4x4 mat)
    {

        LocationLayerGraphic graphic = getGraphic();
        if (graphic == null)
        {
            // Null rather than an empty list means no images; PlayListGraphic checks for null
            // before using the result.
            return null;
        }

        if (m_startDelayMillis > 0)
        {
            // No images are emitted while the start delay runs, unlike the offset queries, which
            // still return the eased 0 position.
            float delayFraction = (float)m_startDelayMillis / (float)getDurationMillis();
            if (elapsedFraction < delayFraction)
            {
                return null;
            }
        }

        float subFraction = getGraphicFraction(elapsedFraction);

        // The mapped fraction goes to the graphic's own GetGraphics, so nested graphics see
        // source-animation time, not play list time.
        return graphic.GetGraphics(subFraction, gridCoords, mat, false);
    }
}
