/*
 * Tests the built-in field gun and variants registered from MountedGun specs in a staged game. It
 * covers building and placing with the hammer, manning and letting go, and firing with its rate,
 * damage rules, drop and blasts. It also covers heat and jamming, loading belts, crafting and
 * giving ammo, towing, and the touch buttons of the HUD. Each test starts with Stage.Begin and
 * advances time with World.Frame or World.Run. Variants use their own host and prefab name, and
 * the ZDO keys fg_user and fg_firing carry the gun's shared state between players.
 */
using System.Linq;
using Gunworks;
using UnityEngine;
using Xunit;
using static Kit;

public class GunTests
{
    [Fact]
    public void AGunIsBuiltPutOnTheHammerAndPlaced()
    {
        Player player = Stage.Begin();
        GameObject prefab = ZNetScene.instance.GetPrefab("gw_fieldgun");
        Piece piece = prefab.GetComponent<Piece>();

        Assert.Contains(prefab, Hammer.m_pieces);
        Assert.Equal("$piece_forge", piece.m_craftingStation.m_name);
        // The piece costs 20 Iron and 10 Wood, in this order.
        Assert.Equal(new[] { ("Iron", 20), ("Wood", 10) }, piece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Material[] looks = Part(prefab, "fieldgun").GetComponent<MeshRenderer>().sharedMaterials;
        Assert.Equal(new[] { "gunworks wood", "gunworks iron", "gw_fieldgun barrel" }, looks.Select(m => m.name));
        // The barrel material keeps the iron shader but has its own color.
        Assert.Equal(looks[1].shader, looks[2].shader);
        Assert.Equal(new Color(0.22f, 0.23f, 0.25f), looks[2].color);

        // With 25 Iron and 10 Wood given, placing spends 20 and 10, leaving 5 Iron and no Wood.
        Give(player, "Iron", 25);
        Give(player, "Wood", 10);
        GameObject placed = player.PlacePiece(prefab, new Vector3(0f, 0f, 6f), Quaternion.identity);
        Assert.NotNull(placed);
        Assert.Equal(5, player.GetInventory().CountItems("$item_iron"));
        Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));
        Assert.Equal(player.GetPlayerID(), placed.GetComponent<Piece>().GetCreator());

