/*
 * Stand-in for the game's start: the vanilla content as blank placeholders that carry just the
 * components and fields the mod reads, and the world built in the game's order (game, net, routed
 * RPCs, network scene, item database, then Game.Start spawning the local player), with the ground,
 * the camera, the message display and the chat. A host steps its frames and may end it.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

public static class World
{
    /// <summary>Set by the host before Start to join as a client rather than host the server.</summary>
    public static bool Client;
    public static GameObject Vanilla;
    public static readonly List<GameObject> Prefabs = new();
    public static readonly List<GameObject> Items = new();

    /// <summary>Starts a world with a local player at the spawn point and runs its first frame.</summary>
    public static Player Start(Vector3 spawn = default)
    {
        Localization.instance ??= new Localization();
        if (Vanilla == null) Content.Build();
        ZInput.pressed.Clear();
        new GameObject("_GameCamera").AddComponent<GameCamera>();
        GameObject hud = new("_MessageHud");
        MessageHud messages = hud.AddComponent<MessageHud>();
        GameObject text = new("text", typeof(RectTransform));
        text.transform.SetParent(hud.transform, false);
        messages.m_messageText = text.AddComponent<TextMeshProUGUI>();
        messages.m_messageText.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        new GameObject("_Chat").AddComponent<Chat>();
        GameObject ground = new("_Terrain") { layer = LayerMask.NameToLayer("terrain") };
        ground.AddComponent<Heightmap>();

        GameObject main = new("_GameMain");
        main.SetActive(false);
        Game game = main.AddComponent<Game>();
        game.m_playerPrefab = Prefabs.First(p => p.name == "Player");
        game.m_spawnPoint = spawn;
        main.AddComponent<ZNet>().m_isServer = !Client;
        ZRoutedRpc.instance = new ZRoutedRpc();
        main.AddComponent<ZNetScene>().m_prefabs = Prefabs.ToList();
        main.AddComponent<ObjectDB>().m_items = Items.ToList();
        main.SetActive(true);

        Object.Instantiate(Prefab("forge"), spawn + new Vector3(4f, 0f, 4f), Quaternion.identity);
        Object.Instantiate(Prefab("piece_workbench"), spawn + new Vector3(-4f, 0f, 4f), Quaternion.identity);
        Frame();
        return Player.m_localPlayer;
    }

    public static GameObject Prefab(string name) => Prefabs.FirstOrDefault(p => p.name == name);

    /// <summary>One frame; the keys pressed for it are let go after it.</summary>
    public static void Frame(float dt = 1f / 30f)
    {
        Frames.Step(dt);
        ZInput.pressed.Clear();
    }

    public static void Run(float seconds, float dt = 1f / 30f)
    {
        for (float t = 0f; t < seconds; t += dt) Frame(dt);
    }

    /// <summary>Leaves the world, as going back to the menu does: everything not kept is destroyed.</summary>
    public static void End()
    {
        foreach (GameObject go in Frames.Live.Where(g => g.transform.parent == null && !g.m_kept).ToList()) Object.DestroyImmediate(go);
        Frames.pending.Clear();
        ZRoutedRpc.instance = null;
        Player.m_localPlayer = null;
        Player.s_players.Clear();
    }
}

/// <summary>The vanilla prefabs and items, under one inactive holder kept for the whole run.</summary>
static class Content
{
    static Transform holder;

    internal static void Build()
    {
        World.Vanilla = new GameObject("_Vanilla");
        World.Vanilla.SetActive(false);
        Object.DontDestroyOnLoad(World.Vanilla);
        holder = World.Vanilla.transform;

        Material wood = new(Shader.Find("Custom/Piece")) { name = "woodwall" };
        Material iron = new(Shader.Find("Custom/Piece")) { name = "Ironbeam_mat" };
        Beam("wood_beam", wood);
        Beam("woodiron_beam", iron);

        GameObject forge = Beam("forge", iron);
        forge.GetComponent<Piece>().m_placeEffect = Effects("vfx_Place");
        forge.GetComponent<WearNTear>().m_hitEffect = Effects("vfx_HitSparks");
        forge.GetComponent<WearNTear>().m_destroyedEffect = Effects("vfx_destroyed");
        forge.AddComponent<CraftingStation>().m_name = "$piece_forge";
        GameObject bench = Beam("piece_workbench", wood);
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        GameObject smelter = Beam("smelter", iron);
        Child(smelter, "SmokeSpawner").AddComponent<ParticleSystem>();

        GameObject cart = Beam("Cart", wood);
        GameObject vagon = Child(cart, "Vagon");
        GameObject loop = Child(vagon, "wheel_loop");
        AudioSource rumble = loop.AddComponent<AudioSource>();
        rumble.outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
        rumble.clip = AudioClip.Create("cart_wheels", 4410, 1, 44100, false);
        vagon.AddComponent<Vagon>().m_wheelLoops = new[] { loop.AddComponent<ZSFX>() };

        PieceTable table = Make("_HammerPieceTable").AddComponent<PieceTable>();
        table.m_pieces = new[] { "wood_beam", "woodiron_beam", "piece_workbench", "forge", "smelter", "Cart" }.Select(World.Prefab).ToList();

        Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1).m_buildPieces = table;
        GameObject dig = Make("digg_v3");
        TerrainOp.Settings settings = dig.AddComponent<TerrainOp>().m_settings;
        settings.m_raiseDelta = -0.5f;
        settings.m_raisePower = 3f;
        settings.m_raiseRadius = settings.m_levelRadius = settings.m_paintRadius = 1.5f;
        settings.m_smoothRadius = 2f;
        Item("PickaxeIron", "$item_pickaxe_iron", ItemDrop.ItemData.ItemType.Tool, 1).m_spawnOnHitTerrain = dig;
        Item("BoltIron", "$item_bolt_iron", ItemDrop.ItemData.ItemType.Ammo, 100);
        World.Prefab("BoltIron").AddComponent<LODGroup>();
        foreach (string raw in new[] { "Wood", "Stone", "Iron", "Copper", "Bronze", "Coal", "LeatherScraps" })
            Item(raw, "$item_" + raw.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 50);
        Item("ArmorPaddedCuirass", "$item_chest_pcuirass", ItemDrop.ItemData.ItemType.Chest, 1);
        GameObject worn = Child(World.Prefab("ArmorPaddedCuirass"), "attach_skin");
        worn.AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Custom/Creature")) { name = "PaddedCuirass_mat" } };

        Projectile("bolt_projectile", "vfx_arrowhit");
        Projectile("arrow_projectile", "vfx_arrowhit");
        Projectile("bomb_ooze_projectile", "vfx_ooze_burst");
        Projectile("bomb_fire_projectile", "vfx_fire_burst");
        PlayerPrefab();
    }

    static GameObject Make(string name, string layer = "Default")
    {
        GameObject go = new(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(holder, false);
        World.Prefabs.Add(go);
        return go;
    }

    static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>
    /// Builds one quad of two triangles rather than a closed box, rising from y 0 at z -0.5 to y 1
    /// at z 0.5, so RecalculateBounds still gives bounds one unit along each axis.
    /// </summary>
    static Mesh Cube(string name)
    {
        Mesh mesh = new() { name = name };
        mesh.SetVertices(new List<Vector3> { new(-0.5f, 0f, -0.5f), new(0.5f, 0f, -0.5f), new(0.5f, 1f, 0.5f), new(-0.5f, 1f, 0.5f) });
        mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    static GameObject Beam(string name, Material material)
    {
        GameObject go = Make(name, "piece");
        go.AddComponent<ZNetView>().m_persistent = true;
        GameObject model = Child(go, "model");
        model.AddComponent<MeshFilter>().sharedMesh = Cube(name);
        model.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        go.AddComponent<BoxCollider>().size = Vector3.one;
        go.AddComponent<Piece>().m_name = "$piece_" + name;
        go.AddComponent<WearNTear>();
        return go;
    }

    static EffectList Effects(string name)
    {
        GameObject effect = World.Prefab(name) ?? Make(name);
        if (effect.GetComponent<TimedDestruction>() == null) effect.AddComponent<TimedDestruction>();
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = effect } } };
    }

    static ItemDrop.ItemData.SharedData Item(string name, string shown, ItemDrop.ItemData.ItemType type, int stack)
    {
        GameObject go = Make(name, "item");
        go.AddComponent<ZNetView>();
        Child(go, "model").AddComponent<MeshRenderer>();
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = shown, m_itemType = type, m_maxStackSize = stack };
        drop.m_itemData.m_dropPrefab = go;
        World.Items.Add(go);
        return drop.m_itemData.m_shared;
    }

    static void Projectile(string name, string effect) => Make(name).AddComponent<Projectile>().m_hitEffects = Effects(effect);

    /// <summary>The player: a body of named bones with their bind poses, and a helmet joint on the head.</summary>
    static void PlayerPrefab()
    {
        GameObject player = Make("Player", "character");
        player.AddComponent<ZNetView>();
        CapsuleCollider body = player.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.radius = 0.4f;
        body.height = 1.8f;
        player.AddComponent<Player>();
        VisEquipment look = player.AddComponent<VisEquipment>();
        GameObject visual = Child(player, "Visual");
        List<Transform> bones = new();
        Transform Bone(string name, Transform parent, Vector3 at)
        {
            Transform bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = at;
            bones.Add(bone);
            return bone;
        }
        Transform hips = Bone("Hips", visual.transform, new Vector3(0f, 1f, 0f));
        Transform spine = Bone("Spine", hips, new Vector3(0f, 0.15f, 0f));
        Transform chest = Bone("Spine1", spine, new Vector3(0f, 0.2f, 0f));
        Transform neck = Bone("Neck", chest, new Vector3(0f, 0.25f, 0f));
        Transform head = Bone("Head", neck, new Vector3(0f, 0.1f, 0f));
        foreach ((string side, float x) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            Bone(side + "Arm", Bone(side + "Shoulder", chest, new Vector3(0.15f * x, 0.2f, 0f)), new Vector3(0.12f * x, 0f, 0f));
            Bone(side + "Leg", Bone(side + "UpLeg", hips, new Vector3(0.1f * x, -0.05f, 0f)), new Vector3(0f, -0.45f, 0f));
        }
        Transform joint = new GameObject("Helmet_attach").transform;
        joint.SetParent(head, false);
        joint.localPosition = new Vector3(0f, 0.12f, 0.02f);
        GameObject skin = Child(visual, "body");
        SkinnedMeshRenderer renderer = skin.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = Cube("body");
        renderer.bones = bones.ToArray();
        renderer.rootBone = hips;
        // Each bind pose maps the body's mesh space into one bone's space as the bones stand now,
        // so this build pose is the rest pose of the skin.
        renderer.sharedMesh.bindposes = bones.Select(b => b.worldToLocalMatrix * skin.transform.localToWorldMatrix).ToArray();
        look.m_bodyModel = renderer;
        look.m_helmet = joint;
    }
}
