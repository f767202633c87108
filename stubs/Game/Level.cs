// Stand-in for the game: the one place that builds a level for the host's part (the example host
// and the tests): a solo round with the local player and the HUD parts, Bob with his rig, FSM
// and queue, the deposit, items outside and indoors, the appliances and the key bindings.
using System.Collections.Generic;
using Kamgam.SettingsGenerator;
using NodeCanvas.Framework;
using NodeCanvas.StateMachines;
using Pathfinding.Examples;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

public sealed class Level
{
    public const int StealableLayer = 6, GroundLayer = 8;
    public static readonly string[] BindingIds = { "input.jump", "input.crouch", "input.interact" };

    public GameObject Root;
    public GameProgressionManager Progression;
    public PlayerNetworking LocalPlayer;
    public PlayerController Controller;
    public Bob Bob;
    public GnomiumDeposit Deposit;
    public GnomeHouse House;
    public RoomManager Rooms;
    public StealableLightningSystem Lightning;
    public PlayerTaskManager Tasks;
    public Blowgun Blowgun;
    public Settings Settings;
    public readonly Dictionary<string, StealableObject> Items = new Dictionary<string, StealableObject>();
    private GameObject _bindingsScreen;
    private TMP_FontAsset _font;

    public static Level Current { get; private set; }

    /// <summary>Tears down the level before, builds a new one and starts its round.</summary>
    public static Level BuildSoloRound()
    {
        Current?.Teardown();
        Level level = new Level();
        Current = level;
        level.Build();
        level.Progression.StartLoadingLevel();
        level.Progression.OnGameStarted();
        return level;
    }

    public void Teardown()
    {
        foreach (NetworkObject no in Root.GetComponentsInChildren<NetworkObject>(true)) if (no.IsSpawned) no.Despawn();
        GameProgressionManager.AllPlayers.Clear();
        Object.DestroyImmediate(Root);
        if (Current == this) Current = null;
    }

