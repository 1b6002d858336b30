/*
 * Composes a play list of entries into one animated graphic. Import reads the playback attributes
 * and the child entries and graphics lists. updateRanges then works out the total duration and
 * each entry's slice of the overall elapsed fraction: slices are laid end to end in SEQUENTIAL
 * mode and all start at 0 in LAYERED mode. GetGraphicsImpl and getAdditionalOffset find the slices
 * that contain the elapsed fraction, rescale it to the entry's local fraction and delegate to the
 * entry, multiplying the entry's alpha into its images. SEQUENTIAL mode stops at the first
 * matching entry, while LAYERED mode collects every match.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/** A dynamic graphic whose appearance depends on an arbitrary number of graphics,
 *  an arbitrary-length sequenced play list.
 */
public class PlayListGraphic : LocationLayerGraphic
{
    public static Icon SINGLETON_ICON;
    public static Icon PICTURE_ICON;

    public const string ELEMENT_NAME = "PlayListGraphic";

    private const string FIELD_ENTRIES = "entries";
    private const string FIELD_GRAPHICS = "graphics";

    private const string ATTR_PLAYBACK_MODE = "playbackMode";
    private const string ATTR_PLAYBACK_SAMPLED = "playbackSampled";
    private const string ATTR_SAMPLES_PER_SECOND = "samplesPerSecond";

    /** Determines how this playlist is used to compose the player screen's image.
     *  If SEQUENTIAL then graphics may fade from one to another, but it is presumed
     *  that the outputs do not overlap.
     */
    public enum PlaybackMode
    {
        SEQUENTIAL,
        LAYERED,
    }

    private List<LocationLayerGraphic> m_graphics;
    private List<PlayListEntry> m_entries;
    private PlaybackMode m_playbackMode;
    private bool m_playbackSampled;
    private float m_playbackSamplesPerSecond = 12f;

    // Cached computations >>
    private List<Range<float>> m_fractionalRanges; // List of fractional ranges indexed by entry.
    private int m_totalDurationMillis;
    private bool m_updateRangesNeeded;
    // << Cached Computations

    public PlayListGraphic()
    {
        m_fractionalRanges = new List<Range<float>>();
        m_updateRangesNeeded = true;
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool success = base._ImportAttributes(attributes);

        success &= _Component.GetAttribute(attributes, ATTR_PLAYBACK_MODE, out m_playbackMode);
        success &= _Component.GetAttribute(attributes, ATTR_PLAYBACK_SAMPLED, out m_playbackSampled);
        success &= _Component.GetAttribute(attributes, ATTR_SAMPLES_PER_SECOND, out m_playbackSamplesPerSecond);

        return success;
    }


    public override bool _Import(XmlTextReader reader)
    {
        bool success = base._Import(reader);

        // Child elements are handled here only when the base import did not claim them.
        if (!success)
        {
            // Non-element nodes are logged and reported as a failure; an element with any other
            // name leaves success false.
            var nodeType = reader.NodeType;

            switch (nodeType)
            {
                case XmlNodeType.Element:
                    switch (reader.Name)
                    {
                        case FIELD_ENTRIES:
                            // A later element with the same name replaces the list read earlier.
                            // Each list is registered as children right after it is read.
                            m_entries = ComponentList<PlayListEntry>.Import(reader);
                            RegisterChildren<PlayListEntry>(m_entries);
                            success = true;
                            break;

                        case FIELD_GRAPHICS:
                            m_graphics = ComponentList<LocationLayerGraphic>.Import(reader, LocationLayerGraphic.LocationLayerGraphicFactory);
                            RegisterChildren<LocationLayerGraphic>(m_graphics);
                            success = true;
                            break;
                    }
                    break;

                default:
                    Debug.Log("Unexpected element - " + reader.NodeType.ToString() + " : " + reader.Name);
                    success = false;
                    break;
            }
        }

        return success;
    }


    public override string Type() { return ELEMENT_NAME; }

    public List<PlayListEntry> getEntries()
    {
        return m_entries;
    }

