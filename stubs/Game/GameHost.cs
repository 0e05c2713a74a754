// Stand-in only, not a type of the game: how the example and the tests put the game's scenes in place
// and drive game actions, in place of the game's level loading, player input and physics.
//   Reset()                                  every object destroyed, input released
//   LoadShop(checkPosition) / LoadLevel(haulGoal, modules)
//                                            a new scene: every object not marked DontDestroyOnLoad goes (players
//                                            stay, revived); the run managers are made once, then the scene's own
//   AddPlayer(actor, position)               an avatar of that actor; the local actor's (or, without a
//                                            room, the first) becomes PlayerAvatar.instance
//   AddExtractionPoint, AddValuable, AddBox, AddCart, AddTruck, AddChargingStation, DefineItem, AddItem,
//   AddItemVolume, StockShop, AddUpgradeStand, AddEnemy, AddReviveItem: the level's content
//   Hold(key, held) / Press(key)             input that SemiFunc.InputHold / InputDown read from the next frame
//   Grab / GrabStatic / Release, Place, AimAt, PressButton, HurtEnemy, Kill, Frames(count, dt)

using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

/// <summary>
/// Holds the harness state in static fields that persist between calls until Reset: the player
/// list, the key sets and frame maps, a cached holder for item and surplus-bag templates, and the
/// check counter. LoadShop or LoadLevel must come before the content calls that read scene
/// singletons: StockShop uses ShopManager.instance, and AddExtractionPoint refreshes
/// RoundDirector.instance only when it exists. Hold and Press store Time.frameCount + 1, so
/// InputHeld and InputWentDown report them only during the next Engine.Step. BeginScene clears
/// checkCounter, so check names start again at "Extraction Point 1" in each scene.
/// </summary>
public static class GameHost
{
    private static readonly List<PlayerAvatar> players = new List<PlayerAvatar>();
    private static readonly HashSet<InputKey> held = new HashSet<InputKey>();
    private static readonly Dictionary<InputKey, int> downFrame = new Dictionary<InputKey, int>();
    private static readonly Dictionary<InputKey, int> pressFrame = new Dictionary<InputKey, int>();
    private static GameObject prefabHolder;
    private static GameObject[] surplusPrefabs;
    private static int checkCounter;

    // ------------------------------------------------------------------ lifetime and scenes

    /// <summary>Destroys every object (Engine.Reset), forgets the players and releases all input.</summary>
    public static void Reset()
    {
        Engine.Reset();
        players.Clear();
        held.Clear();
        downFrame.Clear();
        pressFrame.Clear();
        prefabHolder = null;
        surplusPrefabs = null;
        checkCounter = 0;
    }

    /// <summary>The shop: ShopManager, the shop's check at shopCheckPosition and the cost label.</summary>
    public static ShopManager LoadShop(Vector3 shopCheckPosition = default)
    {
        BeginScene(RunManager.LevelKind.Shop);
        GameObject root = SceneObject("Shop Manager");
        ShopManager shop = root.AddComponent<ShopManager>();
        ExtractionPoint check = AddExtractionPoint(shopCheckPosition);
        check.isShop = true;
        check.name = "Extraction Point Shop";
        GameObject label = SceneObject("Shop Cost UI");
        ShopCostUI cost = label.AddComponent<ShopCostUI>();
        cost.textMeshPro = label.AddComponent<TextMeshProUGUI>();
        return shop;
    }

