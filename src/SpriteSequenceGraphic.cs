/**
    Class used for any objects that animate using a sprite sequence.
 */
 
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using System;

public class SpriteSequenceGraphic : LocationLayerGraphic
{
    public const string ELEMENT_NAME = "SpriteSequenceGraphic";

    private const string ATTR_ANIM_NAME = "animationName";
    private const string ATTR_FPS = "framesPerSecond";
    private const string ATTR_CROPPED = "isPreCropped";
    private const string ATTR_SHADOW_ALPHA = "shadowAlpha";
    private const string ATTR_MAX_SHEET_WIDTH = "maxSheetWidth";

    /** Attributes. */
    private string m_animationName;
    /// <summary>
    /// Because GetAttribute assigns through out parameters, _ImportAttributes overwrites these
    /// initial values whenever it runs.
    /// </summary>
    private float m_framesPerSecond = 12.0f;
    private bool m_isPreCropped = true;
    private int m_maxSheetWidth = DEFAULT_MAX_SHEET_WIDTH;
    private float m_shadowAlpha = DEFAULT_SHADOW_ALPHA;

    /** Cached state. */
    private SpriteSheet m_spriteSheet;
    /// <summary>
    /// Stays 0 until a sprite sheet loads in PostLoadImpl or LoadDeferred. GetGraphicsImpl and
    /// updateDuration both treat 0 as having no frames.
    /// </summary>
    private int m_frameCount = 0;
    private int m_currentFrameIndex = 0;
    private bool m_updateSequenceRequired;

    private const int SHEET_CELL_PADDING = 4;
    private const int SHEET_MARGIN_ADJUST = 2;

    /// <summary>
    /// Public copies of the card and scene IDs, refreshed on each call to either root-dir method.
    /// </summary>
    public string m_cardID;
    public string m_sceneID;

    public SpriteSequenceGraphic() : base()
    {
    }

    public override bool _ImportAttributes(Dictionary<string, string> attributes)
    {
        bool result = base._ImportAttributes(attributes);
        // All five attributes must be read for the import to report success.
        result &= GetAttribute(attributes, ATTR_ANIM_NAME, out m_animationName);
        result &= GetAttribute(attributes, ATTR_FPS, out m_framesPerSecond);
        result &= GetAttribute(attributes, ATTR_CROPPED, out m_isPreCropped);
        result &= GetAttribute(attributes, ATTR_SHADOW_ALPHA, out m_shadowAlpha);
        result &= GetAttribute(attributes, ATTR_MAX_SHEET_WIDTH, out m_maxSheetWidth);
        return result;
    }

    public override bool _Import(XmlTextReader reader) 
    {
        return base._Import(reader); 
    }

    public override string Type() { return ELEMENT_NAME; }

    public string getAnimationName()
    {
        return m_animationName;
    }

    /// <summary>
    /// Builds the full nested path unless the scene ID starts with the card ID, in which case only
    /// the bare "animations" root is returned. For example, card "C1", scene "S2" and animation
    /// "walk" give "animations/C1/S2/walk".
    /// </summary>
    public string getExpectedAnimationRootDir1()
    {
        string result = "animations";

        string cardID = this.getAncestorByType<Card>().getID();
        string sceneID = this.getAncestorByType<Scene>().getID();

        m_cardID = cardID;
        m_sceneID = sceneID;

        if (sceneID.StartsWith(cardID)) return result;

        return result + '/' + cardID + '/' + sceneID + '/' + m_animationName;
    }

    /// <summary>
    /// Fallback path that uses the animation name alone, giving "animations/walk" for the same
    /// example, with the same shortcut when the scene ID starts with the card ID.
    /// </summary>
    public string getExpectedAnimationRootDir2()
    {
        string result = "animations";

        string cardID = this.getAncestorByType<Card>().getID();
        string sceneID = this.getAncestorByType<Scene>().getID();

        m_cardID = cardID;
        m_sceneID = sceneID;

        if (sceneID.StartsWith(cardID)) return result;

        return result + '/' + m_animationName;
    }

