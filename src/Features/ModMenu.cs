using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Key = UnityEngine.InputSystem.Key;

namespace BridaLin.Features;

/// <summary>
/// A panel for turning the mod's features off in game, over the screen like the rest
/// of the mod's HUD. It edits the same BepInEx config entries the config file holds.
///
/// The cursor is freed while it is open; closing puts it back the way the game had it.
/// </summary>
internal static class ModMenu
{
    // Colours for the panel.
    private static readonly Color PanelBg = new Color(0.06f, 0.06f, 0.08f, 0.94f);
    private static readonly Color RowBg = new Color(1f, 1f, 1f, 0.04f);
    private static readonly Color Accent = new Color(0.35f, 0.68f, 1f);
    private static readonly Color OffColor = new Color(0.55f, 0.55f, 0.58f);

    private static ConfigEntry<Key> _openKey;
    private static ConfigEntry<float> _scale;

    private static PlayerController _player;   // for handing the cursor back to the game

    private static GameObject _root;
    private static bool _open;
    /// <summary>
    /// While this is set, PollKey sends every key to CaptureKey. The open key then cannot close the
    /// panel mid-rebind.
    /// </summary>
    private static ConfigEntry<Key> _capturing;
    private static Action _captureDone;

    /// <summary>
    /// This holds one refresher per built row. Build clears it before adding rows.
    /// </summary>
    private static readonly List<Action> Refreshers = new List<Action>();

    // Panel geometry at Scale 1. Elements are placed top-down from the panel's top-left corner.
    private const float PanelW = 760f;
    private const float HeaderH = 84f;
    private const float RowH = 54f;
    private const float PadX = 28f;
    private const float LabelW = 320f;
    private const float TitleSize = 34f;
    private const float TextSize = 24f;

    internal static void Bind(ConfigFile cfg)
    {
        _openKey = cfg.Bind("Menu", "OpenKey", Key.F1,
            "Key that opens the BridaLin settings panel. Set to None to disable it entirely. " +
            "Avoid the keys already in use — F10 freezes the round timer, F9 dumps session info.");
        _scale = cfg.Bind("Menu", "Scale", 1f,
            "Size of that panel, as a multiple of its normal size. Clamped to 0.5–2.0.");
    }

    /// <summary>Keeps the local player so the cursor can be freed and locked again.</summary>
    internal static void NotePlayer(PlayerController pc)
    {
        _player = pc;
    }

