using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BridaLin
{
    /// <summary>
    /// The single shared overlay canvas every screen-anchored mod element draws on — toasts, the timer,
    /// the task/resource notifications.
    ///
    /// Built in code rather than loaded from a sprite/asset bundle: a TextMeshPro text element needs a
    /// formatted TMP_FontAsset, and a raw .ttf cannot be turned into that without the in-editor TMP font
    /// asset generator. Borrowing the game's own HUD font avoids shipping any font at all and keeps the
    /// mod's text visually consistent with the game's.
    /// </summary>
    internal static class HudCanvas
    {
        internal static RectTransform Root { get; private set; }

        /// <summary>The font + material borrowed from the game, reused by every label.</summary>
        internal static TMP_FontAsset Font => _font;

        private static GameObject _root;
        private static TMP_FontAsset _font;
        private static Material _fontMaterial;
        private static bool _fontLogged;

        internal const float RefWidth = 1920f, RefHeight = 1080f;

        /// <summary>
        /// Creates the canvas on first use. Safe to call from any feature's own Update(); it no-ops once
        /// the root exists. Returns false only if canvas creation itself failed — callers should skip
        /// their own setup in that case instead of throwing.
        /// </summary>
        internal static bool Ensure()
        {
            // Both fields are checked, so a root destroyed from outside (a Unity null) fails the
            // test and the canvas is rebuilt rather than reported as present.
            if (_root != null && Root != null) return true;
            try
            {
                // The font is borrowed before any label exists, so every text element made
                // afterwards picks it up in NewText; a null font leaves TMP's default in place.
                BorrowFont();

                _root = new GameObject("BridaLinHud");
                Object.DontDestroyOnLoad(_root);

                // No GraphicRaycaster, no EventSystem: this canvas never takes input, so it must not put
                // anything in the way of the game's own UI.
                Canvas c = _root.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                // Overlay canvases draw in sortingOrder order, so 30000 keeps this one above any
                // game canvas with a lower order.
                c.sortingOrder = 30000; // above the game's own UI

                CanvasScaler s = _root.AddComponent<CanvasScaler>();
                s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                s.referenceResolution = new Vector2(RefWidth, RefHeight);
                s.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                // 0.5 blends width and height scaling; at 3840x1080 the scale is the geometric
                // mean of 2 and 1, about 1.41, so text neither balloons nor shrinks on odd aspect
                // ratios.
                s.matchWidthOrHeight = 0.5f;

                Root = _root.GetComponent<RectTransform>();
                Plugin.Log.LogInfo("[Hud] canvas created (font " + (_font != null ? _font.name : "TMP default") + ").");
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("[Hud] canvas creation failed — no mod text will appear: " + e);
                // Tears down a half-built root so the next Ensure starts from nothing instead of
                // returning true on a canvas with no scaler.
                if (_root != null) Object.Destroy(_root);
                _root = null;
                Root = null;
                return false;
            }
        }

        /// <summary>Finds any TMP label already in the game and borrows its font.</summary>
        private static void BorrowFont()
        {
            // Only the first success is kept; a failed search leaves _font null, so each later
            // Ensure that rebuilds the canvas searches again.
            if (_font != null) return;
            try
            {
                // FindObjectsOfTypeAll also returns inactive and unloaded-scene objects, so a font
                // can be found even when no game HUD is currently shown.
                foreach (TextMeshProUGUI t in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
                {
                    if (t == null || t.font == null) continue;
                    _font = t.font;
                    _fontMaterial = t.fontSharedMaterial;
                    if (!_fontLogged)
                    {
                        _fontLogged = true;
                        Plugin.Log.LogInfo("[Hud] borrowed font '" + _font.name + "' from '" + t.name + "'.");
                    }
                    return;
                }
                Plugin.Log.LogWarning("[Hud] no TMP label found to borrow a font from; falling back to the TMP default. If mod text is invisible, this is why.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Hud] font search failed: " + e.Message);
            }
        }

        /// <summary>
        /// Creates a shadowed text label anchored to a point on the root. Each feature owns its own
        /// label so positions, colours and sizes never interact.
        /// </summary>
        internal static HudLabel CreateLabel(string name, TextAlignmentOptions alignment)
        {
            if (!Ensure()) return null;
            GameObject go = new GameObject(name);
            go.transform.SetParent(Root, false);
            RectTransform rect = go.AddComponent<RectTransform>();

            // A dark offset copy behind the text keeps it readable over the game's bright map tiles.
            TextMeshProUGUI shadow = NewText(go.transform, "Shadow", alignment);
            // Created after the shadow so it is the later sibling and renders on top of it.
            TextMeshProUGUI text = NewText(go.transform, "Text", alignment);
            // The label offsets the shadow for the text's starting size, and SetFontSize again for
            // each new size.
            shadow.color = new Color(0f, 0f, 0f, 0.75f);

            return new HudLabel(rect, text, shadow);
        }

        /// <summary>
        /// A plain text element with no shadow, sized by the caller rather than through a HudLabel.
        /// </summary>
        internal static TextMeshProUGUI MakeText(Transform parent, string name, float size, TextAlignmentOptions alignment)
        {
            // Null when the canvas could not be built; callers must check before using the result.
            if (!Ensure()) return null;
            TextMeshProUGUI t = NewText(parent, name, alignment);
            t.fontSize = size;
            return t;
        }

        private static TextMeshProUGUI NewText(Transform parent, string name, TextAlignmentOptions alignment)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            // Share the game's generated atlas asset — no new atlas texture is generated for these
            // glyphs, and it carries the game's SDF render pipeline with it.
            if (_font != null) t.font = _font;
            if (_fontMaterial != null) t.fontSharedMaterial = _fontMaterial;
            t.enableAutoSizing = false;
            // Overflow with auto-sizing off means long strings spill past the rect instead of
            // being shrunk or cut, keeping the size the caller set.
            t.overflowMode = TextOverflowModes.Overflow;
            t.alignment = alignment;
            // No raycast target, so these elements can never block clicks meant for the game's UI.
            t.raycastTarget = false;
            t.text = "";
            RectTransform r = t.rectTransform;
            // Stretched to fill the parent; the label's own rect decides where the text sits.
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
            return t;
        }
    }

    /// <summary>One piece of screen text: its anchored rect, plus a setter that keeps GC allocations out of Update.</summary>
    internal sealed class HudLabel
    {
        internal readonly RectTransform Rect;
        private readonly TextMeshProUGUI _text;
        private readonly TextMeshProUGUI _shadow;
        private Color _color = Color.white;

        internal HudLabel(RectTransform rect, TextMeshProUGUI text, TextMeshProUGUI shadow)
        {
            Rect = rect;
            _text = text;
            _shadow = shadow;
            SetShadow(text.fontSize);
        }

        /// <summary>Assigns the text only when it actually changed — the callers' strings are stable most frames.</summary>
        internal string Text
        {
            get { return _text.text; }
            set
            {
                // Skipping equal strings avoids TMP rebuilding both meshes every frame.
                if (_text.text == value) return;
                _text.text = value;
                _shadow.text = value;
            }
        }

        internal void SetColor(Color color)
        {
            if (_color == color) return;
            _color = color;
            _text.color = color;
            // The shadow follows the text's alpha, so a fading label fades its shadow too; alpha 1
            // gives 0.75, alpha 0.4 gives 0.3.
            _shadow.color = new Color(0f, 0f, 0f, color.a * 0.75f);
        }

        internal void SetFontSize(float size)
        {
            // The comparison is exact; any float difference, however small, triggers a rebuild and
            // a new shadow offset.
            if (_text.fontSize == size) return;
            _text.fontSize = size;
            _shadow.fontSize = size;
            SetShadow(size);
        }

        private void SetShadow(float size)
        {
            // Offset scales with size but never drops below 1.5 units: size 20 gives 1.5, size 50
            // gives 3.
            float off = Mathf.Max(1.5f, size * 0.06f);
            RectTransform r = _shadow.rectTransform;
            // Both corners move by the same amount, so the shadow keeps the text's size and shifts
            // right and down.
            r.offsetMin = new Vector2(off, -off);
            r.offsetMax = new Vector2(off, -off);
        }

        /// <summary>Shows or hides the whole label, shadow included.</summary>
        internal void SetActive(bool active)
        {
            // activeSelf, not activeInHierarchy, so a label hidden only through an inactive parent
            // is still switched correctly.
            if (Rect.gameObject.activeSelf == active) return;
            Rect.gameObject.SetActive(active);
        }
    }
}
