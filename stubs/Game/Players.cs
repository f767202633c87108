// Stand-in for the game: the players, their HUD parts and the events around them. Written for
// this project from the plug-in's calls; the game itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class PlayerHealth
{
    public bool Dead;
}

public class CharacterActor : MonoBehaviour
{
    // The middle of the body, a little under a metre above the feet.
    public Vector3 Center
    {
        get { return transform.TransformPoint(new Vector3(0f, 0.9f, 0f)); }
    }
}

public class DismembermentController : MonoBehaviour
{
    public bool IsVitalPartDead { get; set; }
}

public class PlayerNetworking : NetworkBehaviour
{
    public string playerName = "";
    public ulong steamId;
    public bool Tied;
    public PlayerHealth Health = new PlayerHealth();

    public DismembermentController Dismemberment
    {
        get { return GetComponent<DismembermentController>(); }
    }

    public CharacterActor Actor
    {
        get { return GetComponent<CharacterActor>(); }
    }

    /// <summary>The player dies: the local player's dead list names them.</summary>
    public void Die()
    {
        Health.Dead = true;
        PlayerController.Local?.ShowDead(this);
    }

    /// <summary>CPR worked: the player is off the dead list again.</summary>
    public void Revive()
    {
        Health.Dead = false;
        PlayerController.Local?.HideDead(this);
    }
}

public static class PlayerStateEvents
{
    public static event Action<PlayerNetworking> onPlayerLeft;

    /// <summary>A player is gone from the session: off the list, announced, and removed.</summary>
    public static void PlayerLeft(PlayerNetworking player)
    {
        GameProgressionManager.AllPlayers.Remove(player);
        PlayerController.Local?.HideDead(player);
        onPlayerLeft?.Invoke(player);
        UnityEngine.Object.Destroy(player.gameObject);
    }
}

public static class Utils
{
    public static string ResolveName(PlayerNetworking player)
    {
        return player.playerName;
    }
}

public static class SteamPlayer
{
    // The connection a Steam user joined through, found among the players in the session.
    public static ulong GetConnectionId(Steamworks.SteamId id)
    {
        foreach (PlayerNetworking p in GameProgressionManager.AllPlayers)
        {
            if (p != null && p.steamId == id.Value) return p.OwnerClientId;
        }
        throw new KeyNotFoundException("No player with Steam id " + id.Value);
    }
}

public class PlayerCamera : MonoBehaviour
{
    public bool active = true;
}

public class PlayerController : MonoBehaviour
{
    public PlayerNetworking networking;
    public PlayerCamera camera;
    public TextMeshProUGUI[] text_timeLeft = new TextMeshProUGUI[0];
    public GameObject deadTextPanel;
    public Transform deadPlayerTextParent;
    private readonly Dictionary<PlayerNetworking, GameObject> _deadRows = new Dictionary<PlayerNetworking, GameObject>();

    /// <summary>The controller of this machine's player.</summary>
    public static PlayerController Local
    {
        get
        {
            foreach (PlayerController pc in FindObjectsByType<PlayerController>(FindObjectsSortMode.None))
            {
                if (pc.networking != null && pc.networking.IsLocalPlayer) return pc;
            }
            return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        RefreshMouseState();
    }

    private void Update()
    {
        if (networking != null && networking.IsLocalPlayer) UpdateHudInventoryState();
    }

    // Refreshes the HUD each frame; the task list shows the round's game time left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHudInventoryState()
    {
        GameProgressionManager gpm = GameProgressionManager.Instance;
        if (gpm == null) return;
        int minutes = Mathf.CeilToInt(Mathf.Max(0f, gpm.MaxSeconds - gpm.GameTimeInSeconds) / 60f);
        foreach (TextMeshProUGUI label in text_timeLeft)
        {
            label.text = (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
        }
    }

    // While playing, the game keeps the cursor locked to its camera.
    public void RefreshMouseState()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        if (camera != null) camera.active = true;
    }

    // A dead player's name goes on a row of the list; the panel is shown only to the dead.
    internal void ShowDead(PlayerNetworking player)
    {
        if (!_deadRows.ContainsKey(player))
        {
            GameObject row = null;
            for (int i = 0; i < deadPlayerTextParent.childCount && row == null; i++)
            {
                GameObject free = deadPlayerTextParent.GetChild(i).gameObject;
                if (!free.activeSelf && !_deadRows.ContainsValue(free)) row = free;
            }
            if (row == null) row = Instantiate(deadPlayerTextParent.GetChild(0).gameObject, deadPlayerTextParent, false);
            row.GetComponentInChildren<TextMeshProUGUI>(true).text = Utils.ResolveName(player);
            row.SetActive(true);
            _deadRows[player] = row;
        }
        deadTextPanel.SetActive(networking.Health.Dead);
    }

    internal void HideDead(PlayerNetworking player)
    {
        if (_deadRows.TryGetValue(player, out GameObject row))
        {
            _deadRows.Remove(player);
            if (row != null) row.SetActive(false);
        }
        deadTextPanel.SetActive(networking.Health.Dead);
    }
}

public class PlayerOutOfBoundsChecker : MonoBehaviour
{
    public enum LevelBoundsCheckResult { InBounds, OutOfBounds }

    private BoxCollider _trigger;

    public bool TryCacheTrigger()
    {
        if (_trigger == null) _trigger = GetComponent<BoxCollider>();
        return _trigger != null;
    }

    // Inside the level's bounds box, in the box's own space.
    public LevelBoundsCheckResult CheckPlayerBoundsState(Vector3 position)
    {
        Vector3 local = _trigger.transform.InverseTransformPoint(position) - _trigger.center;
        Vector3 half = _trigger.size * 0.5f;
        bool inside = Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
        return inside ? LevelBoundsCheckResult.InBounds : LevelBoundsCheckResult.OutOfBounds;
    }
}

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
    }
}
