/*
 * Decides what a gun's round may hurt and applies the hit. Hits filters characters, and Strike
 * turns a hit on a destructible into HitData after Breaks has checked who owns a building.
 * Characters take pierce damage, and everything else takes plain damage at the top tool tier.
 * Blast runs Hits and Strike once for each destructible inside a sphere.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Gunworks
{
  internal static class Damage
  {
    internal const int AnyTier = 100;

    /// <summary>
    /// Returns true for any collider with no Character above it, so walls, trees and ground stop
    /// the round. Returns false for the shooter and the dead. Other characters are hit when
    /// hostile, when aggravatable or when the shooter has PvP on.
    /// </summary>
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

    /// <summary>
    /// amount replaces spec.Damage() when given, as Blast does. Colliders without a destructible do
    /// nothing, except terrain, which is dented with probability DentChance; at 0.25, one ground
    /// hit in four leaves a dent.
    /// </summary>
    public static void Strike(Player gunner, Collider collider, Vector3 point, Vector3 dir, RoundSpec spec, float? amount = null)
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

      // Pieces a player may not break take no damage at all.
      if (!Breaks(gunner, collider))
      {
        return;
      }

      HitData data = new();
      if (hit is Character)
      {
        data.m_damage.m_pierce = amount ?? spec.Damage();
      }
      else
      {
        // Trees, stones and ore only take damage from an equal or better pickaxe, so the round
        // is tagged with the best tier there is.
        data.m_damage.m_damage = amount ?? spec.Damage();
        data.m_toolTier = AnyTier;
        data.m_itemWorldLevel = (byte)Game.m_worldLevel;
      }

      data.m_point = point;
      data.m_dir = dir;
      data.m_pushForce = spec.PushForce;
      data.m_ranged = true;
      // A shield can block the round, but a dodge does not avoid it.
      data.m_dodgeable = false;
      data.m_blockable = true;
      data.m_hitCollider = collider;
      data.SetAttacker(gunner);
      hit.Damage(data);
    }

    // A shell's burst where it lands: every destructible within the radius that the rules allow
    // takes the blast damage once.
    public static void Blast(Player gunner, Vector3 point, Vector3 dir, RoundSpec spec)
    {
      // The effect plays even without a shooter; damage is only dealt when there is one.
      Guns.BlastEffects?.Create(point, Quaternion.identity, null, 1f, -1, default(ZDOID));
      if (gunner == null)
      {
        return;
      }

      // A destructible with several colliders inside the sphere is struck once, because a repeated
      // Add returns false. Every target gets the blast center as its hit point.
      HashSet<IDestructible> struck = new();
      foreach (Collider collider in Physics.OverlapSphere(point, spec.BlastRadius, Gun.Mask))
      {
        IDestructible hit = collider.GetComponentInParent<IDestructible>();
        if (hit != null && Hits(gunner, collider) && struck.Add(hit))
        {
          Strike(gunner, collider, point, dir, spec, spec.BlastDamage());
        }
      }
    }

    // Only your own buildings and decorations in the wild.
    private static bool Breaks(Player gunner, Collider collider)
    {
      Piece piece = collider.GetComponentInParent<Piece>();
      // Anything that is not a piece can be broken, and so can every piece when the break-all
      // setting is on or the shooter has PvP on.
      if (!piece || Guns.BreakAllBuildings() || gunner.IsPVPEnabled())
      {
        return true;
      }

      long creator = piece.GetCreator();
      // A creator of 0 means no player built the piece.
      return creator == 0 || creator == gunner.GetPlayerID();
    }
  }
}
