/*
 * Builds a craftable ammo item by cloning the vanilla object named by Spec.Look. The clone loses
 * its LOD groups, renderers and colliders, then gets the loaded mesh, a box collider sized from
 * that mesh and its own copy of the shared item data. Ensure caches the result in Item. Register
 * then puts the item and a recipe made once into ObjectDB, and Unload takes both out again. A
 * static RPC lets any peer put a stack of a named prefab into the local player's inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Gunworks;

internal sealed class Ammo
{
  /// <summary>
  /// RPC name; the handler takes a prefab name and a count.
  /// </summary>
  public const string GiveRpc = "gw_give";
  private readonly IModHost host;
  private readonly float scale;
  /// <summary>
  /// Made by the first Register after each Ensure and reused by later calls, so ObjectDB never
  /// holds two recipes for this ammo.
  /// </summary>
  private Recipe recipe;

  public Ammo(IModHost host, AmmoSpec spec, float scale)
  {
    this.host = host;
    this.scale = scale;
    Spec = spec;
  }

  public AmmoSpec Spec { get; }
  public GameObject Item { get; private set; }
  public string ItemName => Spec.Name;

  /// <summary>
  /// Returns the cached Item if there is one, and null when no vanilla object is named Spec.Look;
  /// Register does nothing until an item exists.
  /// </summary>
  public GameObject Ensure(IEnumerable<GameObject> vanilla, Transform holder, Dictionary<string, Material> materials)
  {
    if (Item)
    {
      return Item;
    }

    GameObject source = vanilla.FirstOrDefault(go => go && go.name == Spec.Look);
    if (!source)
    {
      return null;
    }

    GameObject item = Object.Instantiate(source, holder, false);
    item.name = Spec.Prefab;
    foreach (LODGroup l in item.GetComponentsInChildren<LODGroup>(true))
    {
      // DestroyImmediate takes effect at once, so the loops below only see what is left of the
      // hierarchy.
      Object.DestroyImmediate(l);
    }

    // A renderer on the root loses only the component, so the item itself survives; a renderer on
    // a child takes the whole child with it.
    foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
    {
      // a renderer under one already removed went with it
      if (r) Object.DestroyImmediate(r.gameObject == item ? (Object)r : r.gameObject);
    }

    foreach (Collider c in item.GetComponentsInChildren<Collider>(true))
    {
      Object.DestroyImmediate(c);
    }

    Model model = Files.Mesh(host, Spec.Model);
    // The new mesh sits on a child at the item's origin, with the item's layer, scaled uniformly
    // by scale.
    GameObject look = new("look") { layer = item.layer };
    look.transform.SetParent(item.transform, false);
    look.transform.localScale = Vector3.one * scale;
    look.AddComponent<MeshFilter>().sharedMesh = model.mesh;
    // Every slot name of the mesh must be a key in materials, or the dictionary lookup throws.
    look.AddComponent<MeshRenderer>().sharedMaterials = model.slots.Select(slot => materials[slot]).ToArray();

    BoxCollider collider = item.AddComponent<BoxCollider>();
    // Mesh bounds are in the child's space, so they are multiplied by scale: bounds of size (0.2,
    // 0.1, 0.4) at scale 2 give a box of (0.4, 0.2, 0.8).
    collider.center = model.mesh.bounds.center * scale;
    collider.size = model.mesh.bounds.size * scale;

    ItemDrop drop = item.GetComponent<ItemDrop>();
    // MemberwiseClone makes a shallow copy of the vanilla shared data, so the edits below leave
    // the source item unchanged; the icons array is replaced rather than edited.
    ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)AccessTools
      .Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null);
    shared.m_name = Spec.Name;
    shared.m_description = Spec.Description;
    shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
    shared.m_weight = Spec.Weight;
    shared.m_maxStackSize = Spec.MaxStack;
    shared.m_teleportable = true;
    shared.m_icons = [Files.Icon(host, Spec.Icon)];
    drop.m_itemData.m_shared = shared;
    drop.m_itemData.m_stack = 1;
    Item = item;
    // Runs after Item is set because Renew uses it as the drop prefab.
    Renew(shared);
    return item;
  }

  // The item instances already running keep the shared data the first one gave them.
  private void Renew(ItemDrop.ItemData.SharedData shared)
  {
    Player player = Player.m_localPlayer;
    if (!player)
    {
      return;
    }

    // Items are matched by display name, which is Spec.Name.
    foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()
               .Where(i => i.m_shared.m_name == shared.m_name))
    {
      item.m_shared = shared;
      item.m_dropPrefab = Item;
    }
  }

  /// <summary>
  /// Does nothing until Ensure has built the item.
  /// </summary>
  public void Register(ObjectDB db, CraftingStation station)
  {
    if (!Item)
    {
      return;
    }

    if (!db.m_items.Contains(Item))
    {
      // Drops any other entry with the same prefab name, such as one left from an earlier build,
      // so that name lookups find this item; UpdateRegisters rebuilds the lookup.
      db.m_items.RemoveAll(go => go && go.name == Item.name);
      db.m_items.Add(Item);
      db.UpdateRegisters();
    }

    if (!recipe)
    {
      recipe = ScriptableObject.CreateInstance<Recipe>();
      recipe.name = "Recipe_" + Spec.Prefab;
      recipe.m_item = Item.GetComponent<ItemDrop>();
      recipe.m_amount = 1;
    }

    // Station and cost are set again on every call, so re-registering picks up new settings.
    recipe.m_craftingStation = station;
    recipe.m_resources = Guns.Costs(host, db, Spec.Cost(), Spec.Name, false);
    if (!db.m_recipes.Contains(recipe))
    {
      db.m_recipes.Add(recipe);
    }
  }

  public void Unload()
  {
    ObjectDB db = ObjectDB.instance;
    if (db)
    {
      if (Item && db.m_items.Remove(Item))
      {
        db.UpdateRegisters();
      }

      if (recipe)
      {
        db.m_recipes.Remove(recipe);
      }
    }

    // Cleared even without an ObjectDB, so the next Ensure builds a new item and the next Register
    // a new recipe.
    Item = null;
    recipe = null;
  }

  public static void RegisterGive()
  {
    if (ZRoutedRpc.instance == null)
    {
      return;
    }

    // Unregistering first keeps a second call from adding a second handler.
    Guns.UnregisterRpc(GiveRpc);
    ZRoutedRpc.instance.Register<string, int>(GiveRpc, OnGive);
  }

  private static void OnGive(long sender, string prefab, int count)
  {
    Player player = Player.m_localPlayer;
    GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
    if (!player || !item)
    {
      return;
    }

    // AddItem returning false means no room; the player sees the count or a "no room" message.
    bool added = player.GetInventory().AddItem(item, count);
    string shown = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
    player.Message(MessageHud.MessageType.Center, added ? $"{count} {shown}" : "No room for " + shown);
    Guns.Log.LogInfo($"gunworks gave {count} {prefab}, {(added ? "in the inventory" : "no room")}");
  }
}