    /// <summary>Called every frame: polls for the key, and for a capture in progress.</summary>
    internal static void PollKey()
    {
        if (_openKey == null) return;
        try
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return;

            // Once capture starts, it consumes the frame before the open key is checked.
            if (_capturing != null) { CaptureKey(kb); return; }

            Key k = _openKey.Value;
            if (k == Key.None) return;
            KeyControl control = kb[k];
            if (control == null || !control.wasPressedThisFrame) return;
            Toggle();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Menu] key poll failed: " + e.Message);
            // This writes the config entry itself, so the key stays off until it is set again.
            _openKey.Value = Key.None;   // a key that keeps throwing shouldn't keep throwing
        }
    }

    /// <summary>While rebinding, the next key pressed becomes the new one.</summary>
    private static void CaptureKey(Keyboard kb)
    {
        try
        {
            // Escape cancels the capture, so Escape itself can never be bound here.
            if (kb.escapeKey.wasPressedThisFrame) { EndCapture(); return; }

            // All Key values are scanned each frame. If several keys are pressed in the same
            // frame, the first in Enum.GetValues order wins.
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None) continue;
                KeyControl control;
                // A value the keyboard indexer rejects is skipped, not treated as a failed
                // capture.
                try { control = kb[k]; } catch { continue; }
                if (control == null || !control.wasPressedThisFrame) continue;

                _capturing.Value = k;
                Plugin.Log.LogInfo(string.Format("[Menu] bound to {0}.", k));
                EndCapture();
                return;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Menu] capture failed: " + e.Message);
            EndCapture();
        }
    }

    private static void EndCapture()
    {
        _capturing = null;
        // The callback is taken and cleared before it runs, so a callback that starts a new
        // capture keeps its own.
        Action done = _captureDone;
        _captureDone = null;
        try { done?.Invoke(); } catch { }
        RefreshAll();
    }

    private static void Toggle()
    {
        if (_open) { Close(); return; }
        // The panel is built on first open. If the build fails, the panel stays closed and the
        // next key press tries again.
        if (_root == null && !Build()) return;
        _open = true;
        _root.SetActive(true);
        // Rows are re-read on every open, so config changes made while the panel was closed show
        // up.
        RefreshAll();
        ShowCursor(true);
    }

    private static void Close()
    {
        _open = false;
        // Closing mid-capture abandons the rebind without running the capture callback.
        _capturing = null;
        _captureDone = null;
        if (_root != null) _root.SetActive(false);
        ShowCursor(false);
    }

    /// <summary>
    /// Frees the cursor while open and hands it back the way the game had it. The game
    /// keeps it locked for itself, so it has to be asked rather than left alone.
    /// </summary>
    private static void ShowCursor(bool show)
    {
        try
        {
            if (show)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                // The player's camera is switched off while the panel is open so clicks reach the UI.
                if (_player != null && _player.camera != null) _player.camera.active = false;
            }
            else if (_player != null)
            {
                // With a known player, the game restores its own cursor state. Otherwise the
                // cursor falls back to locked and hidden.
                _player.RefreshMouseState();
            }
            else
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Menu] cursor handling: " + e.Message);
        }
    }

    private static bool Build()
    {
        try
        {
            if (!HudCanvas.Ensure()) return false;
            EnsureRaycaster();

            // Scale is read only here, and the panel is kept afterwards. For example, Scale 3 is
            // clamped to 2 and gives a panel 1520 wide.
            float s = Mathf.Clamp(_scale.Value, 0.5f, 2f);

            // The panel is built top-down: header at the top, rows underneath, and the
            // height set once the last row is in.
            _root = NewPanel(HudCanvas.Root, "BridaLinMenu", PanelBg);
            RectTransform panel = _root.GetComponent<RectTransform>();
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;

            TextMeshProUGUI title = HudCanvas.MakeText(_root.transform, "Title", TitleSize * s, TextAlignmentOptions.Left);
            SetRect(title.rectTransform, PadX * s, -18f * s, PanelW * s - PadX * 2f * s, 40f * s);
            title.text = "BridaLin";
            title.color = Accent;

            TextMeshProUGUI hint = HudCanvas.MakeText(_root.transform, "Hint", 19.2f * s, TextAlignmentOptions.Right);
            SetRect(hint.rectTransform, PadX * s, -22f * s, PanelW * s - PadX * 2f * s, 32f * s);
            // The hint is written once at build time.
            hint.text = _openKey.Value + " to close";
            hint.color = OffColor;

            // A build that failed earlier may have left refreshers for destroyed rows.
            Refreshers.Clear();

            // Each row moves y down by RowH·s. A row whose entry is null returns y unchanged, so
            // it leaves no gap.
            float y = -HeaderH * s;
            y = AddKeyRow(y, s, RoundTimer.FreezeKeyEntry, "Freeze timer key");
            y = AddToggle(y, s, TimerHud.ShowTimerEntry, "Show round timer");
            y = AddSlider(y, s, TimerHud.ScaleEntry, "Timer size", 0.4f, 3f);
            y = AddChoice(y, s, BobIndicator.StyleEntry, "Bob", BobStyleName);
            y = AddSlider(y, s, BobIndicator.HeightEntry, "Bob size", 40f, 400f);
            y = AddChoice(y, s, BobModelView.ViewEntry, "Bob view");
            y = AddChoice(y, s, BobModelView.ItemLookEntry, "Bob's item");
            y = AddToggle(y, s, BobIndicator.QueueEntry, "Bob's queue count");
            y = AddToggle(y, s, BobPickupFix.EnabledEntry, "Bob pickup fix (host)");
            y = AddSlider(y, s, DartRange.RangeEntry, "Dart range", 5f, 500f);
            y = AddToggle(y, s, TaskNotifications.EnabledEntry, "Task messages");
            y = AddSlider(y, s, Hud.Toasts.FontSizeEntry, "Message size", 10f, 90f);
            y = AddSlider(y, s, Hud.Toasts.BottomOffsetEntry, "Message height", 0f, 800f);
            y = AddToggle(y, s, DeadList.EnabledEntry, "Dead list for everyone");
            y = AddToggle(y, s, DeadList.ColorByRevivableEntry, "Color dead by CPR");
            y = AddToggle(y, s, TiedList.EnabledEntry, "Tied players on list");
            y = AddToggle(y, s, PlayerAnnouncements.EnabledEntry, "Announce players leaving");

            // With all 17 rows at s = 1, y ends at −84 − 17·54 = −1002, so the height is 1020.
            panel.sizeDelta = new Vector2(PanelW * s, -y + 18f * s);

            // The panel is built hidden. Toggle shows it.
            _root.SetActive(false);
            Plugin.Log.LogInfo(string.Format("[Menu] panel built with {0} setting(s). ", Refreshers.Count)
                + string.Format("Press {0} in game to open it.", _openKey.Value));
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[Menu] build failed, no panel will appear: " + e);
            // A half-built panel is destroyed so the next attempt starts from nothing.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            return false;
        }
    }

    /// <summary>
    /// Clicks on the panel need a GraphicRaycaster on the HUD canvas; one is added there
    /// if it has none.
    /// </summary>
    private static void EnsureRaycaster()
    {
        // A raycaster is added only when the canvas has none, so repeated builds never stack them.
        if (HudCanvas.Root.GetComponent<GraphicRaycaster>() == null)
            HudCanvas.Root.gameObject.AddComponent<GraphicRaycaster>();

        if (EventSystem.current == null)
            Plugin.Log.LogWarning("[Menu] no EventSystem in the scene — clicks won't register. This should not happen in a game with its own UI.");
    }

    // ── setting rows ──────────────────────────────────────────────────────

    /// <summary>A labelled On/Off button.</summary>
    private static float AddToggle(float y, float s, ConfigEntry<bool> entry, string label)
    {
        // A feature that was never bound gets no row.
        if (entry == null) return y;

        GameObject row = NewRow(y, s, label, out float x);
        TextMeshProUGUI text;
        Button button = NewButton(row.transform, "Value", x, s, 140f, out text);
        button.onClick.AddListener(() =>
        {
            entry.Value = !entry.Value;
            RefreshAll();
        });

        Refreshers.Add(() =>
        {
            text.text = entry.Value ? "ON" : "OFF";
            text.color = entry.Value ? Accent : OffColor;
        });
        return y - RowH * s;
    }

    // Names for the choice whose enum values don't speak for themselves.
    private static string BobStyleName(BobIndicator.Style style)
    {
        switch (style)
        {
            case BobIndicator.Style.Model: return "3D";
            case BobIndicator.Style.Stick: return "Stick figure";
            default: return style.ToString();
        }
    }

    /// <summary>A label whose value is one of a fixed set of choices (an enum).</summary>
    private static float AddChoice<T>(float y, float s, ConfigEntry<T> entry,
        string label, Func<T, string> name = null) where T : struct, Enum
    {
        if (entry == null) return y;

        GameObject row = NewRow(y, s, label, out float x);
        TextMeshProUGUI text;
        Button button = NewButton(row.transform, "Value", x, s, 140f, out text);
        button.onClick.AddListener(() =>
        {
            T[] all = (T[])Enum.GetValues(typeof(T));
            // If the stored value is not a defined member, IndexOf gives −1 and the next value is
            // all[0]. The last value wraps back to the first.
            int i = Array.IndexOf(all, entry.Value);
            entry.Value = all[(i + 1) % all.Length];
            RefreshAll();
        });
        Refreshers.Add(() =>
        {
            text.text = name != null ? name(entry.Value) : entry.Value.ToString();
            text.color = Accent;
        });
        return y - RowH * s;
    }

    /// <summary>A keybind: shows the current key, and rebinds on the next key pressed.</summary>
    private static float AddKeyRow(float y, float s, ConfigEntry<Key> entry, string label)
    {
        if (entry == null) return y;

        GameObject row = NewRow(y, s, label, out float x);
        TextMeshProUGUI text;
        Button button = NewButton(row.transform, "Value", x, s, 200f, out text);
        button.onClick.AddListener(() =>
        {
            // PollKey now feeds the next key pressed into this entry.
            _capturing = entry;
            text.text = "press a key…";
            text.color = Accent;
        });

        Refreshers.Add(() =>
        {
            if (_capturing == entry) return;   // don't overwrite the live prompt
            text.text = entry.Value == Key.None ? "(none)" : entry.Value.ToString();
            text.color = entry.Value == Key.None ? OffColor : Color.white;
        });
        return y - RowH * s;
    }

    /// <summary>
    /// A numeric setting with a drag bar. The value is written as the bar moves.
    /// </summary>
    private static float AddSlider(float y, float s, ConfigEntry<float> entry,
        string label, float min, float max)
    {
        if (entry == null) return y;

        GameObject row = NewRow(y, s, label, out float x);

        GameObject bar = new GameObject("Slider");
        bar.transform.SetParent(row.transform, false);
        Image track = bar.AddComponent<Image>();
        track.color = new Color(1f, 1f, 1f, 0.18f);
        SetRect(track.rectTransform, x, -20f * s, 240f * s, 12f * s);

        GameObject fillGo = new GameObject("Fill");
        fillGo.transform.SetParent(bar.transform, false);
        Image fill = fillGo.AddComponent<Image>();
        fill.color = Accent;
        fill.raycastTarget = false;
        RectTransform fillRt = fill.rectTransform;
        fillRt.anchorMin = Vector2.zero;
        fillRt.anchorMax = new Vector2(1f, 1f);
        fillRt.offsetMin = Vector2.zero;
        fillRt.offsetMax = Vector2.zero;

        Slider slider = bar.AddComponent<Slider>();
        slider.targetGraphic = track;
        slider.fillRect = fillRt;
        slider.direction = Slider.Direction.LeftToRight;
        slider.minValue = min;
        slider.maxValue = max;
        slider.wholeNumbers = false;
        // The value is set before the listener is attached, so building never writes a clamped
        // value back to the config.
        slider.value = Mathf.Clamp(entry.Value, min, max);

        TextMeshProUGUI val = HudCanvas.MakeText(row.transform, "Val", TextSize * s, TextAlignmentOptions.Right);
        SetRect(val.rectTransform, x + 252f * s, -12f * s, 96f * s, 30f * s);

        slider.onValueChanged.AddListener(v =>
        {
            // Every step of a drag is written to the config.
            entry.Value = v;
            val.text = Format(v);
        });

        // Moves the bar to the stored value without firing onValueChanged.
        Refreshers.Add(() =>
        {
            float clamped = Mathf.Clamp(entry.Value, min, max);
            if (!Mathf.Approximately(slider.value, clamped))
                slider.SetValueWithoutNotify(clamped);
            // The clamped value is shown, not the stored one. A stored 600 on a 5–500 bar reads
            // "500".
            val.text = Format(clamped);
        });
        return y - RowH * s;
    }

    private static string Format(float v)
    {
        // Two decimals below 10, whole numbers from there on.
        return Mathf.Abs(v) < 10f ? v.ToString("0.00") : v.ToString("0");
    }

    // ── builders ──────────────────────────────────────────────────────────

    private static GameObject NewRow(float y, float s, string label, out float ctrlX)
    {
        GameObject row = NewPanel(_root.transform, "Row", RowBg);
        // Rows are 48·s tall on a 54·s step, which leaves a 6·s gap between them.
        SetRect(row.GetComponent<RectTransform>(), PadX * s, y, PanelW * s - PadX * 2f * s, 48f * s);
        // The row background never takes clicks. Only the controls do.
        row.GetComponent<Image>().raycastTarget = false;

        TextMeshProUGUI l = HudCanvas.MakeText(row.transform, "Label", TextSize * s, TextAlignmentOptions.Left);
        SetRect(l.rectTransform, 12f * s, -12f * s, LabelW * s, 30f * s);
        l.text = label;

        // This x is measured from the row's left edge. At s = 1, controls start 344 in from the
        // row's left edge.
        ctrlX = 24f * s + LabelW * s;
        return row;
    }

    private static Button NewButton(Transform parent, string name, float x, float s, float width, out TextMeshProUGUI text)
    {
        GameObject o = NewPanel(parent, name, new Color(1f, 1f, 1f, 0.10f));
        SetRect(o.GetComponent<RectTransform>(), x, -9f * s, width * s, 36f * s);
        Button b = o.AddComponent<Button>();
        b.targetGraphic = o.GetComponent<Image>();
        text = HudCanvas.MakeText(o.transform, "Text", TextSize * s, TextAlignmentOptions.Center);
        RectTransform t = text.rectTransform;
        t.anchorMin = Vector2.zero;
        t.anchorMax = Vector2.one;
        t.offsetMin = Vector2.zero;
        t.offsetMax = Vector2.zero;
        return b;
    }

    private static GameObject NewPanel(Transform parent, string name, Color color)
    {
        GameObject o = new GameObject(name);
        o.transform.SetParent(parent, false);
        Image img = o.AddComponent<Image>();
        img.color = color;
        return o;
    }

    /// <summary>Top-down: (x, y) is the top-left corner of the element.</summary>
    private static void SetRect(RectTransform rt, float x, float y, float w, float h)
    {
        // Anchor and pivot are both at the top-left, so a negative y moves the element down.
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
    }

    private static void RefreshAll()
    {
        for (int i = 0; i < Refreshers.Count; i++)
        {
            // One failing refresher does not stop the rest.
            try { Refreshers[i](); } catch { }
        }
    }
}
