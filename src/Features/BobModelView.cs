/*
 * Drive is the single per-frame entry point, and everything else hangs off it. The first time it
 * runs, it picks a URP renderer and layer, builds the booth and copies Bob's animated model. After
 * that, each frame it mirrors his animation onto the copy, turns the copy, reframes the camera
 * when the view changes, places the carried and targeted item copies, and sizes the HUD image that
 * shows the render texture. All state lives in static fields shared by these steps, so Bind must
 * run first, and PickRenderer must run before BuildBooth, because the booth's camera and light
 * take the layer it chose. A false return tells the caller to draw its own figure; a failed copy
 * or any exception sets a session-wide flag that keeps Enabled false. The nested ItemCopy holds
 * mesh-only copies of one item in several material looks, parented under the booth's turning or
 * still transform.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Pathfinding.Examples;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using URenderer = UnityEngine.Renderer;

namespace BridaLin.Features
{
    // Shows Bob's own 3D model on the HUD instead of the crosswalk figure.
    //
    // A copy of his model is stripped down to transforms, the animator and the meshes, placed in a booth far below
    // the level and filmed by an orthographic camera into a render texture that the HUD shows. The copy's animator
    // gets every parameter of his own animator each frame, so it plays what he plays.
    //
    // ORIENTATION. The copy turns about Y only: facing the camera while heading out, facing away while carrying.
    //
    // Any failure makes this feature step aside for the rest of the session and the crosswalk figure comes back,
    // with one line in the log.
    internal static class BobModelView
    {
        /// <summary>
        /// Which side the booth camera films from: Front puts the camera on the copy's +Z axis
        /// looking back along it, Side puts it on +X.
        /// </summary>
        internal enum View { Front, Side }
        // How a copied item appears:
        //   Outline — the item's mesh drawn into depth only, plus a slightly larger copy with only its back faces
        //             drawn in the outline colour, so just the silhouette's rim shows.
        //   Item    — the actual mesh, in its real colours.
        //   Off     — nothing shown.
        internal enum ItemLook { Outline, Item, Off }

        /// <summary>
        /// Config entries stay null until Bind runs; Enabled checks _view for null, so Drive does
        /// nothing before Bind.
        /// </summary>
        private static ConfigEntry<View> _view;
        private static ConfigEntry<bool> _panel;
        private static ConfigEntry<ItemLook> _itemLook;
        private static ConfigEntry<string> _outlineColor;
        private static ConfigEntry<float> _light;

        /// <summary>
        /// The render texture is this many pixels tall per on-screen pixel, so a 100-pixel-high
        /// view at canvas scale 1 renders at 200 (clamped to 64–1024 in Layout).
        /// </summary>
        private const int Supersample = 2;
        /// <summary>
        /// These sizes are fractions of the measured model height _bobH. For a 2-unit-tall copy,
        /// the carried item's radius is 0.48, it sits 0.6 above his head, and the frame pad is
        /// 0.08.
        /// </summary>
        private const float CarryR = 0.24f;
        private const float CarryLift = 0.3f;
        private const float HandsUp = 0.28f;
        private const float TargetR = 0.2f;
        private const float TargetGap = 0.08f;
        private const float Pad = 0.04f;
        private const float OutlineWidth = 0.035f;
        /// <summary>
        /// Widening factors applied to the measured half-width and half-depth, so the frame and the
        /// target spot leave room beyond the model's own bounds.
        /// </summary>
        private const float WalkW = 1.1f;
        private const float WalkD = 1.25f;

        /// <summary>
        /// Exposes the bound entry so other code can read or set the view; it is null until Bind
        /// has run.
        /// </summary>
        internal static ConfigEntry<View> ViewEntry
        {
            get { return _view; }
        }

        internal static ConfigEntry<ItemLook> ItemLookEntry
        {
            get { return _itemLook; }
        }

        /// <summary>
        /// Each entry is read through its Value every frame in Drive and its helpers, so a changed
        /// setting takes effect on the next frame without rebuilding anything.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            _view = cfg.Bind<View>("Hud", "BobModelView", View.Front,
                "Which way the 3D model is viewed: Front or Side. Front: he walks toward you heading out " +
                "to an item (shown on the ground in front of him) and away from you carrying it home. " +
                "Side: right heading out (item shown ahead of him), left heading home. Also on the F1 panel.");
            _panel = cfg.Bind<bool>("Hud", "BobModelBackground", false,
                "Put a dark panel behind the 3D model. Off = Bob floats over the game.");
            _itemLook = cfg.Bind<ItemLook>("Hud", "BobCarriedItem", ItemLook.Outline,
                "How to show the item he's carrying (over his head) and the one he's heading for (ahead of him): " +
                "Outline (just its outline, see-through inside), Item (the item itself, in its real colors), " +
                "or Off. Also on the F1 panel.");
            _outlineColor = cfg.Bind<string>("Hud", "BobItemOutlineColor", "#FFFFFF",
                "Colour of the item outline (BobCarriedItem = Outline), as #RRGGBB.");
            _light = cfg.Bind<float>("Hud", "BobModelLight", 1f,
                "Strength of the small fill light on the 3D model, on top of the level's own lighting, so he stays " +
                "readable at night. 0 = level lighting only. Clamped to 0–3.");
        }

        // ---- feature state ---------------------------------------------------------------------

        private static bool _failed;
        /// <summary>
        /// Set before the lookup runs, so the renderer search happens only once per session, even
        /// when it throws or finds nothing.
        /// </summary>
        private static bool _pickedRenderer;
        private static int _rendererIndex = -1; // -1 = the camera keeps the default renderer
        /// <summary>
        /// Fallback layer. PickRenderer overwrites it, and BuildBooth and every copied object read
        /// it afterwards, so changing it after the booth is built leaves the old layer in place.
        /// </summary>
        private static int _layer = 7;

        /// <summary>
        /// The booth sits 5000 units below the origin, and its camera and light are limited to
        /// _layer by their culling masks.
        /// </summary>
        private static readonly Vector3 BoothPosition = new Vector3(0f, -5000f, 0f);
        /// <summary>
        /// The hierarchy is booth → anchor → turn and still. Turn rotates with _yaw and holds the
        /// model copy and the carried item; still does not rotate and holds the target item.
        /// Measure puts both at the model's horizontal centre.
        /// </summary>
        private static GameObject _booth;
        private static Transform _anchor;
        private static Transform _turn;
        private static Transform _still;
        /// <summary>
        /// Current facing in degrees about Y: 0 while heading out, slewing to 180 while carrying.
        /// </summary>
        private static float _yaw;

        /// <summary>
        /// The Bob instance the copy was made from. Drive rebuilds the copy when it is handed a
        /// different instance or when the copy's animator has been destroyed.
        /// </summary>
        private static Bob _cloneOf;
        private static Animator _anim;
        /// <summary>
        /// Hashes of NormalizedSpeed and HandsUp, plus whether the copy's controller has them with
        /// the expected types (Float and Bool); filled by ReadParameters.
        /// </summary>
        private static int _speedHash;
        private static int _handsHash;
        private static bool _hasSpeed, _hasHands;
        /// <summary>
        /// His real animator, read each frame by Mirror; _mineBot is optional and only supplies
        /// naturalSpeed and the animator whose scale is used.
        /// </summary>
        private static Animator _srcAnim;
        private static MineBotAnimation _mineBot;
        /// <summary>
        /// The copy's parameters minus triggers, since Animator offers no getter to read a
        /// trigger's state from his animator.
        /// </summary>
        private static AnimatorControllerParameter[] _params;
        /// <summary>
        /// One-shot flags so each way of driving walk speed is logged once per session.
        /// </summary>
        private static bool _loggedMirror;
        private static bool _loggedMeasured;
        /// <summary>
        /// Parallel arrays: each copied renderer and its original shared materials, kept so
        /// ApplyFlat can restore them after the grey swap.
        /// </summary>
        private static URenderer[] _copyRenderers;
        private static Material[][] _copyMaterials;
        /// <summary>
        /// Whether the grey material is currently applied. BuildClone resets it to false because a
        /// fresh copy carries its own materials.
        /// </summary>
        private static bool _flatApplied;

        /// <summary>
        /// Model measurements in anchor space, set by Measure: height, lowest and highest Y, and
        /// half extents along X and Z.
        /// </summary>
        private static float _bobH;
        private static float _bobMin;
        private static float _bobTop;
        private static float _halfW;
        private static float _halfD;

        private static Camera _cam;
        private static RenderTexture _rt;
        /// <summary>
        /// The view the camera was last framed for. Null forces FrameView on the next Drive, which
        /// Measure relies on after a new copy.
        /// </summary>
        private static View? _framedFor;
        /// <summary>
        /// Vertical range of the full frame (_vMin to _vMax) and the top used while not carrying
        /// (_vTopEmpty), all in anchor-space Y; Layout turns them into how much of the texture to
        /// show.
        /// </summary>
        private static float _vMin;
        private static float _vMax;
        private static float _vTopEmpty;
        private static float _aspect;
        /// <summary>
        /// 0 to 1 blend between the empty-handed top and the full top; Drive moves it toward 1
        /// while carrying.
        /// </summary>
        private static float _reveal;
        private static Light _fill;

        private static Material _depthMat;
        private static Material _hullMat;
        private static Material _flatMat;
        private static bool _materialsTried;
        private static readonly Color FlatGrey = new Color(0.62f, 0.62f, 0.62f, 1f);

        /// <summary>
        /// Carried is built under _turn so it turns with him; Target is built under _still so it
        /// stays put while he turns.
        /// </summary>
        private static readonly ItemCopy Carried = new ItemCopy("Carried");
        private static readonly ItemCopy Target = new ItemCopy("Target");
        /// <summary>
        /// The last item seen in his hands. UpdateItems keeps it from reappearing as the target
        /// item after he stops carrying it.
        /// </summary>
        private static StealableObject _lastCarried;

        // Whether he's really heading for the target: how fast the distance to it shrinks, smoothed.
        private const float ApproachSpeed = 0.3f;
        /// <summary>
        /// Seconds HeadingFor keeps reporting true after the smoothed approach speed last exceeded
        /// ApproachSpeed.
        /// </summary>
        private const float HeadingGrace = 1.5f;
        /// <summary>
        /// Per-target tracking for HeadingFor: the target being tracked, its last horizontal
        /// distance, the smoothed closing speed, the end of the grace time and the arrived latch.
        /// </summary>
        private static StealableObject _apTarget;
        private static float _apDist;
        private static float _approach;
        private static float _headingUntil;
        private static bool _apArrived;
        /// <summary>
        /// Horizontal distance below which arrival latches; HeadingFor clears the latch again at 9
        /// or more, so the shown target doesn't flicker at the boundary.
        /// </summary>
        private const float ReachShow = 7f;

        // A picked-up item rises from where the target was shown to over his head.
        private const float LiftSeconds = 0.35f;
        /// <summary>
        /// _shownTarget is the item last shown as target, so a pickup of that same item rises from
        /// the target spot. _lift runs from 0 to 1; at 1 the item is fully overhead, and it starts
        /// there for items that were not shown as target.
        /// </summary>
        private static StealableObject _shownTarget;
        private static StealableObject _liftItem;
        private static float _lift = 1f;
        private static Vector3 _liftFrom;

        private static RectTransform _ui;
        private static Image _uiPanel;
        private static RawImage _img;
        /// <summary>
        /// Eight black rim images, one per 45° direction, used only in the flat look.
        /// </summary>
        private static readonly RawImage[] Border = new RawImage[8];

        internal static bool Enabled
        {
            get { return _view != null && !_failed; }
        }

        /// <summary>
        /// Zero before the HUD image exists; otherwise the size Layout last set, whose height
        /// shrinks while nothing is carried.
        /// </summary>
        internal static float ShownHeight
        {
            get { return _ui != null ? _ui.sizeDelta.y : 0f; }
        }

        internal static float ShownWidth
        {
            get { return _ui != null ? _ui.sizeDelta.x : 0f; }
        }

        /// <summary>
        /// Only deactivates the booth, which stops its camera, and the HUD image. Everything built
        /// stays in place for the next Drive.
        /// </summary>
        internal static void Hide()
        {
            if (_booth != null && _booth.activeSelf)
            {
                _booth.SetActive(false);
            }
            if (_ui != null && _ui.gameObject.activeSelf)
            {
                _ui.gameObject.SetActive(false);
            }
        }

        // Returns false when the 3D view isn't shown; the caller then draws the crosswalk figure instead.
        internal static bool Drive(Bob bob, float worldSpeed, bool carrying, float height, Vector2 anchoredPos, bool flat)
        {
            if (!Enabled)
            {
                Hide();
                return false;
            }

            try
            {
                // The renderer and layer must be chosen before BuildBooth, because the camera and
                // fill light copy _layer and _rendererIndex when they are created.
                if (!_pickedRenderer)
                {
                    PickRenderer();
                }
                if (_booth == null)
                {
                    BuildBooth();
                }
                // A destroyed animator compares equal to null in Unity, so a copy lost to a scene
                // change is rebuilt here too.
                if (!object.ReferenceEquals(bob, _cloneOf) || _anim == null)
                {
                    if (!BuildClone(bob))
                    {
                        Fail("couldn't copy Bob's model");
                        return false;
                    }
                }
                if (!_booth.activeSelf)
                {
                    _booth.SetActive(true);
                }
                // The flat look needs the grey material from EnsureMaterials; without it the copy
                // keeps its own materials.
                if (flat && !EnsureMaterials())
                {
                    flat = false; // no flat colour without the colour shader
                }
                ApplyFlat(flat);

                // Mirror copies the animator state and Face turns the copy. Both run before item
                // placement, because UpdateItems reads the new _yaw.
                Mirror(worldSpeed, carrying);
                Face(carrying);

                View view = _view.Value;
                // Reframing runs only when the setting changed or Measure cleared _framedFor,
                // since it moves the camera and fill light.
                if (_framedFor != view)
                {
                    FrameView(view);
                }
                // A strength of 0 yields intensity 0, which switches the light off entirely.
                _fill.intensity = FillIntensity();
                _fill.enabled = _fill.intensity > 0f;

                UpdateItems(bob, carrying, view, flat);

                // At 4 per second, revealing or hiding the strip above his head takes a quarter of
                // a second.
                _reveal = Mathf.MoveTowards(_reveal, carrying ? 1f : 0f, 4f * Time.unscaledDeltaTime);

                // Layout fails only when the HUD canvas isn't available. That returns false
                // without calling Fail, so the next frame tries again.
                if (!Layout(height, anchoredPos, flat))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Fail(e.ToString());
                return false;
            }
            return true;
        }

        // Flat colour swaps every copied renderer to the grey material, or back to its own materials.
        private static void ApplyFlat(bool flat)
        {
            // Runs only on a change of setting, so the materials are not reassigned every frame;
            // it does nothing before a copy exists.
            if (flat == _flatApplied || _copyRenderers == null)
            {
                return;
            }
            _flatApplied = flat;
            for (int r = 0; r < _copyRenderers.Length; r++)
            {
                URenderer ur = _copyRenderers[r];
                if (ur == null)
                {
                    continue;
                }
                if (flat)
                {
                    // One grey slot per original slot, so every submesh of the renderer is drawn
                    // grey.
                    Material[] slots = new Material[_copyMaterials[r].Length];
                    for (int i = 0; i < slots.Length; i++)
                    {
                        slots[i] = _flatMat;
                    }
                    ur.sharedMaterials = slots;
                }
                else
                {
                    ur.sharedMaterials = _copyMaterials[r];
                }
            }
        }

        // The copy faces away while carrying and toward the camera otherwise. Slew toward it, so a turn turns
        // rather than snaps.
        private static void Face(bool carrying)
        {
            float target = carrying ? 180f : 0f;
            // At 720° per second, a full 180° turn takes a quarter of a second; MoveTowardsAngle
            // takes the shorter way round.
            _yaw = Mathf.MoveTowardsAngle(_yaw, target, 720f * Time.unscaledDeltaTime);
            _turn.localRotation = Quaternion.Euler(0f, _yaw, 0f);
        }

        // Sends the copy every non-trigger parameter his animator holds, every frame. When his animator reads no
        // walk speed while he actually moves, the speed is derived from his measured movement instead.
        private static void Mirror(float worldSpeed, bool carrying)
        {
            // Runs before the speed fallback and the HandsUp override below, so those can
            // overwrite what was copied here.
            if (_srcAnim != null && _params != null)
            {
                foreach (AnimatorControllerParameter p in _params)
                {
                    switch (p.type)
                    {
                        case AnimatorControllerParameterType.Float:
                            _anim.SetFloat(p.nameHash, _srcAnim.GetFloat(p.nameHash));
                            break;
                        case AnimatorControllerParameterType.Int:
                            _anim.SetInteger(p.nameHash, _srcAnim.GetInteger(p.nameHash));
                            break;
                        case AnimatorControllerParameterType.Bool:
                            _anim.SetBool(p.nameHash, _srcAnim.GetBool(p.nameHash));
                            break;
                    }
                }
                // Matches playback speed as well, so the copy's cycles stay in step with his.
                _anim.speed = _srcAnim.speed;
            }

            if (_hasSpeed)
            {
                float own = _srcAnim != null ? _srcAnim.GetFloat(_speedHash) : 0f;
                // Walk speed is normalised by naturalSpeed times his scale. Without
                // MineBotAnimation, 5 is used as the natural speed.
                float natural = _mineBot != null ? _mineBot.naturalSpeed : 5f;
                Animator scaled = _mineBot != null && _mineBot.anim != null ? _mineBot.anim : _srcAnim;
                float scale = scaled != null ? Mathf.Abs(scaled.transform.lossyScale.x) : 1f;
                // Example: moving at 2.5 units/s with naturalSpeed 5 and scale 1 gives 0.5. A
                // near-zero divisor yields 0 instead of dividing.
                float measured = natural * scale > 0.0001f ? worldSpeed / (natural * scale) : 0f;
                // The measured value replaces the mirrored one only when his own reads under 0.01
                // while the measured value is above 0.05; otherwise the mirrored value stands.
                if (own < 0.01f && measured > 0.05f)
                {
                    _anim.SetFloat(_speedHash, measured);
                    if (!_loggedMeasured)
                    {
                        _loggedMeasured = true;
                        Plugin.Log.LogInfo("[Bob] 3D walk speed from measured movement (his animator reads 0 " +
                            string.Format("while he moves; naturalSpeed {0:0.##}, scale {1:0.##}).", natural, scale));
                    }
                }
                else if (own >= 0.01f && !_loggedMirror)
                {
                    _loggedMirror = true;
                    Plugin.Log.LogInfo("[Bob] 3D walk speed mirrored from his own animator.");
                }
            }

            // Forces HandsUp on while carrying, on top of whatever was copied; when not carrying,
            // his own value stays.
            if (_hasHands && carrying)
            {
                _anim.SetBool(_handsHash, true);
            }
        }

        private static void Fail(string why)
        {
            // Nothing resets this flag, so once set, Enabled stays false and Drive only hides the
            // view.
            _failed = true;
            Plugin.Log.LogWarning("[Bob] 3D model view disabled for this session, showing the crosswalk figure instead: " + why);
            Hide();
        }

        // Picks a renderer without renderer features (screen effects such as fog) and a layer it draws.
        private static void PickRenderer()
        {
            // Marked first, so a throw below still counts as the one attempt.
            _pickedRenderer = true;
            try
            {
                // Uses the graphics-settings pipeline, or the quality level's pipeline when that
                // is null. A non-URP pipeline gives null here and goes straight to the fallback.
                UniversalRenderPipelineAsset asset =
                    (GraphicsSettings.currentRenderPipeline ?? QualitySettings.renderPipeline) as UniversalRenderPipelineAsset;
                if (asset != null)
                {
                    ReadOnlySpan<ScriptableRendererData> list = asset.rendererDataList;
                    // The first renderer that has no active feature and offers a usable layer
                    // wins; its index is later passed to the camera's SetRenderer.
                    for (int i = 0; i < list.Length; i++)
                    {
                        UniversalRendererData data = list[i] as UniversalRendererData;
                        if ((object)data == null)
                        {
                            continue;
                        }
                        bool hasEffects = false;
                        foreach (ScriptableRendererFeature feature in data.rendererFeatures)
                        {
                            if (feature != null && feature.isActive)
                            {
                                hasEffects = true;
                                break;
                            }
                        }
                        if (hasEffects)
                        {
                            continue;
                        }
                        // The layer must be in both the opaque and the transparent masks, so both
                        // opaque and transparent parts of the copy are drawn.
                        int layer = PickLayer(data.opaqueLayerMask.value & data.transparentLayerMask.value);
                        if (layer >= 0)
                        {
                            _rendererIndex = i;
                            _layer = layer;
                            Plugin.Log.LogInfo(string.Format("[Bob] 3D view uses renderer {0} '{1}' (no screen ", i, data.name) +
                                string.Format("effects), layer {0} '{1}'.", layer, LayerMask.LayerToName(layer)));
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Bob] renderer lookup failed: " + e.Message);
            }
            // Fallback: the default renderer and a mask of -1 (all layers), which picks the
            // highest unnamed layer from 31 down, or 7 if PickLayer returns -1.
            _rendererIndex = -1;
            _layer = PickLayer(-1);
            if (_layer < 0)
            {
                _layer = 7;
            }
            Plugin.Log.LogWarning("[Bob] no effect-free renderer found; 3D view uses the default renderer " +
                string.Format("and layer {0}. If the model shows fog or a solid box, turn on BobModelBackground ", _layer) +
                "or set BobShowModel = false.");
        }

        // Highest unnamed layer in the mask, else the highest layer in it; -1 if none from 3 up.
        private static int PickLayer(int mask)
        {
            int fallback = -1;
            // Scans from 31 down, so the highest qualifying layer wins. Layers 0 to 2 are never
            // chosen. Example: a mask with named layer 5 and unnamed layer 20 returns 20; with
            // only named layers 5 and 9, it returns 9.
            for (int layer = 31; layer >= 3; layer--)
            {
                if ((mask & (1 << layer)) == 0)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
                {
                    return layer;
                }
                if (fallback < 0)
                {
                    fallback = layer;
                }
            }
            return fallback;
        }

        private static void BuildBooth()
        {
            _booth = new GameObject("BridaLin_BobBooth");
            // The booth survives scene loads, so one booth serves the whole session.
            UnityEngine.Object.DontDestroyOnLoad(_booth);
            _booth.transform.position = BoothPosition;
            // It stays inactive until BuildClone has a copy to show.
            _booth.SetActive(false);

            _anchor = new GameObject("Anchor").transform;
            _anchor.SetParent(_booth.transform, false);
            _turn = new GameObject("Turn").transform;
            _turn.SetParent(_anchor, false);
            _still = new GameObject("Still").transform;
            // Still is a sibling of turn, not its child, so it keeps its rotation while turn
            // spins.
            _still.SetParent(_anchor, false);

            _cam = MakeCamera("BobCam");

            GameObject fill = new GameObject("Fill");
            fill.transform.SetParent(_booth.transform, false);
            fill.layer = _layer;
            _fill = fill.AddComponent<Light>();
            _fill.type = LightType.Point;
            _fill.color = Color.white;
            _fill.shadows = LightShadows.None;
            // The light's culling mask limits it to the booth layer, so it adds light only to the
            // copies. Forced pixel lighting keeps it from being demoted to per-vertex light.
            _fill.cullingMask = 1 << _layer;
            _fill.renderMode = LightRenderMode.ForcePixel;
        }

        private static Camera MakeCamera(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_booth.transform, false);
            Camera cam = go.AddComponent<Camera>();
            cam.orthographic = true;
            // A fully transparent clear lets the HUD show only the model, with the game visible
            // around it unless the panel is on.
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            // The camera sees only the booth layer, so level objects on other layers don't appear
            // in the texture.
            cam.cullingMask = 1 << _layer;
            cam.useOcclusionCulling = false;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.depth = -100f;

            // URP per-camera settings: a standalone base camera with no post-processing, shadows,
            // antialiasing, or depth and colour textures.
            UniversalAdditionalCameraData data = cam.GetUniversalAdditionalCameraData();
            data.renderType = CameraRenderType.Base;
            data.renderPostProcessing = false;
            data.renderShadows = false;
            data.antialiasing = AntialiasingMode.None;
            data.requiresDepthOption = CameraOverrideOption.Off;
            data.requiresColorOption = CameraOverrideOption.Off;
            // With no picked renderer, the camera keeps the pipeline's default renderer.
            if (_rendererIndex >= 0)
            {
                data.SetRenderer(_rendererIndex);
            }
            return cam;
        }

        private static bool BuildClone(Bob bob)
        {
            // A new copy replaces the old one. The item copies are dropped as well, so they are
            // rebuilt for the new model.
            if (_anim != null)
            {
                UnityEngine.Object.Destroy(_anim.gameObject);
            }
            _anim = null;
            _cloneOf = bob;
            Carried.Drop();
            Target.Drop();
            _lastCarried = null;

            // Prefers the animator Bob exposes, otherwise the first one below him, including
            // inactive children.
            Animator src = bob.animator != null ? bob.animator : bob.GetComponentInChildren<Animator>(true);
            if (src == null)
            {
                return false;
            }
            // Only the animator's own object and its children are copied. When that object is
            // Bob's root, the copy would take his whole object, so it is refused.
            if (src.gameObject == bob.gameObject)
            {
                Plugin.Log.LogWarning("[Bob] animator is on Bob's root object; not copying it.");
                return false;
            }

            bool wasActive = _booth.activeSelf;
            // Instantiating under an inactive booth means the copied scripts don't wake up before
            // Strip removes them.
            _booth.SetActive(false);
            _turn.localPosition = Vector3.zero;
            _turn.localRotation = Quaternion.identity;
            _yaw = 0f;
            _reveal = 0f;

            GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, _turn, false);
            copy.name = "BobCopy";
            // On a failed strip, the copy is destroyed at once and the booth is restored to its
            // earlier active state.
            if (!Strip(copy))
            {
                UnityEngine.Object.DestroyImmediate(copy);
                _booth.SetActive(wasActive);
                return false;
            }

            // The animator object's pose relative to Bob's root, applied inside _turn, so the copy
            // keeps the offset, rotation and scale it has under him.
            Matrix4x4 rel = bob.transform.worldToLocalMatrix * src.transform.localToWorldMatrix;
            copy.transform.localPosition = rel.GetColumn(3);
            copy.transform.localRotation = rel.rotation;
            copy.transform.localScale = rel.lossyScale;
            SetLayer(copy.transform, _layer);

            _copyRenderers = copy.GetComponentsInChildren<URenderer>(true);
            _copyMaterials = new Material[_copyRenderers.Length][];
            for (int i = 0; i < _copyRenderers.Length; i++)
            {
                _copyMaterials[i] = _copyRenderers[i].sharedMaterials;
            }
            _flatApplied = false;
            foreach (URenderer ur in _copyRenderers)
            {
                // Shadows are off on the copy. Skinned meshes update even when their bounds leave
                // the camera's view, so animated limbs aren't frozen or culled.
                ur.shadowCastingMode = ShadowCastingMode.Off;
                ur.receiveShadows = false;
                SkinnedMeshRenderer skinned = ur as SkinnedMeshRenderer;
                if ((object)skinned != null)
                {
                    skinned.updateWhenOffscreen = true;
                }
            }

            // Root motion is off so the animation can't walk the copy out of frame. It keeps
            // animating while unseen, fires no animation events, and keeps its state when the
            // booth is hidden.
            _anim = copy.GetComponent<Animator>();
            _anim.applyRootMotion = false;
            _anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _anim.fireEvents = false;
            _anim.keepAnimatorStateOnDisable = true;

            // When Measure fails, the booth is left inactive and Drive disables the feature.
            if (!Measure(copy))
            {
                return false;
            }

            _srcAnim = src;
            _mineBot = bob.GetComponent<MineBotAnimation>();
            // Parameters are read from the copy's animator, which shares his controller, so the
            // hashes Mirror sends match what the copy understands.
            _booth.SetActive(true);
            ReadParameters();
            Plugin.Log.LogInfo(string.Format("[Bob] 3D model copied ('{0}'), height {1:0.00}, ", src.name, _bobH) +
                "NormalizedSpeed=" + (_hasSpeed ? "yes" : "MISSING") +
                ", HandsUp=" + (_hasHands ? "yes" : "MISSING") + ".");
            return true;
        }

        // Removes every component but transforms, the animator and the meshes. A component another one requires
        // is left for a later pass, after what requires it is gone.
        private static bool Strip(GameObject root)
        {
            // Each pass destroys every removable component. Up to eight passes are made, ending
            // early with success once nothing is blocked, or giving up when a pass removes
            // nothing. Example: if A requires B, pass 1 removes A and B is blocked; pass 2 then
            // removes B.
            for (int pass = 0; pass < 8; pass++)
            {
                bool removed = false;
                bool blocked = false;
                foreach (Component c in root.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || Keep(c))
                    {
                        continue;
                    }
                    if (IsRequired(c))
                    {
                        blocked = true;
                    }
                    else
                    {
                        // DestroyImmediate is used because Destroy waits for the end of the frame,
                        // and the next pass would still see the component and its requirements.
                        UnityEngine.Object.DestroyImmediate(c);
                        removed = true;
                    }
                }
                if (!blocked)
                {
                    return true;
                }
                if (!removed)
                {
                    break;
                }
            }
            // Whatever is left is logged and the strip counts as failed. This includes a component
            // required by one of the kept types, which can never be removed.
            foreach (Component c in root.GetComponentsInChildren<Component>(true))
            {
                if (c != null && !Keep(c))
                {
                    Plugin.Log.LogWarning("[Bob] couldn't strip " + c.GetType().Name + " from the model copy.");
                }
            }
            return false;
        }

        private static bool Keep(Component c)
        {
            // Transforms, the animator and the mesh renderers with their filters: just enough for
            // an animated, visible mesh.
            return c is Transform || c is Animator || c is SkinnedMeshRenderer || c is MeshRenderer || c is MeshFilter;
        }

        private static bool IsRequired(Component c)
        {
            Type type = c.GetType();
            // Checks the RequireComponent attributes, inherited ones included, of every other
            // component on the same object.
            foreach (Component other in c.GetComponents<Component>())
            {
                if (other == null || (object)other == c)
                {
                    continue;
                }
                foreach (RequireComponent req in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                {
                    if (Requires(req.m_Type0, type) || Requires(req.m_Type1, type) || Requires(req.m_Type2, type))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool Requires(Type required, Type t)
        {
            // IsAssignableFrom makes a requirement on a base type also protect its subclasses.
            return required != null && required.IsAssignableFrom(t);
        }

        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++)
            {
                SetLayer(t.GetChild(i), layer);
            }
        }

        // Measures the copy in the anchor's space and centres it over the turn point.
        private static bool Measure(GameObject copy)
        {
            bool any = false;
            Bounds bounds = default(Bounds);
            // Bounds come from each mesh's own bounds mapped into anchor space; renderers without
            // a mesh are skipped.
            foreach (URenderer ur in copy.GetComponentsInChildren<URenderer>(true))
            {
                Mesh mesh = MeshOf(ur);
                if (mesh == null)
                {
                    continue;
                }
                Matrix4x4 m = _anchor.worldToLocalMatrix * ur.transform.localToWorldMatrix;
                Bounds b = TransformBounds(mesh.bounds, m);
                if (!any)
                {
                    bounds = b;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(b);
                }
            }
            // No mesh, or a total height under 0.01, is treated as an unusable copy.
            if (!any || bounds.size.y < 0.01f)
            {
                Plugin.Log.LogWarning("[Bob] model copy has no measurable mesh.");
                return false;
            }
            _bobH = bounds.size.y;
            _bobMin = bounds.min.y;
            _bobTop = bounds.max.y;
            _halfW = bounds.extents.x;
            _halfD = bounds.extents.z;

            // Only X and Z are centred; Y stays as measured, with _bobMin marking his feet.
            Vector3 center = new Vector3(bounds.center.x, 0f, bounds.center.z);
            _turn.localPosition = center;
            _still.localPosition = center;
            // Turn moves to the centre and the copy moves back by the same amount, so nothing
            // moves visibly, but the turn now spins him in place around his middle.
            copy.transform.localPosition -= center;
            _framedFor = null;
            return true;
        }

        private static Mesh MeshOf(URenderer ur)
        {
            SkinnedMeshRenderer skinned = ur as SkinnedMeshRenderer;
            if ((object)skinned != null)
            {
                // A skinned renderer holds its mesh itself; a plain mesh renderer takes it from
                // its MeshFilter. Any other renderer gives null.
                return skinned.sharedMesh;
            }
            MeshFilter filter = ur.GetComponent<MeshFilter>();
            return (object)filter != null ? filter.sharedMesh : null;
        }

        // Where the target item is shown: ahead of him, on the ground (Front) or resting on its own radius (Side).
        private static Vector3 TargetSpot(View view)
        {
            // Example: height 2 and half-depth 0.3 give radius 0.4 and a distance ahead of 0.375 +
            // 0.16 + 0.4 = 0.935 along +Z in still's space.
            float r = TargetR * _bobH;
            float ahead = _halfD * WalkD + TargetGap * _bobH + r;
            if (view != View.Front)
            {
                return new Vector3(0f, _bobMin + r, ahead);
            }
            return new Vector3(0f, _bobMin, ahead);
        }

        private static void FrameView(View view)
        {
            _framedFor = view;
            float h = _bobH;
            float pad = Pad * h;
            float carryR = CarryR * h;
            float targetR = TargetR * h;
            // The frame top must clear both the carried item's top edge and the raised hands.
            float carryTop = _bobTop + CarryLift * h + carryR;
            float handsTop = _bobTop + HandsUp * h;
            Vector3 target = TargetSpot(view);

            Vector3 toCam, across;
            float left, right, bottom, top, topEmpty;
            // Front: the camera sits on +Z. The width is symmetric around his centre and wide
            // enough for his walk, the carried item and the target, and the bottom reaches the
            // target's lower edge.
            if (view == View.Front)
            {
                toCam = Vector3.forward;
                across = Vector3.left;
                float half = Mathf.Max(_halfW * WalkW, carryR, targetR) + pad;
                left = -half;
                right = half;
                bottom = target.y - targetR - pad;
                topEmpty = _bobTop + pad;
            }
            else
            {
                // Side: the camera sits on +X. The frame extends behind him by his walk depth or
                // the carried item, and ahead to the target's far edge; the empty-handed top also
                // clears the target.
                toCam = Vector3.right;
                across = Vector3.forward;
                left = -(Mathf.Max(_halfD * WalkD, carryR) + pad);
                right = target.z + targetR + pad;
                bottom = _bobMin - pad;
                topEmpty = Mathf.Max(_bobTop, target.y + targetR) + pad;
            }
            top = Mathf.Max(carryTop, handsTop) + pad;

            _vMin = bottom;
            _vMax = top;
            _vTopEmpty = topEmpty;
            // Example, Front with height 2, top 2 and bottom 0: top = max(3.08, 2.56) + 0.08 =
            // 3.16 and bottom = -0.48, giving an orthographic size of 1.82.
            _aspect = (right - left) / (top - bottom);

            // Set six heights back with a far plane at twelve, so the whole frame sits well inside
            // the clip range.
            float distance = h * 6f;
            Vector3 center = _turn.localPosition + across * ((left + right) * 0.5f) + Vector3.up * ((bottom + top) * 0.5f);
            _cam.transform.localPosition = center + toCam * distance;
            // Looks back along -toCam. In Side, this puts +Z (ahead of him) on the right of the
            // image.
            _cam.transform.localRotation = Quaternion.LookRotation(-toCam, Vector3.up);
            _cam.orthographicSize = (top - bottom) * 0.5f;
            _cam.nearClipPlane = 0.01f;
            _cam.farClipPlane = distance * 2f;
            _cam.aspect = _aspect;

            // The light sits above him, forward and to one side, with its range scaled to his
            // height, so it stays in proportion for any model size.
            _fill.transform.localPosition = _turn.localPosition + new Vector3(1.2f * h, _bobTop + h * 0.8f, 1.4f * h);
            _fill.range = h * 8f;
        }

        // Point-light intensity scaled by the squared distance to his middle, so the setting is independent of
        // the model's size.
        private static float FillIntensity()
        {
            float strength = Mathf.Clamp(_light.Value, 0f, 3f);
            Vector3 middle = _turn.localPosition + Vector3.up * (_bobMin + _bobH * 0.5f);
            float d = (_fill.transform.localPosition - middle).magnitude;
            // Point light falls off with the square of distance, so multiplying by d² gives the
            // same brightness at his middle for any model size. Example: height 2 puts the light
            // about 4.5 away, giving 1 × 20.4 ≈ 20.4.
            return strength * d * d;
        }

        private static void ReadParameters()
        {
            _hasSpeed = _hasHands = false;
            _speedHash = Animator.StringToHash("NormalizedSpeed");
            _handsHash = Animator.StringToHash("HandsUp");
            _params = Array.FindAll(_anim.parameters, p => p.type != AnimatorControllerParameterType.Trigger);
            foreach (AnimatorControllerParameter p in _anim.parameters)
            {
                if (p.nameHash == _speedHash && p.type == AnimatorControllerParameterType.Float)
                {
                    _hasSpeed = true;
                }
                if (p.nameHash == _handsHash && p.type == AnimatorControllerParameterType.Bool)
                {
                    _hasHands = true;
                }
            }
        }

        private static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            // Maps the centre and builds new extents from the absolute matrix terms. The result
            // encloses the rotated box, though it can be larger than a tight fit.
            Vector3 center = m.MultiplyPoint3x4(b.center);
            Vector3 e = b.extents;
            Vector3 extents = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(center, extents * 2f);
        }

        private static void UpdateItems(Bob bob, bool carrying, View view, bool flat)
        {
            ItemLook itemLook = _itemLook.Value;
            // Flat overrides the setting. Outline is used only when its materials exist, and
            // otherwise falls back to the item's real look; Off is handled below by hiding.
            ItemCopy.Look look = flat
                ? ItemCopy.Look.Flat
                : (itemLook == ItemLook.Outline && EnsureMaterials() ? ItemCopy.Look.Outline : ItemCopy.Look.Real);
            Color colour;
            // Read every frame. An unparsable colour leaves the last colour in place, and the
            // alpha is forced to 1.
            if (look == ItemCopy.Look.Outline && ColorUtility.TryParseHtmlString(_outlineColor.Value, out colour))
            {
                _hullMat.SetColor("_Color", new Color(colour.r, colour.g, colour.b, 1f));
            }

            StealableObject carried = null;
            if (carrying)
            {
                // Any exception from reading the carried item counts as carrying nothing.
                try
                {
                    carried = bob.CarriedStealable;
                }
                catch
                {
                    carried = null;
                }
            }
            if (carried != null)
            {
                _lastCarried = carried;
            }

            // The carried copy is built under _turn. An item with no mesh makes For return false,
            // so nothing is shown for it.
            if (itemLook != ItemLook.Off && carried != null && Carried.For(carried, _turn))
            {
                if (!object.ReferenceEquals(carried, _liftItem))
                {
                    _liftItem = carried;
                    // A new carried item starts its lift from the target spot only if it was the
                    // item just shown as target; otherwise it appears overhead at once.
                    _lift = object.ReferenceEquals(carried, _shownTarget) ? 0f : 1f;
                    _liftFrom = TargetSpot(view);
                }
                _lift = Mathf.MoveTowards(_lift, 1f, Time.unscaledDeltaTime / LiftSeconds);
                // An ease-out curve. Example: halfway through (_lift 0.5), t = 1 − 0.25 = 0.75.
                float t = 1f - (1f - _lift) * (1f - _lift);
                Vector3 overHead = new Vector3(0f, _bobTop + CarryLift * _bobH, 0f);
                // _liftFrom is in still's unrotated space, while the carried copy lives under the
                // turned _turn, so it is rotated by −_yaw to start at the same spot on screen.
                Vector3 at = Vector3.Lerp(Quaternion.Euler(0f, -_yaw, 0f) * _liftFrom, overHead, t);
                float radius = Mathf.Lerp(TargetR, CarryR, t) * _bobH;
                // The item's rotation relative to Bob's root, so the copy keeps the orientation it
                // has relative to him.
                Quaternion rot = Quaternion.Inverse(bob.transform.rotation) * carried.transform.rotation;
                Carried.Show(rot, radius, at, look);
            }
            else
            {
                Carried.Hide();
                _liftItem = null;
            }

            StealableObject target = null;
            if (!carrying && itemLook != ItemLook.Off)
            {
                // A target is shown only while he isn't carrying, isn't already carried by him,
                // isn't the item he last carried, and HeadingFor reports him making for it.
                target = BobTarget.Current(bob);
                if (target != null && (target.carriedByBob || object.ReferenceEquals(target, _lastCarried)))
                {
                    target = null;
                }
                if (target != null && !HeadingFor(bob, target))
                {
                    target = null;
                }
            }
            // The target copy goes under _still, so it stays ahead of the camera while he turns.
            if (target != null && Target.For(target, _still))
            {
                Quaternion rot = Quaternion.Inverse(bob.transform.rotation) * target.transform.rotation;
                Target.Show(rot, TargetR * _bobH, TargetSpot(view), look);
                _shownTarget = target;
                return;
            }
            Target.Hide();
            // The shown target is kept while he carries, so the lift check above can still match
            // the item he just picked up.
            if (carried == null)
            {
                _shownTarget = null;
            }
        }

        // True while he is closing in on the target, for a grace time after, and once arrived until he is well away.
        private static bool HeadingFor(Bob bob, StealableObject target)
        {
            // Only horizontal distance counts, so height differences don't read as approaching.
            Vector3 offset = target.transform.position - bob.transform.position;
            offset.y = 0f;
            float dist = offset.magnitude;
            float now = Time.unscaledTime;
            // A new target resets the tracking and counts as not heading on its first frame,
            // because there is no previous distance to compare.
            if (!object.ReferenceEquals(target, _apTarget))
            {
                _apTarget = target;
                _apDist = dist;
                _approach = 0f;
                _headingUntil = 0f;
                _apArrived = false;
                return false;
            }
            float dt = Time.unscaledDeltaTime;
            if (dt > 0.0001f)
            {
                // The closing rate is the drop in distance per second. Jumps faster than 50 per
                // second are treated as teleports and count as 0.
                float rate = (_apDist - dist) / dt;
                if (Mathf.Abs(rate) > 50f)
                {
                    rate = 0f;
                }
                // Exponential smoothing with a quarter-second time constant. At dt 0.016, each
                // frame moves about 6% of the way toward the new rate.
                _approach = Mathf.Lerp(_approach, rate, 1f - Mathf.Exp(-dt * 4f));
            }
            _apDist = dist;
            bool closing = _approach > ApproachSpeed;
            if (closing)
            {
                _headingUntil = now + HeadingGrace;
            }
            // Arrival latches inside ReachShow while he is closing or still in grace. This keeps
            // the target shown while he stands at it.
            if (dist < ReachShow && (closing || now < _headingUntil))
            {
                _apArrived = true;
            }
            if (dist >= 9f)
            {
                _apArrived = false;
            }
            return now < _headingUntil || _apArrived;
        }

        private static Transform MakeGroup(string name, Transform parent, List<(Mesh, Matrix4x4, Material[])> parts, Material mat)
        {
            Transform group = new GameObject(name).transform;
            group.SetParent(parent, false);
            group.gameObject.layer = _layer;
            // Each part becomes one child object, placed with the position, rotation and scale
            // decomposed from its matrix relative to the item's root.
            foreach ((Mesh mesh, Matrix4x4 m, Material[] materials) in parts)
            {
                GameObject go = new GameObject(mesh.name) { layer = _layer };
                go.transform.SetParent(group, false);
                go.transform.localPosition = m.GetColumn(3);
                go.transform.localRotation = m.rotation;
                go.transform.localScale = m.lossyScale;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                // A null material keeps the item's own materials. Otherwise every submesh slot,
                // and at least one, gets the given material.
                if (mat == null)
                {
                    mr.sharedMaterials = materials;
                }
                else
                {
                    Material[] slots = new Material[Mathf.Max(1, mesh.subMeshCount)];
                    for (int i = 0; i < slots.Length; i++)
                    {
                        slots[i] = mat;
                    }
                    mr.sharedMaterials = slots;
                }
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // Shadows and light and reflection probes are off, so the copies are lit only by
                // the booth light and the level lighting mentioned in the setting.
                mr.lightProbeUsage = LightProbeUsage.Off;
                mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
            return group;
        }

        // The item's enabled mesh renderers, without lower LODs and without collision meshes ("UCX_").
        private static List<URenderer> VisibleRenderers(StealableObject item)
        {
            HashSet<URenderer> lod0 = new HashSet<URenderer>();
            HashSet<URenderer> lowerLods = new HashSet<URenderer>();
            // Only active LOD groups are read. Index 0 is the most detailed level; a renderer
            // listed there is kept even if it also appears in a lower level.
            foreach (LODGroup group in item.GetComponentsInChildren<LODGroup>(false))
            {
                LOD[] lods = group.GetLODs();
                for (int i = 0; i < lods.Length; i++)
                {
                    foreach (URenderer ur in lods[i].renderers)
                    {
                        if (ur != null)
                        {
                            (i == 0 ? lod0 : lowerLods).Add(ur);
                        }
                    }
                }
            }
            List<URenderer> result = new List<URenderer>();
            // Inactive objects and disabled renderers are skipped. Only mesh and skinned mesh
            // renderers are kept, and renderers named with the UCX_ prefix are dropped, ignoring
            // case.
            foreach (URenderer ur in item.GetComponentsInChildren<URenderer>(false))
            {
                if (!ur.enabled)
                {
                    continue;
                }
                if (!(ur is MeshRenderer) && !(ur is SkinnedMeshRenderer))
                {
                    continue;
                }
                if (lowerLods.Contains(ur) && !lod0.Contains(ur))
                {
                    continue;
                }
                if (ur.name.StartsWith("UCX_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                result.Add(ur);
            }
            return result;
        }

        private static bool EnsureMaterials()
        {
            // Depth and hull together count as ready; the shader lookup is tried only once, and a
            // missing shader stays missing for the session.
            if (_depthMat != null && _hullMat != null)
            {
                return true;
            }
            if (_materialsTried)
            {
                return false;
            }
            _materialsTried = true;
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                Plugin.Log.LogWarning("[Bob] Hidden/Internal-Colored not found; items are shown as themselves instead of as outlines, and the Flat look shows him in his own colours.");
                return false;
            }

            // Depth only: writes depth, no colour, before the opaque queue.
            _depthMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 1990 };
            _depthMat.SetInt("_SrcBlend", (int)BlendMode.Zero);
            _depthMat.SetInt("_DstBlend", (int)BlendMode.One);
            _depthMat.SetInt("_ZWrite", 1);
            _depthMat.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            _depthMat.SetInt("_Cull", (int)CullMode.Back);
            _depthMat.SetColor("_Color", Color.white);

            // Outline hull: back faces only, in the outline colour, after the opaque queue.
            _hullMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 2010 };
            _hullMat.SetInt("_SrcBlend", (int)BlendMode.One);
            _hullMat.SetInt("_DstBlend", (int)BlendMode.Zero);
            _hullMat.SetInt("_ZWrite", 1);
            _hullMat.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            _hullMat.SetInt("_Cull", (int)CullMode.Front);
            _hullMat.SetColor("_Color", Color.white);

            // Flat grey for the Flat look.
            _flatMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 2000 };
            _flatMat.SetInt("_SrcBlend", (int)BlendMode.One);
            _flatMat.SetInt("_DstBlend", (int)BlendMode.Zero);
            _flatMat.SetInt("_ZWrite", 1);
            _flatMat.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            _flatMat.SetInt("_Cull", (int)CullMode.Back);
            _flatMat.SetColor("_Color", FlatGrey);
            return true;
        }

        // Sizes the HUD image; the strip above his head is revealed only while he carries.
        private static bool Layout(float height, Vector2 anchoredPos, bool flat)
        {
            if (_ui == null && !BuildUi())
            {
                return false;
            }
            // The visible fraction of the texture, measured from the bottom. Example: bottom
            // -0.48, top 3.16 and empty top 2.08 give (2.08 + 0.48) / 3.64 ≈ 0.70 with nothing
            // carried, and 1 at full reveal.
            float span = _vMax - _vMin;
            float frac = Mathf.Clamp01((_vTopEmpty + _reveal * (_vMax - _vTopEmpty) - _vMin) / span);
            // The width always covers the whole frame; only the height and the UV rect shrink,
            // hiding the strip above his head.
            _ui.sizeDelta = new Vector2(height * _aspect, height * frac);
            _ui.anchoredPosition = anchoredPos;
            _img.uvRect = new Rect(0f, 0f, 1f, frac);
            // Rim width is 1.3% of the height, but never under 1.5 UI units.
            LayoutBorder(flat, frac, Mathf.Max(1.5f, height * 0.013f));

            float scale = HudCanvas.Root != null ? HudCanvas.Root.localScale.x : 1f;
            // Texture height is the on-screen height in pixels times Supersample, clamped to
            // 64–1024; EnsureRt recreates the texture only when this changes.
            EnsureRt(Mathf.Clamp(Mathf.RoundToInt(height * scale * Supersample), 64, 1024));
            if (_img.texture != _rt)
            {
                _img.texture = _rt;
            }
            // The panel setting is read every frame, so toggling it needs no rebuild.
            _uiPanel.enabled = _panel.Value;
            if (!_ui.gameObject.activeSelf)
            {
                _ui.gameObject.SetActive(true);
            }
            return true;
        }

        // A dark rim around the flat silhouette: eight black copies of the image, shifted in eight directions.
        private static void LayoutBorder(bool on, float frac, float width)
        {
            for (int i = 0; i < Border.Length; i++)
            {
                RawImage img = Border[i];
                if (img == null)
                {
                    continue;
                }
                if (img.gameObject.activeSelf != on)
                {
                    img.gameObject.SetActive(on);
                }
                if (!on)
                {
                    continue;
                }
                // Directions step by 45°. Setting offsetMin and offsetMax to the same offset
                // shifts the full-size image without resizing it.
                float angle = i * Mathf.PI * 0.25f;
                Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * width;
                RectTransform rt = img.rectTransform;
                rt.offsetMin = offset;
                rt.offsetMax = offset;
                // Each rim copy shows the same slice of the texture as the main image, tinted
                // black. The model's alpha still shapes it, so only a dark edge shows past the
                // silhouette.
                img.uvRect = new Rect(0f, 0f, 1f, frac);
                if (img.texture != _rt)
                {
                    img.texture = _rt;
                }
            }
        }

        private static void EnsureRt(int h)
        {
            // Width follows the frame's aspect, clamped to 16–2048. Example: height 200 at aspect
            // 0.6 gives 120.
            int w = Mathf.Clamp(Mathf.RoundToInt(h * _aspect), 16, 2048);
            if (_rt != null && _rt.height == h && _rt.width == w)
            {
                return;
            }
            // The camera is detached before the old texture is released and destroyed, so it never
            // renders into a released texture.
            _cam.targetTexture = null;
            if (_rt != null)
            {
                _rt.Release();
                UnityEngine.Object.Destroy(_rt);
            }
            // The 24-bit depth buffer is what the outline's depth pass and normal depth testing
            // write into.
            RenderTexture rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
            rt.name = "BridaLin_BobCam";
            rt.antiAliasing = 1;
            rt.useMipMap = false;
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.hideFlags = HideFlags.HideAndDontSave;
            _rt = rt;
            _rt.Create();
            _cam.targetTexture = _rt;
            _cam.aspect = _aspect;
        }

        private static bool BuildUi()
        {
            // Without the HUD canvas, nothing is built and Layout retries on the next frame.
            if (!HudCanvas.Ensure())
            {
                return false;
            }
            GameObject go = new GameObject("BobModel");
            go.transform.SetParent(HudCanvas.Root, false);
            _ui = go.AddComponent<RectTransform>();
            // Anchor and pivot at the top-right corner, so anchoredPos is measured from that
            // corner and the top edge stays fixed as the height changes.
            _ui.anchorMin = _ui.anchorMax = _ui.pivot = new Vector2(1f, 1f);

            _uiPanel = go.AddComponent<Image>();
            _uiPanel.color = new Color(0f, 0f, 0f, 0.45f);
            _uiPanel.raycastTarget = false;

            // The border images are created before View, so as earlier siblings they draw behind
            // the model image.
            for (int i = 0; i < Border.Length; i++)
            {
                GameObject b = new GameObject("Border" + i.ToString());
                b.transform.SetParent(_ui, false);
                RawImage img = b.AddComponent<RawImage>();
                img.raycastTarget = false;
                img.color = Color.black;
                RectTransform rt = img.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                b.SetActive(false);
                Border[i] = img;
            }

            GameObject view = new GameObject("View");
            view.transform.SetParent(_ui, false);
            _img = view.AddComponent<RawImage>();
            _img.raycastTarget = false;
            RectTransform vrt = _img.rectTransform;
            vrt.anchorMin = Vector2.zero;
            vrt.anchorMax = Vector2.one;
            vrt.offsetMin = Vector2.zero;
            vrt.offsetMax = Vector2.zero;
            return true;
        }

        // A copy of an item's meshes in the booth, in each of the looks.
        private sealed class ItemCopy
        {
            /// <summary>
            /// Outline uses the depth and hull groups, Real the item's own materials, and Flat the
            /// grey material.
            /// </summary>
            internal enum Look { Outline, Real, Flat }

            private readonly string _name;
            private StealableObject _src;
            private Transform _depth;
            private Transform _hull;
            private Transform _real;
            private Transform _flat;
            /// <summary>
            /// Centre and bounding radius of the item's meshes in its root's space. Show scales by
            /// the requested radius over _radius, so every item fills the same space whatever its
            /// size.
            /// </summary>
            private Vector3 _center;
            private float _radius;

            internal ItemCopy(string name)
            {
                _name = name;
            }

            internal bool For(StealableObject item, Transform parent)
            {
                // The copy is reused while it is for the same item and its real group still
                // exists; otherwise it is rebuilt.
                if (object.ReferenceEquals(item, _src) && _real != null)
                {
                    return true;
                }
                return Build(item, parent);
            }

            internal void Show(Quaternion rot, float radius, Vector3 at, Look look)
            {
                // Groups made without the shared materials don't exist, so those looks fall back
                // to the real one.
                if (look == Look.Outline && _hull == null)
                {
                    look = Look.Real;
                }
                if (look == Look.Flat && _flat == null)
                {
                    look = Look.Real;
                }
                float scale = radius / _radius;
                switch (look)
                {
                    case Look.Outline:
                        Place(_depth, rot, scale, at);
                        // The hull grows by OutlineWidth times the model height in world radius.
                        // Example: radius 0.48 at height 2 scales it by 1 + 0.07 / 0.48 ≈ 1.15.
                        Place(_hull, rot, scale * (1f + OutlineWidth * _bobH / radius), at);
                        break;
                    case Look.Flat:
                        Place(_flat, rot, scale, at);
                        break;
                    default:
                        Place(_real, rot, scale, at);
                        break;
                }
                SetActive(_depth, look == Look.Outline);
                SetActive(_hull, look == Look.Outline);
                SetActive(_flat, look == Look.Flat);
                SetActive(_real, look == Look.Real);
            }

            internal void Hide()
            {
                SetActive(_depth, false);
                SetActive(_hull, false);
                SetActive(_real, false);
                SetActive(_flat, false);
            }

            internal void Drop()
            {
                // Destroy happens at the end of the frame; the fields are cleared at once, so For
                // treats the copy as gone.
                if (_depth != null)
                {
                    UnityEngine.Object.Destroy(_depth.gameObject);
                }
                if (_hull != null)
                {
                    UnityEngine.Object.Destroy(_hull.gameObject);
                }
                if (_real != null)
                {
                    UnityEngine.Object.Destroy(_real.gameObject);
                }
                if (_flat != null)
                {
                    UnityEngine.Object.Destroy(_flat.gameObject);
                }
                _depth = _hull = _real = _flat = null;
                _src = null;
            }

            private bool Build(StealableObject item, Transform parent)
            {
                Drop();
                _src = item;
                List<(Mesh, Matrix4x4, Material[])> parts = new List<(Mesh, Matrix4x4, Material[])>();
                bool any = false;
                Bounds bounds = default(Bounds);
                Transform root = item.transform;
                foreach (URenderer ur in VisibleRenderers(item))
                {
                    Mesh mesh = MeshOf(ur);
                    if (mesh == null)
                    {
                        continue;
                    }
                    // Each mesh's matrix relative to the item's root, which MakeGroup reproduces
                    // under the booth parent.
                    Matrix4x4 m = root.worldToLocalMatrix * ur.transform.localToWorldMatrix;
                    parts.Add((mesh, m, ur.sharedMaterials));
                    Bounds b = TransformBounds(mesh.bounds, m);
                    if (!any)
                    {
                        bounds = b;
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(b);
                    }
                }
                // An item with no mesh, or with near-zero bounds, gets no copy; that would also
                // make the scale in Show divide by near zero.
                if (parts.Count == 0 || bounds.extents.magnitude < 0.0001f)
                {
                    Plugin.Log.LogInfo("[Bob] '" + item.name + "' has no mesh to show.");
                    return false;
                }
                _center = bounds.center;
                _radius = bounds.extents.magnitude;
                _real = MakeGroup(_name + "Real", parent, parts, null);
                // The real group is always built; the other three only when the shared materials
                // exist.
                if (EnsureMaterials())
                {
                    _depth = MakeGroup(_name + "Depth", parent, parts, _depthMat);
                    _hull = MakeGroup(_name + "Hull", parent, parts, _hullMat);
                    _flat = MakeGroup(_name + "Flat", parent, parts, _flatMat);
                }
                // All groups start hidden until Show picks one.
                Hide();
                return true;
            }

            private void Place(Transform t, Quaternion rot, float scale, Vector3 at)
            {
                t.localRotation = rot;
                t.localScale = Vector3.one * scale;
                // Offsets the group so the scaled, rotated bounds centre lands exactly at the
                // requested spot.
                t.localPosition = at - rot * (_center * scale);
            }

            private static void SetActive(Transform t, bool on)
            {
                if (t != null && t.gameObject.activeSelf != on)
                {
                    t.gameObject.SetActive(on);
                }
            }
        }
    }
}
