/*
 * Keeps a static list of registered guns and lazily builds each gun's prefab, materials, ammo and
 * terrain dent from the game's own prefabs, then puts the gun on the hammer's piece table. Harmony
 * patches on ZNetScene.Awake, ObjectDB.Awake, ObjectDB.CopyOtherDB and Game.Start drive that work
 * while the game loads. Register does the same work at once when the scene or object database
 * already exists, and a received config reruns the hammer step. Ensure returns early for an entry
 * that is already built, so these callers can repeat it. Stop undoes the registration and clears
 * the shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Gunworks {

  public static class Guns {
    /// <summary>
    /// One registered gun with its host and the objects built for it; prefab stays null until
    /// Ensure succeeds, and the same call fills looks, tracer and core.
    /// </summary>
    internal sealed class Entry {
      public IModHost host;
      public MountedGun gun;
      public GameObject prefab;
      public Ammo ammo;
      public Dictionary<string, Material> looks;
      public Material tracer;
      public Material core;
    }

    /// <summary>
    /// Every registered gun, in registration order; Register rejects a second entry with the same
    /// prefab name.
    /// </summary>
    private static readonly List<Entry> entries = new List<Entry>();
    /// <summary>
    /// Inactive parent of every built prefab that persists across scene loads; the first successful
    /// Ensure creates it and Stop destroys it.
    /// </summary>
    private static GameObject holder;
    /// <summary>
    /// Scaled-down copy of the iron pickaxe's terrain hit object, kept under holder; it stays null
    /// until EnsureDent finds both holder and the pickaxe.
    /// </summary>
    private static GameObject dent;

    /// <summary>
    /// The setting BreakAllBuildings: true when rounds and shells break every building.
    /// </summary>
    public static Func<bool> BreakAllBuildings = () => false;

    public static string Version { get; private set; }

    internal static ManualLogSource Log;
    internal static EffectList HitEffects;

    /// <summary>
    /// PatchAll installs the nested patch classes below, and the config binding replaces the
    /// default BreakAllBuildings delegate.
    /// </summary>
    public static void Start(IModHost host, Harmony harmony, string version) {
      Log = host.Log;
      Version = version;
      harmony.PatchAll(typeof(Guns).Assembly);

      var cfg = new SyncedConfig(host, "ralbevik.gunworks.cfg", "gw");
      BreakAllBuildings = cfg.Bool("Damage", "BreakAllBuildings", false,
        "true: rounds and shells break every building. false: only the buildings of the gunner, and of everyone when the gunner has PvP on.");
      // Subscribed before cfg.Start, so values received later reapply stations and costs on the
      // hammer.
      cfg.Received += Refresh;
      cfg.Start();

      Ammo.RegisterGive();
      Log.LogInfo("gunworks " + version + " ready");
    }

    public static void Register(IModHost host, MountedGun gun) {
      // Matching is by prefab name, so Find and AddPrefabs never meet two entries with one name.
      if (entries.Any(e => e.gun.Prefab == gun.Prefab)) {
        host.Log.LogError("a gun " + gun.Prefab + " is registered already, " + gun.Name + " is left out");
        return;
      }

      var entry = new Entry { host = host, gun = gun };

      entries.Add(entry);

      // These steps cover a gun registered after the scene or object database already woke;
      // earlier registrations are handled by the Awake patches.
      if (ZNetScene.instance != null)
        FindHitEffects(ZNetScene.instance);

      if (ZNetScene.instance != null && Ensure(entry, ZNetScene.instance.m_prefabs))
        host.AddPrefabs(ZNetScene.instance, Prefabs(entry));

      if (ObjectDB.instance != null)
        AddToHammer(ObjectDB.instance);
    }

    /// <summary>
    /// The clone is made once, and only after Ensure has created holder; the second half runs on
    /// every call, so each ObjectDB gets the terrain op, and UpdateRegisters runs only when the op
    /// was added.
    /// </summary>
    static void EnsureDent(ObjectDB db) {
      if (dent == null && holder != null) {
        var c = db.GetItemPrefab("PickaxeIron")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_spawnOnHitTerrain;
        if (c == null) { // The rounds make no dents then.
          Log.LogWarning("the dig of the iron pickaxe was not found, the rounds make no dents");
          return;
        }
        dent = GameObject.Instantiate(c, holder.transform, false);
        dent.name = "gw_dent";

        foreach (var op in dent.GetComponentsInChildren<TerrainOp>(true)) {
          var settings = op.m_settings;

          // Raise strength drops to a quarter and every radius to a half, so a radius of 2 becomes
          // 1 and a round digs less than a pickaxe swing.
          settings.m_raiseDelta *= 0.25f;
          settings.m_raisePower *= 0.25f;
          settings.m_raiseRadius *= 0.5f;
          settings.m_smoothRadius *= 0.5f;
          settings.m_levelRadius *= 0.5f;
          settings.m_paintRadius *= 0.5f;
        }
      }

      var op2 = dent != null ? dent.GetComponent<TerrainOp>() : null;

      if (op2 != null && !db.m_terrainOps.Contains(op2)) {
        db.m_terrainOps.Add(op2);
        db.UpdateRegisters();
      }
    }

    /// <summary>digs where the round lands</summary>
    internal static void Dent(Vector3 point, Player player) {
      // Without a built dent nothing is dug and no error is raised.
      if (dent != null)
        Attack.SpawnOnHitTerrain(point, dent, player, 0f, null, null, false);
    }

    /// <summary>
    /// Runs when SyncedConfig receives values; AddToHammer then reassigns the station and costs of
    /// every entry.
    /// </summary>
    static void Refresh() {
      if (ObjectDB.instance != null)
        AddToHammer(ObjectDB.instance);
    }

    /// <summary>
    /// The looks, the tracer and the prefab of one gun are done,
    /// "false" only when the vanilla materials were not found.
    /// </summary>
    static bool Ensure(Entry entry, IEnumerable<GameObject> vanilla) {
      // Entries that are already built return at once, so repeated calls from Register, the Awake
      // patches and Refresh do no rebuilding.
      if (entry.prefab != null)
        return true;

      // Maps each name to the first object with that name and skips nulls, so duplicate names
      // cannot make ToDictionary throw.
      var iron = vanilla.Where(go => go != null).GroupBy(go => go.name).ToDictionary(g => g.Key, g => g.First());
      var looks = Looks.Vanilla(iron);

      if (looks == null)
        return false;

      // Each tint becomes a copy of the iron material in that color, keyed by the tint name and
      // named after the prefab and the tint.
      foreach (var t in entry.gun.Tints)
        looks[t.Key] = new Material(looks["iron"]) {
          name = entry.gun.Prefab + " " + t.Key,
          color = t.Value
        };

      entry.looks = looks;

      if (holder == null) {
        holder = new GameObject("GunworksPrefabs");
        holder.SetActive(false); // all prefabs, everything copied off them is born inactive
        GameObject.DontDestroyOnLoad(holder);
      }

      if (entry.gun.Feed?.Item != null) {
        entry.ammo = new Ammo(entry.host, entry.gun.Feed.Item, entry.gun.Scale);
        entry.ammo.Ensure(iron.Values, holder.transform, looks);
      }

      entry.tracer = Looks.Tracer(entry.gun.Round.Glow);
      entry.core = Looks.Tracer(entry.gun.Round.Core);

      // A missing cart, forge or smelter stays null and is passed on as null; the log line below
      // reports only the cart.
      iron.TryGetValue("Cart", out var cart);
      iron.TryGetValue("forge", out var forge);
      iron.TryGetValue("smelter", out var smelter);

      entry.prefab = Prefab.Build(entry, holder.transform, cart, forge, smelter);

      entry.host.Log.LogInfo(entry.gun.Name + " built: " + entry.gun.Prefab + ", cart sound " + (cart != null ? "found" : "missing"));
      return true;
    }

    static void FindHitEffects(ZNetScene scene) {
      // Collected once, from the first scene seen; Stop clears it so the next start collects it
      // again.
      if (HitEffects == null)
        HitEffects = Looks.BoltHits(scene.m_prefabs.Where(go => go != null));
    }

    static void AddToHammer(ObjectDB db) {
      var table = Hammer(db);

      // Without the hammer's piece table or any guns there is nothing to place.
      if (table == null || entries.Count == 0)
        return;

      // On a call made before any Ensure has created holder, the dent is skipped here and cloned
      // on a later call.
      EnsureDent(db);

      foreach (var entry in entries) {
        // Here the vanilla materials are looked up among the hammer's pieces rather than among the
        // scene's prefabs; an entry that is already built skips the lookup.
        if (!Ensure(entry, table.m_pieces)) {
          entry.host.Log.LogError("the vanilla materials were not found, " + entry.gun.Name + " is not buildable");
          continue;
        }

        var piece = entry.prefab.GetComponent<Piece>();

        // This is null when no hammer piece has a CraftingStation with that name.
        piece.m_craftingStation = Station(table, entry.gun.Station);

        // The ammo item is built at most once, from the object database's items, and then added to
        // the live scene.
        if (entry.ammo != null && entry.ammo.Item == null && entry.ammo.Ensure(db.m_items, holder.transform, entry.looks) != null && ZNetScene.instance != null)
          entry.host.AddPrefabs(ZNetScene.instance, new GameObject[] { entry.ammo.Item });
        entry.ammo?.Register(db, Station(table, entry.ammo.Spec.Station));

        // Costs are parsed again on every call with recover set to true, so dismantling the gun
        // gives them back.
        piece.m_resources = Costs(entry.host, db, entry.gun.Cost(), entry.gun.Name, true);

        // The guard keeps repeated calls from adding the piece twice.
        if (!table.m_pieces.Contains(entry.prefab))
          table.m_pieces.Add(entry.prefab);

        entry.host.Log.LogInfo(entry.gun.Name + " on the hammer, station " + (piece.m_craftingStation != null ? piece.m_craftingStation.name : "none"));
      }

      var player = Player.m_localPlayer;

      if (player != null) {
        // Refreshes the local player's known recipes and buildable pieces now; a failure only
        // delays that.
        try {
          player.UpdateKnownRecipesList();
          player.UpdateAvailablePiecesList();
        } catch (Exception e) {
          Log.LogWarning("the game could not look for new pieces, the guns show after the next change of the inventory: " + e.Message);
        }
      }
    }

    static PieceTable Hammer(ObjectDB db) {
      // Returns null when there is no database, no Hammer item or no ItemDrop on it.
      var hammer = db != null ? db.GetItemPrefab("Hammer") : null;
      return hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
    }

    static CraftingStation Station(PieceTable table, string name) {
      // Returns the first crafting station among the hammer's pieces whose object name equals the
      // given name, or null.
      return table.m_pieces.Select(p => p.GetComponent<CraftingStation>()).FirstOrDefault(s => s != null && s.name == name);
    }

    /// <summary>
    /// "Item:Amount, Item:Amount" into the "m_resources" of a piece, one per part, the rest out with a warning.
    /// </summary>
    internal static Piece.Requirement[] Costs(IModHost host, ObjectDB db, string cost, string what, bool recover) {
      // For "Wood:10, Iron:2" this yields Wood 10 and Iron 2, while "Wood", "Wood:x", "Wood:0" and
      // unknown items are each skipped; an empty cost gives an empty array.
      var res = new List<Piece.Requirement>();

      foreach (var part in cost.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
        var bits = part.Split(':');
        var drop = bits.Length == 2 ? db.GetItemPrefab(bits[0].Trim())?.GetComponent<ItemDrop>() : null;

        // The null check comes first, so bits[1] is only read when the part split into exactly two
        // bits.
        if (drop == null || !int.TryParse(bits[1].Trim(), out var amount) || amount <= 0) {
          host.Log.LogWarning("the cost part " + part + " of " + what + " is not a known item:amount, it is left out");
          continue;
        }

        res.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = recover });
      }

      return res.ToArray();
    }

    static IEnumerable<GameObject> Prefabs(Entry entry) {
      // The ammo item is left out while there is none.
      return new[] { entry.prefab, entry.ammo?.Item }.Where(go => go != null);
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class RegisterPrefabs {
      /// <summary>
      /// As a prefix it puts the prefabs into m_prefabs before Awake itself runs; an entry whose
      /// materials are missing is logged and left out.
      /// </summary>
      static void Prefix(ZNetScene __instance) {
        FindHitEffects(__instance);

        foreach (var entry in entries)
          if (Ensure(entry, __instance.m_prefabs))
            entry.host.AddPrefabs(__instance, Prefabs(entry));
          else
            entry.host.Log.LogError("the vanilla materials were not found, " + entry.gun.Name + " is off");
      }
    }

    /// <summary>
    /// Both a freshly woken object database and one filled by CopyOtherDB get the guns on their
    /// hammer.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class OnHammer {
      static void Postfix(ObjectDB __instance) => AddToHammer(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    static class OnCopiedHammer {
      static void Postfix(ObjectDB __instance) => AddToHammer(__instance);
    }

    [HarmonyPatch(typeof(Game), "Start")]
    static class OnGame {
      /// <summary>
      /// On each game start, registers the give RPC and the config RPCs again.
      /// </summary>
      static void Postfix() {
        Ammo.RegisterGive();
        SyncedConfig.RegisterAll(ZRoutedRpc.instance);
      }
    }

    /// <summary>
    /// Leaves a manned gun first, then removes the pieces, resets a placement ghost that belongs to
    /// a gun and unloads ammo, then drops all shared state so Start and Register can run again.
    /// </summary>
    public static void Stop() {
      if (Gun.Manned != null && Player.m_localPlayer != null)
        Player.m_localPlayer.StopDoodadControl();

      var table = Hammer(ObjectDB.instance);
      var player = Player.m_localPlayer;

      foreach (var entry in entries) {
        if (table != null && entry.prefab != null)
          table.m_pieces.Remove(entry.prefab);

        // A placement ghost's name only begins with the prefab name, so StartsWith is used to
        // match it.
        if (player != null && player.m_placementGhost != null && player.m_placementGhost.name.StartsWith(entry.gun.Prefab))
          player.SetupPlacementGhost();

        entry.ammo?.Unload();
      }

      entries.Clear();
      SyncedConfig.UnregisterAll();
      UnregisterRpc("gw_give");
      if (holder != null) {
        GameObject.Destroy(holder);
        holder = null;
      }

      // GameObject.Destroy takes effect at the end of the frame, so dent still yields its
      // TerrainOp here and the op can be removed from the database.
      var op = dent != null ? dent.GetComponent<TerrainOp>() : null;

      if (op != null && ObjectDB.instance != null && ObjectDB.instance.m_terrainOps.Remove(op))
        ObjectDB.instance.UpdateRegisters();

      dent = null;

      HitEffects = null;
      Files.Clear();
    }

    /// <summary>
    /// Returns null when no gun has that prefab name.
    /// </summary>
    internal static Entry Find(string prefab) => entries.FirstOrDefault(e => e.gun.Prefab == prefab);

    public static void UnregisterRpc(params string[] names) {
      // Without a routed RPC instance there is nothing to remove.
      if (ZRoutedRpc.instance == null)
        return;

      foreach (var name in names)
        ZRoutedRpc.instance.m_functions.Remove(name.GetStableHashCode());
    }

    internal static AudioSource Speaker(GameObject root, AudioClip clip, float maxDistance) {
      // Makes a fully 3D source that stays silent until played and fades linearly from full volume
      // within 4 m to nothing at maxDistance.
      var audio = root.AddComponent<AudioSource>();

      audio.clip = clip;
      audio.playOnAwake = false;
      audio.spatialBlend = 1f;
      audio.rolloffMode = AudioRolloffMode.Linear;
      audio.minDistance = 4f;
      audio.maxDistance = maxDistance;
      audio.volume = 0.9f;
      audio.outputAudioMixerGroup = Looks.Mixer;
      return audio;
    }
  }
}
