using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace BridaLin.Features;

/// <summary>
/// A figure of Bob shown in the corner, under the round timer.
/// It walks only while Bob moves.
/// </summary>
internal static class BobIndicator
{
    internal static ConfigEntry<Style> StyleEntry => _style;

    // Model = his real 3D model in its own colours, walking with his own animations (BobModelView).
    // Flat = the same animated model as a flat grey body. Stick = the red/green cartoon figure.
    internal enum Style
    {
        Off = 0, Model = 1, Flat = 2, Stick = 3,
    }

    private static ConfigEntry<Style> _style;
    private static bool On => _style != null && _style.Value != Style.Off;

    private static ConfigEntry<float> _height;

    internal static ConfigEntry<float> HeightEntry => _height;

    // How many stolen items are still waiting for Bob — shown under the indicator.
    internal static ConfigEntry<bool> QueueEntry => _queue;

    private static ConfigEntry<bool> _queue;
    private static HudLabel _queueLabel;
    private const float QueueFontSize = 26f;
    private static ConfigEntry<float> _fps;

    private static Bob _bob;
    private static bool _announced;

    internal static void Bind(ConfigFile cfg)
    {
        _style = cfg.Bind("Hud", "BobStyle", Style.Model, "How to show Bob, the statue that hauls stolen goods " +
            "out of the yards, under the round timer in the top-right corner. Model: his real 3D model in its " +
            "own colours, with the game's own walk and carry animations. Flat: the same animated model as a flat " +
            "grey body with a black border. Stick: the old red/green crosswalk figure. Off: nothing. Also on the F1 " +
            "panel. (Replaces the old BobIndicator and BobShowModel settings.)");
        _height = cfg.Bind("Hud", "BobIndicatorHeight", 130f, "Height of that figure, in 1920x1080 units — it " +
            "scales with the window, so this is not a raw pixel size. Width follows at half the height. " +
            "Clamped to 40–400.");
        _fps = cfg.Bind("Hud", "BobWalkFps", 8f, "How fast the walking animation plays, in frames per " +
            "second. Clamped to 1–30.");
        _queue = cfg.Bind("Hud", "BobQueueCount", true, "Show how many stolen items are still waiting for Bob, " +
            "under his picture — not counting the one he's heading for or carrying. Counted on the host; a " +
            "client sees it only when the host also runs the mod. Also on the F1 panel.");
        BobModelView.Bind(cfg);
        BobTarget.Init();
        BobPickupFix.Bind(cfg);
        BobUnstick.Bind(cfg);
        // Masks are built only when a style is on at startup. Otherwise Update builds them lazily
        // the first time the stick figure is needed.
        if (On) BuildMasks();
    }

