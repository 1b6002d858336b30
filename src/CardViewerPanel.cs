/*
 * Rebuilds a card's on-screen picture every frame from the graphics that a CardViewer reports, and
 * draws the hotspot buttons and rings over it. LateUpdate fetches the graphic tree and passes each
 * entry to AddSprite, which recurses into children. AddSprite takes UI objects from component
 * pools, and RenderToTexture takes off-screen cameras from a pool, to draw shadow casters and
 * receivers into render textures. All pools are reset at the end of the frame, so the next frame
 * reuses the same objects in the same order. Separately, the simulation clock listener registered
 * in Init drives updateButtonDisplay, which animates popup and linger state and then shows or
 * hides each hotspot through UpdateOverlay. Create must run Init before the panel is used, and
 * CleanUp detaches the listener and destroys pooled objects and the shadow sibling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Start fetches this Mask and hides its graphic, so children are clipped to the panel's rect
/// without the mask image itself being drawn.
/// </summary>
[RequireComponent(typeof(Mask))]
public class CardViewerPanel : JPanel {

    /// <summary>
    /// Id given to Init; off-screen camera objects are named with it, and ToString shows it.
    /// </summary>
    private string					m_id;

    /// <summary>
    /// Source of the graphic tree each frame and of the interaction and transition flags that drive
    /// the border fade and hotspot visibility.
    /// </summary>
    private CardViewer				m_target;

    /// <summary>
    /// Registered with the simulation clock in Init and removed in CleanUp; each tick calls
    /// updateButtonDisplay.
    /// </summary>
    private SimulationClockListener	m_clockListener;

    private CardBorder				m_border;

    /// <summary>
    /// Size from Init; proportional hotspot regions (0..1) are mapped onto this rectangle to get
    /// panel coordinates.
    /// </summary>
    private Vector2					m_preferredSize;

    private List<LocationTransition> m_hotspots;

    private bool					m_selected;

    private bool					m_onGrid;

    /// <summary>
    /// NaN in x means no pointer is over the card; Init starts it as NaN, and several checks test
    /// only x.
    /// </summary>
    private Vector2					m_mouseOverPosition;

    /// <summary>
    /// Runs from 0 to 1 and scales and fades hotspot buttons and rings; adding, removing or
    /// clearing hotspots sets it back to 0 so they pop in again.
    /// </summary>
    private float					m_buttonPopupFraction;

    /// <summary>
    /// elapsedMillis from the previous clock tick; the difference to the next tick is subtracted
    /// from the linger countdown.
    /// </summary>
    private long					m_lastButtonUpdateTime;

    /// <summary>
    /// Milliseconds that buttons stay visible after the pointer leaves; set to
    /// BUTTON_LINGER_DURATION_MILLIS on leaving and counted down to 0 per tick.
    /// </summary>
    private long					m_buttonLingerTimeRemaining;

    private HotspotDisplayMode		m_hotspotDisplayMode;

    /// <summary>
    /// RectTransform on the sibling object made in Create; card-shadow raw images and the border
    /// shadow are parented here, outside the panel's Mask.
    /// </summary>
    private RectTransform			m_cardShadowParent;

    private CardBorderShadow		m_borderShadow;

    private Mask					m_mask;

    private bool					m_isInteractive;

    /// <summary>
    /// Ranges from 0 to s_interactiveFadeTime; its ratio to that constant is the value passed to
    /// the border's setInteractive.
    /// </summary>
    private float					m_interactiveTimer;

    /// <summary>
    /// Reset to 0 in each LateUpdate and advanced by 2 per RenderToTexture call, so each off-screen
    /// camera used in a frame sits at its own x.
    /// </summary>
    private float					m_cameraX;

    /// <summary>
    /// This panel's row for off-screen cameras, copied from s_cameraY in Init.
    /// </summary>
    private float					m_cameraY = -1f;
    /// <summary>
    /// Shared by all panels: Init takes the current value for this panel's off-screen cameras and
    /// then raises it by 2, so each panel gets its own camera row, the first at -2.
    /// </summary>
    private static float			s_cameraY = -2f;

    private const float				s_interactiveFadeTime = 0.25f;

    /// <summary>
    /// Each frame takes objects from these pools in order with Get; LateUpdate resets them at the
    /// end so the next frame hands out the same objects again.
    /// </summary>
    private ComponentPool<InvertableImage>    m_imagePool			= new ComponentPool<InvertableImage>();
    private ComponentPool<InvertableMeshImage>	m_meshPool			= new ComponentPool<InvertableMeshImage>();
    private ComponentPool<InvertableRawImage> m_rawImagePool		= new ComponentPool<InvertableRawImage>();
    private ComponentPool<PolyMask>			m_polyMaskPool		= new ComponentPool<PolyMask>();
    /// <summary>
    /// Cameras built by RenderToTexture, each with its canvas, render texture and blur effect,
    /// reused across frames.
    /// </summary>
    private ComponentPool<Camera>				m_cameraPool		= new ComponentPool<Camera>();

    /// <summary>
    /// Frame number when a card shadow last used the border shadow; LateUpdate hides the border
    /// shadow if this is older than the current frame, and -1 means never used.
    /// </summary>
    private int						m_borderShadowUsed = -1;

    /// <summary>
    /// Multiplies a graphic's shadow height into the blur size; a shadow height of 4 gives a
    /// blurSize of 2.8.
    /// </summary>
    private const float kShadowBlurScale = 0.7f;

    public CardViewerPanel() {
        // nothing to do
    }

    void Start() {
        m_mask = GetComponent<Mask>();
        m_mask.showMaskGraphic = false;
        m_isInteractive = true;
        // The timer starts full, so the first LateUpdate sends nothing to the border unless the
        // interactive state pulls the timer down.
        m_interactiveTimer = s_interactiveFadeTime;
    }

    /// <summary>
    /// Draws a list of graphics into a square render texture through a pooled orthographic camera
    /// whose child canvas holds them, with the blur effect turned on or off. It returns the
    /// camera's target texture, which the caller shows in a raw image or sets as a material's mask
    /// texture. Calls can nest, because AddSprite on the graphics can reach this method again, and
    /// every call takes the next camera from the pool.
    /// </summary>
    private Texture RenderToTexture(List<ActiveGraphicImage> graphics, bool blur, float blurSize, int blurIterations, bool cardShadow) {
        Camera camera = m_cameraPool.Get();

        RenderTexture renderTexture;
        Canvas canvas;
        RectTransform canvasRT, node;
        UnityStandardAssets.ImageEffects.BlurOptimized blurEffect;

        // When no pooled camera is free, the camera, blur effect, canvas and masked "scaler" node
        // are built once; the else branch relies on this layout, in which the node is the canvas's
        // first child.
        if (null == camera) {
            var go = new GameObject(m_id);
            camera = go.AddComponent<Camera>();
            // The camera sits 10 below the main camera's depth, so it renders before the main
            // camera.
            camera.depth = Camera.main.depth - 10; // Get between us and the card texture
            camera.orthographicSize = 1;
            camera.cullingMask = 1;
            camera.useOcclusionCulling = false;
            blurEffect = go.AddComponent<UnityStandardAssets.ImageEffects.BlurOptimized>();

            // CARD_SIZE square with a 24-bit depth buffer; the texture stays with its camera and
            // is reused whenever the camera is reused.
            renderTexture = new RenderTexture(PatchworkProject.CARD_SIZE, PatchworkProject.CARD_SIZE, 24, RenderTextureFormat.ARGB32);
            renderTexture.Create();
            renderTexture.name = "shadow";
            camera.targetTexture = renderTexture;
            camera.orthographic = true;

            // Render canvas centred on camera as a child of it
            var cGo = new GameObject("canvas");
            canvas = cGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = camera;
            cGo.transform.SetParent(go.transform);
            cGo.transform.localPosition = new Vector3(0, 0, 1);
            canvasRT = (RectTransform)canvas.transform;

            var scaler = new GameObject("scaler");
            scaler.transform.SetParent(cGo.transform);
            node = scaler.AddComponent<RectTransform>();
            node.localScale = new Vector3(1f, 1f, 1f);
            node.sizeDelta = canvasRT.sizeDelta;
            node.anchorMin = Vector2.zero;
            node.anchorMax = Vector2.zero;
            node.anchoredPosition3D = Vector3.zero;
            node.pivot = new Vector2(0, 0);
            var image = scaler.AddComponent<Image>();
            image.raycastTarget = false;
            var mask = scaler.AddComponent<Mask>();
            mask.showMaskGraphic = false;

            // Added only on creation; later frames get this camera back through Get after the pool
            // is reset.
            m_cameraPool.Add(camera);
        } else {
            camera.gameObject.name = m_id;
            camera.gameObject.SetActive(true);
            renderTexture = camera.targetTexture;
            canvas = camera.GetComponentInChildren<Canvas>();
            canvasRT = (RectTransform)canvas.transform;
            node = (RectTransform)canvas.transform.GetChild(0);
            // Node settings are restored on reuse because a card-shadow render changes the node's
            // scale, pivot and position at its end.
            node.localScale = new Vector3(1f, 1f, 1f);
            node.sizeDelta = canvasRT.sizeDelta;
            node.anchorMin = Vector2.zero;
            node.anchorMax = Vector2.zero;
            node.anchoredPosition3D = Vector3.zero;
            node.pivot = new Vector2(0, 0);
            blurEffect = camera.GetComponent<UnityStandardAssets.ImageEffects.BlurOptimized>();
        }

        blurEffect.blurShader = Startup.BlurShader();
        blurEffect.blurSize = blurSize;
        blurEffect.blurIterations = blurIterations;
        // Shadow casters are drawn blurred, while shadow receivers (called with blur false) give a
        // sharp mask.
        blurEffect.enabled = blur;

        // The camera goes to the middle of a 2-unit slot: with m_cameraX reset to 0, the first
        // call in a frame places it at x=1, the second at x=3 and the third at x=5, all on this
        // panel's y row and at z=-10.
        float cameraSpacing = 1; // don't use the camera if we think it's too close
        m_cameraX += cameraSpacing;
        camera.transform.localPosition = new Vector3(m_cameraX, m_cameraY, -10f);
        m_cameraX += cameraSpacing;

        int idx = 0;
        // For a card shadow the border shadow is moved under the node and stretched over it, so it
        // is drawn into the texture, and the frame is recorded so LateUpdate keeps it visible.
        if (cardShadow) {
            m_borderShadow.transform.SetParent(node);
            m_borderShadow.rectTransform.anchorMin = Vector2.zero;
            m_borderShadow.rectTransform.anchorMax = new Vector2(1, 1);
            m_borderShadow.rectTransform.anchoredPosition3D = Vector3.zero;
            m_borderShadow.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            m_borderShadow.rectTransform.localScale = new Vector3(1f, 1f, 1f);
            m_borderShadow.gameObject.SetActive(true);
            m_borderShadowUsed = Time.frameCount;
        }

        // Graphics are laid out against the full-size node; each one's sibling index comes from
        // idx.
        foreach (ActiveGraphicImage g in graphics) {
            AddSprite(Matrix4x4.identity, node, g, ref idx, 1f);
        }

        // Only after the layout is the node shrunk to 90% about the canvas centre, so the rendered
        // card shadow comes out smaller than the texture.
        if (cardShadow) {
            node.localScale = new Vector3(0.9f, 0.9f, 1f);
            node.pivot = new Vector2(0.5f, 0.5f);
            node.anchoredPosition3D = canvasRT.sizeDelta / 2;
        }

        return renderTexture;
    }

    /// <summary>
    /// Places one graphic and, through recursion, its children as UI objects under parentRect,
    /// reusing pooled objects where it can. There are three kinds: a clip polygon becomes a
    /// PolyMask, a positive shadow height becomes a raw image showing a blurred render of the
    /// shadow casters, and anything else becomes an Image or a mesh image. siblingIndex is advanced
    /// for each placed graphic that is not a card shadow, so draw order follows list order. Each
    /// nesting level without an inverted mask adds stencilBit to the stencil mask: top level mask 1
    /// bit 1, child mask 3 bit 2, grandchild mask 7 bit 3.
    /// </summary>
    private void AddSprite(Matrix4x4 inverseDelta, RectTransform parentRect, ActiveGraphicImage g, ref int siblingIndex, float parentAlpha, int stencilMask = 1, int stencilBit = 1) {

        // Invisible or unsupported shadow type
        // Dummy check will catch most of these _hopefully_
        // but might need to specially add haze and dash ones
        if (g.m_isLayerHaze || g.dummy) {
            // Skipped graphics create no object and use up no sibling index.
            return;
        }

        // sprite could be null but there's a mesh
        Sprite sprite = g.m_sprite;
        // Children are passed the inverse of their parent's m_spriteMatrix (see the recursion
        // below), which is multiplied in front of their own matrices here.
        Matrix4x4 local_to_world = inverseDelta * (g.m_matrix * g.m_spriteMatrix);
        // Each axis scale is the length of the matching matrix column.
        Vector3 scale = new Vector3(
                                    local_to_world.GetColumn(0).magnitude,
                                    local_to_world.GetColumn(1).magnitude,
                                    local_to_world.GetColumn(2).magnitude
                                );
        // A z scale other than 1 is logged and the graphic is dropped with all of its children.
        if (!Mathf.Approximately(1f, scale.z)) {
            Debug.Log("Dodgy matrix for " + (string.IsNullOrEmpty(g.m_id) ? (null == g.m_sprite || null == g.m_sprite.texture) ? "unknown" : g.m_sprite.texture.name : g.m_id));
            return;
        }

        Vector3 translation = local_to_world.GetColumn(3);

        Quaternion rotation = Quaternion.Inverse(Quaternion.LookRotation(local_to_world.GetColumn(2), local_to_world.GetColumn(1)));

        // Flip Z only
        Quaternion original = Quaternion.Inverse(Quaternion.LookRotation(local_to_world.GetColumn(0), local_to_world.GetColumn(1)));

        // A y Euler angle below 180 in the rotation built from the x and y columns negates the x
        // scale, mirroring the object horizontally.
        Vector3 eulers = original.eulerAngles;
        if (eulers.y < 180) {
            scale.x = -scale.x;
        }

        // Do we need to flip around horiontal access too?
        if (g.m_flipVertical) {
            Debug.Log("Catch me!");
        }

        // Alpha multiplies down the tree: a 0.5 graphic under a 0.5 parent gets 0.25, and children
        // of inverted-mask parents start from 1.
        float alpha = g.m_alpha * parentAlpha;

        GameObject childObject;
        RectTransform childRect;
        MaskableGraphic maskableGraphic = null;

        CachedData cachedData = null;

        if (g.m_clip != null) {

            PolyMask polyMask = m_polyMaskPool.Get();
            if (null == polyMask) {
                childObject = new GameObject("mask");
                childObject.transform.SetParent(parentRect.transform);
                childRect = childObject.AddComponent<RectTransform>();
                polyMask = childObject.AddComponent<PolyMask>();
                polyMask.material = new Material(Startup.ShadowMaterial());
                polyMask.raycastTarget = false;
                m_polyMaskPool.Add(polyMask);
            } else {
                childObject = polyMask.gameObject;
                childObject.name = "mask";
                childObject.SetActive(true);
                childObject.transform.SetParent(parentRect.transform);
                childRect = polyMask.rectTransform;
            }

            // The clip's vertices, indices and bounds replace the mask shape, and SetAllDirty
            // makes the graphic rebuild with them.
            polyMask.SetTriangles(g.m_clip.vertices, g.m_clip.indices, g.m_bounds);
            polyMask.SetAllDirty();
            // Probably not necessary
            polyMask.color = new Color(1f, 1f, 1f, 1f);

            maskableGraphic = polyMask;
            cachedData = polyMask.m_cachedData;

        } else if (g.m_shadowHeight > 0) {
            // Card shadows blur with 2 iterations and other shadows with 1; a shadow height of 2
            // gives a blurSize of 2 × 0.7 = 1.4.
            Texture renderTexture = RenderToTexture(g.m_shadowCaster, true, g.m_shadowHeight * kShadowBlurScale, g.m_cardShadow ? 2 : 1, g.m_cardShadow);

            string name = string.IsNullOrEmpty(g.m_id) ? "shadow" : g.m_id;
            // A card shadow goes under the shadow sibling instead, and the layout below then uses
            // that parent's sizeDelta.
            parentRect = g.m_cardShadow ? m_cardShadowParent : parentRect;

            var image = m_rawImagePool.Get();
            if (null == image) {
                childObject = new GameObject(name);
                childObject.transform.SetParent(parentRect.transform, false);
                childRect = childObject.AddComponent<RectTransform>();
                image = childObject.AddComponent<InvertableRawImage>();
                image.material = new Material(Startup.ShadowMaterial());
                image.raycastTarget = false;
                m_rawImagePool.Add(image);
            } else {
                childObject = image.gameObject;
                childObject.name = name;
                childObject.SetActive(true);
                childObject.transform.SetParent(parentRect.transform, false);
                // Don't need to reset parent
                childRect = image.rectTransform;
            }

            // Stencil mask from the nesting level, as described for this method.
            image.m_stencilId = stencilMask;
            image.texture = renderTexture;
            image.color = new Color(1f, 1f, 1f, alpha);

            maskableGraphic = image;
            cachedData = image.m_cachedData;

        } else {
            // Name falls back to the sprite's texture name and then to "missing".
            string name = string.IsNullOrEmpty(g.m_name) ? (null == sprite ? "missing" : sprite.texture.name) : g.m_name;
            InvertableImage image = null;
            if (null != g.m_mesh) {
                image = m_meshPool.Get();
                MeshFilter filter = null;
                CanvasRenderer canvas = null;
                // Loops until a usable mesh image exists: a pooled object that lacks its
                // MeshFilter or CanvasRenderer is logged and replaced, on the next pass, by a
                // newly created object.
                do {
                    if (null == image) {
                        childObject = new GameObject(name);
                        childObject.transform.SetParent(parentRect.transform);
                        childRect = childObject.AddComponent<RectTransform>();

                        image = childObject.AddComponent<InvertableMeshImage>();
                        image.material = new Material(Startup.ShadowMaterial());
                        image.raycastTarget = false;
                        // The Image component is disabled; the mesh and its material are set on
                        // the CanvasRenderer directly below.
                        image.enabled = false;

                        filter = childObject.AddComponent<MeshFilter>();

                        canvas = childObject.GetComponent<CanvasRenderer>();
                        Material meshMaterial = new Material(Startup.MeshMaterial());
                        meshMaterial.color = g.m_meshColor;
                        canvas.SetMaterial(meshMaterial, null);

                        m_meshPool.Add((InvertableMeshImage)image);
                    } else {
                        childObject = image.gameObject;
                        childObject.name = name;
                        childObject.SetActive(true);
                        childObject.transform.SetParent(parentRect.transform);
                        childRect = image.rectTransform;
                        filter = childObject.GetComponent(typeof(MeshFilter)) as MeshFilter;
                        if (null == filter) {
                            Debug.LogError("No filter");
                            image = null;
                        } else {
                            canvas = childObject.GetComponent<CanvasRenderer>();
                            if (null == canvas) {
                                Debug.LogError("No canvas");
                                image = null;
                            } else {
                                if (null == canvas.GetMaterial()) {
                                    Debug.LogError("No material");
                                    Material meshMaterial = new Material(Startup.MeshMaterial());
                                    meshMaterial.color = g.m_meshColor;
                                    canvas.SetMaterial(meshMaterial, null);
                                }
                                // The colour is set on every reuse, because the pooled object may
                                // last have shown a graphic with another mesh colour.
                                canvas.GetMaterial().color = g.m_meshColor;
                            }
                        }
                    }
                } while (null == image);
                filter.mesh = g.m_mesh;
                canvas.SetMesh(g.m_mesh);
            } else {
                image = m_imagePool.Get();
                if (null == image) {
                    childObject = new GameObject(name);
                    childObject.transform.SetParent(parentRect.transform);

                    childRect = childObject.AddComponent<RectTransform>();
                    image = childObject.AddComponent<InvertableImage>();
                    image.material = new Material(Startup.ShadowMaterial());
                    image.raycastTarget = false;
                    m_imagePool.Add(image);
                } else {
                    childObject = image.gameObject;
                    childObject.name = name;
                    childObject.SetActive(true);
                    childObject.transform.SetParent(parentRect.transform);
                    childRect = image.rectTransform;
                }
            }
            image.m_stencilId = stencilMask;
            if (null == sprite) {
                // A graphic without a sprite shows the placeholder image from Startup.
                image.sprite = Startup.MissingImage();
            } else {
                image.sprite = sprite;
            }
            image.color = new Color(1f, 1f, 1f, alpha);

            maskableGraphic = image;
            cachedData = image.m_cachedData;
        }

        // Card shadows live under the shadow sibling, so they do not use up an index in
        // parentRect's draw order.
        if (!g.m_cardShadow) {
            childObject.transform.SetSiblingIndex(siblingIndex);
            siblingIndex++;
        }
        childRect.localScale = scale;

        childRect.anchorMin = Vector2.zero;
        childRect.anchorMax = Vector2.zero;
        // Bottom-left anchors with a top-left pivot; offsetMin and offsetMax below make the child
        // the same size as its parent.
        childRect.pivot = new Vector2(0, 1);

        childRect.offsetMin = Vector2.zero;
        childRect.offsetMax = parentRect.sizeDelta;
        var vec = new Vector3(translation.x, translation.y, 0);
        // With pivot (0,1) the parent-size terms come to zero: (w,h) scaled by the pivot is (0,h),
        // and h−h gives y 0. The result is therefore (tx, CARD_DIMENSION.y − ty), which counts the
        // graphic's y translation down from the top of the card.
        var point = (Vector3)parentRect.sizeDelta;
        point.Scale(childRect.pivot);
        point.y = parentRect.sizeDelta.y - point.y;
        point.Scale(scale);
        point.z = 0;
        point += vec;
        point.y = PatchworkProject.CARD_DIMENSION.y - point.y;
        childRect.anchoredPosition3D = point;

        childRect.localRotation = rotation;

        // A Mask from an earlier frame may still sit on this pooled object; its cached data holds
        // it.
        Mask mask = null;
        if (null != cachedData) {
            mask = cachedData.m_mask;
        }

        // Graphics with children clip them through a Mask on this object, except flipped or
        // rotated ones, which drop any cached Mask.
        if (null != g.m_children) {
            // Masks
            // Supposed to be able to cache masks but it really doesn't seem to
            // on Android having a lot of problems
            // Flipped/rotated masks cause visual glitches
            // Non-flipped masks slow down
            if (g.m_flipOrRotate) {
                if (null != mask) {
                    cachedData.m_mask = null;
                    UnityEngine.Object.Destroy(mask);
                }
            } else {
                if (null == mask) {
                    mask = childRect.gameObject.AddComponent<Mask>();
                    mask.showMaskGraphic = false;
                    // Cached on the object's data so later frames enable the same Mask instead of
                    // adding another.
                    cachedData.m_mask = mask;
                } else {
                    mask.enabled = true; // (Inactive mask objects when cached)
                }
            }

            // Children are ordered from index 0 under this object, separately from the caller's
            // counter.
            int childSiblingIndex = 0;
            foreach (var child in g.m_children) {
                int childStencilMask = stencilMask;
                // An inverted mask neither adds its stencil bit nor passes its alpha on to its
                // children.
                if (!g.m_invertMask) {
                    childStencilMask |= (1 << stencilBit);
                }
                AddSprite(g.m_spriteMatrix.inverse, childRect, child, ref childSiblingIndex, g.m_invertMask ? 1.0f : alpha, childStencilMask, stencilBit + 1);
            }

            if (null != maskableGraphic) {
                // Masking and clipping are recalculated after the children exist, since the Mask
                // may have been added, enabled or destroyed above.
                maskableGraphic.RecalculateMasking();
                maskableGraphic.RecalculateClipping();
            }
        
        } else {
            if (null != maskableGraphic) {
                // Haze and shadow
                Material material = maskableGraphic.material;
                // The haze colour is written only when it changes, and is mirrored into the cached
                // mask material when there is one.
                Color haze = material.GetColor(Startup.s_hazeColorId);
                if (haze != g.m_haze) {
                    material.SetColor(Startup.s_hazeColorId, g.m_haze);
                    if (null != cachedData.m_maskMaterial) {
                        cachedData.m_maskMaterial.SetColor(Startup.s_hazeColorId, g.m_haze);
                    }
                }
                if (g.m_shadowHeight > 0) {
                    // A shadow-height graphic with receivers gets a sharp render of them as its
                    // mask texture; every other leaf gets the white texture so nothing left from a
                    // previous frame is kept.
                    if (null != g.m_shadowReceiver) {
                        var renderTexture = RenderToTexture(g.m_shadowReceiver, false, 0, 0, false);
                        material.SetTexture(Startup.s_maskTexId, renderTexture);
                    } else {
                        material.SetTexture(Startup.s_maskTexId, ResourceUtil.WhiteTexture);
                    }
                } else {
                    material.SetTexture(Startup.s_maskTexId, ResourceUtil.WhiteTexture);
                }
            }
            // Removing cached masks
            if (null != mask) {
                UnityEngine.Object.Destroy(mask);
            }
        }

        if (null != maskableGraphic) {
            maskableGraphic.SetAllDirty();
        }
    }

    void LateUpdate() {
        if (null != m_cardShadowParent) {
            // The shadow sibling follows the panel's anchors and size, shifted back by 0.05555557
            // of the size: a 300×300 panel moves it by about 16.67 on each axis.
            RectTransform rt = GetRectTransform();
            m_cardShadowParent.anchorMin = rt.anchorMin;
            m_cardShadowParent.anchorMax = rt.anchorMax;
            m_cardShadowParent.anchoredPosition = rt.anchoredPosition - rt.sizeDelta * 0.05555557f;
            m_cardShadowParent.sizeDelta = rt.sizeDelta;
        }
  
        Matrix4x4 inverseMatrix = Matrix4x4.identity;
        // GetGraphics runs after SetCurrentCard with this object's name, and between CanGet(true)
        // and CanGet(false).
        ActiveGraphicImage.CanGet(true);
        VirtualTexture.SetCurrentCard(this.name);
        List<ActiveGraphicImage> group = m_target.GetGraphics(inverseMatrix);
        ActiveGraphicImage.CanGet(false);
        RectTransform rect = GetRectTransform();
        int idx = 0;
        // Resetting x here puts the cameras of each frame at the same positions again.
        m_cameraX = 0;
        foreach (ActiveGraphicImage g in group) {
            AddSprite(Matrix4x4.identity, rect, g, ref idx, 1f);
        }
        // The border shadow stays visible only in frames where a card shadow placed it.
        if (m_borderShadowUsed < Time.frameCount) {
            m_borderShadow.gameObject.SetActive(false);
        }
        // Release these so they don't get used for other sprites
        m_imagePool.Reset();
        m_meshPool.Reset();
        m_rawImagePool.Reset();
        m_polyMaskPool.Reset();
        m_cameraPool.Reset();

        // With deltaTime 0.1, leaving interactive mode takes the timer from 0.25 to 0.15, 0.05 and
        // 0, sending 0.6, 0.2 and 0 to the border; nothing is sent once it rests at either end.
        float oldInteractiveTimer = m_interactiveTimer;
        m_isInteractive = m_target.isInteractionEnabled() || m_target.isInTransition();
        if (m_isInteractive) {
            m_interactiveTimer = Mathf.Min(m_interactiveTimer + Time.deltaTime, s_interactiveFadeTime);
        } else {
            m_interactiveTimer = Mathf.Max(m_interactiveTimer - Time.deltaTime, 0f);
        }
        // Only update when changed
        if (m_interactiveTimer != oldInteractiveTimer) {
            m_border.setInteractive(m_interactiveTimer / s_interactiveFadeTime);
        }
    }

    /// <summary>
    /// Makes the shadow object first and the panel second under the same parent, so the shadow is
    /// the earlier sibling and draws beneath the panel; Init leaves the panel inactive.
    /// </summary>
    public static CardViewerPanel Create(awt_Container parent, string id, CardViewer target, SimulationClock simClock, Vector2 size) {
        var go = new GameObject(id + "_shadow");
        go.transform.SetParent(parent.transform);
        var panel = new GameObject(id);
        panel.transform.SetParent(parent.transform, false);
        var p = panel.AddComponent<CardViewerPanel>();
        p.Init(id, target, simClock, size, go);
        return p;
    }

    void OnDestroy() {
        // Uses the same name that LateUpdate passes to VirtualTexture.SetCurrentCard.
        VirtualTexture.EndTextureLog(this.name);
    }

    public RectTransform GetShadowParent() {
        return m_cardShadowParent;
    }

    // Should be Create() -> Init()
    public void Init(string id, CardViewer target, SimulationClock simClock, Vector2 size, GameObject shadowObject) {
        // The panel is left inactive; SetActive(true) shows it together with its shadow sibling.
        gameObject.SetActive(false);
        // Each panel takes the next camera row, so the first panel gets y=-2, the second 0, the
        // third 2.
        m_cameraY = s_cameraY;
        s_cameraY += 2;
        m_id = id;
        m_target = target;
        m_preferredSize = size;
        m_hotspots = new List<LocationTransition>();
        m_hotspotDisplayMode = HotspotDisplayMode.BORDER;
        m_mouseOverPosition = new Vector2(float.NaN, float.NaN);
        // Bounds take the size truncated to whole units.
        setBounds(0, 0, (int)size.x, (int)size.y);

        m_cardShadowParent = shadowObject.AddComponent<RectTransform>();
        m_cardShadowParent.anchorMin = Vector2.zero;
        m_cardShadowParent.anchorMax = Vector2.zero;
        m_cardShadowParent.pivot = new Vector2(0, 0);
        m_cardShadowParent.sizeDelta = size;
        // The shadow sibling is scaled by 1.1111112 and moved by 0.05555557 of the size; it stays
        // hidden until SetActive(true).
        m_cardShadowParent.localScale = new Vector3(1.1111112f, 1.1111112f, 1f);
        m_cardShadowParent.anchoredPosition3D = size * 0.05555557f;
        m_cardShadowParent.gameObject.SetActive(false);

        // Create Border
        GameObject borderObject = new GameObject("CardBorder");
        // The border fills the panel through 0..1 anchors and a zero sizeDelta, and is told the
        // size separately.
        borderObject.transform.SetParent(gameObject.transform);
        m_border = borderObject.AddComponent<CardBorder>();
        m_border.rectTransform.anchorMin = Vector2.zero;
        m_border.rectTransform.anchorMax = new Vector2(1, 1);
        m_border.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        m_border.rectTransform.sizeDelta = Vector2.zero;
        m_border.rectTransform.localScale = new Vector3(1f, 1f, 1f);
        m_border.rectTransform.anchoredPosition3D = Vector3.zero;
        m_border.setSize(size);
        m_border.setShowSelection(false);

        // Create Border shadow
        GameObject borderShadowObject = new GameObject("CardBorderShadow");
        // Starts under the shadow sibling and hidden; RenderToTexture moves it under a camera node
        // whenever a card shadow is drawn.
        borderShadowObject.transform.SetParent(m_cardShadowParent);
        m_borderShadow = borderShadowObject.AddComponent<CardBorderShadow>();
        m_borderShadow.m_border = m_border;
        m_borderShadow.rectTransform.anchorMin = Vector2.zero;
        m_borderShadow.rectTransform.anchorMax = new Vector2(1, 1);
        m_borderShadow.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        m_borderShadow.rectTransform.sizeDelta = Vector2.zero;
        m_borderShadow.rectTransform.localScale = new Vector3(1f, 1f, 1f);
        m_borderShadow.rectTransform.anchoredPosition3D = Vector3.zero;
        m_borderShadow.gameObject.SetActive(false);

        m_clockListener = new _SimulationClockListener(this);
        // Each clock tick now reaches updateButtonDisplay; CleanUp removes this listener again.
        simClock.addListener(m_clockListener);
    }

    public CardBorder getCardBorder() {
        return m_border;
    }

    public awt_BufferedImage getSnapshotImage(bool imagesOnly, bool includeBackground) {
        return null;
    }

    public void setHotspotDisplayMode(HotspotDisplayMode hotspotDisplayMode) {
        m_hotspotDisplayMode = hotspotDisplayMode;
    }

    public void setSelected(bool selected) {
        m_selected = selected;
        m_border.setSelected(selected);
    }

    public bool isSelected() {
        return m_selected;
    }

    /// <summary>
    /// Entering from outside with no linger left restarts the popup from 0, and leaving (NaN)
    /// starts the full linger. NaN never equals NaN, so a NaN call while already NaN still enters
    /// the block: it resets the popup if no linger is left, and otherwise resets the linger to
    /// full.
    /// </summary>
    public void setMouseOverPosition(Vector2 position) {
        if (m_mouseOverPosition.x != position.x || m_mouseOverPosition.y != position.y) {
            if (float.IsNaN(m_mouseOverPosition.x) && m_buttonLingerTimeRemaining == 0) {
                m_buttonPopupFraction = 0f;
            } else if (float.IsNaN(position.x)) {
                m_buttonLingerTimeRemaining = BUTTON_LINGER_DURATION_MILLIS;
            }
            m_mouseOverPosition = position;
            m_border.setMouseOverPosition(position);
        }
    }

    /// <summary>
    /// Popup fraction 0 makes buttons and rings pop in again after hotspots change.
    /// </summary>
    public void clearHotspots() {
        m_hotspots.Clear();
        m_buttonPopupFraction = 0f;
    }

    public void addHotspot(LocationTransition hotspot) {
        m_hotspots.Add(hotspot);
        m_buttonPopupFraction = 0f;
    }

    public void removeHotspot(LocationTransition hotspot) {
        // The hotspot is hidden before it leaves the list, since UpdateOverlay only hides hotspots
        // it still holds.
        HideHotspot(hotspot);
        m_hotspots.Remove(hotspot);
        m_buttonPopupFraction = 0f;
        hotspot.Hide();
    }

    public List<LocationTransition> getHotspots() {
        return m_hotspots;
    }

    public Vector2 getHotspotCenter(LocationTransition hotspot) {
        // The proportional region is mapped onto the preferred size, and its centre comes back in
        // panel coordinates.
        Rectangle4d region = getAdjustedHotspotRegion(hotspot);
        Rectangle4d rect = new Rectangle4d(m_preferredSize);
        rect = rect.fromProportional(region);
        return rect.getCenter();
    }

    public HashSet<Vector2> getHotspotCenters() {
        HashSet<Vector2> result = new HashSet<Vector2>();
        Rectangle4d rect = new Rectangle4d(m_preferredSize);
        foreach (LocationTransition hotspot in m_hotspots) {
            Rectangle4d region = getAdjustedHotspotRegion(hotspot);
            Rectangle4d hotspotRect = rect.fromProportional(region);
            Vector2 center = hotspotRect.getCenter();
            // Centres are truncated to whole units, so two hotspots whose centres truncate to the
            // same point give one entry.
            result.Add(new Vector2((int)(center.x), (int)(center.y)));
        }
        return result;
    }

    public bool hasHotspots() {
        return m_hotspots.Count > 0;
    }

    public void setShowBorder(bool showBorder) {
    }

    public void setShowAllHotspots(bool showAllHotspots) {
        // Overridden and ignored (also? invalid, probably should have been removed)
    }

    public void setShowStackIndicators(bool showStackIndicators) {
        m_border.setShowStackIndicators(showStackIndicators);
    }

    public void setShowJoinIndicators(bool showJoinIndicators) {
        m_border.setShowJoinIndicators(showJoinIndicators);
    }

    public void setShowSlideIndicators(bool showSlideIndicators) {
        m_border.setShowSlideIndicators(showSlideIndicators);
    }

    public void addActiveLinkDir(Grid.Direction dir) {
        m_border.addActiveLinkDir(dir);
    }

    public void removeActiveLinkDir(Grid.Direction dir) {
        m_border.removeActiveLinkDir(dir);
    }

    public HashSet<Grid.Direction> getActiveLinkDirs() {
        return m_border.getActiveLinkDirs();
    }

    public void addEnabledLinkDir(Grid.Direction dir) {
        m_border.addEnabledLinkDir(dir);
    }

    public void removeEnabledLinkDir(Grid.Direction dir) {
        m_border.removeEnabledLinkDir(dir);
    }

    public HashSet<Grid.Direction> getEnabledLinkDirs() {
        return m_border.getEnabledLinkDirs();
    }

    public void setDisplayedGridCoords(GridCoords coords, bool onGrid, bool movingWindow) {
        m_border.setDisplayedGridCoords(coords, onGrid, movingWindow);
        m_onGrid = onGrid;
    }

    /// <summary>
    /// Duration and fade passed to StartPing when a tap starts a region ping.
    /// </summary>
    private float BUTTON_PING_DURATION = 0.5f;
    private float BUTTON_PING_FADE_DURATION = 0.125f;
    // The one last active for picking
    public static float s_hotSpotDist = -1;

    /// <summary>
    /// Button hotspots are candidates only when s_magnetDirectional is on, and their rectangles are
    /// scaled by twice s_hotspotButtonScale. A pickRadius of 0 needs the point inside the
    /// rectangle, and a positive radius needs the centre within that radius; either way the nearest
    /// centre wins. A negative radius matches nothing and returns null.
    /// </summary>
    public LocationTransition getHotspotForLocation(Vector2 point, double pickRadius) {
        Rectangle4d size = new Rectangle4d(m_preferredSize);
        LocationTransition result = null;
        float resultDist = float.MaxValue;
        foreach (LocationTransition hotspot in m_hotspots) {
            // Don't pick directional hotspots on the card, only via passive movement detection
            if (TweakerMenu.s_magnetDirectional || !hotspot.IsButtonHotspot()) {
                Rectangle4d region = getAdjustedHotspotRegion(hotspot);
                Rectangle4d rect = size.fromProportional(region);
                if (hotspot.IsButtonHotspot()) {
                    float scale = TweakerMenu.s_hotspotButtonScale;
                    scale *= 2;
                    rect = rect.scale(scale);
                }
                if (pickRadius == 0) {
                    if (rect.asRect().Contains(point)) {
                        Vector2 buttonCenter = rect.getCenter();
                        float dist = (buttonCenter - point).magnitude;
                        if (dist < resultDist) {
                            result = hotspot;
                            resultDist = dist;
                        }
                    }
                }
                if (pickRadius > 0) {
                    Vector2 buttonCenter = rect.getCenter();
                    float dist = (buttonCenter - point).magnitude;
                    if (dist <= pickRadius && dist < resultDist) {
                        result = hotspot;
                        resultDist = dist;
                        s_hotSpotDist = dist;
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the first hotspot of that style in list order, or null.
    /// </summary>
    public LocationTransition getHotspotForStyle(LocationTransition.HotspotStyle style) {
        foreach (LocationTransition hotspot in m_hotspots) {
            if (hotspot.getHotspotStyle() == style) {
                return hotspot;
            }
        }
        return null;
    }

    public override string ToString() {
        return "CardViewerPanel [id=" + m_id + "]";
    }

    private Vector2 m_tapLocation = Vector2.zero;
    private float m_tapTime = -100f; // Don't trigger on startup

    /// <summary>
    /// With pings off the tap time stays as it was, so no ping can start.
    /// </summary>
    public void Tap(Vector2 location) {
        if (Settings.GetIsPingEnabled()) {
            m_tapLocation = location;
            m_tapTime = Startup.GameTime();
        }
    }

    /// <summary>
    /// Runs on every clock tick. During a transition every hotspot is hidden. Off the grid none is
    /// displayed. Region hotspots show while pinging, other styles while the pointer is over the
    /// card or the linger lasts. Nothing shows while interaction is disabled.
    /// </summary>
    private void UpdateOverlay() {
        Rectangle4d size = new Rectangle4d(m_preferredSize);
        if (!m_target.isInTransition()) {
            foreach (LocationTransition hotspot in m_hotspots) {
                LocationTransition.HotspotStyle style = hotspot.getHotspotStyle();
                bool display = false;
                if (m_onGrid) {
                    // true for region, need tweaker option? need other config hooks for pings?
                    if (style == LocationTransition.HotspotStyle.REGION) {
                        float diff = Startup.GameTime() - m_tapTime;
                        // Only a tick within 0.01 of the tap's game time starts a ping; later
                        // ticks keep the display through isPinging.
                        if (diff < 0.01f) {
                            // Any pings started will then turn on "pinging" which leaves display on
                            hotspot.StartPing(BUTTON_PING_DURATION, BUTTON_PING_FADE_DURATION);
                        }
                        display = hotspot.isPinging();
                    } else {
                        display = m_buttonLingerTimeRemaining > 0 || !float.IsNaN(m_mouseOverPosition.x);
                    }
                }
                // Don't draw buttons or glows when card is non-interactive (this enables staged
                // puzzle building)
                if (display && !m_target.isInteractionEnabled()) {
                    display = false;
                }
                if (display) {
                    DisplayHotspot(hotspot, size);
                } else {
                    HideHotspot(hotspot);
                }
            }
        } else {
            foreach (LocationTransition hotspot in m_hotspots) {
                HideHotspot(hotspot);
            }
        }
    }

    private void DisplayHotspot(LocationTransition transition, Rectangle4d destination) {
        // HIGHLIGHT is forced so getAdjustedHotspotRegion returns the highlight region, then the
        // real mode is restored for drawing; button styles get their fixed button region either
        // way.
        HotspotDisplayMode mode = m_hotspotDisplayMode;
        m_hotspotDisplayMode = HotspotDisplayMode.HIGHLIGHT;
        Rectangle4d region = destination.fromProportional(getAdjustedHotspotRegion(transition));
        m_hotspotDisplayMode = mode;
        if (transition.getHotspotStyle() == LocationTransition.HotspotStyle.REGION) {
            DisplayHotspotRegion(transition, region);
        } else {
            DisplayRasterButton(transition, region);
        }
    }

    public void HideHotspots() {
        foreach (LocationTransition hotspot in m_hotspots) {
            hotspot.Hide();
        }
    }
    public void HideHotspot(LocationTransition transition) {
        transition.Hide();
    }
    /// <summary>
    /// Nothing is drawn while the popup fraction is 0. The inset is taken from the smaller side,
    /// between a tenth and a twentieth of it as the popup fraction changes, so a 200×100 region is
    /// inset by between 10 and 5.
    /// </summary>
    private void DisplayHotspotRegion(LocationTransition transition, Rectangle4d region) {
        if (m_buttonPopupFraction == 0) {
            return;
        }
        Vector2 center = region.getCenter();
        double minimumDimension = Math.Min(region.getWidth(), region.getHeight());
        double minGapSize = minimumDimension / 20;
        double maxGapSize = minimumDimension / 10;
        double gapSize = MathUtils.interpolate(m_buttonPopupFraction, maxGapSize, minGapSize);
        region = region.grow(-gapSize);

        // Replacement for cursor highlight used on Windows.
        // Needed for android as well potentially, but also useful
        // with cursor for "flash" feedback.

        double alpha = 1f;
        switch (m_hotspotDisplayMode) {
            case HotspotDisplayMode.BORDER:
            case HotspotDisplayMode.HIGHLIGHT:
                // The ring image is scaled to fit the smaller side of the inset region; the COLOR
                // mode has no case, so nothing is drawn for it.
                float scale = Mathf.Min((float)region.getWidth(), (float)region.getHeight()) / Startup.HS_RING_IMAGE.getWidth();
                DisplayPing(transition, Startup.HS_RING_IMAGE, center, alpha, scale, 0);
                break;
            case HotspotDisplayMode.CENTER:
                // In CENTER mode the popup fraction is taken into an alpha between 0 and 0.5.
                alpha = MathUtils.interpolate(m_buttonPopupFraction, 0, 0.5);
                DisplayRasterButton(transition, Startup.HS_CENTER_IMAGE, center, alpha, 1, 0);
                break;
        }
    }

    /// <summary>
    /// Picks the back-button or directional image and turns the directional one by style: down 0,
    /// up π, left π/2, right −π/2. The hover image is used only in BORDER mode while the pointer is
    /// inside the region. The scale makes the button 40 units wide, so an 80-wide image gets a
    /// maximum scale of 0.5.
    /// </summary>
    private void DisplayRasterButton(LocationTransition transition, Rectangle4d region) {
        if (m_buttonPopupFraction == 0) {
            return;
        }
        awt_BufferedImage buttonImage = Startup.HS_DIR_BUTTON_IMAGE;
        awt_BufferedImage buttonImageOver = Startup.HS_DIR_BUTTON_IMAGE_OVER;
        double rotation = 0;
        switch (transition.getHotspotStyle()) {
            case LocationTransition.HotspotStyle.BACK_BUTTON:
                buttonImage = Startup.HS_BACK_BUTTON_IMAGE;
                buttonImageOver = Startup.HS_BACK_BUTTON_IMAGE_OVER;
                break;
            case LocationTransition.HotspotStyle.DOWN_BUTTON:
                rotation = 0;
                break;
            case LocationTransition.HotspotStyle.UP_BUTTON:
                rotation = Mathf.PI;
                break;
            case LocationTransition.HotspotStyle.LEFT_BUTTON:
                rotation = Mathf.PI / 2;
                break;
            case LocationTransition.HotspotStyle.RIGHT_BUTTON:
                rotation = -Mathf.PI / 2;
                break;
        }
        double alpha = MathUtils.interpolate(m_buttonPopupFraction, 0.5, 1);
        bool mouseOver = (m_hotspotDisplayMode == HotspotDisplayMode.BORDER) ? !float.IsNaN(m_mouseOverPosition.x) && region.asRect().Contains(m_mouseOverPosition) : false;
        DisplayRasterButton(transition, mouseOver ? buttonImageOver : buttonImage, region.getCenter(), alpha, 40f / buttonImage.getWidth(), rotation);
    }

    private void DisplayPing(LocationTransition transition, awt_BufferedImage buttonImage, Vector2 center, double maxAlpha, double maxScale, double rotation) {
        transition.UpdatePing(GetRectTransform(), buttonImage, center, maxAlpha, maxScale, rotation);
    }

    private void DisplayRasterButton(LocationTransition transition, awt_BufferedImage buttonImage, Vector2 center, double alpha, double maxScale, double rotation) {
        // The button grows from half size to full size as the popup fraction goes from 0 to 1
        // (0.25 to 0.5 for the 80-wide example).
        double minScale = maxScale / 2;
        double scale = MathUtils.interpolate(m_buttonPopupFraction, minScale, maxScale);
        transition.DisplayButton(GetRectTransform(), buttonImage, center, alpha, scale, rotation);
    }

    private Rectangle4d getAdjustedHotspotRegion(LocationTransition hotspot) {
        // In HIGHLIGHT mode the highlight region is used instead of the hotspot region; every
        // button style is then overridden by the fixed region for its button location.
        Rectangle4d result = (m_hotspotDisplayMode == HotspotDisplayMode.HIGHLIGHT) ? hotspot.getHotspotHighlightRegion() : hotspot.getHotspotRegion();
        switch (hotspot.getHotspotStyle()) {
            case LocationTransition.HotspotStyle.BACK_BUTTON:
            case LocationTransition.HotspotStyle.LEFT_BUTTON:
            case LocationTransition.HotspotStyle.RIGHT_BUTTON:
            case LocationTransition.HotspotStyle.UP_BUTTON:
            case LocationTransition.HotspotStyle.DOWN_BUTTON:
                result = getButtonRegion(hotspot.getButtonLocation());
                break;
        }
        return result;
    }

    /// <summary>
    /// Forwards each clock tick to its owner's updateButtonDisplay with the tick's elapsed
    /// milliseconds.
    /// </summary>
    private class _SimulationClockListener : SimulationClockListener {

        private CardViewerPanel m_owner;

        public _SimulationClockListener(CardViewerPanel owner) : base() {
            m_owner = owner;
        }

        public void tick(int elapsedTicks, long elapsedMillis) {
            m_owner.updateButtonDisplay(elapsedMillis);
        }
    }

    public enum HotspotDisplayMode {
        CENTER,
        BORDER,
        HIGHLIGHT,
        COLOR
    }

    /// <summary>
    /// Gives a proportional (0..1) rectangle for a 40-unit button placed 0.05 in from the card
    /// edges. If CARD_SIZE were 400, width and height would be 0.1, and EAST would give x
    /// 1−0.15=0.85 and y 0.5−0.05=0.45. Any direction without a case stays at the (0,0) corner.
    /// </summary>
    private Rectangle4d getButtonRegion(CompassDirection location) {
        double margin = 0.05;
        double ox = 0;
        double oy = 0;
        double width = 40.0 / PatchworkProject.CARD_SIZE;
        double height = 40.0 / PatchworkProject.CARD_SIZE;
        switch (location) {
            case CompassDirection.WEST:
                ox = margin;
                oy = 0.5 - height / 2;
                break;
            case CompassDirection.NORTHWEST:
                ox = margin;
                oy = margin;
                break;
            case CompassDirection.SOUTHWEST:
                ox = margin;
                oy = 1 - (height + margin);
                break;
            case CompassDirection.NORTH:
                ox = 0.5 - width / 2;
                oy = margin;
                break;
            case CompassDirection.SOUTH:
                ox = 0.5 - width / 2;
                oy = 1 - (height + margin);
                break;
            case CompassDirection.EAST:
                ox = 1 - (width + margin);
                oy = 0.5 - height / 2;
                break;
            case CompassDirection.NORTHEAST:
                ox = 1 - (width + margin);
                oy = margin;
                break;
            case CompassDirection.SOUTHEAST:
                ox = 1 - (width + margin);
                oy = 1 - (height + margin);
                break;
        }
        return new Rectangle4d(ox, oy, width, height);
    }

    /// <summary>
    /// Search order for getButtonLocation; when distances tie, the earlier direction wins because
    /// the comparison is strict.
    /// </summary>
    private static CompassDirection[] s_CompassDirections = {
            CompassDirection.NORTH,
            CompassDirection.SOUTH,
            CompassDirection.EAST,
            CompassDirection.WEST,
            CompassDirection.NORTHEAST,
            CompassDirection.NORTHWEST,
            CompassDirection.SOUTHEAST,
            CompassDirection.SOUTHWEST
    };

    /// <summary>
    /// Returns the direction whose button region has its min corner nearest to the region's min
    /// corner, starting from NORTH.
    /// </summary>
    private CompassDirection getButtonLocation(Rectangle4d region) {
        double minDist = double.PositiveInfinity;
        CompassDirection result = CompassDirection.NORTH;
        foreach (CompassDirection location in s_CompassDirections) {
            Rectangle4d buttonRegion = getButtonRegion(location);
            double dist = (region.getMinCorner() - buttonRegion.getMinCorner()).magnitude;
            if (dist < minDist) {
                minDist = dist;
                result = location;
            }
        }
        return result;
    }

    private long BUTTON_LINGER_DURATION_MILLIS = 750;

    /// <summary>
    /// The popup grows by 5 × GameDeltaTime per tick, so it goes from 0 to 1 in 0.2 seconds of game
    /// delta time.
    /// </summary>
    private void updateButtonDisplay(long elapsedMillis) {
        if (m_buttonPopupFraction < 1f) {
            m_buttonPopupFraction = MathUtils.clamp(m_buttonPopupFraction + Startup.GameDeltaTime() * 5, 0f, 1f);
        }
        if (m_buttonLingerTimeRemaining > 0) {
            // elapsedMillis is compared with the previous tick's value to get the time since that
            // tick.
            long elapsed = elapsedMillis - m_lastButtonUpdateTime;
            m_buttonLingerTimeRemaining -= elapsed;
            m_buttonLingerTimeRemaining = Math.Max(m_buttonLingerTimeRemaining, 0);
            // During the linger the popup fraction comes from the remaining time measured against
            // a quarter of the duration (187.5 ms) and is clamped to 0..1, so it drops from 1 only
            // near the end of the linger.
            m_buttonPopupFraction = (float)MathUtils.rangeFraction(m_buttonLingerTimeRemaining, 0, BUTTON_LINGER_DURATION_MILLIS / 4.0);
            m_buttonPopupFraction = MathUtils.clamp(m_buttonPopupFraction, 0f, 1f);
        }
        m_lastButtonUpdateTime = elapsedMillis;
        // The overlay is refreshed on every tick, whether or not any value above changed.
        UpdateOverlay();
    }

    public void SetAsLastSibling() {
        // The shadow sibling moves to the end first and the panel after it, so the panel stays
        // drawn above its shadow.
        m_cardShadowParent.SetAsLastSibling();
        transform.SetAsLastSibling();
    }
    public void SetActive(bool active) {
        m_cardShadowParent.gameObject.SetActive(active);
        gameObject.SetActive(active);
    }

    public void CleanUp() {
        // The listener is removed through the target's grid viewer clock, and the pooled objects
        // are cleaned up against the panel transform. The raw image pool also gets the shadow
        // sibling, where card-shadow images live. Finally the shadow sibling itself is destroyed.
        m_target.getGridViewerPanel().getSimulationClock().removeListener(m_clockListener);
        m_imagePool.Cleanup(transform);
        m_meshPool.Cleanup(transform);
        m_rawImagePool.Cleanup(transform, m_cardShadowParent);
        m_polyMaskPool.Cleanup(transform);
        m_cameraPool.Cleanup(transform);
        UnityEngine.Object.Destroy(m_cardShadowParent.gameObject);
    }
}
