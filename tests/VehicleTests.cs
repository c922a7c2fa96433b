/*
 * Builds model pieces and tracked vehicles from asset files written into one temporary folder,
 * then drives and fights with them. Assets writes the folder once and caches it, and PlaceTank
 * registers two tanks once: one whose body stops rounds and a glass one that lets them through.
 * Each test starts a fresh world and places a tank at z = 10, so local offsets in a spec show up
 * shifted by 10 in world positions. The tests cover building, seat handover, driving physics and
 * sounds, damage to what a tank runs over, ruts in the ground, and the mounted gun.
 */
using System.IO;
using System.Linq;
using Gunworks;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static Kit;

public class VehicleTests
{
    static string folder;

    /// <summary>The asset files of the pieces: a hull, a plate, a tread shoe with its places, a barrel.</summary>
    static string Assets()
    {
        // Written once per run and reused by every test, since the files never change.
        if (folder != null) return folder;
        folder = Folder("models");
        // The plate mesh has two slots, so it has two sub-meshes. Every renderer made from it gets
        // a steel and a glass material.
        Mesh(folder, "plate", ("steel", Vector3.zero, new Vector3(1f, 0.2f, 1f)), ("glass", Vector3.up, Vector3.one * 0.5f));
        Mesh(folder, "hull", ("steel", new Vector3(0f, 1f, 0f), new Vector3(3f, 1.5f, 6f)));
        Mesh(folder, "shoe", ("steel", Vector3.zero, new Vector3(0.4f, 0.1f, 0.3f)));
        Mesh(folder, "barrel", ("steel", new Vector3(0f, 2.2f, 1.5f), new Vector3(0.2f, 0.2f, 2f)));
        // The track file has a count line followed by four rows, all at x = -1.5.
        File.WriteAllText(Path.Combine(folder, "meshes", "track.txt"),
            "4\n-1.5 0.3 -2.5 0 0 0 1\n-1.5 0.3 2.5 0 0 0 1\n-1.5 1 2.5 0 0 0 1\n-1.5 1 -2.5 0 0 0 1\n");
        // Every slot has color, normal and metal maps, each 8 by 4, so a material can check its
        // texture width of 8.
        foreach (string slot in new[] { "steel", "glass" })
            foreach (string map in new[] { "_color", "_normal", "_metal" }) Png(folder, "textures/" + slot + map + ".png", 8, 4);
        Png(folder, "icons/plate.png", 16, 16);
        Directory.CreateDirectory(Path.Combine(folder, "sounds"));
        // Copies the sounds and the belt model and icon from the example, because the turret's
        // feed item uses the belt model and icon.
        foreach (string file in new[] { "sounds/shot.wav", "sounds/tail.wav", "meshes/belt.bfm", "icons/belt.png" })
            File.Copy(Path.Combine(ExampleFolder, file), Path.Combine(folder, file));
        return folder;
    }

    static ModelPiece Tank(string prefab, bool stopsRounds = true)
    {
        MountedGun turret = Gun(prefab + "_gun", prefab + "_g");
        // Infinite ammo lets the turret fire from a seat without loading rounds first.
        turret.Fire.InfiniteAmmo = () => true;
        return new ModelPiece
        {
            Prefab = prefab, Name = prefab, Icon = "plate", Cost = "Iron:5",
            Parts = { ("hull", Vector3.zero, Quaternion.identity) },
            Boxes = { (new Vector3(0f, 1f, 0f), new Vector3(3f, 1.5f, 6f)) },
            Vehicle = new VehicleSpec
            {
                Driver = new Vector3(0f, 1.8f, 1f), Speed = () => 5f, TurnRate = () => 30f, Acceleration = 2f, StopsRounds = stopsRounds,
                Doors = { (new Vector3(-1.6f, 1f, 0f), new Vector3(0.2f, 1f, 1f)), (new Vector3(1.6f, 1f, 0f), new Vector3(0.2f, 1f, 1f)) },
                Tracks = { (new Vector3(-1.2f, 0.4f, 0f), 0.4f, 6f), (new Vector3(1.2f, 0.4f, 0f), 0.4f, 6f) },
                Treads = { ("shoe", "track") },
            },
            Mounts = { new MountSpec { Gun = turret, Pivot = new Vector3(0f, 2.2f, 0.5f), Barrel = "barrel", Seat = new Vector3(0f, 2.2f, -0.5f), Muzzle = 2.6f } },
        };
    }

