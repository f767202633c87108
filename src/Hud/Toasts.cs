using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace BridaLin.Hud
{
    /// <summary>
    /// The shared message stack at the bottom of the screen. Every feature's on-screen message goes
    /// through Push, so size, duration and how many are visible at once are set in one place, the
    /// Hud section. The newest message sits at the bottom and older ones move up.
    /// </summary>
    internal static class Toasts
    {
        // The last half second of a message's hold is its fade.
        private const float FadeSeconds = 0.5f;
        // Each line is 1.35 times its font size tall, so stacked lines never touch.
        private const float LineSpacing = 1.35f;
        private const float Width = 1600f;

        private static ConfigEntry<float> _fontSize;
        private static ConfigEntry<float> _holdSeconds;
        private static ConfigEntry<int> _maxVisible;
        private static ConfigEntry<float> _bottomOffset;

        internal static ConfigEntry<float> FontSizeEntry => _fontSize;
        internal static ConfigEntry<float> BottomOffsetEntry => _bottomOffset;

        // Oldest first, newest last.
        private static readonly List<Toast> Shown = new List<Toast>();

        internal static void Bind(ConfigFile cfg)
        {
            _fontSize = cfg.Bind("Hud", "MessageFontSize", 24f,
                "Size of the messages at the bottom of the screen (task progress, resources, players leaving). Clamped to 10–90. Also on the F1 panel.");
            _holdSeconds = cfg.Bind("Hud", "MessageSeconds", 4f,
                "How long each message stays on screen, in seconds, fading out at the end. Clamped to 1–30.");
            _maxVisible = cfg.Bind("Hud", "MessageCount", 5,
                "How many messages are visible at once. A new message past this count removes the oldest. Clamped to 1–10.");
            _bottomOffset = cfg.Bind("Hud", "MessageHeight", 120f,
                "How far above the bottom of the screen the messages start, in 1920x1080 units. Clamped to 0–800. Also on the F1 panel.");
        }

        // Before Bind the defaults apply, so a message pushed early still shows.
        internal static float HoldSeconds()
        {
            return _holdSeconds != null ? Mathf.Clamp(_holdSeconds.Value, 1f, 30f) : 4f;
        }

        internal static float FontSize()
        {
            return _fontSize != null ? Mathf.Clamp(_fontSize.Value, 10f, 90f) : 24f;
        }

        private static int MaxVisible()
        {
            return _maxVisible != null ? Mathf.Clamp(_maxVisible.Value, 1, 10) : 5;
        }

        private static float BottomOffset()
        {
            return _bottomOffset != null ? Mathf.Clamp(_bottomOffset.Value, 0f, 800f) : 120f;
        }

        internal static void Push(string text, Color color)
        {
            Push(text, color, HoldSeconds(), FontSize());
        }

        internal static void Push(string text, Color color, float holdSeconds, float fontSize)
        {
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                HudLabel label = HudCanvas.CreateLabel("BridaLinToast", TextAlignmentOptions.Bottom);
                // No canvas could be built: the message is dropped rather than thrown.
                if (label == null) return;
                label.Text = text;
                label.SetFontSize(fontSize);
                label.SetColor(color);
                Shown.Add(new Toast { Label = label, Color = color, Size = fontSize, Until = Time.unscaledTime + holdSeconds });
                // Past the visible count the oldest go at once, not after their hold.
                while (Shown.Count > MaxVisible()) Remove(0);
                Layout();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Toasts] push failed: " + e.Message);
            }
        }

        /// <summary>Called every frame: fades messages at the end of their hold and removes them.</summary>
        internal static void Update()
        {
            if (Shown.Count == 0) return;
            try
            {
                // Unscaled time, so a paused game still clears its messages.
                float now = Time.unscaledTime;
                bool removed = false;
                for (int i = Shown.Count - 1; i >= 0; i--)
                {
                    Toast t = Shown[i];
                    float left = t.Until - now;
                    // A label destroyed from outside, with the canvas, is dropped from the stack.
                    if (t.Label.Rect == null || left <= 0f)
                    {
                        Remove(i);
                        removed = true;
                        continue;
                    }
                    // Alpha runs from 1 down to 0 over the last FadeSeconds; e.g. 0.25 s left gives 0.5.
                    float alpha = Mathf.Clamp01(left / FadeSeconds);
                    t.Label.SetColor(new Color(t.Color.r, t.Color.g, t.Color.b, t.Color.a * alpha));
                }
                // The stack closes up over the gaps.
                if (removed) Layout();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Toasts] update failed: " + e.Message);
            }
        }

        private static void Remove(int index)
        {
            HudLabel label = Shown[index].Label;
            Shown.RemoveAt(index);
            if (label.Rect != null) Object.Destroy(label.Rect.gameObject);
        }

        // Centred at the bottom, newest lowest; each line is as tall as its own font needs.
        private static void Layout()
        {
            float y = BottomOffset();
            for (int i = Shown.Count - 1; i >= 0; i--)
            {
                Toast t = Shown[i];
                float h = t.Size * LineSpacing;
                RectTransform r = t.Label.Rect;
                r.anchorMin = new Vector2(0.5f, 0f);
                r.anchorMax = new Vector2(0.5f, 0f);
                r.pivot = new Vector2(0.5f, 0f);
                r.sizeDelta = new Vector2(Width, h);
                r.anchoredPosition = new Vector2(0f, y);
                y += h;
            }
        }

        private sealed class Toast
        {
            public HudLabel Label;
            public Color Color;
            public float Size;
            public float Until;
        }
    }
}
