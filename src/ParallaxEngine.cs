/*
 * Groups scene location layers into one ParallaxLayerBlender per SceneLayer and merges their
 * output into a single draw list. setCurrentViewpoint stores the camera and viewport and passes
 * them to every blender; blenders created later receive the stored values. GetGraphics first sorts
 * the blenders from far to near by distance to the current camera. It then collects their images
 * in order: layer haze tints everything already collected, and a hole image takes everything
 * collected so far as its children. clearLayers disposes each blender and empties both
 * collections, which always hold the same blenders.
 */
using System.Collections.Generic;
using System.Collections;
using System;
using UnityEngine;

public class ParallaxEngine
{
   public  static bool RENDER_ALT = true;

    /// <summary>
    /// The Pool base controls sizing and pre-filling; this subclass only supplies new blank images.
    /// </summary>
    private class BufferedImagePool : Pool<awt_BufferedImage>
    {
       public BufferedImagePool(int maxSize, bool preFill) : base(maxSize, preFill) {
       }

        protected override awt_BufferedImage newInstance() {
            return new awt_BufferedImage();
        }
    }
   
    /// <summary>
    /// Order matters: this list is the draw order, which orderLayers rewrites. The dictionary below
    /// finds a blender by scene layer.
    /// </summary>
    private List<ParallaxLayerBlender> m_blenders = null;
    private Dictionary<SceneLayer, ParallaxLayerBlender> m_blendersBySceneLayer = null;
    private Vector2 m_size;
    /// <summary>
    /// Stays INVALID until setCurrentViewpoint is called. While it is invalid, orderLayers keeps
    /// the insertion order and getInfo reports no position.
    /// </summary>
    private _Camera m_currentCamera = _Camera.INVALID;
    private Rectangle4d m_currentViewport = Rectangle4d.INVALID;

    public ParallaxEngine(Vector2 size) {
        m_blenders = new List<ParallaxLayerBlender>();
        m_blendersBySceneLayer = new Dictionary<SceneLayer, ParallaxLayerBlender>();
        m_size = size;
    }

    public void setCurrentViewpoint(_Camera currentCamera, Rectangle4d viewport) {
        m_currentCamera = currentCamera;
        m_currentViewport = viewport;
        foreach (ParallaxLayerBlender blender in m_blenders) {
            blender.setCurrentViewpoint(currentCamera, viewport);
        }
    }

    public void addLayer(SceneLocationLayer locationLayer, Transform3D coordTransform) {
        if (locationLayer == null)
            Debug.LogError("ParallaxEngine.addLayer()... locationLayer is null");

        SceneLayer sceneLayer = locationLayer.getSceneLayer();
        ParallaxLayerBlender blender = null;
        //make sure there is one blender per scene layer:
        if (!m_blendersBySceneLayer.TryGetValue(sceneLayer, out blender)) {
            blender = new ParallaxLayerBlender(sceneLayer, m_size, coordTransform);
            // A new blender starts on the current viewpoint so it matches the blenders that
            // already exist.
            blender.setCurrentViewpoint(m_currentCamera, m_currentViewport);
            m_blendersBySceneLayer[sceneLayer] = blender;
            m_blenders.Add(blender);
        }

        //add graphic to matching blender:
        blender.addLocationLayer(locationLayer);
    }

    public void setLayerGraphics(SceneLocationLayer locationLayer, List<ActiveGraphic> graphics) {
        ParallaxLayerBlender blender = null;
        // A location layer whose scene layer has no blender is ignored.
        if (m_blendersBySceneLayer.TryGetValue(locationLayer.getSceneLayer(), out blender)) {
            blender.setLayerGraphics(locationLayer, graphics);
        }
    }

    public bool isEmpty() {
        return m_blenders.Count == 0;
    }

    public void clearLayers() {
        foreach (ParallaxLayerBlender blender in m_blenders) {
            blender.dispose();
        }
        m_blendersBySceneLayer.Clear();
        m_blenders.Clear();
    }

    public void setShowRefs(bool showRefs) {
        foreach (ParallaxLayerBlender blender in m_blenders) {
            blender.setShowRefs(showRefs);
        }
    }

