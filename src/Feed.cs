/*
 * Keeps a gun's loaded round count in its networked ZDO, under a key derived from the gun's Keys.
 * Awake finds the gun's registered entry and registers the load RPC. Load takes one ammo item from
 * the user and asks the owner to add RoundsPerItem, capped at Most. Spend subtracts rounds,
 * flooring at zero.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Gunworks
{
  public class Feed : MonoBehaviour
  {
    private ZNetView m_nview;
    private FeedSpec m_spec;
    private Ammo m_ammo;
    private string m_roundsKey;
    private string m_loadRpc;

    private void Awake()
    {
      m_nview = GetComponentInParent<ZNetView>();
      Guns.Entry entry = Guns.Find(GetComponent<Gun>()?.m_prefab);
      // Without a net view, a ZDO or an entry, m_spec stays null, and the members below then
      // return 0 or false or do nothing.
      if (!m_nview || m_nview.GetZDO() == null || entry == null)
      {
        return;
      }

      m_spec = entry.gun.Feed;
      m_ammo = entry.ammo;
      m_roundsKey = entry.gun.Keys + "_rounds";
      m_loadRpc = entry.gun.Keys + "_load";
      m_nview.Register<int>(m_loadRpc, OnLoad);
    }

    public FeedSpec Spec => m_spec;

    public int Loaded => m_spec == null || !m_nview.IsValid()
      ? 0
      : m_nview.GetZDO().GetInt(m_roundsKey);

    /// <summary>
    /// Ammo is recognised by display name, and only once the ammo item exists.
    /// </summary>
    public bool Holds(ItemDrop.ItemData item) => m_ammo?.Item && item.m_shared.m_name == m_ammo.ItemName;

    public bool Load(Humanoid user, Gun gun)
    {
      if (m_spec == null || !m_nview.IsValid() || !m_ammo?.Item)
      {
        return false;
      }

      Inventory inventory = user.GetInventory();
      if (inventory.CountItems(m_ammo.ItemName, -1) == 0)
      {
        user.Message(MessageHud.MessageType.Center, "You have no " + m_ammo.ItemName);
        return false;
      }

      // A whole item is refused rather than partly loaded: with Most 20, Loaded 15 and
      // RoundsPerItem 10, 25 exceeds 20, so nothing is loaded although 5 would fit.
      if (Loaded + m_spec.RoundsPerItem > m_spec.Most)
      {
        user.Message(MessageHud.MessageType.Center, $"The gun holds {m_spec.Most} rounds");
        return false;
      }

      // The item is removed here; the rounds are added by the owner in OnLoad.
      inventory.RemoveItem(m_ammo.ItemName, 1);
      m_nview.InvokeRPC(m_loadRpc, m_spec.RoundsPerItem);
      m_nview.InvokeRPC(ZNetView.Everybody, gun.LoadShowRpc);
      user.Message(MessageHud.MessageType.Center,
        $"A {m_spec.Noun} of {m_spec.RoundsPerItem} rounds is in");
      return true;
    }

    public void Spend(int rounds)
    {
      if (m_spec == null || rounds <= 0)
      {
        return;
      }

      ZDO zdo = m_nview.GetZDO();
      // Spending past zero leaves 0: 3 loaded minus 5 spent gives 0.
      zdo.Set(m_roundsKey, Mathf.Max(0, zdo.GetInt(m_roundsKey) - rounds));
    }

    private void OnLoad(long sender, int rounds)
    {
      if (!m_nview.IsOwner())
      {
        return;
      }

      ZDO zdo = m_nview.GetZDO();
      // Capped again on the owner: 15 loaded plus 10 with Most 20 gives 20.
      zdo.Set(m_roundsKey, Mathf.Min(m_spec.Most, zdo.GetInt(m_roundsKey) + rounds));
    }
  }
}