    public int getFramesCount()
    { 
        return m_frameCount; 
    }

    public float getFramesPerSecond() 
    {
        return m_framesPerSecond; 
    }

    public bool isPreCropped() 
    {
        return m_isPreCropped; 
    }

    public int getMaxSheetWidth() 
    {
        return m_maxSheetWidth;
    }

    public float getShadowAlpha() 
    {
        return m_shadowAlpha; 
    }

    /// <summary>
    /// Both isAnimated and isEmpty test only for null. An empty name therefore counts as animated,
    /// even though PostLoadImpl skips loading it.
    /// </summary>
    public override bool isAnimated() 
    {
        return m_animationName != null;
    }

    public override bool isEmpty() 
    {
        return m_animationName == null;
    }

    public override void preload() 
    {
        if (!isPreloadEnabled()) return;
    }

    public override void freeResources() 
    {
        // Marks the cached frame index and duration as stale, so the next updateSpriteSheet
        // recomputes them.
        m_updateSequenceRequired = true;
    }

    private void updateSpriteSheet()
    {
        if (!m_updateSequenceRequired) return;

        m_currentFrameIndex = Mathf.Min(m_currentFrameIndex, getFramesCount() - 1);
        updateDuration();

        m_updateSequenceRequired = false;
    }

    private SpriteSheet loadSpriteSheet(string name)
    {
        return SpriteSheet.load(getExpectedAnimationRootDir1(), getExpectedAnimationRootDir2(), name);
    }

    private void updateDuration() 
    {
        if (m_frameCount == 0) {
            setDurationInMillis(0);
        } else {
            // The duration in milliseconds is the frame count divided by fps. For example, 24
            // frames at 12 fps gives 2000 ms.
            setDurationInMillis((int) (m_frameCount / m_framesPerSecond * 1000.0f));
        }
    }

    private awt_BufferedImage compositeFrame(awt_BufferedImage traceImage, awt_BufferedImage fillImage, awt_BufferedImage shadowImage, awt_BufferedImage textureImage)
    {
        if (traceImage == null && shadowImage == null && textureImage == null) return fillImage;

        return null;
    }

    protected override List<ActiveGraphicImage> GetGraphicsImpl(float elapsedFraction, bool doScale, GridCoords gridCoords, Matrix4x4 mat)
    {
        List<ActiveGraphicImage> result = ActiveGraphicImage.GetList();

        // With no frames loaded, lastFrame is held at 0 so the clamp range stays valid and the
        // index is 0.
        int lastFrame = m_frameCount - 1;
        if (lastFrame < 0) lastFrame = 0;

        // Maps the elapsed fraction onto frame slots. For example, with 10 frames and
        // elapsedFraction 0.55, ef is 5.5, which floors to index 5; at 1.0, ef is 10, which is
        // clamped to 9.
        float ef = elapsedFraction * (lastFrame + 1);

        uint idx = (uint)MathUtils.clamp(Mathf.Floor(ef), 0, lastFrame);

        if (m_spriteSheet != null)
        {
            Rectangle4d vr = getOutputBounds();
            Vector3 v = new Vector3((float)vr.getX(), (float)vr.getY(), 0);

            // The scale is the output bounds' size relative to a full card, so a card-sized
            // graphic keeps scale 1.
            Vector3 scale = new Vector3((float)(vr.getWidth() / PatchworkProject.CARD_DIMENSION.x), (float)(vr.getHeight() / PatchworkProject.CARD_DIMENSION.y), 1);
            Quaternion q = Quaternion.identity;
            Matrix4x4 newMat = Matrix4x4.TRS(Vector2.zero, q, scale);

            // The bounds origin is transformed with the incoming matrix before GetFrame and the
            // scale can alter mat.
            v = mat * v;

            string name  = null;
            // GetFrame receives mat by reference and may change it, and it also fills in the
            // frame's name.
            Sprite spr = m_spriteSheet.GetFrame(idx, vr, ref mat, ref name);

            if (spr != null)
            {                
                mat *= newMat;

                // After scaling, the transformed origin is added to the translation column,
                // placing the frame at its output position.
                mat.m03 += v.x; mat.m13 += v.y;

                ActiveGraphicImage graphic = ActiveGraphicImage.Get();
                graphic.m_id = getIDPath(10);
                graphic.m_name = name;
                graphic.m_sprite = spr;
                graphic.m_aspect = graphic.m_sprite.rect.height / graphic.m_sprite.rect.width;
                graphic.m_matrix = mat;
                graphic.m_alpha = 1;

                result.Add(graphic);
            }
        }

        return result;
    }