    public void setShowBoundaries(bool showBoundaries) {
        foreach (ParallaxLayerBlender blender in m_blenders) {
            blender.setShowBoundaries(showBoundaries);
        }
    }

    public string getInfo() {

        if (m_currentCamera.Invalid())
            return "Position: (none)";

        if (m_blenders.Count == 1)
            return m_blenders[0].getInfo();
        return "ParallaxEngine";
    }

    private class _Comparer : IComparer<ParallaxLayerBlender>
    {
        private _Camera m_camera = _Camera.INVALID;

        public _Comparer(_Camera camera) {
            m_camera = camera;
        }

        public int Compare(ParallaxLayerBlender o1, ParallaxLayerBlender o2) {
            double dist1 = o1.getCameraDistance(m_camera);
            double dist2 = o2.getCameraDistance(m_camera);
            // The comparison is reversed, so larger distances sort first. For distances [5, 20],
            // Compare(5, 20) returns 1, and the sort produces [20, 5].
            return dist2.CompareTo(dist1);//farther layers sorted first
        }
    }

    /// <summary>
    /// Stable: an element moves only past entries that compare strictly greater, so blenders at
    /// equal distance keep their order. It is near linear when the list is already almost sorted.
    /// </summary>
    private static void InsertionSort<T>(IList<T> list, IComparer<T> compare) {
        int count = list.Count;
        for (int j = 1; j < count; j++) {
            T key = list[j];
            int i = j - 1;
            for (; i >= 0 && compare.Compare(list[i], key) > 0; i--) {
                list[i + 1] = list[i];
            }
            list[i + 1] = key;
        }
    }

    private void orderLayers() {
        if (m_currentCamera.Invalid())
            return;

        InsertionSort(m_blenders, new _Comparer(m_currentCamera));
    }

    public List<VirtualTexture> GetTextures() {
        List<VirtualTexture> textures = new List<VirtualTexture>();

        foreach (ParallaxLayerBlender blender in m_blenders) {
            // Inserting at the front puts each later blender's textures ahead of earlier ones, so
            // the result is in reverse blender order.
            textures.InsertRange(0, blender.GetTextures());
        }

        return textures;
    }

    private void AccumulateHaze(List<ActiveGraphicImage> graphics, Color haze) {
        foreach (ActiveGraphicImage graphic in graphics) {
            graphic.m_haze = HazeColour.Accumulate(graphic.m_haze, haze);
            // Recursion reaches images nested under holes, so they are tinted too.
            if (graphic.m_children != null)
                AccumulateHaze(graphic.m_children, haze);
        }
    }

    public List<ActiveGraphicImage> GetGraphics(Matrix4x4 mat) {
        // Sorting comes first so that haze and holes act only on layers farther away than
        // themselves.
        orderLayers();
        List<ActiveGraphicImage> graphics = ActiveGraphicImage.GetList();

        foreach (ParallaxLayerBlender blender in m_blenders) {
            List<ActiveGraphicImage> blenderGraphics = blender.GetGraphics(mat);

            foreach (ActiveGraphicImage graphic in blenderGraphics) {
                // A haze entry tints every image collected so far, meaning farther layers. The
                // entry is then appended like any other image.
                if (graphic.m_layerHaze.a != 0f) {
                    AccumulateHaze(graphics, graphic.m_layerHaze);
                }
                if (graphic.m_hole) {
                    // A hole with no children of its own captures everything collected so far.
                    // Each captured matrix is re-expressed relative to the hole by pre-multiplying
                    // with the hole's inverse matrix. The captured list becomes the hole's
                    // children, and collection restarts with only the hole. A hole that already
                    // has children is appended normally.
                    if (graphic.m_children == null || graphic.m_children.Count == 0) {

                        Matrix4x4 invmat = graphic.m_matrix.inverse;

                        foreach (ActiveGraphicImage graph in graphics) {
                            graph.m_matrix = invmat * graph.m_matrix;
                        }

                        graphic.m_children = graphics;

                        if (graphic.m_clip == null)
                            graphic.m_invertMask = graphic.m_sprite != null;

                        graphics = ActiveGraphicImage.GetList();
                        graphics.Add(graphic);
                        continue;

                    }

                }
                graphics.Add(graphic);
            }
        }


        return graphics;
    }

}//end of ParallaxEngine