    /// <summary>A level: RoundDirector with this haul goal per check, the HUD, the map and the valuable director.</summary>
    public static RoundDirector LoadLevel(int haulGoal = 5000, int modules = 6)
    {
        BeginScene(RunManager.LevelKind.Level);
        RunManager.instance.levelModuleCount = modules;
        RoundDirector round = RoundDirector.instance;
        round.haulGoal = haulGoal;

        GameObject hud = SceneObject("Haul UI");
        HaulUI haulUI = hud.AddComponent<HaulUI>();
        haulUI.Text = hud.AddComponent<TextMeshProUGUI>();
        SceneObject("Aim").AddComponent<Aim>();

        GameObject valuables = SceneObject("Valuable Director");
        ValuableDirector director = valuables.AddComponent<ValuableDirector>();
        director.totalMaxValueCurve1 = Curve(20000f, 60000f);
        director.totalMaxValueCurve2 = Curve(60000f, 120000f);
        director.tinyMaxAmountCurve1 = Curve(4f, 8f);
        director.tinyMaxAmountCurve2 = Curve(8f, 12f);
        director.smallMaxAmountCurve1 = Curve(4f, 8f);
        director.smallMaxAmountCurve2 = Curve(8f, 12f);
        director.mediumMaxAmountCurve1 = Curve(2f, 5f);
        director.mediumMaxAmountCurve2 = Curve(5f, 8f);
        director.bigMaxAmountCurve1 = Curve(1f, 3f);
        director.bigMaxAmountCurve2 = Curve(3f, 5f);
        director.wideMaxAmountCurve1 = Curve(1f, 2f);
        director.wideMaxAmountCurve2 = Curve(2f, 3f);
        director.tallMaxAmountCurve1 = Curve(1f, 2f);
        director.tallMaxAmountCurve2 = Curve(2f, 3f);
        director.veryTallMaxAmountCurve1 = Curve(0f, 1f);
        director.veryTallMaxAmountCurve2 = Curve(1f, 2f);
        director.totalMaxAmount = 20;
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            director.SetupHost();
        }

