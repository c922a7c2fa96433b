/*
 * Stand-in for the game's characters: creatures and players with health, factions, status effects
 * and messages; the local player's actions that a host drives as the game's input does (move and
 * look, attack, interact, use an item, place a piece, craft, equip); controlled doodads and
 * attaching; and the look of a player's worn equipment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 100f;
    [NonSerialized] public SEMan m_seman;
    [NonSerialized] public HitData m_lastHit;

    protected virtual void Awake() => m_seman = new SEMan(this);
    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    public bool IsDead() => m_health <= 0f;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public SEMan GetSEMan() => m_seman;

    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        m_lastHit = hit;
        // Health drops by the hit's total at once, and a dead character's object is destroyed
        // here. The game instead routes damage to the object's owner over the network and runs its
        // death effects and drops.
        m_health -= hit.Taken(default, 0);
        if (IsDead()) Destroy(gameObject);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool notify = false)
    {
        if (this is Player player && player == Player.m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg);
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable;
    /// <summary>
    /// Any two different factions count as enemies in this stub, while the game also checks taming
    /// and, between players, PvP.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction;
    public bool IsAggravatable() => m_aggravatable;
}

public class Humanoid : Character
{
    [NonSerialized] public Inventory m_inventory = new();
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new();
    static long s_nextID = 1000;

    public long m_playerID;
    public bool m_pvp;
    public float m_walkSpeed = 4f;
    [NonSerialized] public GameObject m_placementGhost;
    [NonSerialized] public GameObject m_buildPiece;
    [NonSerialized] public List<string> m_knownRecipes = new();
    [NonSerialized] public List<GameObject> m_availablePieces = new();
    [NonSerialized] IDoodadController m_doodadController;
    [NonSerialized] public Transform m_attachPoint;
    [NonSerialized] public string m_attachAnimation = "";
    [NonSerialized] Vector3 m_detachOffset;
    [NonSerialized] GameObject m_ghostHolder;

    /// <summary>The input the host holds this frame, as the game's input would.</summary>
    [NonSerialized] public Vector3 m_moveDir, m_lookDir = Vector3.forward;
    [NonSerialized] public bool m_attackHeld;
    /// <summary>Whether the player's own weapon attacked in the last frame.</summary>
    [NonSerialized] public bool m_weaponAttacking;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        if (m_playerID == 0) m_playerID = ++s_nextID;
        s_players.Add(this);
    }

    void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p != null && p.m_playerID == playerID);
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_name;
    public bool IsPVPEnabled() => m_pvp;
    public bool IsAttached() => m_attachPoint != null;

    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer) return;
        SetControls(m_moveDir, m_attackHeld, m_attackHeld, false, false, false, false, false, false, false, false);
        if (GameCamera.instance != null)
        {
            // The camera is placed here, 1.8 above the player and facing the look direction. In
            // the game, GameCamera follows the player by itself.
            GameCamera.instance.transform.position = transform.position + Vector3.up * 1.8f;
            GameCamera.instance.transform.rotation = Quaternion.LookRotation(m_lookDir);
        }
    }

    void LateUpdate()
    {
        if (m_attachPoint != null) transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }

    /// <summary>The game's per-frame controls: a controlled doodad takes them, else the player walks and attacks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun)
    {
        m_weaponAttacking = attack || attackHold || secondaryAttack || secondaryAttackHold;
        if (m_doodadController != null)
        {
            if (m_doodadController.IsValid()) m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, block);
            else StopDoodadControl();
            return;
        }
        // Jump, crouch, run and block are ignored, and the player slides by walk speed times frame
        // time without physics. The game drives its character body from these controls.
        if (!IsAttached()) transform.position += transform.rotation * movedir * m_walkSpeed * Time.deltaTime;
    }

    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;
    public IDoodadController GetDoodadController() => m_doodadController;

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller != null && controller.IsValid()) controller.OnUseStop(this);
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos)
    {
        // Only the point, animation and detach offset are kept. The collider root, weapon hiding,
        // bed, ship and camera arguments are ignored, all of which the game acts on.
        m_attachPoint = attachPoint;
        m_attachAnimation = attachAnimation;
        m_detachOffset = detachOffset;
    }

    public void AttachStop()
    {
        if (m_attachPoint == null) return;
        transform.position = m_attachPoint.position + m_detachOffset;
        m_attachPoint = null;
        m_attachAnimation = "";
    }

    /// <summary>Uses the object as the use key does: the Interactable among its parents.</summary>
    public bool Interact(GameObject target, bool hold, bool alt)
    {
        Interactable thing = target.GetComponentInParent<Interactable>();
        return thing != null && thing.Interact(this, hold, alt);
    }

    public string HoverText(GameObject target) => target.GetComponentInParent<Hoverable>()?.GetHoverText() ?? "";

    /// <summary>Uses an item of the inventory on the object.</summary>
    public bool UseItem(GameObject target, ItemDrop.ItemData item)
    {
        Interactable thing = target.GetComponentInParent<Interactable>();
        return thing != null && thing.UseItem(this, item);
    }

    PieceTable Hammer() => ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    static bool Near(CraftingStation wanted, Vector3 at) => wanted == null || Frames.Live.Where(go => go.activeInHierarchy)
        .Select(go => go.GetComponent<CraftingStation>())
        .Any(s => s != null && s.m_name == wanted.m_name && Vector3.Distance(s.transform.position, at) <= s.m_rangeBuild);

    bool Pay(Piece.Requirement[] resources, CraftingStation station, Vector3 at)
    {
        if (!Near(station, at))
        {
            Message(MessageHud.MessageType.Center, "Requires a station");
            return false;
        }
        if (resources.Any(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount))
        {
            Message(MessageHud.MessageType.Center, "Missing requirements");
            return false;
        }
        foreach (Piece.Requirement r in resources) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        return true;
    }

    /// <summary>Places a piece of the hammer: its station near, its resources taken, its creator recorded.</summary>
    public GameObject PlacePiece(GameObject prefab, Vector3 at, Quaternion turn)
    {
        PieceTable table = Hammer();
        Piece piece = prefab.GetComponent<Piece>();
        if (table == null || piece == null || !table.m_pieces.Contains(prefab) || !Pay(piece.m_resources, piece.m_craftingStation, at)) return null;
        GameObject placed = Instantiate(prefab, at, turn);
        placed.GetComponent<Piece>().SetCreator(m_playerID);
        piece.m_placeEffect.Create(at, turn, null, 1f, -1, default);
        return placed;
    }

    /// <summary>Crafts a recipe at its station: its resources taken, its item added.</summary>
    public bool Craft(Recipe recipe) => Pay(recipe.m_resources, recipe.m_craftingStation, transform.position)
        && m_inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);

    /// <summary>Wears an item: its slot shows it from the next frame.</summary>
    public void Equip(ItemDrop.ItemData item)
    {
        item.m_equipped = true;
        GetComponent<VisEquipment>().Wear(item.m_shared.m_itemType, item.m_dropPrefab.name);
    }

    public void SelectPiece(GameObject prefab)
    {
        m_buildPiece = prefab;
        SetupPlacementGhost();
    }

    /// <summary>A ghost of the selected piece while the hammer still has it.</summary>
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) DestroyImmediate(m_placementGhost);
        m_placementGhost = null;
        if (m_buildPiece == null || Hammer()?.m_pieces.Contains(m_buildPiece) != true)
        {
            m_buildPiece = null;
            return;
        }
        if (m_ghostHolder == null)
        {
            m_ghostHolder = new GameObject("ghost");
            m_ghostHolder.SetActive(false);
        }
        m_placementGhost = Instantiate(m_buildPiece, m_ghostHolder.transform, false);
    }

    /// <summary>
    /// Every recipe with an item counts as known here, while the game adds a recipe only once the
    /// player has found what it needs.
    /// </summary>
    public void UpdateKnownRecipesList() => m_knownRecipes = ObjectDB.instance.m_recipes.Where(r => r.m_item != null).Select(r => r.m_item.m_itemData.m_shared.m_name).ToList();
    /// <summary>
    /// All hammer pieces are offered here, whereas the game lists only the pieces the player has
    /// unlocked.
    /// </summary>
    public void UpdateAvailablePiecesList() => m_availablePieces = Hammer()?.m_pieces.ToList() ?? new List<GameObject>();
}

/// <summary>The worn look of a character: each slot shows the worn models of its item.</summary>
public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_helmet;
    public string m_beardItem = "Beard1";
    public int m_currentChestItemHash, m_currentLegItemHash, m_currentHelmetItemHash, m_currentTrinketItemHash;
    [NonSerialized] public bool m_beardHidden;
    [NonSerialized] readonly Dictionary<string, string> m_wanted = new();
    [NonSerialized] readonly Dictionary<string, List<GameObject>> m_shown = new();

    public void Wear(ItemDrop.ItemData.ItemType type, string item) => m_wanted[Slot(type)] = item;

    static string Slot(ItemDrop.ItemData.ItemType type) => type switch
    {
        ItemDrop.ItemData.ItemType.Chest => "chest", ItemDrop.ItemData.ItemType.Legs => "legs",
        ItemDrop.ItemData.ItemType.Helmet => "helmet", _ => "trinket"
    };

    void LateUpdate()
    {
        foreach (string slot in new[] { "chest", "legs", "helmet", "trinket" })
        {
            int hash = m_wanted.TryGetValue(slot, out string item) ? item.GetStableHashCode() : 0;
            if (hash == Hash(slot)) continue;
            Show(slot, hash);
        }
        string beard = GetHairItem(ItemDrop.ItemData.HelmetHairType.Default, ItemDrop.ItemData.AccessoryType.Beard);
        m_beardHidden = string.IsNullOrEmpty(beard);
    }

    int Hash(string slot) => slot switch
    {
        "chest" => m_currentChestItemHash, "legs" => m_currentLegItemHash, "helmet" => m_currentHelmetItemHash, _ => m_currentTrinketItemHash
    };

    void Show(string slot, int hash)
    {
        if (m_shown.TryGetValue(slot, out List<GameObject> old)) old.ForEach(Destroy);
        List<GameObject> shown = m_shown[slot] = new List<GameObject>();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (prefab != null)
            foreach (Transform part in prefab.transform)
            {
                if (part.name != "attach" && part.name != "attach_skin") continue;
                GameObject worn = Instantiate(part.gameObject, part.name == "attach" ? m_helmet : transform, false);
                foreach (SkinnedMeshRenderer skin in worn.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    skin.bones = (skin.bones ?? new Transform[0]).Select(b => b == null ? null : m_bodyModel.bones.FirstOrDefault(x => x.name == b.name)).ToArray();
                    skin.rootBone = skin.rootBone == null ? null : m_bodyModel.bones.FirstOrDefault(x => x.name == skin.rootBone.name);
                }
                worn.SetActive(true);
                shown.Add(worn);
            }
        if (slot == "chest") m_currentChestItemHash = hash;
        else if (slot == "legs") m_currentLegItemHash = hash;
        else if (slot == "helmet") m_currentHelmetItemHash = hash;
        else m_currentTrinketItemHash = hash;
    }

    public List<GameObject> Shown(string slot) => m_shown.TryGetValue(slot, out List<GameObject> list) ? list : new List<GameObject>();

    /// <summary>The hair or beard item to show, none when the worn helmet hides it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHairItem(ItemDrop.ItemData.HelmetHairType type, ItemDrop.ItemData.AccessoryType accessory)
    {
        GameObject helmet = ObjectDB.instance != null && m_currentHelmetItemHash != 0 ? ObjectDB.instance.GetItemPrefab(m_currentHelmetItemHash) : null;
        if (helmet != null && helmet.GetComponent<ItemDrop>().m_itemData.m_shared.m_helmetHideBeard == ItemDrop.ItemData.HelmetHairType.Hidden) type = ItemDrop.ItemData.HelmetHairType.Hidden;
        return type == ItemDrop.ItemData.HelmetHairType.Hidden ? "" : m_beardItem;
    }
}