    /// <summary>
    /// Kept from the first registration, while later tests work from the placed objects.
    /// </summary>
    static ModelPiece tank;

    static GameObject PlaceTank(Player player, string prefab)
    {
        // Prefabs live on across fresh worlds, so the tanks are registered only once. Registering
        // twice would be refused as a duplicate.
        if (ZNetScene.instance.GetPrefab("gw_tank") == null)
        {
            Models.Register(Host("models", Assets()), tank = Tank("gw_tank"));
            Models.Register(Host("models", Assets()), Tank("gw_glass_tank", stopsRounds: false));
        }
        return Place(player, prefab, new Vector3(0f, 0f, 10f));
    }

    [Fact]
    public void AModelPieceIsBuiltFromItsFilesPutOnTheHammerAndPlaced()
    {
        Player player = Stage.Begin();
        ModelPiece plate = new()
        {
            Prefab = "gw_plate", Name = "Plate", Icon = "plate", Cost = "Iron:2",
            Parts = { ("plate", Vector3.zero, Quaternion.identity), ("plate", new Vector3(0f, 1f, 0f), Quaternion.Euler(0f, 90f, 0f)) },
            Boxes = { (new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1.2f, 1f)) },
        };
        Models.Register(Host("models", Assets()), plate);

        GameObject prefab = ZNetScene.instance.GetPrefab("gw_plate");
        Piece piece = prefab.GetComponent<Piece>();
        Assert.Contains(prefab, Hammer.m_pieces);
        // Pieces made from models are tied to the forge. "Iron:2" becomes one requirement of two
        // Iron.
        Assert.Equal("$piece_forge", piece.m_craftingStation.m_name);
        Assert.Equal(new[] { ("Iron", 2) }, piece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Assert.Equal(16, piece.m_icon.texture.width);
        Assert.Equal(LayerMask.NameToLayer("piece"), prefab.layer);
        MeshRenderer[] parts = prefab.GetComponentsInChildren<MeshRenderer>(true);
        Assert.Equal(2, parts.Length);
        // The second part keeps its local offset of (0, 1, 0), and its 90° turn does not move it.
        Assert.Equal(new Vector3(0f, 1f, 0f), parts[1].transform.localPosition);
        Material steel = parts[0].sharedMaterials[0];
        Assert.Equal(new[] { "gunworks steel", "gunworks glass" }, parts[0].sharedMaterials.Select(m => m.name));
        // Materials are made once for each slot and shared, so both parts use the same steel
        // object.
        Assert.Same(steel, parts[1].sharedMaterials[0]);
        Assert.Equal("Custom/Piece", steel.shader.name);
        Assert.Equal(1f, steel.GetFloat("_MoveableObject"));
        Assert.Equal(8, steel.GetTexture("_MainTex").width);
        Assert.NotNull(steel.GetTexture("_BumpMap"));
        Assert.NotNull(steel.GetTexture("_MetallicTex"));
        BoxCollider box = Part(prefab, "model").GetComponent<BoxCollider>();
        Assert.Equal(new Vector3(1f, 1.2f, 1f), box.size);

        GameObject placed = Place(player, "gw_plate", new Vector3(3f, 0f, 3f));
        Assert.Equal(player.GetPlayerID(), placed.GetComponent<Piece>().GetCreator());
        // Place gave exactly the two Iron the piece costs, and placing spent all of it.
        Assert.Equal(0, player.GetInventory().CountItems("$item_iron"));

        ModelPiece twin = new() { Prefab = "gw_plate", Name = "Twin" };
        // A second piece under a prefab name already taken is logged and skipped. The first piece
        // stays as it was.
        Assert.Contains("a piece gw_plate is registered already, Twin is left out", Stage.During(() => Models.Register(Host("models", Assets()), twin)));

        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        // The folder field was set by the Assets call above, so the bare mesh lands among the
        // other assets.
        Mesh(folder, "bare", ("bare", Vector3.zero, Vector3.one));
        Models.Register(Host("models", Assets()), new ModelPiece { Prefab = "gw_bare", Name = "Bare", Icon = "plate", Parts = { ("bare", Vector3.zero, Quaternion.identity) } });
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        Material bare = Part(ZNetScene.instance.GetPrefab("gw_bare"), "bare").GetComponent<MeshRenderer>().sharedMaterials[0];
        Assert.Null(bare.GetTexture("_MainTex"));
    }