        GameObject trail = SceneObject("Map Backtrack");
        MapBacktrack backtrack = trail.AddComponent<MapBacktrack>();
        for (int i = 0; i < 5; i++)
        {
            GameObject dot = new GameObject("Backtrack Point " + i);
            dot.transform.SetParent(trail.transform, false);
            SpriteRenderer sprite = dot.AddComponent<SpriteRenderer>();
            MapBacktrackPoint point = dot.AddComponent<MapBacktrackPoint>();
            point.spriteRenderer = sprite;
            backtrack.points.Add(point);
        }
        return round;
    }

    private static AnimationCurve Curve(float start, float end)
    {
        return new AnimationCurve(new Keyframe(0f, start), new Keyframe(1f, end));
    }

    private static void BeginScene(RunManager.LevelKind kind)
    {
        EnsureRun();
        Engine.UnloadScene();
        checkCounter = 0;
        players.RemoveAll(player => player == null);
        foreach (PlayerAvatar player in players)
        {
            if (player.physGrabber != null)
            {
                player.physGrabber.ReleaseObject();
            }
            player.Revive(true);
            player.playerHealth = 100;
        }
        RunManager.instance.levelKind = kind;
        RunManager.instance.levelChangeRequested = false;
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        SceneObject("Round Director").AddComponent<RoundDirector>();
    }

    private static void EnsureRun()
    {
        if (RunManager.instance != null)
        {
            return;
        }
        GameObject run = new GameObject("Run");
        Object.DontDestroyOnLoad(run);
        run.AddComponent<RunManager>();
        run.AddComponent<StatsManager>();
        run.AddComponent<ItemManager>();
        run.AddComponent<PunManager>();
        run.AddComponent<GameDirector>();
    }

    private static GameObject SceneObject(string name)
    {
        return new GameObject(name);
    }

    private static GameObject ScenePrimitive(string name, PrimitiveType type, Vector3 position, float scale)
    {
        GameObject body = GameObject.CreatePrimitive(type);
        body.name = name;
        body.transform.position = position;
        body.transform.localScale = Vector3.one * scale;
        return body;
    }

    /// <summary>Inactive holder: templates under it are not live, their clones are.</summary>
    private static Transform Prefabs()
    {
        if (prefabHolder == null)
        {
            prefabHolder = new GameObject("Stand-in Prefabs");
            Object.DontDestroyOnLoad(prefabHolder);
            prefabHolder.SetActive(false);
        }
        return prefabHolder.transform;
    }

    // ------------------------------------------------------------------ players

    /// <summary>A player owned by this actor (PhotonView, PhysGrabber, RoomVolumeCheck, visuals, camera, death head).</summary>
    public static PlayerAvatar AddPlayer(int actor, Vector3 position)
    {
        GameObject body = new GameObject("Player " + actor);
        Object.DontDestroyOnLoad(body);
        body.transform.position = position;
        PhotonView view = body.AddComponent<PhotonView>();
        view.OwnerActorNr = actor;
        RoomVolumeCheck rooms = body.AddComponent<RoomVolumeCheck>();
        PhysGrabber grabber = body.AddComponent<PhysGrabber>();
        PlayerAvatar avatar = body.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.physGrabber = grabber;
        avatar.RoomVolumeCheck = rooms;
        avatar.playerName = "Player " + actor;
        grabber.playerAvatar = avatar;
        grabber.photonView = view;

        GameObject visuals = new GameObject("Visuals");
        visuals.transform.SetParent(body.transform, false);
        PlayerAvatarVisuals look = visuals.AddComponent<PlayerAvatarVisuals>();
        GameObject top = new GameObject("Top Head Middle");
        top.transform.SetParent(visuals.transform, false);
        top.transform.localPosition = new Vector3(0f, 1.9f, 0f);
        look.attachPointTopHeadMiddle = top.transform;
        avatar.playerAvatarVisuals = look;

        GameObject eye = new GameObject("Local Camera");
        eye.transform.SetParent(body.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        avatar.localCamera = eye.AddComponent<PlayerLocalCamera>();

        GameObject head = new GameObject("Death Head " + avatar.playerName);
        Object.DontDestroyOnLoad(head);
        head.transform.position = position;
        PlayerDeathHead deathHead = head.AddComponent<PlayerDeathHead>();
        head.SetActive(false);
        avatar.playerDeathHead = deathHead;

        int local = PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
        bool isLocal = local == actor || (local < 0 && PlayerAvatar.instance == null);
        if (isLocal)
        {
            avatar.isLocal = true;
            grabber.isLocal = true;
            PlayerAvatar.instance = avatar;
            body.AddComponent<PlayerController>();
            // The local eye is the main camera.
            eye.tag = "MainCamera";
            eye.AddComponent<Camera>();
        }
        players.Add(avatar);
        return avatar;
    }

    /// <summary>The player dies where it stands.</summary>
    public static void Kill(PlayerAvatar player)
    {
        player.PlayerDeath(-1);
    }

    // ------------------------------------------------------------------ level content

    /// <summary>A check at this position; the round's check list is refreshed.</summary>
    public static ExtractionPoint AddExtractionPoint(Vector3 position)
    {
        checkCounter++;
        GameObject root = SceneObject("Extraction Point " + checkCounter);
        root.transform.position = position;
        PhotonView view = root.AddComponent<PhotonView>();
        ExtractionPoint point = root.AddComponent<ExtractionPoint>();
        point.photonView = view;

        GameObject button = GameObject.CreatePrimitive(PrimitiveType.Cube);
        button.name = "Extraction Button";
        button.transform.SetParent(root.transform, false);
        button.transform.localPosition = new Vector3(0f, 1f, point.areaExtents.z + 0.5f);
        button.transform.localScale = Vector3.one * 0.3f;
        button.AddComponent<PhotonView>();
        point.buttonGrab = button.AddComponent<StaticGrabObject>();
        point.buttonGrab.colliderTransform = button.transform;
        point.button = button.GetComponent<Renderer>();

        GameObject model = GameObject.CreatePrimitive(PrimitiveType.Cube);
        model.name = "Extraction Point Model";
        model.transform.SetParent(root.transform, false);
        model.transform.localPosition = new Vector3(0f, 2f, point.areaExtents.z + 0.3f);
        Object.Destroy(model.GetComponent<Collider>());
        Material paint = new Material(Shader.Find("Standard"));
        paint.name = "Extraction Point";
        model.GetComponent<Renderer>().sharedMaterial = paint;

        point.spotlight1 = Child(root, "Spotlight 1", new Vector3(-1f, 3f, 0f)).AddComponent<Light>();
        point.spotlight2 = Child(root, "Spotlight 2", new Vector3(1f, 3f, 0f)).AddComponent<Light>();
        point.haulGoalScreen = Child(root, "Haul Goal Screen", new Vector3(0f, 2.5f, point.areaExtents.z)).AddComponent<TextMeshPro>();
        point.surplusSpawnTransform = Child(root, "Surplus Spawn", new Vector3(0f, 0.5f, -point.areaExtents.z - 1f)).transform;
        point.mapActive = new[] { MapFloor(root, "Map Floor Active") };
        point.mapUsed = new[] { MapFloor(root, "Map Floor Used") };
        point.mapUsed[0].MapObject.gameObject.SetActive(false);
        point.mapActive[0].MapObject.gameObject.SetActive(false);

        GameObject[] bags = SurplusPrefabs();
        point.surplusValuableSmall = bags[0];
        point.surplusValuableMedium = bags[1];
        point.surplusValuableBig = bags[2];

        if (RoundDirector.instance != null)
        {
            RoundDirector.instance.ExtractionPointsRefresh();
        }
        return point;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    // Map floors live outside the check's hierarchy (they are map graphics, not the check's model).
    private static DirtFinderMapFloor MapFloor(GameObject root, string name)
    {
        GameObject floor = SceneObject(root.name + " " + name);
        floor.transform.position = root.transform.position;
        DirtFinderMapFloor tile = floor.AddComponent<DirtFinderMapFloor>();
        GameObject drawn = GameObject.CreatePrimitive(PrimitiveType.Quad);
        drawn.name = "Map Object";
        drawn.transform.SetParent(floor.transform, false);
        Object.Destroy(drawn.GetComponent<Collider>());
        tile.MapObject = drawn.AddComponent<MapObject>();
        return tile;
    }

    private static GameObject[] SurplusPrefabs()
    {
        if (surplusPrefabs != null && surplusPrefabs[0] != null)
        {
            return surplusPrefabs;
        }
        string[] names = { "Surplus Valuable Small", "Surplus Valuable Medium", "Surplus Valuable Big" };
        surplusPrefabs = new GameObject[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            GameObject template = BuildValuable(names[i], Vector3.zero, 0f).gameObject;
            template.transform.SetParent(Prefabs(), false);
            StandInRoom.RegisterPrefab("Valuables/" + names[i], template);
            surplusPrefabs[i] = template;
        }
        return surplusPrefabs;
    }

    /// <summary>A valuable worth this much (dollars).</summary>
    public static ValuableObject AddValuable(Vector3 position, float value, string name = null)
    {
        return BuildValuable(name ?? "Valuable " + Mathf.RoundToInt(value), position, value);
    }

    /// <summary>Used by the enemy stand-in for the orbs a kill drops.</summary>
    internal static ValuableObject MakeValuable(string name, Vector3 position, float value)
    {
        return AddValuable(position, value, name);
    }

    private static ValuableObject BuildValuable(string name, Vector3 position, float value)
    {
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.name = name;
        body.transform.position = position;
        body.transform.localScale = Vector3.one * 0.5f;
        body.tag = "Phys Grab Object";
        PhotonView view = body.AddComponent<PhotonView>();
        body.AddComponent<Rigidbody>();
        RoomVolumeCheck rooms = body.AddComponent<RoomVolumeCheck>();
        PhysGrabObjectImpactDetector impact = body.AddComponent<PhysGrabObjectImpactDetector>();
        PhysGrabObject grab = body.AddComponent<PhysGrabObject>();
        ValuableObject valuable = body.AddComponent<ValuableObject>();
        grab.photonView = view;
        grab.impactDetector = impact;
        impact.physGrabObject = grab;
        impact.valuableObject = valuable;
        valuable.physGrabObject = grab;
        valuable.roomVolumeCheck = rooms;
        valuable.DollarValueSetLogic(value);
        GameObject dot = new GameObject("Map Dot");
        dot.transform.SetParent(body.transform, false);
        dot.AddComponent<MapCustom>();
        return valuable;
    }

    /// <summary>A box of value (an item that counts for the haul in a check).</summary>
    public static ItemValuableBox AddBox(Vector3 position, int value)
    {
        GameObject body = ScenePrimitive("Valuable Box", PrimitiveType.Cube, position, 0.6f);
        PhotonView view = body.AddComponent<PhotonView>();
        RoomVolumeCheck rooms = body.AddComponent<RoomVolumeCheck>();
        PhysGrabObjectImpactDetector impact = body.AddComponent<PhysGrabObjectImpactDetector>();
        PhysGrabObject grab = body.AddComponent<PhysGrabObject>();
        ItemValuableBox box = body.AddComponent<ItemValuableBox>();
        grab.photonView = view;
        grab.impactDetector = impact;
        impact.physGrabObject = grab;
        box.physGrabObject = grab;
        box.roomVolumeCheck = rooms;
        box.dollarValueCurrent = value;
        return box;
    }

    /// <summary>A cart (a physics object with a basket).</summary>
    public static PhysGrabCart AddCart(Vector3 position)
    {
        GameObject body = ScenePrimitive("Cart", PrimitiveType.Cube, position, 1f);
        PhotonView view = body.AddComponent<PhotonView>();
        PhysGrabObjectImpactDetector impact = body.AddComponent<PhysGrabObjectImpactDetector>();
        PhysGrabObject grab = body.AddComponent<PhysGrabObject>();
        PhysGrabCart cart = body.AddComponent<PhysGrabCart>();
        grab.photonView = view;
        grab.impactDetector = impact;
        grab.isCart = true;
        impact.physGrabObject = grab;
        cart.physGrabObject = grab;
        GameObject dot = new GameObject("Map Dot");
        dot.transform.SetParent(body.transform, false);
        dot.AddComponent<MapCustom>();
        return cart;
    }

    /// <summary>The truck: room volume, screen (static grab, chat text, lock), healer and four item volumes.</summary>
    public static TruckScreenText AddTruck(Vector3 position)
    {
        GameObject truck = SceneObject("Truck");
        truck.transform.position = position;
        RoomVolume room = truck.AddComponent<RoomVolume>();
        room.Truck = true;
        room.extents = new Vector3(4f, 4f, 6f);

        GameObject screenBody = GameObject.CreatePrimitive(PrimitiveType.Cube);
        screenBody.name = "Truck Screen";
        screenBody.transform.SetParent(truck.transform, false);
        screenBody.transform.localPosition = new Vector3(0f, 1.5f, 4f);
        screenBody.transform.localScale = new Vector3(1f, 0.6f, 0.1f);
        screenBody.AddComponent<PhotonView>();
        StaticGrabObject grab = screenBody.AddComponent<StaticGrabObject>();
        grab.colliderTransform = screenBody.transform;
        TruckScreenText screen = screenBody.AddComponent<TruckScreenText>();
        screen.staticGrabObject = grab;
        screen.staticGrabCollider = screenBody;
        screen.chatMessage = Child(screenBody, "Chat Message", Vector3.zero).AddComponent<TextMeshProUGUI>();
        GameObject lockBody = Child(screenBody, "Screen Lock", Vector3.zero);
        TuckScreenLocked screenLock = lockBody.AddComponent<TuckScreenLocked>();
        screenLock.lockedText = lockBody.AddComponent<TextMeshProUGUI>();
        screen.truckScreenLocked = screenLock;

        // The healer hangs high on the wall (the revive terminal goes below it).
        Child(truck, "Truck Healer", new Vector3(1.5f, 3.5f, 2f)).AddComponent<TruckHealer>();
        itemVolume[] sizes = { itemVolume.small, itemVolume.small, itemVolume.medium, itemVolume.large };
        for (int i = 0; i < sizes.Length; i++)
        {
            ItemVolume slot = Child(truck, "Truck Item Volume " + i, new Vector3(-2f + i, 0.5f, -3f)).AddComponent<ItemVolume>();
            slot.itemVolume = sizes[i];
            slot.truck = true;
        }
        // The run's purchased items are laid into the truck as the level starts.
        if (SemiFunc.IsMasterClientOrSingleplayer() && PunManager.instance != null)
        {
            PunManager.instance.TruckPopulateItemVolumes();
        }
        return screen;
    }

    public static ChargingStation AddChargingStation(Vector3 position)
    {
        GameObject body = SceneObject("Charging Station");
        body.transform.position = position;
        return body.AddComponent<ChargingStation>();
    }

    /// <summary>
    /// An item definition, registered in StatsManager.itemDictionary, with a template registered as
    /// resourcePath "Items/&lt;name&gt;". Batteries for drones, guns, melee and trackers; a toggle
    /// and an upgrade for player upgrades; an equippable for every item but carts.
    /// </summary>
    public static Item DefineItem(string name, itemType type, itemVolume volume, int value, int maxAmount = 2)
    {
        EnsureRun();
        Item def = new Item
        {
            itemName = name,
            itemType = type,
            itemVolume = volume,
            value = value,
            maxAmount = maxAmount,
            resourcePath = "Items/" + name,
        };
        GameObject template = GameObject.CreatePrimitive(PrimitiveType.Cube);
        template.name = name;
        template.transform.SetParent(Prefabs(), false);
        template.transform.localScale = Vector3.one * 0.4f;
        template.tag = "Phys Grab Object";
        template.AddComponent<PhotonView>();
        template.AddComponent<RoomVolumeCheck>();
        template.AddComponent<PhysGrabObjectImpactDetector>();
        template.AddComponent<PhysGrabObject>();
        ItemAttributes attributes = template.AddComponent<ItemAttributes>();
        attributes.item = def;
        attributes.itemName = name;
        attributes.value = value;
        if (type == itemType.drone || type == itemType.gun || type == itemType.melee || type == itemType.tracker)
        {
            template.AddComponent<ItemBattery>().batteryLife = 100f;
        }
        if (type == itemType.player_upgrade)
        {
            template.AddComponent<ItemToggle>();
            template.AddComponent<ItemUpgrade>();
        }
        if (type != itemType.cart && type != itemType.pocket_cart)
        {
            template.AddComponent<ItemEquippable>();
        }
        def.prefab = template;
        StandInRoom.RegisterPrefab(def.resourcePath, template);
        StatsManager.instance.itemDictionary[name] = def;
        return def;
    }

    /// <summary>
    /// An item in the scene. Shop stock (shopItem) has no instance name; an owned item is added to
    /// the run's items (StatsManager.item, itemsPurchased) and carries its instance name.
    /// </summary>
    public static ItemAttributes AddItem(Item def, Vector3 position, bool shopItem)
    {
        GameObject body = Object.Instantiate(def.prefab, position, Quaternion.identity);
        body.name = def.itemName;
        ItemAttributes attributes = body.GetComponent<ItemAttributes>();
        attributes.shopItem = shopItem;
        if (!shopItem && StatsManager.instance != null)
        {
            StatsManager.instance.ItemPurchase(def.itemName);
            attributes.instanceName = StatsManager.instance.ItemAdd(def.itemName);
        }
        return attributes;
    }

    /// <summary>A shelf (or, with truck, a truck slot) for items of this size.</summary>
    public static ItemVolume AddItemVolume(Vector3 position, itemVolume size, bool truck)
    {
        GameObject body = SceneObject("Item Volume " + size);
        body.transform.position = position;
        ItemVolume volume = body.AddComponent<ItemVolume>();
        volume.itemVolume = size;
        volume.truck = truck;
        return volume;
    }

    /// <summary>The shop's offer: these items fill the shop's shelves (PunManager.ShopPopulateItemVolumes).</summary>
    public static void StockShop(params Item[] items)
    {
        ShopManager.instance.potentialItems.Clear();
        ShopManager.instance.potentialItems.AddRange(items);
        PunManager.instance.ShopPopulateItemVolumes();
    }

    public static UpgradeStand AddUpgradeStand(Vector3 position)
    {
        GameObject body = SceneObject("Upgrade Stand");
        body.transform.position = position;
        return body.AddComponent<UpgradeStand>();
    }

    /// <summary>An enemy (EnemyParent root, Enemy and EnemyHealth) with this much health; a kill drops an orb worth orbValue.</summary>
    public static Enemy AddEnemy(Vector3 position, int health, int orbValue)
    {
        GameObject root = SceneObject("Enemy");
        root.transform.position = position;
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.orbValue = orbValue;
        GameObject body = Child(root, parent.enemyName, Vector3.zero);
        EnemyHealth life = body.AddComponent<EnemyHealth>();
        life.healthCurrent = health;
        Enemy enemy = body.AddComponent<Enemy>();
        enemy.Health = life;
        enemy.EnemyParent = parent;
        enemy.CenterTransform = Child(body, "Center", new Vector3(0f, 1f, 0f)).transform;
        life.enemy = enemy;
        parent.Enemy = enemy;
        return enemy;
    }

    public static ItemReviveItem AddReviveItem(Vector3 position)
    {
        GameObject body = ScenePrimitive("Revive Item", PrimitiveType.Cube, position, 0.3f);
        body.AddComponent<PhotonView>();
        body.AddComponent<PhysGrabObject>();
        return body.AddComponent<ItemReviveItem>();
    }

    // ------------------------------------------------------------------ input

    /// <summary>Holds or releases a key; a new hold is also "down" in the next frame.</summary>
    public static void Hold(InputKey key, bool hold)
    {
        if (hold && held.Add(key))
        {
            downFrame[key] = Time.frameCount + 1;
        }
        else if (!hold)
        {
            held.Remove(key);
        }
    }

    /// <summary>A tap: the key is down and held during the next frame only.</summary>
    public static void Press(InputKey key)
    {
        downFrame[key] = Time.frameCount + 1;
        pressFrame[key] = Time.frameCount + 1;
    }

    internal static bool InputHeld(InputKey key)
    {
        return held.Contains(key) || (pressFrame.TryGetValue(key, out int frame) && frame == Time.frameCount);
    }

    internal static bool InputWentDown(InputKey key)
    {
        return downFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;
    }

    // ------------------------------------------------------------------ actions

    /// <summary>The player starts holding the object (through PhysGrabber.StartGrabbingPhysObject).</summary>
    public static bool Grab(PlayerAvatar player, PhysGrabObject target)
    {
        player.physGrabber.StartGrabbingPhysObject(target);
        return player.physGrabber.grabbedPhysGrabObject == target;
    }

    /// <summary>The player starts holding a static grab object (a check button, the truck screen).</summary>
    public static void GrabStatic(PlayerAvatar player, StaticGrabObject target)
    {
        player.physGrabber.StartGrabbingStaticObject(target, target.transform.position);
    }

    public static void Release(PlayerAvatar player)
    {
        player.physGrabber.ReleaseObject();
    }

    /// <summary>Moves an object (a valuable into a check, a cart, a player) and refreshes its room volumes now.</summary>
    public static void Place(Component thing, Vector3 position)
    {
        thing.transform.position = position;
        RoomVolumeCheck rooms = thing.GetComponent<RoomVolumeCheck>();
        if (rooms != null)
        {
            rooms.CheckSet();
        }
    }

    /// <summary>Turns the player's eye (local camera) toward a point, for aimed grabs.</summary>
    public static void AimAt(PlayerAvatar player, Vector3 target)
    {
        Transform eye = player.localCamera.GetOverrideTransform();
        eye.rotation = Quaternion.LookRotation(target - eye.position);
    }

    /// <summary>The player presses the check's button.</summary>
    public static void PressButton(ExtractionPoint point, PlayerAvatar player)
    {
        point.buttonPresser = player;
        point.ButtonPress();
    }

    /// <summary>The attacker hits the enemy (through HurtCollider.EnemyHurt).</summary>
    public static bool HurtEnemy(Enemy enemy, PlayerAvatar attacker, int damage)
    {
        HurtCollider hurt = attacker.GetComponent<HurtCollider>() ?? attacker.gameObject.AddComponent<HurtCollider>();
        hurt.playerCausingHurt = attacker;
        hurt.enemyDamage = damage;
        return hurt.EnemyHurt(enemy);
    }

    /// <summary>Runs frames of the engine.</summary>
    public static void Frames(int count, float deltaTime = 0.1f)
    {
        for (int i = 0; i < count; i++)
        {
            Engine.Step(deltaTime);
        }
    }
}
