/*
 * Wraps one LocationLayerGraphic as a clock-driven animation whose duration is copied from the
 * graphic when the wrapper is built, and passes most queries straight through to that graphic. It
 * keeps a current grid position, set through setCurrentGridCoords, and the elapsed fraction from
 * the clock; GetGraphics uses both to work out the graphic's dynamic offset and to produce its
 * images for a given transform. Textures are fetched from the graphic on first request and then
 * reused.
 */
using System.Collections.Generic;
using System.Timers;
using UnityEngine;

public class ActiveGraphic : SimulationClockAnimation
{
    private LocationLayerGraphic m_graphic;
    private int m_displayIndex;
    private GridCoords m_currentGridCoords;
    private awt_BufferedImage m_compositeImage;
    /// <summary>
    /// One scratch list shared by every instance, so containsHoles has no per-call allocation; it
    /// holds results only until the next call.
    /// </summary>
    private static FixedCapacityList<LocationLayerGraphic> s_componentGraphics = new FixedCapacityList<LocationLayerGraphic>(200);

    /// <summary>
    /// Stays null until GetTextures first runs and then keeps that first list.
    /// </summary>
    private List<VirtualTexture> m_textures;



    public ActiveGraphic(LocationLayerGraphic graphic, int displayIndex, CardViewer cardViewer, int millisPerTick)
    {
        m_graphic = graphic;
        m_displayIndex = displayIndex;
                
        // Grid coordinates start at (0, 0) until setCurrentGridCoords is called.
        m_currentGridCoords = new GridCoords(0, 0);

        // The duration is read once here, so a later change to the graphic's duration is not
        // picked up.
        updateDuration();
    }

    public SceneLocationLayer getLocationLayer()
    {
        return m_graphic.getAncestorByType<SceneLocationLayer>();
    }

    public void setCurrentGridCoords(GridCoords currentGridCoords)
    {
        m_currentGridCoords = currentGridCoords;
    }

    public bool isEffectedByGridCoords()
    {
        return m_graphic.isEffectedByGridCoords();
    }

    public bool tracksCamera()
    {
        return m_graphic.tracksCamera();
    }

    public bool containsHoles()
    {
        // Clears whatever an earlier call, possibly from another instance, left in the shared list
        // before it is refilled.
        s_componentGraphics.Reset();
        m_graphic.getComponentGraphics(s_componentGraphics);
        for(int i = 0; i < s_componentGraphics.Count; i++)
        {
            LocationLayerGraphic llg = s_componentGraphics.Get(i);
            if (llg is HoleGraphic)
            {
                return true;
            }
        }
        return false;
    }

    public LocationLayerGraphic getGraphic()
    {
        return m_graphic;
    }

    public int getDisplayIndex()
    {
        return m_displayIndex;
    }

    public bool isAnimated()
    {
        return m_graphic.isAnimated();
    }

    public bool isSoundtrackEnabled() { return m_graphic.isSoundtrackEnabled(); }

    public bool isDynamic()
    {
        if(getGraphic() is ScriptedGraphic)
            return ((ScriptedGraphic)getGraphic()).isDynamic();

        if (getGraphic() is HoleGraphic)
            return ((HoleGraphic)getGraphic()).isDynamic();

        return false;
    }

    /// <summary>
    /// This method check if the graphic for this ActiveGraphic has changed
    /// </summary>
    public bool isChanged()
    {
        // Only ScriptedGraphic and HoleGraphic can be dynamic, so a non-dynamic graphic reports no
        // change without any type checks.
        if (!isDynamic()) //No need to check for changes
            return false;

        if (getGraphic() is ScriptedGraphic)
            return ((ScriptedGraphic)getGraphic()).isGraphicChanged();

        if (getGraphic() is HoleGraphic)
            return ((HoleGraphic)getGraphic()).isGraphicChanged();

        return false;
    }

    public SceneLayer getSceneLayer()
    {
        SceneLocationLayer locationLayer = m_graphic.getAncestorByType<SceneLocationLayer>();
        // A graphic with no SceneLocationLayer ancestor has no scene layer either.
        if (locationLayer == null)
        {
            return null;
        }
        return locationLayer.getSceneLayer();
    }

    protected override void elapsedFractionChanged(float elapsedFraction)
    {
    }

    public Viewpoint getViewpoint()
    {
        return m_graphic.getViewpoint();
    }
    
    public bool isEmpty()
    {
        return m_graphic.isEmpty();
    }

    public string toString()
    {
        return getGraphic().getIDPath(3);
    }

    private void updateDuration()
    {
        setDurationInMillis(m_graphic.getDurationInMillis());
    }

    public void SetActive(bool active)
    {
        if (m_graphic != null)
        {
            m_graphic.SetActive(active);
        }
    }
    public List<VirtualTexture> GetTextures()
    {
        if (m_textures == null)
        {
            // Cached after the first call, so later calls return that same list object.
            m_textures = m_graphic.GetTextures();
        }

        return m_textures;
    }

    public List<ActiveGraphicImage> GetGraphics(Matrix4x4 mat)
    {
        // The offset depends on both the grid position and how far the clock has run.
        Vector2 graphicOffset = m_graphic.getDynamicOffset(m_currentGridCoords, getElapsedFraction());
        float translationX = mat.m03;
        float translationY = mat.m13;
        mat.m03 = 0;
        mat.m13 = 0;
        // The offset is transformed by the matrix's linear part only. Example: a scale of 2 with
        // translation (10, 5) and offset (3, 1) gives (6, 2), and the new translation below
        // becomes (16, 7).
        graphicOffset = (Vector2)(mat * (Vector4)graphicOffset);

        mat.m03 = graphicOffset.x + translationX;
        mat.m13 = graphicOffset.y + translationY;

        // Matrix4x4 is a struct, so the edits above change only this local copy and never the
        // caller's matrix.
        return m_graphic.GetGraphics(getElapsedFraction(), m_currentGridCoords, mat, false);
    }
}