    private void Build()
    {
        Root = new GameObject("Level");
        Engine.NameLayer(StealableLayer, "Stealable");
        Engine.NameLayer(GroundLayer, "Ground");
        _font = new TMP_FontAsset { name = "GameFont SDF" };
        FillTables();
        UsePipeline();

        Progression = Add<GameProgressionManager>("GameManager", Vector3.zero);
        Progression.GetComponent<NetworkObject>().Spawn();
        Deposit = Add<GnomiumDeposit>("Deposit", new Vector3(0f, 0f, -20f));
        Deposit.ResourceInventory = Deposit.gameObject.AddComponent<InventoryBase>();
        for (int i = 0; i < ResourceStorage.ResourceCount; i++)
        {
            Deposit.ResourceInventory.itemDatabase.Add(new ItemData { name = ResourceStorage.GetResourceName(i), maxStackSize = i == 5 ? 999 : 10 });
        }
        House = Add<GnomeHouse>("GnomeHouse", new Vector3(0f, 0f, -24f));
        Deposit.House = House;
        Progression.Deposit = Deposit;
        Rooms = Add<RoomManager>("Rooms", Vector3.zero);
        Lightning = Add<StealableLightningSystem>("Lightning", Vector3.zero);
        Lightning.layerMask = 1 | (1 << StealableLayer) | (1 << GroundLayer);
        Box("Ground", Root.transform, new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f), false).gameObject.layer = GroundLayer;
        // On the "Ignore Raycast" layer, so rays cast for items pass through the bounds box.
        BoxCollider bounds = Box("LevelBounds", Root.transform, new Vector3(0f, 20f, 0f), new Vector3(120f, 60f, 120f), true);
        bounds.gameObject.layer = 2;
        bounds.gameObject.AddComponent<PlayerOutOfBoundsChecker>();
        BuildTasks();
        BuildBob();
        LocalPlayer = AddPlayer("Host", NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0ul, 76561190000000001ul);
        BuildHud();
        Add<EventSystem>("EventSystem", Vector3.zero);
        BuildItems();
        BuildAppliances();
        Settings = new Settings();
        foreach (string id in BindingIds) Settings.AddBinding(id, "<Keyboard>/" + id.Substring(6, 1));
    }

    /// <summary>A player in the session, standing at the spawn point.</summary>
    public PlayerNetworking AddPlayer(string name, ulong clientId, ulong steamId)
    {
        PlayerNetworking p = Add<PlayerNetworking>(name, new Vector3(2f * GameProgressionManager.AllPlayers.Count, 0f, 0f));
        p.playerName = name;
        p.steamId = steamId;
        p.gameObject.AddComponent<CharacterActor>();
        p.gameObject.AddComponent<DismembermentController>();
        p.GetComponent<NetworkObject>().Spawn(clientId, true);
        GameProgressionManager.AllPlayers.Add(p);
        return p;
    }

    /// <summary>An item with a box collider; pivotOffset moves the box off the item's pivot.</summary>
    public StealableObject AddItem(string name, Vector3 at, StealableObject.SpecificItemType type, int resource, int amount, Vector3 pivotOffset, bool outside)
    {
        StealableObject item = Add<StealableObject>(name, at);
        item.gameObject.layer = StealableLayer;
        item.itemType = type;
        item.resources[resource] = amount;
        item.gameObject.AddComponent<Rigidbody>().centerOfMass = pivotOffset;
        BoxCollider box = item.gameObject.AddComponent<BoxCollider>();
        box.center = pivotOffset;
        box.size = new Vector3(0.4f, 0.4f, 0.4f);
        Transform mesh = new GameObject("Mesh").transform;
        mesh.SetParent(item.transform, false);
        mesh.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "Mesh", bounds = new Bounds(pivotOffset, box.size) };
        mesh.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) };
        item.GetComponent<NetworkObject>().Spawn();
        if (outside) Rooms.StealablesOutside.Add(item);
        Items[name] = item;
        return item;
    }

    /// <summary>The game's key-bindings screen opens, with one resolver per binding.</summary>
    public void OpenBindingsScreen()
    {
        _bindingsScreen = new GameObject("BindingsScreen");
        _bindingsScreen.transform.SetParent(Root.transform, false);
        SettingsProvider provider = new SettingsProvider { Settings = Settings };
        foreach (string id in BindingIds)
        {
            InputBindingUGUIResolver r = new GameObject(id).AddComponent<InputBindingUGUIResolver>();
            r.transform.SetParent(_bindingsScreen.transform, false);
            r.ID = id;
            r.SettingsProvider = provider;
        }
    }

    public void CloseBindingsScreen()
    {
        Object.DestroyImmediate(_bindingsScreen);
    }

    private T Add<T>(string name, Vector3 at) where T : Component
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(Root.transform, false);
        go.transform.position = at;
        if (typeof(NetworkBehaviour).IsAssignableFrom(typeof(T))) go.AddComponent<NetworkObject>();
        return go.AddComponent<T>();
    }

    private static BoxCollider Box(string name, Transform parent, Vector3 at, Vector3 size, bool trigger)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    private void FillTables()
    {
        string[] shown = { "Scrap", "Planks", "Cloth", "Plastic", "Circuits", "Gnomium" };
        for (int i = 0; i < shown.Length; i++)
        {
            LocalizationSettings.StringDatabase.SetEntry("ResourceIcons", ResourceStorage.GetResourceName(i), "<sprite name=\"" + shown[i] + "\">");
        }
        LocalizationSettings.StringDatabase.SetEntry("Tasks", "task_gnomes", "<b>Steal</b> garden gnomes");
        LocalizationSettings.StringDatabase.SetEntry("Tasks", "task_paper", "Take the toilet paper");
    }

    // The game renders with two renderers: the main one with screen effects, and a plain one.
    private static void UsePipeline()
    {
        UniversalRendererData main = new UniversalRendererData { name = "MainRenderer" };
        // ScriptableRendererFeature can be made with new only because of these stubs. In URP it is
        // an abstract class, so a feature must be one of its subclasses.
        main.rendererFeatures.Add(new ScriptableRendererFeature { name = "Fog" });
        UniversalRendererData plain = new UniversalRendererData { name = "PlainRenderer" };
        // Unity's GraphicsSettings.currentRenderPipeline is read-only and reports the pipeline of
        // the current quality level or the default one. These stubs let it be set directly.
        GraphicsSettings.currentRenderPipeline = new UniversalRenderPipelineAsset { renderers = new ScriptableRendererData[] { main, plain } };
    }

    private void BuildTasks()
    {
        GlobalBlackboard global = Add<GlobalBlackboard>("Global", Vector3.zero);
        Tasks = Add<PlayerTaskManager>("TaskManager", Vector3.zero);
        global.AddVariable("taskManager", Tasks);
        Tasks.AddTask(new PlayerTaskBase { name = "GnomeTask", taskKey = "task_gnomes", maxCompleteCount = 3 });
        Tasks.AddTask(new PlayerTaskBase { name = "PaperTask", taskKey = "task_paper", maxCompleteCount = 1 });
    }

    private void BuildBob()
    {
        Bob = Add<Bob>("Bob", new Vector3(0f, 0f, -16f));
        Bob.GetComponent<NetworkObject>().Spawn();
        GameObject rig = new GameObject("Rig");
        rig.transform.SetParent(Bob.transform, false);
        Bob.animator = rig.AddComponent<Animator>();
        // Unity's Animator has no AddParameter, because its parameters come from its
        // AnimatorController and are added through the editor-only
        // AnimatorController.AddParameter. These stubs give the Animator the method.
        Bob.animator.AddParameter("NormalizedSpeed", AnimatorControllerParameterType.Float);
        Bob.animator.AddParameter("HandsUp", AnimatorControllerParameterType.Bool);
        Bob.animator.AddParameter("Wave", AnimatorControllerParameterType.Trigger);
        GameObject body = new GameObject("Body");
        body.transform.SetParent(rig.transform, false);
        SkinnedMeshRenderer skin = body.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = new Mesh { name = "BobMesh", bounds = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(0.8f, 1.8f, 0.5f)) };
        skin.sharedMaterials = new[] { new Material(Shader.Find("Standard")) };
        FSMOwner fsm = Bob.gameObject.AddComponent<FSMOwner>();
        fsm.graph = new Graph { name = "BobBrain" };
        fsm.graph.blackboard.AddVariable<StealableObject>("target", null);
        MineBotAnimation bot = Bob.gameObject.AddComponent<MineBotAnimation>();
        bot.anim = Bob.animator;
    }

    private void BuildHud()
    {
        Controller = LocalPlayer.gameObject.AddComponent<PlayerController>();
        Controller.networking = LocalPlayer;
        GameObject cam = new GameObject("PlayerCamera");
        cam.transform.SetParent(LocalPlayer.transform, false);
        cam.AddComponent<Camera>();
        Controller.camera = cam.AddComponent<PlayerCamera>();
        Blowgun = new GameObject("Blowgun").AddComponent<Blowgun>();
        Blowgun.transform.SetParent(LocalPlayer.transform, false);
        Blowgun.transform.localPosition = new Vector3(0f, 1.5f, 0f);

        Transform hud = Ui("PlayerHud", Root.transform);
        hud.gameObject.AddComponent<Canvas>();
        Transform time = Ui("TimeLeft", Ui("TaskList", hud));
        Ui("Clock", time).gameObject.AddComponent<Image>().sprite = new Sprite { name = "icon_clock" };
        Controller.text_timeLeft = new[] { Text("TimeLeftText", time, "") };

        Transform panel = Ui("DeadPlayersPanel", hud);
        panel.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
        Text("Title", panel, "Dead");
        Controller.deadPlayerTextParent = Ui("List", panel);
        Transform row = Ui("Row", Controller.deadPlayerTextParent);
        Text("Name", row, "").color = new Color(0.85f, 0.85f, 0.85f);
        row.gameObject.SetActive(false);
        Controller.deadTextPanel = panel.gameObject;
        panel.gameObject.SetActive(false);
    }

    private static Transform Ui(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<RectTransform>();
    }

    private TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        TextMeshProUGUI t = Ui(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.font = _font;
        t.text = text;
        return t;
    }

    private void BuildItems()
    {
        AddItem("GardenGnome", new Vector3(-6f, 0.2f, 8f), StealableObject.SpecificItemType.Garden_Gnome, 0, 4, Vector3.zero, true);
        // Lying on its side: the box sits well off the pivot, so the game's own ray misses it.
        AddItem("ToiletPaper", new Vector3(8f, 0.2f, 6f), StealableObject.SpecificItemType.Toilet_Paper, 2, 3, new Vector3(0.7f, 0f, 0f), true);
        AddItem("Fork", new Vector3(4f, 0.2f, 12f), StealableObject.SpecificItemType.Fork, 1, 2, Vector3.zero, true).stuck = true;
        AddItem("Lamp", new Vector3(20f, 0.2f, 20f), StealableObject.SpecificItemType.None, 3, 2, Vector3.zero, false);
    }

    // A microwave, an oven, a fridge, a sauna (not an oven) and a fish tank, along one wall.
    private void BuildAppliances()
    {
        Transform microwave = Add<Microwave>("Microwave", new Vector3(30f, 1f, 0f)).transform;
        Box("DamageZone", microwave, Vector3.zero, new Vector3(0.6f, 0.5f, 0.5f), true);
        foreach ((string name, PlayerContainDamage.DamageType type, float x) in new[] { ("Oven", PlayerContainDamage.DamageType.OVEN, 34f), ("Fridge", PlayerContainDamage.DamageType.FRIDGE, 38f), ("Sauna", PlayerContainDamage.DamageType.SAUNA, 42f) })
        {
            PlayerContainDamage damage = Add<PlayerContainDamage>(name, new Vector3(x, 1f, 0f));
            damage.damageType = type;
            damage.damageCheckCollider = Box("Inside", damage.transform, Vector3.zero, new Vector3(1f, 1.8f, 1f), true);
            if (type == PlayerContainDamage.DamageType.SAUNA) new GameObject("Stove").AddComponent<SaunaStove>().transform.SetParent(damage.transform, false);
        }
        Transform tank = Add<Aquarium>("FishTank", new Vector3(46f, 0.5f, 0f)).transform;
        Box("Glass", tank, new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f), false);
    }
}