    public override bool PostLoadImpl()
    {
        bool result = base.PostLoadImpl();

        if (!string.IsNullOrEmpty(m_animationName))
        {
            // The sprite sheet is loaded directly only on the main thread. On any other thread the
            // graphic is queued under s_lock, to be retrieved later through GetNextDeferred.
            if (Util.IsMainThread())
            {
                m_spriteSheet = loadSpriteSheet(m_animationName);
                if (m_spriteSheet != null)
                {
                    m_frameCount = m_spriteSheet.getFrameCount();
                }
            }
            else
            {
                lock (s_lock)
                {
                    s_deferred.Enqueue(this);
                }
            }
        }

        return result;
    }

    // For multithreaded asset access
    public static SpriteSequenceGraphic GetNextDeferred()
    {
        // Returns queued graphics in first-in, first-out order, and null when nothing is waiting.
        SpriteSequenceGraphic deferred = null;

        lock (s_lock)
        {
            if (s_deferred.Count > 0)
            {
                deferred = s_deferred.Dequeue();
            }
        }

        return deferred;
    }

    // For asynchronous loading without multithreading (instead uses a loading screen)
    public System.Collections.IEnumerator LoadDeferred()
    {
        // Tries the nested directory first and falls back to the animation-name directory only if
        // no asset was found. Each yield waits for its ResourceRequest to finish.
        string directory = getExpectedAnimationRootDir1();
        ResourceRequest request = SpriteSheet.loadProp(directory, m_animationName);
        yield return request;

        if (null == request.asset)
        {
            directory = getExpectedAnimationRootDir2();
            request = SpriteSheet.loadProp(directory, m_animationName);
            yield return request;
        }

        // If neither path yields an asset, the sprite sheet and frame count are left unchanged.
        if (null != request.asset)
        {
            TextAsset asset = request.asset as TextAsset;
            m_spriteSheet = SpriteSheet.loadSprite(asset, directory, m_animationName);

            if (m_spriteSheet != null)
            {
                m_frameCount = m_spriteSheet.getFrameCount();
            }

            // The text asset is released after the sprite sheet has been built from it.
            Resources.UnloadAsset(asset);
        }
    }

    public static Icon ICON = null;
    public static string SHADOW_SUFFIX = "SH";
    public static int FORCE_FRAME_SIZE = 512;
    /// <summary>
    /// Static initializers run in textual order, so FORCE_FRAME_SIZE is already 512 here and this
    /// value is 2048. Placing this line above FORCE_FRAME_SIZE would make it 0.
    /// </summary>
    public static int DEFAULT_MAX_SHEET_WIDTH = FORCE_FRAME_SIZE * 4;
    public static float DEFAULT_SHADOW_ALPHA = 0.3f;

    /// <summary>
    /// A single queue shared by every instance, accessed only inside lock (s_lock), because
    /// PostLoadImpl may enqueue from worker threads.
    /// </summary>
    private static Queue<SpriteSequenceGraphic> s_deferred = new Queue<SpriteSequenceGraphic>();
    private static readonly UnityEngine.Object s_lock = new UnityEngine.Object();
}
