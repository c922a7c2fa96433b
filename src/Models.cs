/*
 * Builds game pieces at runtime from mesh and texture assets, dressing every surface in a textured
 * copy of the vanilla iron beam's material, and gives vehicles a rigid body, tracks, doors, a
 * driver's seat, sounds, tread belts and turning guns. Register records a piece and builds it at
 * once if the scene and item database already exist; otherwise the Harmony patches on ZNetScene
 * and ObjectDB build the prefab when those wake and put it on the hammer. Ensure builds each
 * prefab once under one inactive holder object, and a cache shares one material per texture slot.
 * Stop reverses it all, taking the pieces off the hammer and destroying materials, textures and
 * the holder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gunworks;

/// <summary>
/// Pieces built from models and textures given to the mod as assets, dressed in the
/// material of the vanilla iron beam.
/// </summary>
public static class Models
{
    /// <summary>
    /// One registered piece: the host that gave it, its spec, and the prefab, which stays null
    /// until Ensure has built it.
    /// </summary>
    private sealed class Entry
    {
        public IModHost host;
        public ModelPiece spec;
        public GameObject prefab;
    }

    /// <summary>
    /// Every registered piece in order of registration; prefab names are unique among them, since
    /// Register refuses a second one.
    /// </summary>
    private static readonly List<Entry> entries = new List<Entry>();
    /// <summary>
    /// The inactive parent of all built prefabs, made on first build and destroyed by Stop.
    /// </summary>
    private static GameObject holder;
    /// <summary>
    /// The synthesized engine clip, built on first use and shared by every vehicle.
    /// </summary>
    private static AudioClip engine;
    /// <summary>
    /// Built materials keyed by texture slot name, so parts that name the same slot share one
    /// material and its textures.
    /// </summary>
    private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

    /// <summary>
    /// One piece built of models and textures. A piece registered while the world is
    /// already loaded is added to it right away.
    /// </summary>
    public static void Register(IModHost host, ModelPiece spec)
    {
        // Prefab names are the key for lookups here and in FindVehicle, so a repeated name is
        // logged and dropped rather than replacing the first.
        if (entries.Any(e => e.spec.Prefab == spec.Prefab))
        {
            host.Log.LogError("a piece " + spec.Prefab + " is registered already, " + spec.Name + " is left out");
            return;
        }
        var entry = new Entry { host = host, spec = spec };
        entries.Add(entry);
        // Guns on a mount are flagged as mounted before they are registered, so Guns receives them
        // already marked.
        foreach (MountSpec mount in spec.Mounts)
        {
            mount.Gun.Mounted = true;
            Guns.Register(host, mount.Gun);
        }
        // When the scene has already woken, the ZNetScene.Awake patch won't run for it again, so
        // the piece is built here and its prefab handed over directly.
        if (ZNetScene.instance != null && Ensure(entry, ZNetScene.instance.m_prefabs))
        {
            host.AddPrefabs(ZNetScene.instance, new[] { entry.prefab });
        }
        // AddToHammer goes through every entry, and its Contains check keeps earlier pieces from
        // being added twice.
        if (ObjectDB.instance != null) AddToHammer(ObjectDB.instance);
    }

    /// <summary>
    /// The vehicle and the name of a registered piece, or nulls when no piece has that prefab.
    /// </summary>
    internal static (VehicleSpec, string) FindVehicle(string prefab)
    {
        // A prefab with no entry yields (null, null); a registered piece that is not a vehicle
        // yields (null, its name).
        Entry entry = entries.FirstOrDefault(e => e.spec.Prefab == prefab);
        return (entry?.spec.Vehicle, entry?.spec.Name);
    }

    /// <summary>
    /// Takes the pieces off the hammer, drops a placement ghost of them and frees the
    /// built materials and prefabs.
    /// </summary>
    internal static void Stop()
    {
        // The table is null before the item database exists; then only the ghost reset and the
        // asset cleanup happen.
        PieceTable table = Hammer(ObjectDB.instance);
        var player = Player.m_localPlayer;
        foreach (Entry entry in entries)
        {
            if (table != null && entry.prefab != null) table.m_pieces.Remove(entry.prefab);
            // The placement ghost is an instance whose name begins with the prefab's name, so a
            // ghost of a removed piece is rebuilt from whatever the player has selected.
            if (player != null && player.m_placementGhost != null &&
                player.m_placementGhost.name.StartsWith(entry.spec.Prefab)) player.SetupPlacementGhost();
        }
        entries.Clear();
        // With a graphics device every texture was made by Texture for one of these materials, so
        // it is destroyed along with it; without one they are the iron's and stay.
        foreach (Material material in materials.Values)
        {
            foreach (string channel in new[] { "_MainTex", "_BumpMap", "_MetallicTex" })
            {
                if (material.HasProperty(channel) && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) UnityEngine.Object.Destroy(material.GetTexture(channel));
            }
            UnityEngine.Object.Destroy(material);
        }
        materials.Clear();
        // Destroying the holder destroys every built prefab beneath it.
        if (holder != null) { UnityEngine.Object.Destroy(holder); holder = null; }
    }

    /// <summary>
    /// Builds the entry's prefab from the objects in vanilla, which is the scene's prefab list or
    /// the hammer's pieces depending on the caller. It returns true at once if the prefab is
    /// already built, and returns false without building anything when the iron beam or its iron
    /// material is missing, so a later call with another list can still succeed.
    /// </summary>
    private static bool Ensure(Entry entry, IEnumerable<GameObject> vanilla)
    {
        if (entry.prefab != null) return true;
        GameObject beam = vanilla.FirstOrDefault(go => go != null && go.name == "woodiron_beam");
        Material iron = beam != null
            ? beam.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).FirstOrDefault(m => m != null && m.name == "Ironbeam_mat")
            : null;
        if (iron == null) return false;
        // The holder is inactive so the templates under it stay dormant, and it survives scene
        // loads so the prefabs outlive the scene that built them.
        if (holder == null)
        {
            holder = new GameObject("GunworksModels");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
        }
        ModelPiece spec = entry.spec;
        // Vehicles sit on the "vehicle" layer and other pieces on "piece"; every child copies the
        // root's layer, so all colliders of a piece act alike.
        var root = new GameObject(spec.Prefab) { layer = LayerMask.NameToLayer(spec.Vehicle != null ? "vehicle" : "piece") };
        root.transform.SetParent(holder.transform, false);
        // Persistent, so the network view keeps built instances with the world.
        root.AddComponent<ZNetView>().m_persistent = true;
        var model = new GameObject("model") { layer = root.layer };
        model.transform.SetParent(root.transform, false);
        // The scale is applied once on the model node, so part positions, boxes, tracks and mount
        // pivots are all given in unscaled model units.
        model.transform.localScale = Vector3.one * spec.Scale;
        int triangles = 0;
        foreach ((string mesh, Vector3 at, Quaternion rotation) in spec.Parts)
        {
            Mesh shape = Part(entry, model.transform, mesh, at, rotation, iron);
            // The index array holds three entries per triangle, so 36 indices count as 12
            // triangles; the total only feeds the log line.
            triangles += shape.triangles.Length / 3;
        }
        // The boxes are the collision shape of the piece, since the part meshes get no colliders
        // of their own.
        foreach ((Vector3 center, Vector3 size) in spec.Boxes)
        {
            var collider = model.AddComponent<BoxCollider>();
            collider.center = center;
            collider.size = size;
        }
        if (spec.Vehicle != null)
        {
            triangles += BuildVehicle(entry, root, model.transform, iron,
                vanilla.FirstOrDefault(go => go != null && go.name == "Cart"));
        }
        var piece = root.AddComponent<Piece>();
        piece.m_name = spec.Name;
        piece.m_description = spec.Description;
        piece.m_icon = Files.Icon(entry.host, spec.Icon);
        piece.m_category = spec.Category;
        piece.m_canBeRemoved = true;
        var wear = root.AddComponent<WearNTear>();
        wear.m_materialType = WearNTear.MaterialType.Iron;
        wear.m_supports = false;
        wear.m_noRoofWear = false;
        wear.m_noSupportWear = false;
        // Only pieces that are not vehicles are static; a vehicle's WearNTear belongs to a moving
        // body.
        wear.m_staticPosition = spec.Vehicle == null;
        wear.m_health = spec.Health;
        // The place, hit and destroy effects of the forge.
        GameObject forge = vanilla.FirstOrDefault(go => go != null && go.name == "forge");
        // Without a forge in the list the piece has no place, hit or destroy effects.
        if (forge != null)
        {
            piece.m_placeEffect = forge.GetComponent<Piece>().m_placeEffect;
            wear.m_destroyedEffect = forge.GetComponent<WearNTear>().m_destroyedEffect;
            wear.m_hitEffect = forge.GetComponent<WearNTear>().m_hitEffect;
        }
        // Set only after everything is attached, so later calls never see a half-built prefab.
        entry.prefab = root;
        entry.host.Log.LogInfo(string.Format(
            "{0} built: {1}, {2} parts, {3} triangles, {4} textured materials",
            spec.Name, spec.Prefab, spec.Parts.Count, triangles, materials.Count));
        return true;
    }

    /// <summary>
    /// Puts one mesh in one place under the parent, with the material of each of its slots.
    /// </summary>
    private static Mesh Part(Entry entry, Transform parent, string mesh, Vector3 at,
                             Quaternion rotation, Material iron)
    {
        // Files.Mesh gives the mesh and the names of its material slots.
        Model model = Files.Mesh(entry.host, mesh);
        var part = new GameObject(mesh) { layer = parent.gameObject.layer };
        part.transform.SetParent(parent, false);
        part.transform.SetLocalPositionAndRotation(at, rotation);
        part.AddComponent<MeshFilter>().sharedMesh = model.mesh;
        // Each slot name becomes a cached iron material from Look, in slot order.
        part.AddComponent<MeshRenderer>().sharedMaterials = model.slots.Select(slot => Look(entry.host, slot, iron)).ToArray();
        // The mesh is returned so callers can count its triangles.
        return model.mesh;
    }

    /// <summary>
    /// The body, the tracks, the doors, the driver's seat, the engine and track sounds, the
    /// treads and the guns of a vehicle. Each gun turns on its pivot, and its barrel part
    /// is turned back so that it sits where the model has it.
    /// </summary>
    private static int BuildVehicle(Entry entry, GameObject root, Transform model, Material iron, GameObject cart)
    {
        VehicleSpec drive = entry.spec.Vehicle;
        // The rigid body lives on the root so the model and all its colliders move as one body;
        // continuous dynamic collision detection suits a heavy, fast hull, and an angular damping
        // of 1 slows spinning.
        var body = root.AddComponent<Rigidbody>();
        body.mass = drive.Mass;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        body.angularDamping = 1f;
        var sync = root.AddComponent<ZSyncTransform>();
        // Position, rotation and body velocity are all synced across the network.
        sync.m_syncPosition = true; sync.m_syncRotation = true; sync.m_syncBodyVelocity = true;
        // The tracks slide on the ground without friction.
        var tracks = new PhysicsMaterial("gunworks tracks")
        {
            dynamicFriction = 0f, staticFriction = 0f,
            frictionCombine = PhysicsMaterialCombine.Minimum
        };
        // Each track is a capsule along the model's z axis (direction 2), so it runs front to
        // back.
        foreach ((Vector3 center, float radius, float height) in drive.Tracks)
        {
            var belt = model.gameObject.AddComponent<CapsuleCollider>();
            belt.center = center; belt.radius = radius; belt.height = height;
            belt.direction = 2; belt.material = tracks;
        }
        foreach ((Vector3 at, Vector3 size) in drive.Doors)
        {
            // A door on the negative x side is named door_left and any other door_right; each leaf
            // gets its own box collider and Door component.
            var leaf = new GameObject(at.x < 0f ? "door_left" : "door_right") { layer = root.layer };
            leaf.transform.SetParent(model, false);
            leaf.transform.localPosition = at;
            leaf.AddComponent<BoxCollider>().size = size;
            leaf.AddComponent<Door>();
        }
        var seat = new GameObject("driver").transform;
        seat.SetParent(model, false);
        seat.localPosition = drive.Driver;
        // The Vehicle component gets the prefab name, the driver's seat and a looping engine
        // speaker heard out to 80 units.
        var vehicle = root.AddComponent<Vehicle>();
        vehicle.m_prefab = entry.spec.Prefab;
        vehicle.m_seat = seat;
        vehicle.m_engine = Guns.Speaker(root, EngineClip(), 80f);
        vehicle.m_engine.loop = true;
        // The rumble of the tracks is the wheel sound of the hand cart.
        ZSFX wheel = cart != null ? cart.GetComponentInChildren<Vagon>(true)?.m_wheelLoops.FirstOrDefault(z => z != null) : null;
        if (wheel != null)
        {
            GameObject rumble = UnityEngine.Object.Instantiate(wheel.gameObject, root.transform, false);
            rumble.transform.localPosition = Vector3.zero;
            vehicle.m_trackSound = rumble.GetComponent<ZSFX>();
        }
        else entry.host.Log.LogWarning("the wheel sound of the cart was not found, the tracks of " + entry.spec.Name + " make no sound");
        int triangles = 0;
        // Each tread entry places one shoe mesh along a list of places, and its triangles add to
        // the count.
        foreach ((string shoe, string places) in drive.Treads) triangles += Treads(entry, model, shoe, places, iron);
        foreach (MountSpec mount in entry.spec.Mounts)
        {
            // The gun turns only about the vertical axis, by the mount's heading in degrees.
            Quaternion turning = Quaternion.Euler(0f, mount.Heading, 0f);
            var unit = new GameObject(mount.Gun.Prefab) { layer = root.layer };
            unit.transform.SetParent(model, false);
            unit.transform.SetLocalPositionAndRotation(mount.Pivot, turning);
            // The barrel part turns with the gun and is placed back where the model has it.
            var barrel = new GameObject("barrel").transform;
            barrel.SetParent(unit.transform, false);
            if (mount.Barrel != null)
            {
                // The unit sits at Pivot turned by the heading, and the barrel mesh at
                // back·(−Pivot) turned by back, so in model space it lands at Pivot +
                // turning·back·(−Pivot) = 0 with rotation turning·back = identity. With Pivot (0,
                // 2, 1) and heading 90 it sits at (1, −2, 0) inside the unit, exactly where it was
                // modelled, and any rotation of the barrel node swings it about the pivot.
                Quaternion back = Quaternion.Inverse(turning);
                triangles += Part(entry, barrel, mount.Barrel, back * -mount.Pivot, back, iron).triangles.Length / 3;
            }
            // The muzzle at the end of the barrel, and the seat of the gunner.
            var muzzle = new GameObject("muzzle").transform;
            muzzle.SetParent(barrel, false);
            // The muzzle lies Muzzle units along the barrel's z axis, so it follows the barrel as
            // it turns.
            muzzle.localPosition = new Vector3(0f, 0f, mount.Muzzle);
            var gunSeat = new GameObject("seat").transform;
            // The seat hangs from the model, not the unit, so it keeps its placed heading while
            // the gun turns; the same transform serves as the grips.
            gunSeat.SetParent(model, false);
            gunSeat.SetLocalPositionAndRotation(mount.Seat, turning);
            var gun = unit.AddComponent<Gun>();
            gun.m_prefab = mount.Gun.Prefab;
            gun.m_barrel = barrel;
            gun.m_muzzle = muzzle;
            gun.m_seat = gunSeat;
            gun.m_grips = gunSeat;
            SoundSpec sounds = mount.Gun.Sounds;
            // A gun with zero voices gets no speakers at all; otherwise each voice is a separate
            // speaker playing the same shot clip out to MaxDistance, plus one more speaker for the
            // tail.
            if (sounds.Voices > 0)
            {
                AudioClip shot = Files.Sound(entry.host, sounds.Shot);
                gun.m_voices = Enumerable.Range(0, sounds.Voices)
                    .Select(_ => Guns.Speaker(unit, shot, sounds.MaxDistance)).ToArray();
                gun.m_tail = Guns.Speaker(unit, Files.Sound(entry.host, sounds.Tail), sounds.MaxDistance);
            }
        }
        return triangles;
    }

    /// <summary>
    /// The belts that go over the wheels of a tracked vehicle. The places file holds the
    /// count on its first line, then one place a line: three floats of the position and
    /// four of the turn. One shoe is placed on every one of the places.
    /// </summary>
    private static int Treads(Entry entry, Transform model, string shoe, string places, Material iron)
    {
        // The file is read as ASCII and split on newlines with empty lines dropped, so a trailing
        // newline adds no entry.
        string[] lines = Encoding.ASCII.GetString(entry.host.ReadAsset("meshes/" + places + ".txt"))
            .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Only the count lines after the first are read, so extra lines are ignored: "3" followed
        // by three lines of seven numbers gives three places.
        int count = int.Parse(lines[0].Trim(), CultureInfo.InvariantCulture);
        var positions = new Vector3[count];
        var turns = new Quaternion[count];
        for (int i = 0; i < count; i++)
        {
            // Numbers are split on single spaces and parsed with the invariant culture, so the
            // decimal point is a dot whatever the system locale; the quaternion takes them as x,
            // y, z, w.
            float[] n = lines[i + 1].Split(' ').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            positions[i] = new Vector3(n[0], n[1], n[2]);
            turns[i] = new Quaternion(n[3], n[4], n[5], n[6]);
        }
        var row = new GameObject(shoe) { layer = model.gameObject.layer };
        row.transform.SetParent(model, false);
        int triangles = 0;
        // The same shoe mesh is placed once at each place, all under one row object named after
        // the shoe.
        for (int i = 0; i < count; i++) triangles += Part(entry, row.transform, shoe, positions[i], turns[i], iron).triangles.Length / 3;
        var belt = row.AddComponent<Treads>();
        belt.m_places = positions;
        belt.m_turns = turns;
        // The mean x of the places, which tells which side of the vehicle the belt runs on.
        belt.m_side = positions.Average(p => p.x);
        // Mean gap between neighbouring places, with the last wrapping to the first as a loop:
        // places at z 0, 1 and 2 give gaps 1, 1 and 2, a pitch of 1.33.
        belt.m_pitch = Enumerable.Range(0, count).Average(i => Vector3.Distance(positions[i], positions[(i + 1) % count]));
        return triangles;
    }

    /// <summary>
    /// The running of an engine, made once because the game has no engine sound of its own:
    /// a pulsing hum, a sawtooth of the strokes, an overtone and smoothed noise.
    /// </summary>
    private static AudioClip EngineClip()
    {
        if (engine != null) return engine;
        // Two seconds at 44100 samples a second gives 88200 mono samples.
        const int rate = 44100;
        const float seconds = 2f;
        var wave = new float[(int)(rate * seconds)];
        // A fixed seed makes the noise, and so the clip, the same on every run.
        var noise = new System.Random(7);
        // Smoothing the noise tames it, and the loop is cut without a crack, by turning
        // the start into the end of the clip over the first edge.
        float raw = 0f;
        var soft = new float[wave.Length + rate / 20];
        for (int i = 0; i < soft.Length; i++)
        {
            // A one-pole low-pass: each sample moves 2% of the way from the last value toward a
            // fresh random value in [−1, 1], leaving a slow rumble.
            raw += (((float)noise.NextDouble() * 2f - 1f) - raw) * 0.02f;
            soft[i] = raw;
        }
        // The blend spans a twentieth of a second, 2205 samples, over which the opening samples
        // fade from the samples that run on past the end to their own values.
        int edge = rate / 20;
        for (int i = 0; i < edge; i++)
        {
            float step = (float)i / edge;
            soft[i] = Mathf.Lerp(soft[wave.Length + i], soft[i], step);
        }
        float loudest = 0f;
        for (int i = 0; i < wave.Length; i++)
        {
            float time = i / (float)rate;
            // Every tone fits whole cycles into two seconds (15 Hz gives 30, 90 Hz gives 180), so
            // the tones end in phase with the start; idle swings between 0.2 and 1 and pulses the
            // 30 Hz hum.
            float idle = 0.6f + 0.4f * Mathf.Sin(2f * Mathf.PI * 15f * time);
            // After the floor, cycle lies in [−0.5, 0.5), a 60 Hz sawtooth that the next line
            // scales to ±0.25.
            float cycle = time * 60f; cycle -= Mathf.Floor(cycle + 0.5f); // the sawtooth of the strokes
            float sample = 0.5f * Mathf.Sin(2f * Mathf.PI * 30f * time) * idle
                         + 0.25f * 2f * cycle
                         + 0.2f * Mathf.Sin(2f * Mathf.PI * 90f * time)
                         + 2.5f * soft[i]; // the rumble
            wave[i] = sample;
            loudest = Mathf.Max(loudest, Mathf.Abs(sample));
        }
        // Dividing by the loudest sample puts the peak at 0.6: a loudest of 1.5 scales every
        // sample by 0.4.
        for (int i = 0; i < wave.Length; i++) wave[i] *= 0.6f / loudest;
        engine = AudioClip.Create("gunworks engine", wave.Length, 1, rate, false);
        engine.SetData(wave, 0);
        return engine;
    }

    /// <summary>
    /// A copy of the iron with the textures of one surface, made once for each slot.
    /// </summary>
    private static Material Look(IModHost host, string slot, Material iron)
    {
        // The first call for a slot builds its material and every later call returns that same
        // object.
        if (materials.TryGetValue(slot, out Material built)) return built;
        // Copying the iron keeps its shader and settings, and a white color leaves the textures
        // untinted.
        var material = new Material(iron) { name = "gunworks " + slot, color = Color.white };
        foreach ((string setting, float value) in new[] {
            ("_MoveableObject", 1f), ("_TriplanarLocalPos", 1f), ("_ValueNoise", 0f),
            ("_ValueNoiseVertex", 0f), ("_RippleDistance", 0f), ("_BumpScale", 1f),
            ("_Metallic", 1f), ("_MetallicAlphaGloss", 1f) })
        {
            // Each float is set only where the copied shader has that property.
            if (material.HasProperty(setting)) material.SetFloat(setting, value);
        }
        // With no graphics device, as on a headless server, no textures are loaded and the
        // material keeps what it copied from the iron.
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
        {
            // The color texture loads as sRGB, while the normal and metal maps load as linear
            // data.
            material.SetTexture("_MainTex", Texture(host, slot + "_color", false));
            material.SetTexture("_BumpMap", Texture(host, slot + "_normal", true));
            material.SetTexture("_MetallicTex", Texture(host, slot + "_metal", true));
        }
        materials[slot] = material;
        return material;
    }

    private static Texture2D Texture(IModHost host, string name, bool linear)
    {
        // The 2×2 size is a placeholder that LoadImage replaces with the PNG's size; mipmaps are
        // kept, and the final true marks the texture non-readable, dropping its CPU copy after
        // upload.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
        texture.name = name;
        texture.anisoLevel = 4;
        ImageConversion.LoadImage(texture, host.ReadAsset("textures/" + name + ".png"), true);
        return texture;
    }

    /// <summary>
    /// The table of the hammer, the list of the pieces that the player can pick, or null,
    /// when the prefabs are not loaded yet.
    /// </summary>
    private static PieceTable Hammer(ObjectDB db)
    {
        // A null database, a missing Hammer item or a hammer without ItemDrop all give null.
        GameObject prefab = db != null ? db.GetItemPrefab("Hammer") : null;
        return prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
    }

    /// <summary>
    /// Puts the pieces on the hammer, with the crafting station and the cost of every one
    /// of them found among the pieces of the hammer and the items of the game.
    /// </summary>
    private static void AddToHammer(ObjectDB db)
    {
        PieceTable hammer = Hammer(db);
        // Nothing happens before the hammer exists or while no piece is registered.
        if (hammer == null || entries.Count == 0) return;
        foreach (Entry entry in entries)
        {
            // The prefab is built from the hammer's pieces if the scene had not built it yet; a
            // failed build skips only that piece.
            if (!Ensure(entry, hammer.m_pieces))
            {
                entry.host.Log.LogError("the vanilla iron was not found, " + entry.spec.Name + " is not buildable");
                continue;
            }
            Piece piece = entry.prefab.GetComponent<Piece>();
            // The station is the first hammer piece with a CraftingStation whose object name
            // equals spec.Station; with no match it stays null and is logged as none.
            piece.m_craftingStation = hammer.m_pieces.Select(p => p.GetComponent<CraftingStation>())
                .FirstOrDefault(s => s != null && s.name == entry.spec.Station);
            // Costs are rebuilt on every call, looked up against this database.
            piece.m_resources = Guns.Costs(entry.host, db, entry.spec.Cost, entry.spec.Name, true);
            // This method runs from ObjectDB.Awake, CopyOtherDB and Register, so the Contains
            // check keeps one hammer entry per prefab.
            if (!hammer.m_pieces.Contains(entry.prefab)) hammer.m_pieces.Add(entry.prefab);
            entry.host.Log.LogInfo(entry.spec.Name + " on the hammer, station " +
                                   (piece.m_craftingStation != null ? piece.m_craftingStation.name : "none"));
        }
        // A player already in the world learns the new pieces now.
        var player = Player.m_localPlayer;
        if (player != null)
        {
            // A failure here only logs a warning, since the pieces are already on the hammer.
            try
            {
                player.UpdateKnownRecipesList();
                player.UpdateAvailablePiecesList();
            }
            catch (Exception ex)
            {
                Guns.Log.LogWarning("the game could not look for new pieces, the models show after the next change of the inventory: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Runs before ZNetScene.Awake, so every built prefab reaches the host before the scene sets
    /// itself up; a piece whose iron is missing is logged and left out.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class RegisterPrefabs
    {
        private static void Prefix(ZNetScene __instance)
        {
            foreach (Entry entry in entries)
            {
                if (Ensure(entry, __instance.m_prefabs)) entry.host.AddPrefabs(__instance, new[] { entry.prefab });
                else entry.host.Log.LogError("the vanilla iron was not found, " + entry.spec.Name + " is off");
            }
        }
    }

    /// <summary>
    /// Once the item database wakes, the pieces go on its hammer.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class OnHammer
    {
        private static void Postfix(ObjectDB __instance) { AddToHammer(__instance); }
    }

    /// <summary>
    /// When a database copies another, its hammer gets the pieces as well.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    private static class OnCopiedHammer
    {
        private static void Postfix(ObjectDB __instance) { AddToHammer(__instance); }
    }
}
