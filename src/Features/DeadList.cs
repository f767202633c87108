using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BridaLin.Features;

/// <summary>
/// "Revive not possible" styling for the dead-players panel.
///
/// Rather than re-discover who is dead, this reads the panel the game already
/// fills in - the game already decided who to show, so this only adds colour on
/// top of that. By default it exposes the whole list (vanilla hides it from anyone
/// not dead themselves) and recolours names by whether CPR can still save them.
/// </summary>
internal static class DeadList
{
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<bool> _colorByRevivable;
    private static Transform _panel;        // the panel we discovered from - re-found if it changes
    private static bool _weActivatedPanel;  // we only undo our own forcing, never the game's
    private static PlayerOutOfBoundsChecker _checker;
    private static float _nextCheckerProbe;

    private static readonly Color Unrevivable = new Color(1f, 0.32f, 0.29f);

    // Each name's own colour, captured the first time we see it, so colouring can be
    // switched off and put back without losing it.
    private static readonly Dictionary<int, Color> NameBaselines = new Dictionary<int, Color>();

    // Names we've changed, so they can all go back together when the colouring is switched off.
    private static readonly List<TextMeshProUGUI> Tinted = new List<TextMeshProUGUI>();

    internal static ConfigEntry<bool> EnabledEntry => _enabled;
    internal static ConfigEntry<bool> ColorByRevivableEntry => _colorByRevivable;