        GameObject belt = ObjectDB.instance.GetItemPrefab("gw_fieldgun_belt");
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.gameObject == belt);
        Assert.Equal("Field gun belt", belt.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        Assert.Equal("$piece_forge", recipe.m_craftingStation.m_name);
        Assert.Equal(new[] { ("Iron", 2), ("Coal", 1) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        // The vanilla BoltIron keeps its name after the guns are registered.
        Assert.Equal("$item_bolt_iron", ObjectDB.instance.GetItemPrefab("BoltIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    }

    /// <summary>
    /// Registers a gun after the game has started, with a cost string of one valid part and three
    /// bad ones. A second gun with the same prefab name is then refused.
    /// </summary>
    [Fact]
    public void ALateGunIsAddedAtOnceBadCostsAndTwinsAreLeftOut()
    {
        Player player = Stage.Begin();
        MountedGun late = Gun("gw_late", "late");
        // Iron:5 is kept. Mithril:3 names an unknown item, Wood:x has no number and Stone has no
        // amount, so each is logged and dropped.
        late.Cost = () => "Iron:5, Mithril:3, Wood:x, Stone";
        string log = Stage.During(() => Guns.Register(Host("late"), late));

        GameObject prefab = ZNetScene.instance.GetPrefab("gw_late");
        Assert.Contains(prefab, Hammer.m_pieces);
        // A gun registered late must also reach the player's available pieces at once.
        Assert.Contains(prefab, player.m_availablePieces);
        Assert.Equal(new[] { ("Iron", 5) }, prefab.GetComponent<Piece>().m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Assert.Contains("the cost part  Mithril:3 of gw_late is not a known item:amount, it is left out", log);
        Assert.Contains("the cost part  Wood:x of gw_late", log);
        Assert.Contains("the cost part  Stone of gw_late", log);

        MountedGun twin = Gun("gw_late", "twin");
        twin.Name = "Twin";
        // The duplicate comes from another host but shares the prefab name, so it is refused by
        // name.
        Assert.Contains("a gun gw_late is registered already, Twin is left out", Stage.During(() => Guns.Register(Host("twin"), twin)));
        Assert.Single(Hammer.m_pieces, p => p.name == "gw_late");
    }

    [Fact]
    public void AGunIsMannedRefusedWhileInUseAndLetGo()
    {
        Player player = Stage.Begin();
        GameObject gun = Place(player, "gw_fieldgun", new Vector3(0f, 0f, 6f));
        GameObject grips = Part(gun, "grips");
        ZDO zdo = gun.GetComponent<ZNetView>().GetZDO();

        // Plain strips the hover text's formatting. Nothing is loaded yet, so it shows 0 rounds.
        Assert.Equal("Field Gun, 0 rounds\n[E] Shoot", Plain(player.HoverText(grips)));
        player.Interact(grips, false, false);
        Gun manned = gun.GetComponent<Gun>();
        Assert.Same(manned, player.GetDoodadController());
        Assert.Same(manned, Gunworks.Gun.Manned);
        Assert.Equal("crouching", player.m_attachAnimation);
        // While manned, fg_user holds the player's id. Letting go sets it back to 0.
        Assert.Equal(player.GetPlayerID(), zdo.GetLong("fg_user"));
        Assert.NotNull(Live("GunworksHud"));
        Assert.Equal("Field Gun, 0 rounds\n[E] Let go", Plain(player.HoverText(grips)));

        player.Interact(grips, false, false);
        World.Frame();
        Assert.Null(player.GetDoodadController());
        Assert.False(player.IsAttached());
        Assert.Equal(0L, zdo.GetLong("fg_user"));
        // Letting go plays the tail sound and removes the HUD.
        Assert.True(manned.m_tail.isPlaying);
        Assert.Null(Live("GunworksHud"));

        Player other = Object.Instantiate(World.Prefab("Player")).GetComponent<Player>();
        // Writing another living player's id into fg_user makes the gun refuse with "In use".
        zdo.Set("fg_user", other.GetPlayerID());
        player.Interact(grips, false, false);
        Assert.Null(player.GetDoodadController());
        Assert.Equal("In use", MessageHud.instance.m_shown.Last());

        // Once that player is destroyed, the stale id no longer blocks manning.
        Object.DestroyImmediate(other.gameObject);
        player.Interact(grips, false, false);
        Assert.Same(manned, player.GetDoodadController());
    }

    /// <summary>
    /// Fires at a creature, then shoots a friend, a wall built by another player, a wall with no
    /// creator, a tree and a rock, first without and then with PvP.
    /// </summary>
    [Fact]
    public void FireSpendsRoundsAtTheRateAndHurtsWhatTheRulesAllow()
    {
        Player player = Stage.Begin();
        GameObject gun = Place(player, "gw_fieldgun", new Vector3(0f, 0f, 6f));
        Character boar = Creature(new Vector3(0f, 0.9f, 36f));
        boar.m_health = 1000f;
        Gun manned = Man(player, gun);
        // Man loads one belt by default, 250 rounds.
        Assert.Equal(250, manned.Rounds);

        // The look direction is aimed from the camera at the boar.
        player.m_lookDir = (boar.transform.position - GameCamera.instance.transform.position).normalized;
        player.m_attackHeld = true;
        World.Run(1f);
        // Holding attack while manning must not start the player's own weapon attack.
        Assert.False(player.m_weaponAttacking);
        Assert.Contains(manned.m_voices, v => v.isPlaying);
        player.m_attackHeld = false;
        World.Run(0.3f);
        int shots = 250 - gun.GetComponent<Feed>().Loaded;
        // The held second plus 0.3 seconds after release gives 10 or 11 shots. Each shot must cost
        // one round and 20 pierce damage.
        Assert.InRange(shots, 10, 11);
        Assert.Equal(250 - shots, manned.Rounds);
        Assert.Equal(1000f - 20f * shots, boar.m_health);
        Assert.Equal(20f, boar.m_lastHit.m_damage.m_pierce);
        Assert.Same(player, boar.m_lastHit.GetAttacker());
        Assert.Contains(Frames.Live, go => go.name == "vfx_arrowhit(Clone)");

        Character friend = Creature(new Vector3(-18f, 0.9f, 36f), Character.Faction.Players);
        Piece theirs = Thing<WearNTear>("wall", new Vector3(-6f, 1f, 36f), "piece", new Vector3(2f, 2f, 0.5f)).AddComponent<Piece>();
        Player other = Object.Instantiate(World.Prefab("Player"), new Vector3(50f, 0f, 50f), Quaternion.identity).GetComponent<Player>();
        theirs.SetCreator(other.GetPlayerID());
        Piece wild = Thing<WearNTear>("wall", new Vector3(6f, 1f, 36f), "piece", new Vector3(2f, 2f, 0.5f)).AddComponent<Piece>();
        TreeBase tree = Thing<TreeBase>("tree", new Vector3(18f, 1f, 36f), "tree", Vector3.one * 2f).GetComponent<TreeBase>();
        MineRock5 rock = Thing<MineRock5>("rock", new Vector3(30f, 1f, 36f), "static_solid", Vector3.one * 2f).GetComponent<MineRock5>();
        // Tool tier 4 is set on the tree and rock, and each still takes a full 20 damage below.
        tree.m_minToolTier = rock.m_minToolTier = 4;
        tree.m_health = rock.m_health = friend.m_health = 1000f;
        foreach (Component target in new Component[] { friend, theirs, wild, tree, rock }) Shoot(player, target.transform.position, 0.05f);

        // Without PvP, the player-faction creature and the other player's wall take nothing. The
        // wall with no creator loses 20 percent.
        Assert.Equal(1000f, friend.m_health);
        Assert.Equal(1f, theirs.GetComponent<WearNTear>().GetHealthPercentage());
        Assert.Equal(0.8f, wild.GetComponent<WearNTear>().GetHealthPercentage());
        Assert.Equal(980f, tree.m_health);
        Assert.Equal(980f, rock.m_health);
        // With PvP on, the other player's wall and the friend take damage like anything else.
        player.m_pvp = true;
        Shoot(player, theirs.transform.position, 0.05f);
        Assert.Equal(0.8f, theirs.GetComponent<WearNTear>().GetHealthPercentage());
        Shoot(player, friend.transform.position, 0.05f);
        Assert.Equal(980f, friend.m_health);
    }

    /// <summary>
    /// The round falls under strong gravity and digs into the ground short of a creature 34 units
    /// away. With no gravity, the 18-unit range stops the round before it reaches anything.
    /// </summary>
    [Fact]
    public void RoundsFallWithGravityStopAtRangeAndDentTheGround()
    {
        Player player = Stage.Begin();
        MountedGun spec = Gun("gw_mortar", "mortar");
        spec.Round.Gravity = 60f;
        spec.Round.Speed = 40f;
        // A dent chance of 1 makes the dig certain rather than random.
        spec.Round.DentChance = 1f;
        spec.Fire.Range = 18f;
        Guns.Register(Host("mortar"), spec);
        GameObject gun = Place(player, "gw_mortar", new Vector3(0f, 0f, 6f));
        Character far = Creature(new Vector3(0f, 0.9f, 40f));
        Man(player, gun);

        Shoot(player, far.transform.position, 0.05f);
        Heightmap ground = Heightmap.FindHeightmap(Vector3.zero);
        Assert.Equal(100f, far.m_health);
        Assert.Contains(ground.m_digs, d => d.Key.Item2 > 7 && d.Key.Item2 < 20 && d.Value < 0f);

        // Spec values are changed after registration, and the next shot follows the new gravity.
        spec.Round.Gravity = 0f;
        ground.m_digs.Clear();
        Shoot(player, far.transform.position, 0.05f);
        Assert.Equal(100f, far.m_health);
        Assert.Empty(ground.m_digs);
    }

    /// <summary>
    /// The round hits one creature directly. A blast of radius 3 hurts a second creature about 2.24
    /// units away and spares a third 8 away, and the muzzle adds its own burst.
    /// </summary>
    [Fact]
    public void AShellBurstsOnceOnEachThingNearAndAtTheMuzzle()
    {
        Player player = Stage.Begin();
        MountedGun spec = Gun("gw_shell", "shell");
        spec.Round.BlastRadius = 3f;
        spec.Round.BlastDamage = () => 50f;
        spec.Round.MuzzleBlast = true;
        spec.Sounds.Pitch = 2f;
        Guns.Register(Host("shell"), spec);
        GameObject gun = Place(player, "gw_shell", new Vector3(0f, 0f, 6f));
        Character hit = Creature(new Vector3(0f, 0.9f, 36f));
        Character near = Creature(new Vector3(2f, 0.9f, 35f));
        // The extra collider on the near creature must not make it take the blast twice.
        GameObject limb = new("limb") { layer = near.gameObject.layer };
        limb.transform.SetParent(near.transform, false);
        limb.AddComponent<BoxCollider>();
        Character away = Creature(new Vector3(8f, 0.9f, 36f));
        hit.m_health = near.m_health = away.m_health = 1000f;
        Gun manned = Man(player, gun);

        Shoot(player, hit.transform.position, 0.01f);
        // The directly hit creature takes the 20 from the round plus the 50 from the blast.
        Assert.Equal(1000f - 20f - 50f, hit.m_health);
        Assert.Equal(950f, near.m_health);
        Assert.Equal(1000f, away.m_health);
        // Two fire bursts appear, one at the impact and one at the muzzle.
        Assert.Equal(2, Frames.Live.Count(go => go.name == "vfx_fire_burst(Clone)"));
        // Each shot's pitch varies a little around the 2 the spec sets.
        Assert.InRange(manned.m_voices[0].pitch, 1.85f, 2.09f);
    }

    [Fact]
    public void WithNoRoundsTheEmptyHintShowsAndAnUnmannedGunEchoesItsSharedFire()
    {
        Player player = Stage.Begin();
        GameObject gun = Place(player, "gw_fieldgun", new Vector3(0f, 0f, 6f));
        // Manned with no belts, firing only shows the empty hint and plays no voices.
        Gun manned = Man(player, gun, items: 0);
        Fire(player, 0.5f);
        Assert.Equal("No rounds. Load at the slot of the gun", MessageHud.instance.m_shown.Last());
        Assert.DoesNotContain(manned.m_voices, v => v.isPlaying);

        player.StopDoodadControl();
        World.Run(1f);
        // With nobody manning, setting fg_firing on the ZDO still plays the voices and tracer
        // lines. The tail plays only once the flag goes false.
        gun.GetComponent<ZNetView>().GetZDO().Set("fg_firing", true);
        World.Run(0.3f);
        Assert.Contains(manned.m_voices, v => v.isPlaying);
        Assert.Contains(gun.GetComponentsInChildren<LineRenderer>(true), l => l.enabled);
        Assert.False(manned.m_tail.isPlaying);
        gun.GetComponent<ZNetView>().GetZDO().Set("fg_firing", false);
        World.Frame();
        Assert.True(manned.m_tail.isPlaying);
    }

    [Fact]
    public void HeatCoolsBurnsJamsAndShows()
    {
        Player player = Stage.Begin();
        MountedGun spec = Gun("gw_hot", "hot");
        // These thresholds are low enough that one second of fire reaches each of them and jams
        // the gun.
        spec.Heat = new HeatSpec { SteamFrom = 2, BurnFrom = 3, GlowFrom = 4, JamAt = 6, JamSeconds = 2, CoolAfter = 0.5f, CoolPerSecond = 4 };
        Guns.Register(Host("hot"), spec);
        GameObject gun = Place(player, "gw_hot", new Vector3(0f, 0f, 6f));
        Gun manned = Man(player, gun);
        RectTransform fill = (RectTransform)Part(Live("GunworksHud"), "fill").transform;

        player.m_attackHeld = true;
        World.Run(1f);
        // Six rounds are fired, 250 - 244, which reaches JamAt 6 and jams the gun for 2 seconds.
        Assert.Equal(244, manned.Rounds);
        Assert.Equal("The gun jammed from the heat, 2 s", MessageHud.instance.m_shown.Last());
        Assert.Equal("Jammed, 2 s", Part(Live("GunworksHud"), "rounds").GetComponent<TMPro.TMP_Text>().text);
        Assert.Equal(40f, manned.m_steam.emission.rateOverTime.constant);
        Assert.True(manned.m_glow.enabled);
        Assert.Equal(2.5f, manned.m_glow.intensity);
        // At full heat the fill reaches its whole width of 320 and turns red.
        Assert.Equal(320f, fill.sizeDelta.x);
        Assert.Equal(new Color(0.95f, 0.15f, 0.1f, 1f), fill.GetComponent<UnityEngine.UI.Image>().color);
        player.m_attackHeld = false;

        World.Run(1f);
        Assert.InRange(manned.Heat, 1.5f, 2.5f);
        World.Frame();
        // The fill width follows heat as 320 * Heat / 6.
        Assert.Equal(320f * manned.Heat / 6f, fill.sizeDelta.x, 0.5f);
        Assert.False(manned.m_glow.enabled);
        World.Run(1f);
        // Another second later the jam is over, the steam stops and the fill is empty.
        Assert.Equal("244 rounds", Part(Live("GunworksHud"), "rounds").GetComponent<TMPro.TMP_Text>().text);
        Assert.Equal(0f, manned.m_steam.emission.rateOverTime.constant);
        Assert.Equal(0f, fill.sizeDelta.x);

        // Jamming is moved out of reach and ammo made infinite. Fire is then held for up to 60
        // seconds until the burning effect appears.
        spec.Heat.JamAt = 100000;
        spec.Fire.InfiniteAmmo = () => true;
        player.m_attackHeld = true;
        for (int second = 0; second < 60 && player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) == null; second++) World.Run(1f);
        player.m_attackHeld = false;
        Assert.IsType<SE_Burning>(player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning));
        Assert.Contains("The gun is too hot, it burns your hands", MessageHud.instance.m_shown);
    }

    public class Extra : MonoBehaviour, IGunExtra
    {
        public bool busy;
        public int shows, ticks;
        public bool Busy => busy;
        public void OnLoadShow() => shows++;
        public void Tick(bool loaded) => ticks++;
    }

    /// <summary>
    /// Loads belts at the slot and checks the refusals: no belts, a busy extra, a wrong item, and a
    /// full gun of 4 belts.
    /// </summary>
    [Fact]
    public void RoundsAreLoadedAtTheSlotAndRefusedWithoutAmmoWhenFullOrBusy()
    {
        Player player = Stage.Begin();
        MountedGun spec = Gun("gw_extra", "extra");
        Guns.Register(Host("extra"), spec);
        // The extra is added to the prefab before placing, so the placed copy has it too.
        ZNetScene.instance.GetPrefab("gw_extra").AddComponent<Extra>();
        GameObject gun = Place(player, "gw_extra", new Vector3(0f, 0f, 6f));
        GameObject slot = Part(gun, "slot");
        Feed feed = gun.GetComponent<Feed>();
        Extra extra = gun.GetComponent<Extra>();
        Inventory inventory = player.GetInventory();

        Assert.Equal("gw_extra, 0 rounds, 0 of 4 belts\n[E] Load a belt", Plain(player.HoverText(slot)));
        player.Interact(slot, false, false);
        Assert.Equal("You have no gw_extra belt", MessageHud.instance.m_shown.Last());
        Assert.Equal(0, feed.Loaded);

        Give(player, "gw_extra_belt", 6);
        extra.busy = true;
        // While the extra is busy, the slot refuses the interaction and nothing is loaded.
        Assert.False(player.Interact(slot, false, false));
        Assert.Equal(0, feed.Loaded);
        extra.busy = false;
        int ticks = extra.ticks;
        World.Frame();
        // Each frame calls Tick once.
        Assert.Equal(ticks + 1, extra.ticks);

        player.Interact(slot, false, false);
        Assert.Equal("A belt of 250 rounds is in", MessageHud.instance.m_shown.Last());
        Assert.Equal(250, feed.Loaded);
        Assert.Equal(1, extra.shows);
        // One belt adds 250 rounds, calls OnLoadShow once, and leaves 5 of the 6 belts.
        Assert.Equal(5, inventory.CountItems("gw_extra belt"));
        Assert.False(player.UseItem(slot, ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData));
        ItemDrop.ItemData belt = inventory.GetAllItems().First(i => i.m_shared.m_name == "gw_extra belt");
        // Three more belts reach 1000 rounds, the 4-belt limit. The next one is refused with a
        // message and stays in the inventory, leaving 2.
        for (int i = 0; i < 3; i++) Assert.True(player.UseItem(slot, belt));
        Assert.Equal(1000, feed.Loaded);
        Assert.Equal("gw_extra, 1000 rounds, 4 of 4 belts\n[E] Load a belt", Plain(player.HoverText(slot)));
        player.UseItem(slot, belt);
        Assert.Equal("The gun holds 1000 rounds", MessageHud.instance.m_shown.Last());
        Assert.Equal(2, inventory.CountItems("gw_extra belt"));
    }

    [Fact]
    public void AmmoIsCraftedAtItsStationAndGivenByTheHandler()
    {
        Player player = Stage.Begin();
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_gw_fieldgun_belt");
        Give(player, "Iron", 2);
        Give(player, "Coal", 1);
        Assert.True(player.Craft(recipe));
        Assert.Equal(1, player.GetInventory().CountItems("Field gun belt"));
        Assert.Equal(0, player.GetInventory().CountItems("$item_iron"));
        // A second craft fails because the iron and coal were used up.
        Assert.False(player.Craft(recipe));

        // The gw_give RPC adds the given number of belts and shows a message.
        ZRoutedRpc.instance.InvokeRoutedRPC("gw_give", "gw_fieldgun_belt", 3);
        Assert.Equal(4, player.GetInventory().CountItems("Field gun belt"));
        Assert.Equal("3 Field gun belt", MessageHud.instance.m_shown.Last());
        Give(player, "Hammer", 31);
        // With the inventory stuffed by 31 hammers, the give of 7 is refused as a whole and the
        // count stays 4.
        ZRoutedRpc.instance.InvokeRoutedRPC("gw_give", "gw_fieldgun_belt", 7);
        Assert.Equal("No room for Field gun belt", MessageHud.instance.m_shown.Last());
        Assert.Equal(4, player.GetInventory().CountItems("Field gun belt"));
    }

    [Fact]
    public void ACarriageGunIsTowedByItsHandleAndRightsItself()
    {
        Player player = Stage.Begin();
        GameObject gun = Place(player, "gw_fieldgun", new Vector3(0f, 0f, 6f));
        GameObject handle = Part(gun, "handle");
        Rigidbody body = gun.GetComponent<Rigidbody>();
        // Two hinge joints in the gun connect to its own rigidbody.
        Assert.Equal(2, gun.GetComponentsInChildren<HingeJoint>().Count(h => h.connectedBody == body));

        Assert.Equal("Field Gun\n[E] Pull", Plain(player.HoverText(handle)));
        player.Interact(handle, false, false);
        Assert.Equal("Field Gun\n[E] Let go", Plain(player.HoverText(handle)));
        // Walking backwards while pulling for a second drags the gun from z 6 to below 4.
        player.m_moveDir = Vector3.back;
        World.Run(1f);
        player.m_moveDir = Vector3.zero;
        Assert.True(gun.transform.position.z < 4f, gun.transform.position + " " + player.transform.position);
        // The gun is tipped over, and it stays tipped while it is being pulled.
        gun.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
        World.Run(2.5f);
        Assert.True(Vector3.Angle(gun.transform.up, Vector3.up) > 50f);
        player.Interact(handle, false, false);
        Assert.Equal("Field Gun\n[E] Pull", Plain(player.HoverText(handle)));

        // After letting go it is still tipped one second later, and upright within two more.
        World.Run(1f);
        Assert.True(Vector3.Angle(gun.transform.up, Vector3.up) > 50f);
        World.Run(2f);
        Assert.True(Vector3.Angle(gun.transform.up, Vector3.up) < 50f);
    }

    [Fact]
    public void TouchShowsTheButtonsFireFiresWhileHeldAndLeaveLetsGo()
    {
        Player player = Stage.Begin();
        GameObject gun = Place(player, "gw_fieldgun", new Vector3(0f, 0f, 6f));
        Gun manned = Man(player, gun);
        GameObject fire = Part(Live("GunworksHud"), "fire");
        // A single frame with a touch makes the fire and leave buttons appear.
        UnityEngine.Input.touchCount = 1;
        World.Frame();
        UnityEngine.Input.touchCount = 0;
        Assert.True(fire.activeSelf);
        Assert.True(Part(Live("GunworksHud"), "leave").activeSelf);

        var trigger = fire.GetComponent<UnityEngine.EventSystems.EventTrigger>();
        trigger.Deliver(UnityEngine.EventSystems.EventTriggerType.PointerDown, new());
        World.Run(0.5f);
        int fired = 250 - manned.Rounds;
        // Holding fire for half a second spends 5 or 6 rounds, and releasing it stops at once.
        Assert.InRange(fired, 5, 6);
        trigger.Deliver(UnityEngine.EventSystems.EventTriggerType.PointerUp, new());
        World.Run(0.5f);
        Assert.Equal(fired, 250 - manned.Rounds);
        trigger.Deliver(UnityEngine.EventSystems.EventTriggerType.PointerDown, new());
        World.Run(0.2f);
        // Moving the pointer off the button also stops fire. The extra 0.2 seconds of holding add
        // rounds beyond the first burst.
        trigger.Deliver(UnityEngine.EventSystems.EventTriggerType.PointerExit, new());
        int held = 250 - manned.Rounds;
        World.Run(0.5f);
        Assert.Equal(held, 250 - manned.Rounds);
        Assert.True(held > fired);

        Part(Live("GunworksHud"), "leave").GetComponent<UnityEngine.EventSystems.EventTrigger>()
            .Deliver(UnityEngine.EventSystems.EventTriggerType.PointerClick, new());
        Assert.Null(player.GetDoodadController());
    }
}