    /// <summary>
    /// Find Bob. Outside a round, or between levels, he is forgotten, so the next round
    /// has to find him afresh.
    /// </summary>
    internal static void Tick()
    {
        if (!On)
        {
            // Off entirely: forget him, so a later re-enable has to find him afresh.
            _bob = null;
            return;
        }

        if (!RoundTimer.IsInRound() || RoundTimer.BetweenLevels())
        {
            _bob = null;
            _announced = false;
            ResetMotion();
            return;
        }
        // Once found, Bob is kept and no search runs each tick. FindFirstObjectByType is only
        // repeated after something has cleared _bob.
        if (_bob != null) return;

        try
        {
            _bob = UnityEngine.Object.FindFirstObjectByType<Bob>();
            // _announced is reset only when the round ends, so the log line appears once per round
            // even if Bob is looked up again.
            if (_bob != null && !_announced)
            {
                _announced = true;
                Plugin.Log.LogInfo($"[Bob] found '{_bob.name}' — indicator active.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Bob] lookup failed: {e.Message}");
        }
    }

    /// <summary>
    /// Positions and draws the indicator, every frame.
    /// </summary>
    internal static void Update()
    {
        if (_style == null) return;     // Bind has not run yet.

        if (!On || _bob == null || RoundTimer.BetweenLevels())
        {
            if (_image != null && _image.gameObject.activeSelf) _image.gameObject.SetActive(false);
            BobModelView.Hide();                // vanishes together, never leaving the statue behind
            if (_queueLabel != null) _queueLabel.SetActive(false);
            // This must come after the hide calls and on every hidden frame. Otherwise a stale
            // _lastPos would produce one huge measured step when Bob reappears.
            ResetMotion();      // an Update can run a frame after Tick() has nulled _bob — don't step on the reset
            return;
        }

        // A different Bob instance, for example after a respawn, must not inherit the previous
        // position, or the first delta would be measured across two objects.
        if (!ReferenceEquals(_bob, _lastBob)) { _lastBob = _bob; ResetMotion(); }

        // Read from both the live object and its animator, and any of them counts.
        bool carrying;
        // The catch leaves _havePos false, so the next successful frame starts speed measurement
        // from scratch rather than from a position of a destroyed object.
        try { carrying = _bob.IsSpawned && _bob.CarriedStealable != null; }
        catch { _havePos = false; return; }      // a freed native object throws on every accessor

        // The cheap test failed _from a live object_ — fall through to the animator rather than
        // reporting "not carrying".
        try
        {
            if (!carrying) carrying = ReadHandsUp(_bob);
            UpdateSpeed(_bob);
            bool moving = _speed > MovingThreshold;      // drives the walk frames, below
            // "Walking OR carrying" is what the colour keys off.
            bool hasBox = moving || carrying;

            float height = Mathf.Clamp(_height.Value, 40f, 400f);
            // Right-anchored, so x is negative: the indicator sits StackMargin in from the right
            // edge and 12 units below the bottom of the timer stack.
            Vector2 anchored = new Vector2(-TimerHud.StackMargin(), -(TimerHud.StackBottom() + 12f));
            // The model view is anchored at its top edge, 2 units under the stack, while the stick
            // figure uses `anchored` above.
            Vector2 top = new Vector2(anchored.x, -(TimerHud.StackBottom() + 2f));

            // The model's own walk/carry animations (BobModelView). Styles: Model uses the real look, Flat
            // the same animation as a flat grey body. A failure falls through to the stick figure.
            var styleNow = _style.Value;
            if (styleNow == Style.Stick) BobModelView.Hide();
            else if (BobModelView.Drive(_bob, _worldSpeed, carrying, height, top, styleNow == Style.Flat))
            {
                if (_image != null && _image.gameObject.activeSelf) _image.gameObject.SetActive(false);
                // The queue goes under the model's own shown size, not the configured height,
                // since the model view may size itself differently.
                DrawQueue(top.x, BobModelView.ShownWidth, -top.y + BobModelView.ShownHeight);
                return;
            }

            if (!_masksBuilt) BuildMasks();
            if (_image == null && !BuildImage()) return;

            // With a 72x128 mask, a 130-unit height gives a width of about 73.1, matching the
            // mask's 9:16 proportion.
            float width = height * MaskW / MaskH;
            var rt = _image.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = anchored;

            int row = carrying ? 1 : 0;
            if (moving)
            {
                // Walks only while Bob moves — the same test the colour keys off, so the colour and
                // his feet never disagree. The pace follows his smoothed gait speed.
                float rate = Mathf.Clamp(_fps.Value, 1f, 30f) * _speed;
                _walkPhase += Time.unscaledDeltaTime * rate;
                // Wraps the phase back into 0..WalkFrames even after a long frame gap, where one
                // subtraction would not be enough. Example: a phase of 13.2 with 6 frames takes
                // off 12 and lands on 1.2.
                if (_walkPhase >= WalkFrames) _walkPhase -= WalkFrames * Mathf.Floor(_walkPhase / WalkFrames);
                // The clamp keeps a float rounding at the wrap from indexing one frame past the
                // end of the walk row.
                int frame = Mathf.Clamp((int)_walkPhase, 0, WalkFrames - 1);
                _image.texture = Walk[row][frame];
            }
            else
            {
                _walkPhase = 0f;
                _image.texture = Standing[row];
            }
            // Walking OR carrying colours it the same way — walking with the box must not go red.
            _image.color = hasBox ? Busy : Waiting;
            if (!_image.gameObject.activeSelf) _image.gameObject.SetActive(true);
            DrawQueue(anchored.x, width, -anchored.y + height);
        }
        catch (Exception e)
        {
            // A failure here has to be visible in the log — it only showed up as a blank corner.
            // The indicator then turns itself off.
            Plugin.Log.LogWarning($"[Bob] draw failed: {e.Message}");
            // Switching the style to Off is written back to the config entry, so the indicator
            // stays off until a user turns it on again. This means it does not keep throwing every
            // frame.
            _style.Value = Style.Off;
        }
    }

    /// <summary>
    /// Number of stolen items still waiting for Bob, drawn centred under the indicator.
    /// Only the waiting ones — the one Bob is heading for or carrying is not counted.
    /// </summary>
    private static void DrawQueue(float right, float width, float bottom)
    {
        // -1 stands for "don't show". QueueCount may also return a negative value, and that hides
        // the label the same way.
        int n = _queue.Value ? BobTarget.QueueCount(_bob) : -1;
        if (n < 0)
        {
            if (_queueLabel != null) _queueLabel.SetActive(false);
            return;
        }
        if (_queueLabel == null)
        {
            _queueLabel = HudCanvas.CreateLabel("BobQueue", TMPro.TextAlignmentOptions.Top);
            if (_queueLabel == null) return;
        }
        // The font scales with the indicator height relative to the default of 130, limited to
        // 0.6–2. Example: a height of 260 gives a scale of 2, so a 52-point font.
        float size = Mathf.Clamp(_height.Value, 40f, 400f) / 130f;
        float font = QueueFontSize * Mathf.Clamp(size, 0.6f, 2f);
        // Room for three digits, even under a narrow indicator.
        float w = Mathf.Max(width, font * 6f);

        var rt = _queueLabel.Rect;
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.sizeDelta = new Vector2(w, font * 1.3f);
        // Centred on the indicator, but never past the canvas's right edge.
        float x = Mathf.Min(right - width / 2, -w / 2);
        rt.anchoredPosition = new Vector2(x, -(bottom + 4f));
        _queueLabel.SetFontSize(font);
        _queueLabel.Text = "Queue: " + n;
        _queueLabel.SetColor(Color.white);
        _queueLabel.SetActive(true);
    }

    // ---------------------------------------------------------------- drawing ---

    // Waiting = red, standing empty-handed; Busy = green, walking or carrying.
    private static readonly Color Waiting = new Color(0.92f, 0.2f, 0.18f);
    private static readonly Color Busy = new Color(0.22f, 0.88f, 0.28f);


    private static Bob _lastBob;

    // ---------------------------------------------------------------- animator ---

    private static bool ReadHandsUp(Bob bob)
    {
        try
        {
            var animator = bob.animator;
            return animator != null && animator.GetBool("HandsUp");
        }
        catch
        {
            return false;
        }
    }

    private static void ResetMotion()
    {
        _havePos = false;
        _speed = 0f;
        _worldSpeed = 0f;
        _walkPhase = 0f;
    }

    // Gait from the animator's NormalizedSpeed when it reports one, otherwise from how far the
    // transform moved since the last frame. A measured gait past MaxPlausibleSpeed is a teleport
    // and counts as standing still.
    private static void UpdateSpeed(Bob bob)
    {
        float measured = 0f;
        Vector3 pos = bob.transform.position;
        float dt = Time.unscaledDeltaTime;
        if (_havePos && dt > 0.0001f)
        {
            Vector3 delta = pos - _lastPos;
            delta.y = 0f;
            // Horizontal distance per second divided by ReferenceSpeed gives a gait where 1 means
            // 4 units per second. Vertical movement was zeroed above, so slopes and steps do not
            // count as walking.
            float gait = delta.magnitude / dt / ReferenceSpeed;
            // Anything past 8 (32 units per second) is taken as a jump in position rather than a
            // walk, so it reads as standing still instead of briefly spiking the gait.
            measured = gait > MaxPlausibleSpeed ? 0f : gait;
        }
        _lastPos = pos;
        _havePos = true;

        float fromAnimator = 0f;
        try
        {
            var animator = bob.animator;
            if (animator != null) fromAnimator = animator.GetFloat("NormalizedSpeed");
        }
        catch
        {
            // no animator reading — the measured speed stands in
        }

        // A near-zero animator value is treated as "no reading", and the measured movement takes
        // over. A real animator speed of 0.01 or below is therefore indistinguishable from
        // missing.
        bool useAnimator = fromAnimator > 0.01f;
        float target = useAnimator ? fromAnimator : measured;
        if (target > MovingThreshold)
        {
            if (useAnimator && !_loggedAnimator)
            {
                _loggedAnimator = true;
                Plugin.Log.LogInfo("[Bob] walk speed from the animator's NormalizedSpeed.");
            }
            else if (!useAnimator && !_loggedMeasured)
            {
                _loggedMeasured = true;
                Plugin.Log.LogInfo("[Bob] walk speed from measured transform movement (the animator reported " +
                    "nothing — normal while Bob is paused between path segments, and permanent on a client, " +
                    "whose A* agent never gets canMove).");
            }
        }
        target = Mathf.Clamp01(target);
        // Frame-rate independent smoothing: the blend depends on dt, not on the frame count. At 60
        // fps, dt is about 0.0167 and the blend is about 0.125, so a sudden change of speed is
        // roughly 63% absorbed after an eighth of a second.
        float blend = 1f - Mathf.Exp(-dt * 8f);
        _speed = Mathf.Lerp(_speed, target, blend);
        // The world speed uses the measured value even when the animator supplies the gait,
        // because the model view needs real ground speed. It is unclamped, unlike _speed.
        _worldSpeed = Mathf.Lerp(_worldSpeed, measured * ReferenceSpeed, blend);
    }

    private struct Pose
    {
        public float HeadX, HeadY, HeadR;      // canvas units, y down from the top
        public float[] Ax, Ay, Bx, By, R;      // capsules: end A, end B, radius
        public float[] Ex, Ey, Erx, Ery;       // ellipses

        public bool Contains(float px, float py)
        {
            float dx = px - HeadX, dy = py - HeadY;
            if (dx * dx + dy * dy <= HeadR * HeadR) return true;
            for (int i = 0; i < Ex.Length; i++)
            {
                // Point-in-ellipse test in normalised units. Radii must be non-zero.
                float nx = (px - Ex[i]) / Erx[i], ny = (py - Ey[i]) / Ery[i];
                if (nx * nx + ny * ny <= 1f) return true;
            }
            for (int i = 0; i < R.Length; i++)
                if (DistToSegment(px, py, Ax[i], Ay[i], Bx[i], By[i]) <= R[i]) return true;
            return false;
        }
    }

    // Two rows — two poses — one "arms down", one "arms up"
    private static readonly Texture2D[] Standing = new Texture2D[2];        // standing pose, per row
    private static readonly Texture2D[][] Walk = new Texture2D[2][];

    private static RawImage _image;
    private static bool _masksBuilt;


    private static Vector3 _lastPos;
    private static bool _havePos;
    private static float _speed;             // 0..1 gait, drives the walk frames
    private static float _worldSpeed;        // measured ground speed in units per second, for the model view
    private static float _walkPhase;

    // Measured speed is divided by this to get a gait.
    private const float ReferenceSpeed = 4f;
    private const float MovingThreshold = 0.05f;   // below this Bob counts as standing still
    private const float MaxPlausibleSpeed = 8f;

    private static bool _loggedAnimator, _loggedMeasured;    // logged once each

    // Rendered once, never per frame. 72x128 is a 9:16 proportion.
    private const int MaskW = 72, MaskH = 128;
    private const int WalkFrames = 6;

    private static bool BuildImage()
    {
        if (!HudCanvas.Ensure()) return false;
        var go = new GameObject("BobIndicator");
        go.transform.SetParent(HudCanvas.Root, false);
        _image = go.AddComponent<RawImage>();
        _image.texture = Standing[0];
        _image.raycastTarget = false;
        return true;
    }

    // A standing pose and the walk frames, each arms-down and arms-up.
    private static void BuildMasks()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        for (int row = 0; row < 2; row++)
        {
            bool handsUp = row == 1;
            // A phase of -1 selects the standing pose in Build.
            Standing[row] = Render(-1f, handsUp);
            Walk[row] = new Texture2D[WalkFrames];
            for (int f = 0; f < WalkFrames; f++)
                Walk[row][f] = Render((f + 0.5f) / WalkFrames, handsUp);
        }
        _masksBuilt = true;
        sw.Stop();
        // 2 standing plus 2×6 walking textures gives 14.
        Plugin.Log.LogInfo($"[Bob] generated {2 + 2 * WalkFrames} poses " +
            $"({MaskW}x{MaskH} Bob-shaped, arms-down and arms-up) in {sw.ElapsedMilliseconds}ms.");
    }