    internal static void Bind(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Hud", "DeadListForEveryone", true,
            "Show the list of dead players to everyone whenever at least one player is dead. " +
            "Vanilla only shows it to players who are dead themselves.");
        _colorByRevivable = cfg.Bind("Hud", "DeadListColorByRevivable", true,
            "Color names on the dead list by whether CPR can still save them: " +
            "WHITE if they can be revived, RED if they're too badly damaged.");
    }

    internal static void Drive(PlayerController pc)
    {
        // Until Bind has run there are no entries, and this does nothing.
        if (_enabled == null) return;
        if (!_enabled.Value)
        {
            TiedList.Update(null);
            RestoreNameColors();
            HidePanelIfOurs();
            return;
        }

        GameObject panel = pc.deadTextPanel;
        Transform list = pc.deadPlayerTextParent;
        if (panel == null || list == null) return;

        // ColorNames asks TiedList whether a label is its own and whether it is fading, so
        // TiedList is updated for this frame before the names are coloured.
        Discover(panel.transform, list);
        TiedList.Update(list);
        ColorNames(list);

        // Only while alive: the dead already get all this handed to them.
        if (LocalPlayerIsDead(pc))
        {
            // The game shows the panel to a dead player itself, so any claim to it is dropped
            // here. A later hide will then never switch off a panel the game put up.
            _weActivatedPanel = false;
            return;
        }

        bool haveNames = false;
        // Rows can exist while switched off. Only an active row counts as a name being shown.
        for (int i = 0; i < list.childCount; i++)
            if (list.GetChild(i).gameObject.activeSelf) { haveNames = true; break; }

        if (haveNames)
        {
            if (!panel.activeSelf)
            {
                // The flag is set only when this call switched the panel on. A panel the game
                // already had active is never marked as ours.
                panel.SetActive(true);
                _weActivatedPanel = true;
            }
        }
        else
        {
            HidePanelIfOurs();
        }
    }

    // Each name carries the colour the game gave it, captured the first time we see it, so
    // colouring can be switched off and the names put back without guessing at the colours.
    private static void ColorNames(Transform listParent)
    {
        if (_colorByRevivable == null) return;
        if (!_colorByRevivable.Value) { RestoreNameColors(); return; }

        for (int i = 0; i < listParent.childCount; i++)
        {
            Transform row = listParent.GetChild(i);
            TextMeshProUGUI name = NameLabel(row);
            if (name == null || TiedList.IsOurs(name)) continue;   // never recolour the leader note

            int id = name.GetInstanceID();
            // The colour is captured once per label instance and not refreshed afterwards. Because
            // of this check, each label enters Tinted only once.
            if (!NameBaselines.ContainsKey(id)) { NameBaselines[id] = name.color; Tinted.Add(name); }

            // Hidden rows keep the colour the game gave them.
            if (!row.gameObject.activeSelf) { name.color = NameBaselines[id]; continue; }

            PlayerNetworking player = FindByName(name.text);
            // A name that matches no player keeps the game's colour instead of being guessed at.
            if (player == null) { name.color = NameBaselines[id]; continue; }

            // White = CPR can still save them; red = hands-off.
            Color baseline = CanBeRevived(player) ? Color.white : Unrevivable;

            // While the tied list is fading this name, it supplies the colour.
            name.color = TiedList.Fading(name.text, baseline, out Color held) ? held : baseline;
        }
    }

    private static TextMeshProUGUI NameLabel(Transform row)
    {
        try
        {
            // Only the row's first child is looked at. A row with no children gives no label.
            return row.childCount > 0 ? row.GetChild(0).GetComponent<TextMeshProUGUI>() : null;
        }
        catch { return null; }
    }

    private static PlayerNetworking FindByName(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        try
        {
            List<PlayerNetworking> players = GameProgressionManager.AllPlayers;
            if (players == null) return null;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerNetworking p = players[i];
                if (p == null) continue;
                // Names are compared exactly, and the first player whose resolved name matches
                // wins.
                if (Utils.ResolveName(p) == name) return p;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Whether CPR could still work on this player. A vital part lost or being outside
    /// the world is not revivable.
    /// </summary>
    private static bool CanBeRevived(PlayerNetworking player)
    {
        try
        {
            DismembermentController dismemberment = player.Dismemberment;
            if (dismemberment != null && dismemberment.IsVitalPartDead) return false;
            return !IsOutsideTheWorld(player);
        }
        catch { return true; }
    }

    // Outside the world counts whether it's under the ground or past the level's edge.
    private static bool IsOutsideTheWorld(PlayerNetworking player)
    {
        Vector3 position;
        try { position = BodyPosition(player); }
        catch { return false; }

        // Anything below y = 0 counts as under the ground, without consulting the checker.
        if (position.y < 0f) return true;

        try
        {
            PlayerOutOfBoundsChecker checker = Checker();
            // The bounds check is only trusted once TryCacheTrigger succeeds. Without it, the
            // player counts as inside.
            if (checker != null && checker.TryCacheTrigger())
                return checker.CheckPlayerBoundsState(position)
                       == PlayerOutOfBoundsChecker.LevelBoundsCheckResult.OutOfBounds;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Where the player's body is: the character actor's centre when there is one,
    /// otherwise the player's own transform.
    /// </summary>
    internal static Vector3 BodyPosition(PlayerNetworking player)
    {
        try { if (player.Actor != null) return player.Actor.Center; }
        catch { }
        return player.transform.position;
    }

    private static PlayerOutOfBoundsChecker Checker()
    {
        if (_checker != null) return _checker;
        // While no checker is found, the scene-wide search runs at most once every 2 s. Unscaled
        // time keeps this working when the game's time scale is 0. A destroyed checker compares
        // equal to null, so it is searched for again.
        if (Time.unscaledTime < _nextCheckerProbe) return null;
        _nextCheckerProbe = Time.unscaledTime + 2f;
        _checker = Object.FindAnyObjectByType<PlayerOutOfBoundsChecker>();
        return _checker;
    }

    private static void RestoreNameColors()
    {
        if (Tinted.Count == 0) return;
        foreach (TextMeshProUGUI name in Tinted)
        {
            if (name == null) continue;
            if (!NameBaselines.TryGetValue(name.GetInstanceID(), out Color baseline)) continue;
            try { name.color = baseline; } catch { }
        }
        // Both are cleared, so switching colouring back on captures fresh baselines from the
        // restored colours.
        Tinted.Clear();
        NameBaselines.Clear();
    }

    /// <summary>Hides the panel again, but only one that we - not the game - had switched on.</summary>
    private static void HidePanelIfOurs()
    {
        if (!_weActivatedPanel || _panel == null) return;
        try { _panel.gameObject.SetActive(false); } catch { }
        _weActivatedPanel = false;
    }

    private static bool LocalPlayerIsDead(PlayerController pc)
    {
        try { return pc.networking != null && pc.networking.Health != null && pc.networking.Health.Dead; }
        catch { return false; }
    }

    private static void Discover(Transform panel, Transform listParent)
    {
        // The layout is logged once per panel instance, not every frame.
        if (_panel == panel) return;
        _panel = panel;
        try
        {
            var sb = new StringBuilder();
            sb.Append("[DeadList] panel '").Append(panel.name).Append("' children:");
            for (int i = 0; i < panel.childCount; i++)
            {
                Transform child = panel.GetChild(i);
                sb.Append(i == 0 ? " " : ", ").Append(child.name);
                if (child == listParent || listParent.IsChildOf(child)) sb.Append(" <-- the list");
                if (!child.gameObject.activeSelf) sb.Append(" (off)");
            }
            sb.Append("  | rows=").Append(listParent.childCount);
            Plugin.Log.LogInfo(sb.ToString());
        }
        catch { }
    }
}