    public PlaybackMode getPlaybackMode()
    {
        return m_playbackMode;
    }

    public bool isPlaybackSampled()
    {
        return m_playbackSampled;
    }

    public float getPlaybackSamplesPerSecond()
    {
        return m_playbackSamplesPerSecond;
    }

    /// <summary>
    /// Always reports animated, even with no entries or a zero total duration.
    /// </summary>
    public override bool isAnimated()
    {
        return true;
    }

    public override Vector2 getAdditionalOffset(
        float elapsedFraction)
    {
        // If we have a zero duration then we need to cheat by setting the elapse fraction to zero
        // since we are deriving entry fractions from it.
        if (getDurationInMillis() == 0)
        {
            elapsedFraction = 0f;
        }

        // The ranges are indexed directly here, without a call to updateRanges, so they must
        // already hold one slice per entry.
        List<PlayListEntry> entries = getEntries();
        for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
        {
            Range<float> entryFractionalRange = m_fractionalRanges[entryIndex];

            // Slices are inclusive at both ends, so a boundary shared by two sequential slices
            // goes to the earlier entry.
            if (elapsedFraction >= entryFractionalRange.getMin()
                && elapsedFraction <= entryFractionalRange.getMax())
            {
                PlayListEntry entry = entries[entryIndex];
                float localFraction = MathUtils.rangeFraction(elapsedFraction, entryFractionalRange.getMin(), entryFractionalRange.getMax());

                return entry.getAdditionalOffset(localFraction);
            }
        }

        // NaN in both components signals that no entry covers the elapsed fraction.
        return new Vector2(float.NaN, float.NaN);
    }


    /// <summary>
    /// The total is the sum of entry durations when SEQUENTIAL, the longest entry when LAYERED, and
    /// 0 with no entries.
    /// </summary>
    public override int _getDurationInMillis()
    {
        updateRanges();

        return m_totalDurationMillis;
    }


    public override Rectangle4d getMarginsRegion()
    {
        // The graphic's own margins take priority; the first entry's graphic is only the fallback.
        Rectangle4d result = base.getMarginsRegion(false);
        if (result.Valid())
        {
            return result;
        }

        if (m_entries.Count == 0)
        {
            return Rectangle4d.INVALID;
        }

        PlayListEntry initialEntry = m_entries[0];
        LocationLayerGraphic initialGraphic = initialEntry.getGraphic();
        if (initialGraphic == null)
        {
            return Rectangle4d.INVALID;
        }

        return initialGraphic.getMarginsRegion();
    }

    public override bool isEmpty()
    {
        return m_entries.Count == 0;
    }

    public override FixedCapacityList<LocationLayerGraphic> getComponentGraphics(
        FixedCapacityList<LocationLayerGraphic> result)
    {
        // This play list is added before its entries' graphics, which are added depth-first in
        // entry order.
        result.Add(this);

        foreach (PlayListEntry entry in getEntries())
        {
            LocationLayerGraphic graphic = entry.getGraphic();
            if (graphic != null)
            {
                graphic.getComponentGraphics(result);
            }
        }
        return result;
    }

    public override void preload()
    {
        if (!isPreloadEnabled())
        {
            return;
        }
    }

    // Private Methods >>

