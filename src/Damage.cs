using UnityEngine;
using UnityEngine.Events;

namespace Gunworks
{
  internal static class Damage
  {
    private const int AnyTier = 100;

    public static bool Hits(Player gunner, Collider collider)
    {
      Character victim = collider.GetComponentInParent<Character>();
      if (!victim)
      {
        return true;
      }

      if (victim == gunner || victim.IsDead())
      {
        return false;
      }

      return BaseAI.IsEnemy(gunner, victim) || (victim.GetBaseAI() != null && victim.GetBaseAI().IsAggravatable()) ||
             gunner.IsPVPEnabled();
    }

    public static void Strike(Player gunner, Collider collider, Vector3 point, Vector3 dir, RoundSpec spec)
    {
      IDestructible hit = collider.GetComponentInParent<IDestructible>();
      if (hit == null)
      {
        // A scratch of grass, a stone path or the soil.
        if (collider.GetComponent<Heightmap>() && Random.value < spec.DentChance)
        {
          Guns.Dent(point, gunner);
        }

        return;
      }

      if (!Breaks(gunner, collider))
      {
        return;
      }

      HitData data = new();
      if (hit is Character)
      {
        data.m_damage.m_pierce = spec.Damage();
      }
      else
      {
        // Trees, stones and ore only take damage from an equal or better pickaxe, so the round
        // is tagged with the best tier there is.
        data.m_damage.m_damage = spec.Damage();
        data.m_toolTier = AnyTier;
        data.m_itemWorldLevel = (byte)Game.m_worldLevel;
      }

      data.m_point = point;
      data.m_dir = dir;
      data.m_pushForce = spec.PushForce;
      data.m_ranged = true;
      data.m_dodgeable = false;
      data.m_blockable = true;
      data.m_hitCollider = collider;
      data.SetAttacker(gunner);
      hit.Damage(data);
    }

    // Only your own buildings and decorations in the wild.
    private static bool Breaks(Player gunner, Collider collider)
    {
      Piece piece = collider.GetComponentInParent<Piece>();
      if (!piece || Guns.BreakAllBuildings() || gunner.IsPVPEnabled())
      {
        return true;
      }

      long creator = piece.GetCreator();
      return creator == 0 || creator == gunner.GetPlayerID();
    }
  }
}
