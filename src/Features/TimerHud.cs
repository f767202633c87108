/*
 * Shows the round's remaining time as a label in the top-right corner, with a clock icon taken
 * from the player's task list. Drive hides both while the feature is off or RoundTimer gives no
 * text. Otherwise it creates the label through HudCanvas and, when allowed, the icon on first
 * need, then lays them out again on every call from the clamped scale. StackBottom and StackMargin
 * give other elements the same geometry. The found sprite is cached in _clockSprite, and
 * _iconSearched keeps the candidate log to a single line.
 */
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BridaLin.Features;

/// <summary>
/// An always-there readout of the round's time remaining in the top-right corner, with the
/// task list's clock icon beside it. The readout blinks blue while the round timer is frozen.
/// The game's own task list is not modified.
/// </summary>
internal static class TimerHud
{
    // Blink colour while the round timer is frozen.
    private static readonly Color Frozen = new Color(0.35f, 0.68f, 1f);

    /// <summary>
    /// Sizes at scale 1; Layout, StackBottom and StackMargin multiply them by the clamped
    /// TimerScale.
    /// </summary>
    private const float RowHeight = 52f;
    private const float RowWidth = 210f;
    private const float MarginX = 26f;
    private const float MarginY = 16f;
    private const float FontSize = 36f;

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _scale;
    private static ConfigEntry<bool> _showIcon;
    internal static ConfigEntry<bool> ShowTimerEntry => _enabled;
    internal static ConfigEntry<float> ScaleEntry => _scale;

