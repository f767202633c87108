using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace BridaLin.Features;

/// <summary>
/// Lists tied-up players on the dead list, in a clone of the game's own row. Each name is
/// coloured by where the player is tied up and carries an invisible marker tag
/// (<c>&lt;b&gt;&lt;/b&gt;</c>). A row is removed as soon as its player is no longer tied or
/// has left; when a listed player dies, their colour is remembered so the name can fade.
/// Only in a round: between levels the list is cleared. On by default; config [DeadListShowTied].
/// </summary>
internal static class TiedList
{
    private static ConfigEntry<bool> _enabled;
    internal static ConfigEntry<bool> EnabledEntry => _enabled;

    // Invisible rich-text tag appended to every name we write.
    private const string Marker = "<b></b>";

    // Extra room, in world units, around each appliance box.
    private const float Slack = 0.15f;

    /// <summary>
    /// Time of the next appliance rescan; setting it to 0 forces a rescan on the next update.
    /// </summary>
    private static float _rescanAt;
    private static Transform _listParent;
    /// <summary>
    /// Never reset, so the zone counts are logged once per session, not once per round.
    /// </summary>
    private static bool _loggedZones;

    internal static void Bind(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Hud", "DeadListShowTied", true,
            "Also list tied-up players on the dead list, colored by where they are: microwave yellow, oven orange, fridge dark blue, fish tank light blue, anywhere else gray. If they die, the name fades to white (CPR can save them) or red (it can't). Also on the F1 panel.");
    }

    /// <summary>
    /// Matched by instance id, so other code can skip the rows written here and MakeRow never
    /// clones one of them.
    /// </summary>
    internal static bool IsOurs(TextMeshProUGUI label)
        => label != null && OurLabels.Contains(label.GetInstanceID());

    /// <summary>The shown colour of a name whose owner has just died while tied, eased from
    /// the colour their tied row had to <paramref name="target"/> over
    /// <see cref="FadeSeconds"/>. False, with <paramref name="now"/> set to the target, when
    /// this name has no fade running.</summary>
    internal static bool Fading(string name, Color target, out Color now)
    {
        now = target;
        if (name == null || !Fades.TryGetValue(name, out var fade))
            return false;
        // Elapsed share of the fade, e.g. 0.75 s after death gives 0.5, which SmoothStep keeps at
        // halfway.
        var progress = (Time.unscaledTime - fade.Value) / FadeSeconds;
        if (progress >= 1f)
        {
            // A finished fade is dropped, so later calls return false and the plain target colour.
            Fades.Remove(name);
            return false;
        }
        now = Color.Lerp(fade.Key, target, Mathf.SmoothStep(0f, 1f, progress));
        return true;
    }

    // ---- driving ----------------------------------------------------------------

    /// <summary>
    /// Places, updates and removes the tied rows under <paramref name="listParent"/>.
    /// </summary>
    internal static void Update(Transform listParent)
    {
        if (_enabled == null || !_enabled.Value || listParent == null || RoundTimer.BetweenLevels())
        {
            Clear();
            return;
        }
        List<PlayerNetworking> players;
        // Reading the player list can throw while the game is loading; that counts as no list.
        try { players = GameProgressionManager.AllPlayers; }
        catch { players = null; }
        if (players == null)   // still loading: whatever we had is stale
        {
            Clear();
            return;
        }
        if (listParent != _listParent)
        {
            // Only a different table invalidates the rows we've already placed.
            Clear();
            _listParent = listParent;
        }
        if (Time.unscaledTime >= _rescanAt)
            Rescan();
        // Rebuilt every update; any row whose player is not in it is removed by the sweep below.
        var tied = new HashSet<PlayerNetworking>();
        for (var i = 0; i < players.Count; i++)
        {
            var p = players[i];
            if (p == null) continue;
            bool dead, isTied;
            try
            {
                dead = p.Health.Dead;
                isTied = p.Tied;
            }
            catch { continue; }
            // Dead is tested before tied, so a tied player who dies gets no row. Only the first
            // update after the death still finds the row, because the sweep removes it, so the
            // fade starts then.
            if (dead)
            {
                // A listed player died: remember their row's colour so the name can fade
                // from it. The row itself goes in the sweep below.
                if (Rows.TryGetValue(p, out var died))
                {
                    // Keyed by name, because Fading is looked up by name; two players with the
                    // same name share one entry.
                    Fades[SafeName(p)] = new KeyValuePair<Color, float>(died.Color, Time.unscaledTime);
                    Plugin.Log.LogInfo($"[Tied] '{SafeName(p)}' died while tied ({Describe(died.Place)}).");
                }
            }
            else if (isTied)
            {
                tied.Add(p);
                var where = Where(p);
                // A row the game has destroyed or hidden is replaced.
                if (Rows.TryGetValue(p, out var gone))
                {
                    // Destroyed and hidden rows are both rebuilt from a fresh clone rather than
                    // reused.
                    if (gone.Go == null || !gone.Go.activeSelf)
                    {
                        Destroy(gone);
                        Rows.Remove(p);
                    }
                }
                if (!Rows.TryGetValue(p, out var row))
                {
                    row = MakeRow(listParent);
                    if (row == null) continue;
                    Rows[p] = row;
                    // -1 is no Place value, so the comparison below always differs for a new row,
                    // which sets its colour and logs it.
                    row.Place = (Place)(-1);   // force the log line below
                }
                var name = SafeName(p) + Marker;
                // Assigned only when changed, so the label isn't rebuilt every frame.
                if (row.Text.text != name)
                    row.Text.text = name;
                if (row.Place != where)
                {
                    row.Place = where;
                    row.Color = ColorOf(where);
                    Plugin.Log.LogInfo($"[Tied] '{SafeName(p)}' is tied up {Describe(where)}.");
                }
                row.Text.color = row.Color;
                // Keeps the tied rows after the table's own rows, in the order of the player list.
                row.Go.transform.SetAsLastSibling();
            }
        }
        // Keys are collected first, because removing from the dictionary while enumerating it
        // throws.
        var stale = new List<PlayerNetworking>();
        foreach (var kv in Rows)
            if (kv.Key == null || !tied.Contains(kv.Key)) stale.Add(kv.Key);
        foreach (var k in stale)
        {
            Destroy(Rows[k]);
            Rows.Remove(k);
        }
    }

    // A clone of the first of the table's own rows whose first child is a label that is not
    // one of ours, so the tied row is laid out like any other row.
    private static Row MakeRow(Transform listParent)
    {
        if (listParent.childCount == 0)
            return null;
        Transform template = null;
        for (var i = 0; i < listParent.childCount; i++)
        {
            var row = listParent.GetChild(i);
            // The template must be a row of the game's, not an earlier tied row.
            if (row.childCount > 0
                && row.GetChild(0).GetComponent<TextMeshProUGUI>() != null
                && !IsOurs(row.GetChild(0).GetComponent<TextMeshProUGUI>()))
            {
                template = row;
                break;
            }
        }
        if (template == null)
            return null;  // nothing in the table to copy

        var go = Object.Instantiate(template.gameObject, listParent, false);
        go.name = "BridaLin_TiedRow";
        // The template may itself be a hidden row.
        go.SetActive(true);
        var text = go.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
        if (text == null)
        {
            Object.Destroy(go);
            return null;
        }
        // Needed so the marker tag stays invisible instead of showing as text.
        text.richText = true;
        OurLabels.Add(text.GetInstanceID());
        return new Row { Go = go, Text = text };
    }

    private static void Destroy(Row row)
    {
        if (row == null)
            return;
        if (row.Text != null)
            OurLabels.Remove(row.Text.GetInstanceID());
        if (row.Go != null)
            Object.Destroy(row.Go);
    }

    /// <summary>
    /// Zones are dropped and the rescan time reset, so the next table or round scans at once.
    /// </summary>
    private static void Clear()
    {
        foreach (var row in Rows.Values)
            Destroy(row);
        Rows.Clear();
        OurLabels.Clear();
        Zones.Clear();
        _listParent = null;
        _rescanAt = 0f;
    }

    private static string SafeName(PlayerNetworking p)
    {
        // Every name that can't be resolved becomes "?", and all of them share one fade entry.
        try { return Utils.ResolveName(p); }
        catch { return "?"; }
    }

    private static Color ColorOf(Place place) => place switch
    {
        Place.Microwave => Yellow,
        Place.Oven => Orange,
        Place.Fridge => DarkBlue,
        Place.FishTank => LightBlue,
        _ => Gray,
    };

    private static string Describe(Place place) => place switch
    {
        Place.Microwave => "in the microwave",
        Place.Oven => "in the oven",
        Place.Fridge => "in the fridge",
        Place.FishTank => "in the fish tank",
        _ => "(not in an appliance)",
    };

    // ---- where ------------------------------------------------------------------

    private static Place Where(PlayerNetworking p)
    {
        // The body's current position, tested against every known appliance box with a
        // little slack around it.
        var at = DeadList.BodyPosition(p);
        // The first box that contains the body wins, in the order microwaves, ovens and fridges,
        // fish tanks.
        foreach (var z in Zones)
        {
            if (z.T == null)
            {
                _rescanAt = 0f;   // an appliance was destroyed: rescan next time
                continue;
            }
            // Tested in the box's own space, so rotated boxes are handled.
            var local = z.T.InverseTransformPoint(at) - z.Center;
            var size = z.T.lossyScale;
            // Slack is in world units, so it is divided by the scale to give local units, e.g.
            // scale 2 gives 0.075 local, which is 0.15 world. The floor avoids dividing by a zero
            // scale.
            var margin = new Vector3(Slack / Mathf.Max(Mathf.Abs(size.x), 0.0001f),
                                     Slack / Mathf.Max(Mathf.Abs(size.y), 0.0001f),
                                     Slack / Mathf.Max(Mathf.Abs(size.z), 0.0001f));
            if (Mathf.Abs(local.x) <= z.Half.x + margin.x
                && Mathf.Abs(local.y) <= z.Half.y + margin.y
                && Mathf.Abs(local.z) <= z.Half.z + margin.z)
                return z.Place;
        }
        return Place.Elsewhere;
    }

    /// <summary>
    /// Microwaves: every trigger box named "DamageZone" under a Microwave. Ovens and fridges:
    /// the damage check box of every PlayerContainDamage that has no sauna stove under it,
    /// its damage type telling which. Fish tanks: the box around each Aquarium's solid
    /// colliders. Repeated every three seconds.
    /// </summary>
    private static void Rescan()
    {
        // Set before scanning, so a scan that throws is not repeated every frame.
        _rescanAt = Time.unscaledTime + 3f;
        // If the scan throws part way through, the zones found before the failure are kept.
        Zones.Clear();
        var micro = 0; var oven = 0; var fridge = 0; var tank = 0;
        try
        {
            foreach (var m in Object.FindObjectsByType<Microwave>(FindObjectsSortMode.None))
                foreach (var box in m.GetComponentsInChildren<BoxCollider>(true))
                {
                    if (box == null || !box.isTrigger || box.name != "DamageZone")
                        continue;
                    Zones.Add(new Zone { T = box.transform, Center = box.center, Half = box.size * 0.5f, Place = Place.Microwave });
                    micro++;
                }
            foreach (var pc in Object.FindObjectsByType<PlayerContainDamage>(FindObjectsSortMode.None))
            {
                if (pc == null || pc.damageCheckCollider == null)
                    continue;
                if (pc.GetComponentInChildren<SaunaStove>(true) != null)
                    continue;  // a sauna, not an oven
                var box = pc.damageCheckCollider.GetComponent<BoxCollider>();
                if (box == null)
                    continue;
                // Every damage type other than FRIDGE counts as an oven.
                var place = pc.damageType == PlayerContainDamage.DamageType.FRIDGE ? Place.Fridge : Place.Oven;
                Zones.Add(new Zone { T = box.transform, Center = box.center, Half = box.size * 0.5f, Place = place });
                if (place == Place.Fridge) fridge++; else oven++;
            }
            foreach (var a in Object.FindObjectsByType<Aquarium>(FindObjectsSortMode.None))
                if (TankBox(a, out var tankCenter, out var tankHalf))
                {
                    // The aquarium's own transform, since TankBox gives its bounds in that space.
                    Zones.Add(new Zone { T = a.transform, Center = tankCenter, Half = tankHalf, Place = Place.FishTank });
                    tank++;
                }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[Tied] appliance scan failed: {e.Message}");
        }
        if (!_loggedZones && Zones.Count > 0)
        {
            _loggedZones = true;   // one line, not one per rescan
            Plugin.Log.LogInfo($"[Tied] found {micro} microwave(s), {oven} oven(s), {fridge} fridge(s), {tank} fish tank(s).");
        }
    }

    /// <summary>
    /// The bounds of an aquarium's non-trigger box colliders, in the aquarium's own local
    /// space, extended upwards by half their height.
    /// </summary>
    private static bool TankBox(Aquarium a, out Vector3 center, out Vector3 half)
    {
        center = half = Vector3.zero;
        if (a == null)
            return false;
        var tank = a.transform;
        var found = false;
        // Start at the infinities so that the first corner sets both bounds.
        var lo = Vector3.positiveInfinity;
        var hi = Vector3.negativeInfinity;
        foreach (var box in a.GetComponentsInChildren<BoxCollider>(true))
        {
            if (box == null || box.isTrigger)
                continue;
            var e = box.size * 0.5f;
            // The 8 corners: bit 0 picks x, bit 1 picks y, bit 2 picks z. Each goes through world
            // space into tank space, so rotated or scaled child boxes still fit one axis-aligned
            // box.
            for (var i = 0; i < 8; i++)
            {
                var c = box.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                var local = tank.InverseTransformPoint(box.transform.TransformPoint(c));
                lo = Vector3.Min(lo, local);
                hi = Vector3.Max(hi, local);
                found = true;
            }
        }
        if (!found)
            return false;
        // E.g. lo.y 0 and hi.y 2 become hi.y 3, giving a centre y of 1.5 and a half height of 1.5.
        hi.y += (hi.y - lo.y) * 0.5f;
        center = (lo + hi) * 0.5f;
        half = (hi - lo) * 0.5f;
        return true;
    }

    private static readonly Color Gray = new(0.62f, 0.62f, 0.62f);
    private static readonly Color Yellow = new(1f, 0.9f, 0.15f);
    private static readonly Color Orange = new(1f, 0.52f, 0.08f);
    private static readonly Color DarkBlue = new(0.16f, 0.3f, 0.92f);
    private static readonly Color LightBlue = new(0.45f, 0.85f, 1f);

    // ------- all tied rows, keyed by player -------

    private static readonly Dictionary<PlayerNetworking, Row> Rows = new();
    private static readonly HashSet<int> OurLabels = new();
    private static readonly List<Zone> Zones = new();

    private struct Zone
    {
        public Transform T;         // the box's transform
        public Vector3 Center;      // in its space
        public Vector3 Half;        // half extents
        public Place Place;
    }

    private sealed class Row
    {
        public GameObject Go;
        public TextMeshProUGUI Text;
        public Place Place;
        public Color Color;
    }

    internal enum Place { Elsewhere, Microwave, Oven, Fridge, FishTank }

    // ---- names of recently died tied players: their row colour and the time of death -------
    private static readonly Dictionary<string, KeyValuePair<Color, float>> Fades = new();
    private const float FadeSeconds = 1.5f;
}
