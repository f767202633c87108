using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Text;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace BridaLin.Features
{
    /// <summary>
    /// Announce what the stockpile gained, and what it lost.
    ///
    /// InventoryBase.AddResources caps every stock: whatever will not fit is
    /// discarded without a word from the game. Each delivery to the deposit
    /// inventory is compared against what the stockpile actually grew by, and
    /// the stored and the discarded parts are announced separately.
    /// </summary>
    internal static class ResourceMessages
    {
        /// <summary>
        /// Last and Known are indexed by these slots, so ResourceCount must match the game's
        /// resource order.
        /// </summary>
        const int ResourceCount = 6;     // index 5 is the gnomium ("progress") slot
        const int GnomiumIndex = 5;
        static readonly int[] Last = new int[ResourceCount];
        static readonly string[] Known = { "fraggles", "clonk", "scrags", "plasto", "grabble", "gnomium" };
        static readonly Color Gain = new Color(0.55f, 0.9f, 0.55f);
        static readonly Color Lost = new Color(1f, 0.55f, 0.30f);
        static int _pendingSourceFrame = -1;
        static ConfigEntry<bool> _enabled;

        static InventoryBase _inventory;
        static bool _seeded;
        static bool _namesLogged;
        static bool _announceHooked;

        // A round's start restocks the deposit; the settle window opened when
        // a round begins keeps that from reading as arrivals.
        static bool _wasInRound;

        // Changes within a few seconds of subscribing to a new deposit
        // inventory, or of a round's start, are taken as a new baseline
        // rather than as deliveries.
        static float _settleUntil;
        const float SettleSeconds = 3f;

        // An arrival and a discard are different facts and are announced as
        // separate lines.
        const string ReceivedPrefix = "recv|";
        const string DiscardPrefix = "disc|";

        // Source of the next delivery, noted by the postfix on
        // StealableObject.TryConsumeResources. Deliveries without one fall
        // back to a line without a "from X" tail.
        static string _pendingSource;

        internal static ConfigEntry<bool> EnabledEntry { get { return _enabled; } }

        internal static void Bind(ConfigFile cfg)
        {
            _enabled = cfg.Bind("Tasks", "ResourceMessages", true,
                "Show a message when the stockpile gains resources — for example when " +
                "Bob hauls something home. Reads 'Received 2 metal — now 8/10'.");
        }

        internal static void Tick()
        {
            // Turning the option off also detaches from the deposit, so a later re-enable
            // subscribes and seeds again.
            if (_enabled == null || !_enabled.Value) { Unsubscribe(); return; }

            // A fresh round restocks the deposit: let it settle first.
            bool inRound = RoundTimer.IsInRound();
            // Only the step into a round opens a settle window; leaving a round does not.
            if (inRound != _wasInRound)
            {
                _wasInRound = inRound;
                if (inRound) Settle();
            }

            try
            {
                InventoryBase inv = Resolve();
                // The same deposit stays subscribed; only a new deposit instance leads to a
                // re-subscribe and a new baseline.
                if (inv == null || inv == _inventory) return;
                Unsubscribe();
                _inventory = inv;
                _inventory.inventoryChangeEvent += OnInventoryChanged;
                // Hooked once for the session, not per inventory, so a re-subscribe does not
                // announce each notice twice.
                if (!_announceHooked) { NetGate.Announced += OnAnnounced; _announceHooked = true; }
                Seed();
                Settle();
                Plugin.Log.LogInfo("[Res] watching the deposit inventory.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Res] subscribe: " + e.Message);
            }
        }

        static InventoryBase Resolve()
        {
            try { return GameProgressionManager.Instance.Deposit.ResourceInventory; }
            catch { return null; }
        }

        static void Unsubscribe()
        {
            // With nothing subscribed there is nothing to detach, and _seeded is kept as it was.
            if (_inventory == null) { _inventory = null; return; }
            try { _inventory.inventoryChangeEvent -= OnInventoryChanged; }
            catch { }
            _inventory = null;
            // A new inventory needs its own baseline before any change can be compared.
            _seeded = false;
        }

        static void Settle()
        {
            _settleUntil = Time.unscaledTime + SettleSeconds;
        }

        static void Seed()
        {
            try
            {
                ResourceStorage.ResourceAmounts amounts = _inventory.FindResourceAmountsInInventory();
                for (int i = 0; i < ResourceCount; i++) Last[i] = amounts[i];
                _seeded = true;
            }
            catch (Exception e) { _seeded = false; Plugin.Log.LogWarning("[Res] seed: " + e.Message); }
        }

        static void OnInventoryChanged(NetworkListEvent<InventoryBase.InventoryItem> e)
        {
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                // The first change after an unseeded state only records the baseline.
                if (!_seeded) { Seed(); return; }

                bool inRound = RoundTimer.IsInRound();

                // Outside a round, or while settling, a change is only a new
                // baseline.
                if (!inRound || Time.unscaledTime < _settleUntil)
                {
                    Seed();
                    return;
                }

                LogNamesOnce();
                ResourceStorage.ResourceAmounts amounts = _inventory.FindResourceAmountsInInventory();
                // Arrivals are announced from AddResources instead, which alone
                // still knows what would not fit.
                for (int i = 0; i < ResourceCount; i++) Last[i] = amounts[i];
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Res] change: " + ex.Message); }
        }

        static void Push(string text)
        {
            Hud.Toasts.Push(text, Gain);
            Plugin.Log.LogInfo("[Res] " + text);
        }

        // Stash the source for the AddResources postfix that follows. The
        // pending source is cleared as soon as it is taken, so a later,
        // unrelated change can't pick it up.
        internal static void NoteSource(string source)
        {
            _pendingSource = source;
            // Stamp the frame the source was noted: a stamp from another
            // frame is stale, and would credit a "from X" to whatever
            // happened to be arriving next.
            _pendingSourceFrame = Time.frameCount;
        }

        internal static string TakeSourceForPatch()
        {
            return TakeSource();
        }

        static string TakeSource()
        {
            // A source noted in an earlier frame is dropped, so only an AddResources in the same
            // frame as the consume gets the "from X".
            if (_pendingSourceFrame != Time.frameCount) return null;
            string s = _pendingSource;
            // Cleared on taking, so one consume names only one delivery.
            _pendingSource = null;
            return s;
        }

        /// <summary>
        /// Called once per resource after every AddResources, with what arrived and
        /// what did not fit. nowHeld is the stock after the pass, measured as AddResources
        /// left it.
        /// </summary>
        internal static void NoteDelivery(int index, int stored, int discarded, int nowHeld, string source)
        {
            if (_enabled == null || !_enabled.Value) return;
            // The same gates as the change event: restocks outside a round or while settling are
            // neither shown nor broadcast.
            if (!RoundTimer.IsInRound() || Time.unscaledTime < _settleUntil) return;

            if (stored > 0)
            {
                ShowReceived(index, stored, nowHeld, source);
                // Payload "recv|index|count|nowHeld|source"; source comes last so OnAnnounced can
                // keep it whole. A null source leaves an empty last field.
                NetGate.Broadcast(ReceivedPrefix + index + "|" + stored + "|" + nowHeld + "|" + source);
            }
            if (discarded > 0)
            {
                ShowDiscard(index, discarded, nowHeld, source);
                NetGate.Broadcast(DiscardPrefix + index + "|" + discarded + "|" + nowHeld + "|" + source);
            }
        }

        static void ShowReceived(int index, int count, int nowHeld, string source)
        {
            try
            {
                int max = MaxFor(index);
                // A cap of 0 means it could not be found, so the stock is shown without "/max".
                string now = max > 0 ? nowHeld + "/" + max : nowHeld.ToString();
                string from = string.IsNullOrEmpty(source) ? "" : " from " + source;
                string text = "Received " + count + " " + Label(index) + from + "   —   now " + now;
                Hud.Toasts.Push(text, Gain);
                Plugin.Log.LogInfo("[Res] " + text);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Res] received message: " + e.Message);
            }
        }

        static void ShowDiscard(int index, int discarded, int nowHeld, string source)
        {
            try
            {
                string label = Label(index);
                int max = MaxFor(index);
                string full = max > 0 ? "full at " + nowHeld + "/" + max : "full at " + nowHeld;
                string from = string.IsNullOrEmpty(source) ? "" : " from " + source;
                string text = "Discarded " + discarded + " " + label + from + "   —   " + full;
                Hud.Toasts.Push(text, Lost);
                Plugin.Log.LogInfo("[Res] " + text);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Res] discard message: " + e.Message); }
        }

        internal static void OnAnnounced(string payload)
        {
            if (payload == null || _enabled == null || !_enabled.Value) return;
            try
            {
                bool received = payload.StartsWith(ReceivedPrefix, StringComparison.Ordinal);
                bool discard = payload.StartsWith(DiscardPrefix, StringComparison.Ordinal);
                if (!received && !discard) return;

                // The source is whatever follows the third bar; source
                // names don't contain '|'.
                string[] parts = payload.Substring((received ? ReceivedPrefix : DiscardPrefix).Length).Split('|', 4);
                // A source is optional; index, count and nowHeld are required.
                if (parts.Length < 3) return;
                int index;
                // The index is range-checked before it reaches Known.
                if (!int.TryParse(parts[0], out index) || index < 0 || index >= ResourceCount) return;
                int count;
                if (!int.TryParse(parts[1], out count)) return;
                int nowHeld;
                if (!int.TryParse(parts[2], out nowHeld)) return;
                string source = parts.Length > 3 ? parts[3] : null;

                if (received) ShowReceived(index, count, nowHeld, source);
                else ShowDiscard(index, count, nowHeld, source);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Res] delivery notice: " + e.Message);
            }
        }

        // Cap for a stock slot: the item's max stack size; gnomium is the
        // quota's own tally, so its cap is the quota.
        static int MaxFor(int index)
        {
            try
            {
                if (index == GnomiumIndex) return GameProgressionManager.Instance.Deposit.Quota;
                string internalName = ResourceStorage.GetResourceName(index);
                // Resolves through the deposit inventory, so it returns 0 before one is
                // subscribed.
                ItemData data = _inventory.GetItemData(internalName, out _);
                return data != null ? _inventory.GetMaxStackSize(data) : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// The player-facing name, followed by the internal name in brackets
        /// when the two differ.
        /// </summary>
        static string Label(int index)
        {
            string display = DisplayName(index);
            string internalName;
            try { internalName = ResourceStorage.GetResourceName(index); }
            catch { return display; }
            // The bracketed internal name is added only when it differs from the display name,
            // ignoring case.
            if (string.IsNullOrEmpty(internalName) || internalName.Equals(display, StringComparison.OrdinalIgnoreCase))
                return display;
            return display + " (" + internalName + ")";
        }

        /// <summary>
        /// The player-facing name, read from the localised "ResourceIcons"
        /// table: a name attribute when the entry has one, otherwise the text
        /// without its tags. Falls back to a known name where the table
        /// yields nothing usable.
        /// </summary>
        static string DisplayName(int index)
        {
            string internalName;
            try { internalName = ResourceStorage.GetResourceName(index); }
            catch { return "resources"; }

            string text = RawLocalized(internalName);
            // An empty lookup falls back to the built-in name for the same slot.
            if (string.IsNullOrEmpty(text)) return Known[index];

            // A name attribute in the entry's markup is preferred over its visible text.
            Match named = Regex.Match(text, "name\\s*=\\s*\"([^\"]+)\"");
            if (named.Success) return named.Groups[1].Value;

            string clean = Regex.Replace(text, "<[^>]*>", "").Trim();
            // Text that only echoes the key, reports a missing entry, or is longer than 24
            // characters is not treated as a name.
            if (string.IsNullOrEmpty(clean) || clean.Equals(internalName, StringComparison.OrdinalIgnoreCase)
                || clean.IndexOf("no translation", StringComparison.OrdinalIgnoreCase) >= 0
                || clean.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0
                || clean.Length > 24) return Known[index];
            return clean;
        }

        static string RawLocalized(string internalName)
        {
            try
            {
                return LocalizationSettings.StringDatabase.GetLocalizedString(
                    (TableReference)"ResourceIcons", (TableEntryReference)internalName.ToLowerInvariant());
            }
            catch { return null; }
        }

        /// <summary>
        /// One log line with every resource's internal name, display name and
        /// raw localised text, and each stock's cap, on the first change of
        /// the session.
        /// </summary>
        static void LogNamesOnce()
        {
            if (_namesLogged) return;
            // Set before the probe, so a failure inside it is logged once and not retried.
            _namesLogged = true;
            try
            {
                var sb = new StringBuilder("[Res] resource names: ");
                for (int i = 0; i < ResourceCount; i++)
                {
                    if (i > 0) sb.Append(", ");
                    string internalName = ResourceStorage.GetResourceName(i);
                    sb.Append(internalName).Append(" -> '").Append(DisplayName(i))
                      .Append("' [raw: ").Append(RawLocalized(internalName) ?? "(none)").Append(']');
                }
                sb.Append("   | stack caps: ");
                for (int i = 0; i < ResourceCount; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(ResourceStorage.GetResourceName(i)).Append('=').Append(MaxFor(i));
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Res] name probe: " + e.Message); }
        }
    }

    /// <summary>
    /// What could not be stored is destroyed without a word. Wrapping AddResources
    /// catches every caller.
    /// </summary>
    [HarmonyPatch(typeof(InventoryBase), nameof(InventoryBase.AddResources))]
    static class InventoryAddResourcesPatch
    {
        // Baseline snapshot, taken at the instant before AddResources runs.
        static void Prefix(InventoryBase __instance, out int[] __state)
        {
            __state = null;
            try
            {
                // Only the deposit's inventory is tracked; a null state tells the postfix to skip
                // other inventories.
                if (__instance != GameProgressionManager.Instance.Deposit.ResourceInventory) return;
                ResourceStorage.ResourceAmounts before = __instance.FindResourceAmountsInInventory();
                // Sized from the game's own count, and the postfix loops over the same count, so
                // the snapshot matches both.
                var snap = new int[ResourceStorage.ResourceCount];
                for (int i = 0; i < snap.Length; i++) snap[i] = before[i];
                __state = snap;
            }
            catch { /* non-fatal — Postfix will just no-op */ }
        }

        // Compare what arrived against what the stockpile grew by, resource by
        // resource, and announce whichever each one is.
        static void Postfix(InventoryBase __instance, ResourceStorage.ResourceAmounts amounts, int[] __state)
        {
            if (__state == null || amounts == null) return;
            try
            {
                ResourceStorage.ResourceAmounts after = __instance.FindResourceAmountsInInventory();
                string source = ResourceMessages.TakeSourceForPatch();
                for (int i = 0; i < ResourceStorage.ResourceCount; i++)
                {
                    int arrived = amounts[i];
                    if (arrived <= 0) continue;

                    // The stockpile's actual growth. Example: 8 held, 5 arrive, cap 10: after =
                    // 10, kept = 2, discarded = 3.
                    int kept = after[i] - __state[i];
                    // Whatever arrived but did not show up as growth is counted as discarded.
                    int discarded = arrived - kept;
                    // Note that nowHeld is the stock after the call, so a discard reads as "full
                    // at" the capped amount.
                    ResourceMessages.NoteDelivery(i, kept, discarded, after[i], source);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Res] discard check: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Name the source of the next AddResources call: when a stealable object
    /// pays out its resources, the delivery that follows in the same frame is
    /// credited to it.
    /// </summary>
    [HarmonyPatch(typeof(StealableObject), nameof(StealableObject.TryConsumeResources))]
    static class StealableConsumePatch
    {
        // Only a successful consume names a source.
        static void Postfix(StealableObject __instance, bool __result)
        {
            // A failed consume pays nothing, so it must not name the next delivery.
            if (!__result || __instance == null) return;
            try { ResourceMessages.NoteSource(Describe(__instance)); }
            catch { /* non-fatal */ }
        }

        static string Describe(StealableObject obj)
        {
            // itemType names the object only when one was set; otherwise the
            // object's own name is used.
            try
            {
                StealableObject.SpecificItemType t = obj.itemType;
                // Underscores in the enum name become spaces for display.
                if (t != StealableObject.SpecificItemType.None) return t.ToString().Replace('_', ' ');
            }
            catch { }
            return Prettify(obj.name);
        }

        static string Prettify(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            int cloneAt = raw.IndexOf("(Clone)", StringComparison.Ordinal);
            // Unity appends "(Clone)" to instantiated object names; it is cut off before display.
            if (cloneAt >= 0) raw = raw.Substring(0, cloneAt);
            raw = raw.Replace('_', ' ').Trim();
            var sb = new StringBuilder(raw.Length + 8);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // Inserts a space at each lower-to-upper step, so "GoldBar" becomes "Gold Bar";
                // runs of capitals and existing spaces are left alone.
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(raw[i - 1]) && raw[i - 1] != ' ') sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