    private void updateRanges()
    {
        if (!m_updateRangesNeeded)
        {
            return;
        }

        m_fractionalRanges.Clear();
        m_totalDurationMillis = 0;

        if (m_entries.Count > 0)
        {
            if (m_playbackMode == PlaybackMode.SEQUENTIAL)
            {
                foreach (PlayListEntry entry in getEntries())
                {
                    m_totalDurationMillis += entry.getDurationMillis();
                }

                // Multiplying by the reciprocal turns milliseconds into overall fractions. A zero
                // total gives 0, so every slice becomes [0,0] instead of dividing by zero.
                double overallRangeDenom = m_totalDurationMillis > 0 ? 1d / m_totalDurationMillis : 0d;
                double elapsedMillis = 0;
                foreach (PlayListEntry entry in getEntries())
                {
                    double nextElapsedMillis = elapsedMillis + entry.getDurationMillis();

                    // Example: entries of 1000 and 3000 ms give a total of 4000 and the slices [0,
                    // 0.25] and [0.25, 1].
                    m_fractionalRanges.Add(new Range<float>(
                        (float)(elapsedMillis * overallRangeDenom),
                        (float)(nextElapsedMillis * overallRangeDenom)));

                    elapsedMillis = nextElapsedMillis;
                }
            }
            else
            {
                foreach (PlayListEntry entry in getEntries())
                {
                    // LAYERED entries overlap, so the total is the longest entry rather than the
                    // sum.
                    m_totalDurationMillis = System.Math.Max(m_totalDurationMillis, entry.getDurationMillis());
                }

                double overallRangeDenom = m_totalDurationMillis > 0 ? 1d / m_totalDurationMillis : 0d;
                foreach (PlayListEntry entry in getEntries())
                {
                    double rangeUpper = entry.getDurationMillis() * overallRangeDenom;

                    // Every layered slice starts at 0. Entries of 1000 and 4000 ms give [0, 0.25]
                    // and [0, 1], so the shorter one finishes while the longer one keeps playing.
                    m_fractionalRanges.Add(new Range<float>(0f, (float)rangeUpper));
                }
            }
        }

        // Later calls return at the early exit above.
        m_updateRangesNeeded = false;
    }

    protected override List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale, GridCoords gridCoords, Matrix4x4 mat)
    {
        List<ActiveGraphicImage> result = ActiveGraphicImage.GetList();

        // The ranges must be filled before the zero-duration check and the loop below index them.
        updateRanges();

        // If we have a zero duration then we need to cheat by setting the elapse fraction to zero
        // since we are deriving entry fractions from it.
        if (getDurationInMillis() == 0)
        {
            // All slices are [0,0] when the total is 0, so only a fraction of exactly 0 can fall
            // inside one.
            elapsedFraction = 0f;
        }

        List<PlayListEntry> entries = getEntries();
        for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
        {
            Range<float> entryFractionalRange = m_fractionalRanges[entryIndex];
            PlayListEntry entry = entries[entryIndex];

            float entryAlpha = 1f;
            // A LAYERED entry with an indefinite end hold stays drawn after its slice ends. Its
            // local fraction then exceeds 1, and the clamp below holds it at 1, the entry's final
            // state.
            bool unboundedHold = entry.isHoldIndefinite() && (m_playbackMode == PlaybackMode.LAYERED);

            if (elapsedFraction >= entryFractionalRange.getMin()
                && (elapsedFraction <= entryFractionalRange.getMax() || unboundedHold))
            {
                // Rescales the overall fraction to the entry's own 0..1 span, which is what the
                // entry's alpha and graphic mapping expect.
                float localFraction = MathUtils.rangeFraction(elapsedFraction, entryFractionalRange.getMin(), entryFractionalRange.getMax());

                // Worrying about fp errors triggering clamp, but it's best to be safe
                localFraction = MathUtils.clamp(localFraction, 0f, 1f);

                // Get alpha value representing effects of entry duration and fade ranges.
                entryAlpha = entry.getAlpha(localFraction);

                List<ActiveGraphicImage> entryGraphics = entry.GetGraphics(localFraction, doScale, gridCoords, mat);
                if (entryGraphics != null)
                {
                    foreach (ActiveGraphicImage image in entryGraphics)
                    {
                        // The entry's fade alpha multiplies each image's existing alpha rather
                        // than replacing it, so fades compose with those of nested graphics.
                        image.m_alpha *= entryAlpha;
                    }

                    // A null list from the entry (missing graphic or start delay still running)
                    // adds nothing. In SEQUENTIAL mode the loop still stops at this entry.
                    result.AddRange(entryGraphics);
                }

                // If we are a sequential playlist, only allow the first component to emit
                // any graphics.
                if (m_playbackMode == PlaybackMode.SEQUENTIAL)
                {
                    // We are finished now that we are located in an active entry.
                    break;
                }
            }
        }

        return result;
    }

    public static Icon ICON = null;
}