    // 2x2 supersampled into the alpha of a white texture, so the colour comes from the image's tint.
    private static Texture2D Render(float phase, bool handsUp)
    {
        // HideAndDontSave keeps the textures across scene loads. They are built once and reused
        // for the whole session.
        var tex = new Texture2D(MaskW, MaskH, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        var pose = Build(phase, handsUp);
        var px = new Color32[MaskW * MaskH];
        for (int y = 0; y < MaskH; y++)
            for (int x = 0; x < MaskW; x++)
            {
                int hits = 0;
                for (int sy = 0; sy < 2; sy++)
                    for (int sx = 0; sx < 2; sx++)
                        if (pose.Contains(x + (sx + 0.5f) / 2f, MaskH - (y + (sy + 0.5f) / 2f))) hits++;
                // Alpha is the coverage.
                px[y * MaskW + x] = new Color32(255, 255, 255, (byte)(255 * hits / 4));
            }
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return tex;
    }

    // Geometry only: a head circle, neck and body capsules, one ellipse on the body, and
    // two-segment capsule legs and arms.
    private static Pose Build(float phase, bool handsUp)
    {
        // All body proportions are fractions of this height. The figure's top sits at 127.36 −
        // 110.08 = 17.28, inside the 128-high mask.
        float figureH = 110.08f;
        float top = 127.36f - figureH;

        float cx = 31.68f;
        float headX = cx + 0.015f * figureH, headY = top + 0.09f * figureH, headR = 0.09f * figureH;
        // The arms start at the shoulders and both legs at the hips.
        var shoulders = new Vector2(cx, top + 0.265f * figureH);
        var hips = new Vector2(cx, top + 0.705f * figureH);
        float upper = 0.17f * figureH, lower = 0.165f * figureH;     // arm segment lengths
        float leg = 0.145f * figureH, foot = 0.14f * figureH;
        float tArm = 0.042f * figureH, tLeg = 0.062f * figureH;

        // Phase < 0 is the standing pose; phase 0..1 is one full cycle of the eased gait.
        float legL, legR, footL, footR, upAngL, upAngR, botAngL, botAngR;
        if (phase < 0)
        {
            legL = 0.10f; legR = -0.10f; footL = 0.0f; footR = 0.0f;
            upAngL = 0.62f; upAngR = -0.3f;
            botAngL = 0.15f; botAngR = 0.10f;
        }
        else
        {
            float swing = Swing(Mathf.Sin(phase * Mathf.PI * 2f));
            legL = 0.85f * swing; legR = -0.85f * swing;
            // Each foot bends back only while its leg swings back.
            footL = 0.80f * Mathf.Max(0f, -legL); footR = 0.80f * Mathf.Max(0f, -legR);
            upAngL = 0.15f - 1.55f * swing; upAngR = 0.15f + 1.55f * swing;
            botAngL = botAngR = 0.4f;
        }
        if (handsUp)
        {
            // Arms raised, slightly unequal.
            upAngR = 2.45f; upAngL = 2.75f;
            botAngR = 0.55f; botAngL = 0.3f;
        }

        var capsules = new List<Vector2>();
        var tips = new List<Vector2>();
        var radii = new List<float>();
        void Cap(Vector2 a, Vector2 b, float r) { capsules.Add(a); tips.Add(b); radii.Add(r); }

        // Neck and body.
        Cap(new Vector2(headX - 0.01f * figureH, headY), new Vector2(cx, top + 0.24f * figureH), 0.070f * figureH);
        Cap(new Vector2(cx - 0.01f * figureH, top + 0.27f * figureH), new Vector2(cx, top + 0.64f * figureH), 0.105f * figureH);

        foreach (var (legAng, footAng) in new[] { (legL, footL), (legR, footR) })
        {
            var knee = hips + Dir(legAng) * leg;
            Cap(hips, knee, tLeg);
            Cap(knee, knee + Dir(legAng + footAng) * foot, tLeg);
        }
        foreach (var (upAng, botAng) in new[] { (upAngL, botAngL), (upAngR, botAngR) })
        {
            var elbow = shoulders + Dir(upAng) * upper;
            Cap(shoulders, elbow, tArm);
            Cap(elbow, elbow + Dir(upAng + botAng) * lower, tArm);
        }

        var pose = new Pose
        {
            HeadX = headX, HeadY = headY, HeadR = headR,
            Ax = new float[capsules.Count], Ay = new float[capsules.Count],
            Bx = new float[capsules.Count], By = new float[capsules.Count],
            R = radii.ToArray(),
            Ex = new float[] { cx + 0.055f * figureH }, Ey = new float[] { top + 0.52f * figureH },
            Erx = new float[] { 0.125f * figureH }, Ery = new float[] { 0.155f * figureH },
        };
        for (int i = 0; i < capsules.Count; i++)
        {
            pose.Ax[i] = capsules[i].x; pose.Ay[i] = capsules[i].y;
            pose.Bx[i] = tips[i].x;    pose.By[i] = tips[i].y;
        }
        return pose;
    }

    // Eased swing: never below 0.18 away from the middle, peaking at 0.56.
    private static float Swing(float sine) => (sine < 0 ? -1f : 1f) * (0.18f + 0.38f * Mathf.Abs(sine));

    /// <summary>
    /// Angle 0 points straight down, in y-down canvas coordinates, and positive angles swing
    /// towards +x.
    /// </summary>
    private static Vector2 Dir(float angle) => new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));

    private static float DistToSegment(float px, float py, float ax, float ay, float bx, float by)
    {
        float dx = bx - ax, dy = by - ay;
        float len2 = dx * dx + dy * dy;
        // A zero-length segment falls back to its start point, so it acts as a circle and avoids
        // dividing by zero.
        float t = len2 <= 1e-6f ? 0f : Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / len2);
        float ex = ax + t * dx - px, ey = ay + t * dy - py;
        return Mathf.Sqrt(ex * ex + ey * ey);
    }
}