    [Fact]
    public void AVehicleIsBuiltWithItsBodyTracksDoorsSeatSoundsTreadsAndMount()
    {
        Player player = Stage.Begin();
        GameObject tank = PlaceTank(player, "gw_tank");
        Vehicle vehicle = tank.GetComponent<Vehicle>();
        // The body weighs 20000, the value these assertions expect.
        Assert.Equal(20000f, tank.GetComponent<Rigidbody>().mass);
        CapsuleCollider[] tracks = tank.GetComponentsInChildren<CapsuleCollider>();
        Assert.Equal(2, tracks.Length);
        // At rest, the placed tank's two track colliders grip with a static friction of 1. The
        // prefab's colliders have no dynamic friction.
        Assert.All(tracks, t => Assert.Equal(1f, t.sharedMaterial.staticFriction));
        Assert.All(ZNetScene.instance.GetPrefab("gw_tank").GetComponentsInChildren<CapsuleCollider>(true), t => Assert.Equal(0f, t.material.dynamicFriction));
        Assert.NotNull(Part(tank, "door_left").GetComponent<Door>());
        Assert.NotNull(Part(tank, "door_right").GetComponent<Door>());
        // The driver offset (0, 1.8, 1) on a tank placed at z = 10 gives a seat at z = 11.
        Assert.Equal(new Vector3(0f, 1.8f, 11f), vehicle.m_seat.position);
        Assert.Equal("gunworks engine", vehicle.m_engine.clip.name);
        Assert.True(vehicle.m_engine.loop);
        Assert.Equal("cart_wheels", vehicle.m_trackSound.GetComponent<AudioSource>().clip.name);
        // The shoe holder gets four shoe meshes, one for each row of the track file.
        Assert.Equal(4, Part(tank, "shoe").GetComponentsInChildren<MeshFilter>().Length);
        Assert.Equal(-1.5f, Part(tank, "shoe").GetComponent<Treads>().m_side);
        Gun turret = tank.GetComponentInChildren<Gun>();
        Assert.True(turret.enabled);
        Assert.Equal("gw_tank_gun", turret.Spec.Prefab);
        Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item == ZNetScene.instance.GetPrefab("gw_tank_gun_belt").GetComponent<ItemDrop>());
        // Exactly one belt object is live, so its prefab is not duplicated when the turret is
        // built.
        Assert.Single(Frames.Live, go => go.name == "gw_tank_gun_belt");
        // Pivot z 0.5 plus muzzle length 2.6 gives 3.1, which is 13.1 in world space with the tank
        // at z = 10.
        Assert.Equal(new Vector3(0f, 2.2f, 13.1f), turret.m_muzzle.position);
    }

    [Fact]
    public void TheDriversSeatIsGrantedRefusedInUseTakenInTurnAndFreed()
    {
        Player player = Stage.Begin();
        GameObject tank = PlaceTank(player, "gw_tank");
        Vehicle vehicle = tank.GetComponent<Vehicle>();
        ZDO zdo = tank.GetComponent<ZNetView>().GetZDO();
        Gun turret = tank.GetComponentInChildren<Gun>();

        Assert.Equal("gw_tank, health 100%\n[E] Get in, then Z for the next seat", Plain(player.HoverText(Part(tank, "model"))));
        player.Interact(Part(tank, "model"), false, false);
        Assert.Same(vehicle, player.GetDoodadController());
        Assert.Equal("attach_chair", player.m_attachAnimation);
        Assert.Equal("W and S drive, A and D steer, Z next seat, E leaves", MessageHud.instance.m_shown.Last());
        // The driver's player id is stored on the tank's network object, which is how other
        // players see that the seat is taken.
        Assert.Equal(player.GetPlayerID(), zdo.GetLong("gw_tank_driver"));

        // Z hands the player from the driver's seat to the turret and clears the driver entry. A
        // second Z brings them back to drive.
        ZInput.pressed.Add(KeyCode.Z);
        World.Frame();
        Assert.Same(turret, player.GetDoodadController());
        Assert.Equal(0L, zdo.GetLong("gw_tank_driver"));
        ZInput.pressed.Add(KeyCode.Z);
        World.Frame();
        Assert.Same(vehicle, player.GetDoodadController());

        // Using a door while driving gets the player out: control ends, they are no longer
        // attached, and the driver entry is cleared.
        player.Interact(Part(tank, "door_left"), false, false);
        Assert.Null(player.GetDoodadController());
        Assert.False(player.IsAttached());
        Assert.Equal(0L, zdo.GetLong("gw_tank_driver"));

        Player other = Object.Instantiate(World.Prefab("Player")).GetComponent<Player>();
        // With another player's id already stored as driver, getting in through a door is refused
        // with "In use".
        zdo.Set("gw_tank_driver", other.GetPlayerID());
        player.Interact(Part(tank, "door_right"), false, false);
        Assert.Null(player.GetDoodadController());
        Assert.Equal("In use", MessageHud.instance.m_shown.Last());
    }

    static (Vehicle, Rigidbody) Drive(Player player, GameObject tank)
    {
        player.Interact(Part(tank, "model"), false, false);
        return (tank.GetComponent<Vehicle>(), tank.GetComponent<Rigidbody>());
    }

    [Fact]
    public void WAndSDriveAAndDTurnTheTracksSlideTheEngineRunsAndTheTreadsRun()
    {
        Player player = Stage.Begin();
        GameObject tank = PlaceTank(player, "gw_tank");
        (Vehicle vehicle, Rigidbody body) = Drive(player, tank);
        CapsuleCollider track = tank.GetComponentInChildren<CapsuleCollider>();
        Transform shoe = Part(tank, "shoe").transform.GetChild(0);
        Vector3 rest = shoe.localPosition;
        AudioSource rumble = vehicle.m_trackSound.GetComponent<AudioSource>();
        World.Frame();
        // The engine sound starts once someone is driving, at an idle pitch of 0.8.
        Assert.True(vehicle.m_engine.isPlaying);
        Assert.Equal(0.8f, vehicle.m_engine.pitch, 2);

        player.m_moveDir = Vector3.forward;
        World.Run(1f);
        // With acceleration 2, one second of W gives about 2 m/s. While moving, the tracks lose
        // their static friction and slide.
        Assert.InRange(body.linearVelocity.z, 1.8f, 2.2f);
        Assert.Equal(0f, track.sharedMaterial.staticFriction);
        Assert.True(vehicle.m_engine.pitch > 0.9f);
        Assert.True(rumble.volume > 0f);
        // The shoe has moved from its rest position, so the treads animate while the tank drives.
        Assert.NotEqual(rest, shoe.localPosition);
        World.Run(1.6f);
        // Another 1.6 seconds would add 3.2 for 5.2 m/s, but the speed is capped at 5.
        Assert.InRange(body.linearVelocity.z, 4.9f, 5.1f);
        player.m_moveDir = Vector3.back;
        World.Run(0.5f);
        Assert.InRange(body.linearVelocity.z, 1.8f, 2.5f);
        player.m_moveDir = Vector3.zero;
        World.Run(0.4f);
        // With no input the tank stops within 0.4 seconds and its tracks grip again.
        Assert.InRange(body.linearVelocity.magnitude, 0f, 0.1f);
        Assert.Equal(1f, track.sharedMaterial.staticFriction);

        player.m_moveDir = new Vector3(1f, 0f, 0f);
        World.Run(1f);
        float right = tank.transform.eulerAngles.y;
        // One second of D at a turn rate of 30°/s turns the tank between 5° and 40°.
        Assert.InRange(right, 5f, 40f);
        player.m_moveDir = new Vector3(1f, 0f, -1f);
        World.Run(2f);
        // Reversing while pressing D turns the tank the other way, so its yaw drops by more than
        // 20°, and the tank moves backward along its facing.
        Assert.True(Mathf.DeltaAngle(right, tank.transform.eulerAngles.y) < -20f);
        Assert.True(Vector3.Dot(body.linearVelocity, tank.transform.forward) < 0f);

        player.m_moveDir = Vector3.zero;
        player.StopDoodadControl();
        World.Frame();
        // Leaving the seat stops the engine sound.
        Assert.False(vehicle.m_engine.isPlaying);
    }

    [Fact]
    public void DrivingBreaksTreesLogsAndDestructiblesHitsRocksAndLeavesRuts()
    {
        Player player = Stage.Begin();
        GameObject tank = PlaceTank(player, "gw_tank");
        TreeBase tree = Thing<TreeBase>("tree", new Vector3(0f, 1f, 16f), "tree", Vector3.one).GetComponent<TreeBase>();
        // Tool tier 3 means driving through the tree breaks it regardless of tier.
        tree.m_minToolTier = 3;
        Destructible bush = Thing<Destructible>("bush", new Vector3(1f, 0.5f, 17f), "Default", Vector3.one).GetComponent<Destructible>();
        MineRock5 rock = Thing<MineRock5>("rock", new Vector3(0f, 1f, 21f), "static_solid", Vector3.one * 2f).GetComponent<MineRock5>();
        // The rock is not broken: it only loses between 10 and 150 health.
        rock.m_health = 1000f;
        (Vehicle vehicle, Rigidbody body) = Drive(player, tank);
        Heightmap ground = Heightmap.FindHeightmap(Vector3.zero);

        player.m_moveDir = Vector3.forward;
        World.Run(3f);
        Assert.False(tree);
        Assert.False(bush);
        Assert.InRange(rock.m_health, 850f, 990f);
        // Keys -2 and 1 match the floors of the track offsets -1.2 and 1.2. Every rut lowers the
        // ground.
        float[] ruts = ground.m_digs.Where(d => d.Key.Item1 == -2 || d.Key.Item1 == 1).Select(d => d.Value).ToArray();
        Assert.NotEmpty(ruts);
        Assert.All(ruts, r => Assert.True(r < 0f));

        player.m_moveDir = Vector3.zero;
        player.StopDoodadControl();
        World.Run(1f);
        TreeLog log = Thing<TreeLog>("log", tank.transform.position + new Vector3(0f, 1f, -4f), "tree", Vector3.one).GetComponent<TreeLog>();
        // Backing into a log at 0.5 m/s leaves it standing, while 2 m/s breaks it.
        body.linearVelocity = Vector3.back * 0.5f;
        World.Run(1f);
        Assert.True(log);
        body.linearVelocity = Vector3.back * 2f;
        World.Run(1f);
        Assert.False(log);
    }

    [Fact]
    public void RutsStopAtTheirDepthAndInsideAWard()
    {
        Player player = Stage.Begin();
        GameObject tank = PlaceTank(player, "gw_tank");
        Heightmap ground = Heightmap.FindHeightmap(Vector3.zero);
        for (int x = -4; x <= 4; x++)
            for (int z = 0; z <= 30; z++) ground.m_digs[(x, z)] = -0.48f;
        Drive(player, tank);
        player.m_moveDir = Vector3.forward;
        World.Run(2f);
        Assert.True(tank.transform.position.z > 12f);
        Assert.All(ground.m_digs.Values, d => Assert.Equal(-0.48f, d));

        player.m_moveDir = Vector3.forward;
        ground.m_digs.Clear();
        // A ward at the tank's position stops any new ruts from being dug.
        new GameObject("ward").AddComponent<PrivateArea>().transform.position = tank.transform.position;
        World.Run(2f);
        Assert.Empty(ground.m_digs);
    }

    [Fact]
    public void AMountedGunIsTakenFromTheSeatsAndFiresAndRoundsStopAtAVehicleThatStopsThem()
    {
        Player player = Stage.Begin();
        GameObject tank = PlaceTank(player, "gw_tank");
        Character boar = Creature(new Vector3(0f, 1.2f, 50f));
        Drive(player, tank);
        // Z from the driver's seat hands the player the turret.
        ZInput.pressed.Add(KeyCode.Z);
        World.Frame();
        Gun turret = tank.GetComponentInChildren<Gun>();
        Assert.Same(turret, player.GetDoodadController());
        Shoot(player, boar.transform.position, 0.3f);
        Assert.True(boar.m_health < 100f);
        player.StopDoodadControl();
        Object.Destroy(tank);
        World.Frame();

        GameObject gun = Place(player, "gw_fieldgun", new Vector3(0f, 0f, 2f));
        // A stopping tank placed between the field gun and the boar at z = 50 catches the round:
        // the boar is unharmed and the tank takes the damage.
        GameObject wall = Place(player, "gw_tank", new Vector3(0f, 0f, 12f));
        boar.m_health = 100f;
        Gun manned = Man(player, gun);
        player.m_lookDir = (boar.transform.position - manned.m_muzzle.position).normalized;
        World.Run(0.5f);
        Fire(player, 0.05f);
        World.Run(0.3f);
        Assert.Equal(100f, boar.m_health);
        Assert.True(wall.GetComponent<WearNTear>().GetHealthPercentage() < 1f);

        Object.Destroy(wall);
        // A glass tank in the same place lets the round through, and one hit takes the boar from
        // 100 to 80.
        Place(player, "gw_glass_tank", new Vector3(0f, 0f, 12f));
        Fire(player, 0.05f);
        World.Run(0.3f);
        Assert.Equal(80f, boar.m_health);
    }
}