    internal static void Bind(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Timer", "ShowTimer", true,
            "Show a permanent time-remaining readout in the top-right corner for the whole round, with the task list's clock icon next to it. The game's own task list is not modified.");
        _scale = cfg.Bind("Timer", "TimerScale", 1f,
            "Size of that readout, as a multiple of its normal size. Clamped to 0.4–3.0.");
        _showIcon = cfg.Bind("Timer", "ShowClockIcon", true,
            "Show the clock icon beside the time. If the icon can't be found in the task list, the time is shown on its own.");
    }

    private static HudLabel _label;
    private static Image _icon;
    private static bool _iconSearched;
    private static Sprite _clockSprite;

    // How far down from the top of the screen the readout reaches, so other elements can
    // stack below it.
    internal static float StackBottom()
    {
        // At scale 2 with the label shown this gives (52 + 16) * 2 = 136. While the label is
        // missing or hidden it returns the unscaled top margin only.
        var scale = _scale != null ? Mathf.Clamp(_scale.Value, 0.4f, 3f) : 1f;
        return _label == null || _label.Rect == null || !_label.Rect.gameObject.activeSelf
            ? MarginY
            : (RowHeight + MarginY) * scale;
    }

    internal static float StackMargin()
    {
        var scale = _scale != null ? Mathf.Clamp(_scale.Value, 0.4f, 3f) : 1f;
        return MarginX * scale;
    }

    internal static void Drive(PlayerController pc)
    {
        // A null entry means Bind has not run, and the later reads of _scale and _showIcon would
        // fail on null.
        if (_enabled == null) return;
        if (!_enabled.Value) { if (_label != null) _label.SetActive(false); if (_icon != null) _icon.gameObject.SetActive(false); return; }
        var text = RoundTimer.TimeRemainingText();
        // Without a time to show, the label and icon are hidden but kept, so they are reused when
        // the time returns.
        if (text == null) { if (_label != null) _label.SetActive(false); if (_icon != null) _icon.gameObject.SetActive(false); return; }
        if (_label == null)
        {
            _label = HudCanvas.CreateLabel("RoundTimer", TextAlignmentOptions.MidlineRight);
            if (_label == null) return;
            Plugin.Log.LogInfo("[TimerHud] readout created.");
        }
        // BuildIcon adds nothing when no sprite is found, so the search is repeated on later calls
        // until one turns up.
        if (_icon == null && _showIcon.Value)
            BuildIcon(pc);
        Layout();
        _label.Text = text;
        _label.SetActive(true);
        // Turning ShowClockIcon off hides the existing icon without destroying it, and turning it
        // back on shows it again.
        if (_icon != null && _icon.gameObject.activeSelf != _showIcon.Value) _icon.gameObject.SetActive(_showIcon.Value);

        // Unscaled time keeps the blink going while the time scale is zero. Odd whole seconds give
        // blue: 5.7 floors to 5, so blue; 6.2 gives white.
        var frozen = RoundTimer.IsFrozenNow() && (Mathf.FloorToInt(Time.unscaledTime) & 1) == 1;
        var color = frozen ? Frozen : Color.white;
        _label.SetColor(color);
        if (_icon != null) _icon.color = color;
    }

    private static void BuildIcon(PlayerController pc)
    {
        var sprite = FindClockSprite(pc);
        if (sprite == null) return;
        var go = new GameObject("RoundTimerIcon");
        go.transform.SetParent(HudCanvas.Root, false);
        _icon = go.AddComponent<Image>();
        _icon.sprite = sprite;
        _icon.preserveAspect = true;
        _icon.raycastTarget = false;
    }

    // Right edge inset by MarginX from the screen's right, MarginY down from its top; the
    // icon sits to the left of the text box.
    private static void Layout()
    {
        // Uses the same range as the TimerScale description, so an out-of-range config value
        // cannot shrink or blow up the readout.
        var scale = Mathf.Clamp(_scale.Value, 0.4f, 3f);
        var h = RowHeight * scale;
        var w = RowWidth * scale;
        var iconSize = h * 0.86f;
        var gap = 8f * scale;
        var x = -MarginX * scale;
        var y = -MarginY * scale;

        var r = _label.Rect;
        r.anchorMin = new Vector2(1f, 1f);
        r.anchorMax = new Vector2(1f, 1f);
        r.pivot = new Vector2(1f, 1f);
        r.sizeDelta = new Vector2(w, h);
        r.anchoredPosition = new Vector2(x, y);
        _label.SetFontSize(FontSize * scale);
        // At scale 1 the icon is 44.72 square. It sits at x = -26 - 210 - 8 = -244, and at y = -16
        // - (52 - 44.72) / 2 = -19.64, so it is centred on the row's height.
        if (_icon != null) { var irt = _icon.rectTransform; irt.anchorMin = new Vector2(1f, 1f); irt.anchorMax = new Vector2(1f, 1f); irt.pivot = new Vector2(1f, 1f); irt.sizeDelta = new Vector2(iconSize, iconSize); irt.anchoredPosition = new Vector2(x - w - gap, y - (h - iconSize) * 0.5f); }
    }

    // The clock sprite is taken from the task list: first an image beside one of the
    // player's time-left labels, otherwise any image under that label's parent. The
    // candidates are logged once.
    private static Sprite FindClockSprite(PlayerController pc)
    {
        if (_clockSprite != null)
            return _clockSprite;
        try
        {
            var labels = pc.text_timeLeft;
            if (labels == null)
                return null;
            var seen = new StringBuilder();
            Sprite found = null;
            foreach (var label in labels)
            {
                if (label == null) continue;
                var parent = label.transform.parent;
                if (parent == null) continue;
                for (var i = 0; i < parent.childCount; i++)
                {
                    var child = parent.GetChild(i);
                    // The time label itself is skipped, so only its siblings can supply the icon.
                    if (child == label.transform) continue;
                    var image = child.GetComponent<Image>();
                    if (image == null || image.sprite == null) continue;
                    Note(seen, "sibling", child.name, image.sprite.name);
                    // Every sibling image is noted for the log, but only the first one found is
                    // used.
                    if (found == null)
                        found = image.sprite;
                }
                // The parent's descendants are tried only when no sibling image was found, and
                // that search can also return images under the label.
                if (found == null)
                {
                    foreach (var image in parent.GetComponentsInChildren<Image>(true))
                    {
                        if (image == null || image.sprite == null) continue;
                        Note(seen, "descendant", image.name, image.sprite.name);
                        if (found == null)
                            found = image.sprite;
                    }
                }
                // The first label that yields a sprite ends the search.
                if (found != null)
                    break;
            }
            if (!_iconSearched)
            {
                _iconSearched = true;
                Plugin.Log.LogInfo($"[TimerHud] clock icon candidates: {(seen.Length > 0 ? seen.ToString() : "(none found)")} -> using {(found != null ? found.name : "none")}");
            }
            // A null result is cached too, but the cache is only honoured when non-null, so the
            // next call searches again.
            _clockSprite = found;
            return found;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[TimerHud] icon search failed: {e.Message}");
            return null;
        }
    }

    private static void Note(StringBuilder sb, string kind, string objName, string spriteName)
    {
        if (sb.Length > 0)
            sb.Append(", ");
        // Each entry reads as kind, object name, then the sprite name in brackets, with entries
        // separated by commas.
        sb.Append(kind).Append(' ').Append(objName).Append('[').Append(spriteName).Append(']');
    }
}
