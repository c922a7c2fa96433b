/*
 * Keeps a static registry of guns that add-on mods register, and makes each one buildable by
 * adding its prefab and ammo to the network scene and putting it in the hammer's build table.
 * Start runs once for each mod: it applies the Harmony patches, reads the synced damage setting,
 * and hooks that setting's Received event so that AddToHammer runs again. Register handles guns
 * that arrive after the scene or object database already exists, and the patches on
 * ZNetScene.Awake, ObjectDB.Awake and ObjectDB.CopyOtherDB handle the rest. Ensure builds the
 * parts lazily under a hidden holder and EnsureDent builds the shared ground digs, while Stop
 * undoes all of this and clears the shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Gunworks
{
    /// <summary>
    /// guns come in as mods. Every mod registers its guns here, and they are made buildable
    /// with the hammer at the bench each gun names.
    /// </summary>
    public static class Guns
    {
        /// <summary>
        /// One entry per registered gun. Everything after gun stays null until Ensure finds the
        /// vanilla materials, and host supplies the log and the prefab adding for that gun.
        /// </summary>
        internal sealed class Entry
        {
            public IModHost host;
            public MountedGun gun;
            public GameObject prefab;
            public Ammo ammo;
            /// <summary>
            /// The vanilla materials by name, plus one tinted copy of "iron" for each tint of the
            /// gun, under the tint's own key.
            /// </summary>
            public Dictionary<string, Material> looks;
            public Material tracer;
            public Material core;
        }

        /// <summary>
        /// Kept in registration order, and Register keeps gun prefab names unique in it;
        /// AddToHammer and the scene patch walk it in this order.
        /// </summary>
        static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// This object is inactive and kept across scene loads, so copies built under it stay
        /// inactive and are not destroyed on load.
        /// </summary>
        static GameObject holder;
        /// <summary>
        /// Built once by EnsureDent and shared by every gun.
        /// </summary>
        static GameObject dent;
        static GameObject rut;

        /// <summary>server setting letting rounds and shells break every building</summary>
        public static Func<bool> BreakAllBuildings = () => false;
        internal static ManualLogSource Log;
        public static string Version { get; private set; }

        /// <summary>called once by every mod that brought guns</summary>
        public static void Start(IModHost host, Harmony harmony, string version)
        {
            Log = host.Log;
            Version = version;
            harmony.PatchAll(typeof(Guns).Assembly);
            // synced config of the guns, its rpcs are registered when the game starts
            SyncedConfig config = new SyncedConfig(host, "ralbevik.gunworks.cfg", "gw");
            BreakAllBuildings = config.Bool("Damage", "BreakAllBuildings", false,
                "true: rounds and shells break every building. false: only the buildings of the gunner, and of everyone when the gunner has PvP on.");
            // When the setting arrives or changes, the hammer setup runs again for every gun.
            config.Received += Refresh;
            config.Start();
            Ammo.RegisterGive();
            Log.LogInfo("gunworks " + version + " ready");
        }

        public static void Register(IModHost host, MountedGun gun)
        {
            // Duplicates are matched by prefab name and the first registration wins.
            if (entries.Any(e => e.gun.Prefab == gun.Prefab))
            {
                host.Log.LogError("a gun " + gun.Prefab + " is registered already, " + gun.Name + " is left out");
                return;
            }

            Entry entry = new Entry { host = host, gun = gun };
            entries.Add(entry);
            // A gun registered after the scene woke up misses the Awake patch, so its effects and
            // prefabs are added right here.
            if (ZNetScene.instance != null)
            {
                FindHitEffects(ZNetScene.instance);
            }

            // When Ensure returns false nothing is added to the scene, and the hammer setup tries
            // Ensure again later.
            if (ZNetScene.instance != null && Ensure(entry, ZNetScene.instance.m_prefabs))
            {
                host.AddPrefabs(ZNetScene.instance, Prefabs(entry));
            }

            if (ObjectDB.instance != null)
            {
                // This walks every entry, not only the new one, and returns early while the hammer
                // cannot be found.
                AddToHammer(ObjectDB.instance);
            }
        }

        /// <summary>called when the mod is turned off, by the plugin when it is destroyed</summary>
        public static void Stop()
        {
            // A manned gun is let go before its pieces are removed.
            if (Gun.Manned != null && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.StopDoodadControl();
            }

            PieceTable table = Hammer(ObjectDB.instance);
            Player player = Player.m_localPlayer;
            foreach (Entry entry in entries)
            {
                if (table != null && entry.prefab != null)
                {
                    table.m_pieces.Remove(entry.prefab);
                }

                // A placement ghost whose name begins with a removed prefab is rebuilt, so it does
                // not go on showing a piece the hammer no longer has.
                GameObject ghost = player != null ? player.m_placementGhost : null;
                if (player != null && ghost != null && ghost.name.StartsWith(entry.gun.Prefab))
                {
                    player.SetupPlacementGhost();
                }

                entry.ammo?.Unload();
            }
            entries.Clear();
            Models.Stop();
            Clothes.Stop();
            SyncedConfig.UnregisterAll();
            UnregisterRpc(Ammo.GiveRpc);
            if (holder != null)
            {
                UnityEngine.Object.Destroy(holder);
                holder = null;
            }

            // Set only when at least one of the two ops was really removed, and only then are the
            // registers rebuilt.
            bool removedOps = false;
            GameObject[] ours = { dent, rut };
            foreach (GameObject op in ours)
            {
                TerrainOp terrainOp = op != null ? op.GetComponent<TerrainOp>() : null;
                removedOps |= terrainOp != null && ObjectDB.instance != null && ObjectDB.instance.m_terrainOps.Remove(terrainOp);
            }
            if (removedOps)
            {
                ObjectDB.instance.UpdateRegisters();
            }

            dent = null;
            rut = null;
            HitEffects = null;
            BlastEffects = null;
            Files.Clear();
        }

        /// <summary>
        /// Returns the first entry with this prefab name, or null.
        /// </summary>
        internal static Entry Find(string prefab) => entries.FirstOrDefault(e => e.gun.Prefab == prefab);

        /// <summary>drops routed rpc handlers of this mod, before a build adds its own</summary>
        public static void UnregisterRpc(params string[] names)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            foreach (string name in names)
            {
                // Handlers are keyed by the stable hash of their name, and names with no handler
                // are passed over by Remove.
                ZRoutedRpc.instance.m_functions.Remove(name.GetStableHashCode());
            }
        }

        /// <summary>
        /// Yields the built prefab and the ammo item and skips the null ones, for example on a
        /// mounted gun, which has no prefab, or a gun without a feed item.
        /// </summary>
        static IEnumerable<GameObject> Prefabs(Entry entry) =>
            new[] { entry.prefab, entry.ammo?.Item }.Where(go => go != null);

        static void Refresh()
        {
            if (ObjectDB.instance != null)
            {
                AddToHammer(ObjectDB.instance);
            }
        }

        /// <summary>builds the prefab and ammo of a gun from the vanilla parts, false when the vanilla materials are missing</summary>
        static bool Ensure(Entry entry, IEnumerable<GameObject> vanilla)
        {
            // A built prefab means the work is done, so the tinted materials are not made again; a
            // mounted gun has no prefab, and its looks mean the same.
            if (entry.prefab != null || entry.gun.Mounted && entry.looks != null)
            {
                return true;
            }

            // Vanilla prefabs indexed by name; when names repeat, the first one is kept.
            Dictionary<string, GameObject> all = vanilla.Where(go => go != null)
                .GroupBy(go => go.name).ToDictionary(g => g.Key, g => g.First());
            Dictionary<string, Material> looks = Looks.Vanilla(all);
            if (looks == null)
            {
                return false;
            }

            // a mod paints its pieces by the name the mod gave them, shared materials are never changed
            foreach (KeyValuePair<string, Color> tint in entry.gun.Tints)
            {
                // Each tint is a fresh copy of "iron", for example tint "barrel" becomes a
                // material named "<prefab> barrel", and it replaces any vanilla entry with the
                // same key.
                Material material = new Material(looks[Looks.Iron]);
                material.name = entry.gun.Prefab + " " + tint.Key;
                material.color = tint.Value;
                looks[tint.Key] = material;
            }

            entry.looks = looks;
            if (holder == null)
            {
                holder = new GameObject("GunworksPrefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            // Ammo is built only when the gun names a feed item, and it is scaled by the gun's
            // scale.
            if (entry.gun.Feed?.Item != null)
            {
                entry.ammo = new Ammo(entry.host, entry.gun.Feed.Item, entry.gun.Scale);
                entry.ammo.Ensure(all.Values, holder.transform, looks);
            }

            entry.tracer = Looks.Tracer(entry.gun.Round.Glow);
            entry.core = Looks.Tracer(entry.gun.Round.Core);

            // a mounted gun gets no prefab built here
            if (entry.gun.Mounted)
            {
                return true;
            }

            // A missing cart, forge or smelter is passed to Prefab.Build as null, and the log
            // records whether the cart was found.
            all.TryGetValue("Cart", out GameObject cart);
            all.TryGetValue("forge", out GameObject forge);
            all.TryGetValue("smelter", out GameObject smelter);
            entry.prefab = Prefab.Build(entry, holder.transform, cart, forge, smelter);
            entry.host.Log.LogInfo(entry.gun.Name + " built: " + entry.gun.Prefab + ", cart sound " + (cart != null ? "found" : "missing"));
            return true;
        }

        /// <summary>
        /// Returns null when the hammer table or a station with that name is missing.
        /// </summary>
        internal static CraftingStation FindStation(ObjectDB db, string name)
        {
            PieceTable table = Hammer(db);
            return table != null ? Station(table, name) : null;
        }

        /// <summary>hit effect of the Bolt round</summary>
        internal static EffectList HitEffects;

        /// <summary>blast effect of the Shell round</summary>
        internal static EffectList BlastEffects;

        /// <summary>
        /// Each effect list is looked up once, in the first scene that comes by, and kept until
        /// Stop.
        /// </summary>
        static void FindHitEffects(ZNetScene scene)
        {
            if (HitEffects == null)
            {
                HitEffects = Looks.BoltHits(scene.m_prefabs.Where(go => go != null));
            }

            if (BlastEffects == null)
            {
                BlastEffects = Looks.BombBursts(scene.m_prefabs.Where(go => go != null));
            }
        }

        /// <summary>
        /// Returns null when the db, the "Hammer" item or its ItemDrop is missing.
        /// </summary>
        static PieceTable Hammer(ObjectDB db)
        {
            GameObject item = db != null ? db.GetItemPrefab("Hammer") : null;
            return item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
        }

        /// <summary>
        /// Depth of one rut pass in metres; the sign of the pickaxe's raise is kept.
        /// </summary>
        internal const float RutStep = 0.03f;

        /// <summary>
        /// Can run many times: a piece is added only when it is missing, while its station, ammo
        /// registration and costs are set again on each run so that changed settings take effect.
        /// </summary>
        static void AddToHammer(ObjectDB db)
        {
            PieceTable table = Hammer(db);
            if (table == null || entries.Count == 0)
            {
                return;
            }

            // Runs before the loop, so while the holder does not exist yet no digs are built, and
            // a later call builds them.
            EnsureDent(db);
            foreach (Entry entry in entries)
            {
                // Here the hammer's own pieces serve as the source of vanilla parts.
                if (!Ensure(entry, table.m_pieces))
                {
                    entry.host.Log.LogError("the vanilla materials were not found, " + entry.gun.Name + " is not buildable");
                    continue;
                }

                // the ammo part, a second item with its own bench
                if (entry.ammo != null && entry.ammo.Item == null
                    && entry.ammo.Ensure(db.m_items, holder.transform, entry.looks) != null
                    && ZNetScene.instance != null)
                {
                    entry.host.AddPrefabs(ZNetScene.instance, new[] { entry.ammo.Item });
                }

                entry.ammo?.Register(db, Station(table, entry.ammo.Spec.Station));
                // a mounted gun is not put on the hammer
                if (entry.gun.Mounted)
                {
                    continue;
                }

                Piece piece = entry.prefab.GetComponent<Piece>();
                piece.m_craftingStation = Station(table, entry.gun.Station);
                // Costs are parsed from the gun's current cost string and marked recoverable.
                piece.m_resources = Costs(entry.host, db, entry.gun.Cost(), entry.gun.Name, recover: true);
                if (!table.m_pieces.Contains(entry.prefab))
                {
                    table.m_pieces.Add(entry.prefab);
                }

                entry.host.Log.LogInfo(entry.gun.Name + " on the hammer, station " + (piece.m_craftingStation != null ? piece.m_craftingStation.name : "none"));
            }

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // later builds from sync or settings join the lists right away
                try
                {
                    // A failure here is only logged, so the remaining setup stands.
                    player.UpdateKnownRecipesList();
                    player.UpdateAvailablePiecesList();
                }
                catch (Exception failure)
                {
                    Log.LogWarning("the game could not look for new pieces, the guns show after the next change of the inventory: " + failure.Message);
                }
            }
        }

        /// <summary>
        /// Returns the first hammer piece that has a CraftingStation whose object name equals name,
        /// or null.
        /// </summary>
        static CraftingStation Station(PieceTable table, string name) =>
            table.m_pieces.Select(p => p.GetComponent<CraftingStation>())
                .FirstOrDefault(s => s != null && s.name == name);

        /// <summary>reads "item:amount" parts, unknown items and bad amounts are left out</summary>
        internal static Piece.Requirement[] Costs(IModHost host, ObjectDB db, string cost, string what, bool recover)
        {
            // For example, "Iron:10, Wood:x, Stone" yields Iron ×10 only: "Wood:x" fails to parse,
            // and "Stone" has a single part, so item is null and the check stops before it reads
            // pair[1].
            List<Piece.Requirement> costs = new List<Piece.Requirement>();
            foreach (string part in cost.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = part.Split(':');
                ItemDrop item = pair.Length == 2 ? db.GetItemPrefab(pair[0].Trim())?.GetComponent<ItemDrop>() : null;
                if (item == null || !int.TryParse(pair[1].Trim(), out int amount) || amount <= 0)
                {
                    host.Log.LogWarning("the cost part " + part + " of " + what + " is not a known item:amount, it is left out");
                    continue;
                }

                costs.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = recover });
            }

            return costs.ToArray();
        }

        /// <summary>
        /// makes the dent of a round and the rut of a track, both built from the iron pickaxe's dig,
        /// and adds them to the terrain ops of the db.
        /// </summary>
        static void EnsureDent(ObjectDB db)
        {
            // The digs are built once, and only after the holder exists.
            if (dent == null && holder != null)
            {
                GameObject pickaxeDig = db.GetItemPrefab("PickaxeIron")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_spawnOnHitTerrain;
                if (pickaxeDig == null)
                {
                    Log.LogWarning("the dig of the iron pickaxe was not found, the rounds make no dents and the tracks no ruts");
                    return;
                }

                // A dent is the pickaxe dig at a quarter of the raise and power, with every radius
                // halved.
                dent = Dig(pickaxeDig, "gw_dent", settings =>
                {
                    settings.m_raiseDelta *= 0.25f;
                    settings.m_raisePower *= 0.25f;
                    settings.m_raiseRadius *= 0.5f;
                    settings.m_smoothRadius *= 0.5f;
                    settings.m_levelRadius *= 0.5f;
                    settings.m_paintRadius *= 0.5f;
                });
                // a tracked run is made of overlapping passes, each one digs a little
                rut = Dig(pickaxeDig, "gw_rut", settings =>
                {
                    // Keeps the direction of the pickaxe's raise at a fixed depth, for example a
                    // raise of -0.5 becomes -0.03 per pass.
                    settings.m_raiseDelta = Mathf.Sign(settings.m_raiseDelta) * RutStep;
                    settings.m_raisePower *= 0.25f;
                    settings.m_raiseRadius = 0.8f;
                    settings.m_smoothRadius = 1.2f;
                    settings.m_levelRadius = 0.8f;
                    settings.m_paintRadius = 0.8f;
                });

                TerrainOp.Settings set = rut.GetComponent<TerrainOp>().m_settings;
                Log.LogInfo(string.Format("tank ruts {0:0.000} m a pass, radius {1} m, power {2:0.00}", set.m_raiseDelta, set.m_raiseRadius, set.m_raisePower));
            }

            bool added = false;
            // An op is added only when the db lacks it, and the registers are rebuilt only when
            // something was added.
            foreach (GameObject op in new[] { dent, rut })
            {
                TerrainOp terrainOp = op != null ? op.GetComponent<TerrainOp>() : null;
                if (terrainOp != null && !db.m_terrainOps.Contains(terrainOp))
                {
                    db.m_terrainOps.Add(terrainOp);
                    added = true;
                }
            }

            if (added)
            {
                db.UpdateRegisters();
            }
        }

        static GameObject Dig(GameObject source, string name, Action<TerrainOp.Settings> change)
        {
            // The copy sits under the inactive holder, and the change reaches every TerrainOp in
            // it, inactive children included.
            GameObject op = UnityEngine.Object.Instantiate(source, holder.transform, false);
            op.name = name;
            foreach (TerrainOp piece in op.GetComponentsInChildren<TerrainOp>(true))
            {
                change(piece.m_settings);
            }

            return op;
        }

        /// <summary>makes a small dig where a round meets the ground</summary>
        internal static void Dent(Vector3 point, Player player)
        {
            if (dent != null)
            {
                // Does nothing until EnsureDent has built the dent.
                Attack.SpawnOnHitTerrain(point, dent, player, 0f, null, null, false);
            }
        }

        /// <summary>a shallow dig under a tracked vehicle</summary>
        internal static void Rut(Vector3 point, Player player)
        {
            if (rut != null)
            {
                Attack.SpawnOnHitTerrain(point, rut, player, 0f, null, null, false);
            }
        }

        /// <summary>a 3d sound source on a part</summary>
        internal static AudioSource Speaker(GameObject root, AudioClip clip, float maxDistance)
        {
            // Fully 3D, with linear falloff between 4 m and maxDistance, and routed to the mixer
            // group of Looks.
            AudioSource source = root.AddComponent<AudioSource>();
            source.clip = clip;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 4f;
            source.maxDistance = maxDistance;
            source.volume = 0.9f;
            source.outputAudioMixerGroup = Looks.Mixer;
            return source;
        }

        /// <summary>every gun is its own entry, a mod can bring as many as it wants</summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class RegisterPrefabs
        {
            /// <summary>
            /// As a prefix this runs before the scene's own Awake, so the prefabs are already in
            /// m_prefabs when the scene indexes them.
            /// </summary>
            static void Prefix(ZNetScene __instance)
            {
                FindHitEffects(__instance);
                foreach (Entry entry in entries)
                {
                    if (Ensure(entry, __instance.m_prefabs))
                    {
                        entry.host.AddPrefabs(__instance, Prefabs(entry));
                    }
                    else
                    {
                        entry.host.Log.LogError("the vanilla materials were not found, " + entry.gun.Name + " is off");
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class OnHammer
        {
            /// <summary>
            /// Both a fresh db and a copied one get the guns on their hammer.
            /// </summary>
            static void Postfix(ObjectDB __instance) => AddToHammer(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class OnCopiedHammer
        {
            static void Postfix(ObjectDB __instance) => AddToHammer(__instance);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class OnGame
        {
            static void Postfix()
            {
                // The give and synced-setting handlers are registered on the routed rpc of each
                // new game.
                Ammo.RegisterGive();
                SyncedConfig.RegisterAll(ZRoutedRpc.instance);
            }
        }
    }
}
