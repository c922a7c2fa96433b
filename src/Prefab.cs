/*
 * Builds a networked, placeable gun prefab from a Guns.Entry. It creates the root object with a
 * synced rigidbody, lets the spec add its model parts through a GunBuilder, and copies the
 * resulting transforms into a Gun component along with its shot and tail speakers. A spec with a
 * carriage gets two hinged wheels and a towable Vagon; a spec without one becomes a kinematic
 * standing gun. It then adds Piece and WearNTear, borrowing place, hit and destroy effects from
 * the forge prefab and the wheel sound from the cart prefab when they are present.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Gunworks;

// gameplay part in code: components go on the root with fields pointing inside
internal static class Prefab {
  public static GameObject Build(Guns.Entry entry,
      Transform holder, GameObject cart, GameObject forge, GameObject smelter) {
    MountedGun spec = entry.gun;
    CarriageSpec carriage = spec.Carriage;
    int vehicleLayer = LayerMask.NameToLayer("vehicle");
    GameObject root = new(spec.Prefab) { layer = vehicleLayer };
    root.transform.SetParent(holder, false);
    root.AddComponent<ZNetView>().m_persistent = true;
    Rigidbody body = root.AddComponent<Rigidbody>();
    // Each wheel carries its own rigidbody of WheelMass, so the root body gets the rest. For
    // example, Mass 300 and WheelMass 20 give 260. A standing gun gets 200.
    body.mass = carriage != null ? carriage.Mass - 2f * carriage.WheelMass : 200f;
    body.interpolation = RigidbodyInterpolation.Interpolate;
    ZSyncTransform sync = root.AddComponent<ZSyncTransform>();
    sync.m_syncPosition = sync.m_syncRotation = sync.m_syncBodyVelocity = true;
    GunBuilder parts = new(entry.host, spec, root.transform, entry.looks, smelter);
    // This must run before the Gun fields below, which read Swivel, Barrel, Muzzle and the other
    // parts that spec.Build fills in.
    spec.Build(parts);
    if (spec.Feed != null) root.AddComponent<Feed>();
    Gun gun = root.AddComponent<Gun>();
    gun.m_prefab = spec.Prefab;
    gun.m_swivel = parts.Swivel;
    gun.m_barrel = parts.Barrel;
    gun.m_muzzle = parts.Muzzle;
    gun.m_seat = parts.Seat;
    gun.m_grips = parts.Grips;
    gun.m_flash = parts.Flash;
    gun.m_glow = parts.Glow;
    gun.m_steam = parts.Steam;
    AudioClip shot = Files.Sound(entry.host, spec.Sounds.Shot);
    // Creates one speaker per voice, all sharing the same shot clip; a Voices value of 0 gives an
    // empty array.
    gun.m_voices = Enumerable.Range(0, spec.Sounds.Voices)
        .Select(_ => Guns.Speaker(root, shot, spec.Sounds.MaxDistance)).ToArray();
    gun.m_tail = Guns.Speaker(root, Files.Sound(entry.host, spec.Sounds.Tail), spec.Sounds.MaxDistance);
    if (carriage != null) Wheels(root, body, carriage, parts, cart);
    else body.isKinematic = true; // no carriage: standing gun, does not fall or drive
    Piece piece = root.AddComponent<Piece>();
    piece.m_name = spec.Name;
    piece.m_description = spec.Description;
    piece.m_icon = Files.Icon(entry.host, spec.Icon);
    piece.m_category = spec.Category;
    piece.m_usage = Piece.UsageTagFlags.Vehicle;
    piece.m_canBeRemoved = true;
    WearNTear wear = root.AddComponent<WearNTear>();
    wear.m_materialType = WearNTear.MaterialType.Iron;
    wear.m_supports = false;
    wear.m_noRoofWear = wear.m_noSupportWear = wear.m_staticPosition = false;
    wear.m_health = spec.Health;
    // If the forge is null or lacks these components, the matching effects keep their defaults.
    Piece forgePiece = forge != null ? forge.GetComponent<Piece>() : null;
    WearNTear forgeWear = forge != null ? forge.GetComponent<WearNTear>() : null;
    if (forgePiece != null) piece.m_placeEffect = forgePiece.m_placeEffect;
    if (forgeWear != null) {
      wear.m_destroyedEffect = forgeWear.m_destroyedEffect;
      wear.m_hitEffect = forgeWear.m_hitEffect;
    }
    return root;
  }

  private static void Wheels(GameObject root, Rigidbody body,
      CarriageSpec carriage, GunBuilder parts, GameObject cart) {
    root.AddComponent<Balance>().m_center = carriage.CenterOfMass;
    List<Rigidbody> wheels = new();
    // Mirrors the wheels across local x. With Wheel = (0.8, 0.2, -0.5), the left wheel sits at x =
    // -0.8 and the right at x = 0.8, both at the same height and depth.
    foreach (float side in new[] { -1f, 1f }) {
      GameObject wheel = new("wheel") { layer = root.layer };
      wheel.transform.SetParent(root.transform, false);
      wheel.transform.localPosition =
          new Vector3(side * carriage.Wheel.x, carriage.Wheel.y, carriage.Wheel.z);
      Rigidbody rim = wheel.AddComponent<Rigidbody>();
      rim.mass = carriage.WheelMass;
      rim.interpolation = RigidbodyInterpolation.Interpolate;
      wheel.AddComponent<SphereCollider>().radius = carriage.WheelRadius;
      wheel.AddComponent<Inert>();
      // The hinge ties the wheel to the root body and spins it about the carriage's local x axis.
      HingeJoint axle = wheel.AddComponent<HingeJoint>();
      axle.connectedBody = body;
      axle.axis = Vector3.right;
      if (carriage.WheelModel != null)
        parts.Part(wheel.transform, carriage.WheelModel, Vector3.zero,
            side < 0f ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity);
      wheels.Add(rim);
    }
    Vagon vagon = root.AddComponent<Vagon>();
    vagon.m_name = parts.Gun.Name;
    vagon.m_attachPoint = parts.Point(root.transform, "attach", carriage.Hitch);
    vagon.m_attachOffset = carriage.Hands;
    vagon.m_detachDistance = carriage.DetachDistance;
    // The two line points sit HitchHalf to either side of the hitch. HitchHalf 0.4 puts them at
    // Hitch.x - 0.4 and Hitch.x + 0.4.
    vagon.m_lineAttachPoints0 = parts.Point(root.transform, "line0",
        carriage.Hitch + new Vector3(-carriage.HitchHalf, 0f, 0f));
    vagon.m_lineAttachPoints1 = parts.Point(root.transform, "line1",
        carriage.Hitch + new Vector3(carriage.HitchHalf, 0f, 0f));
    vagon.m_baseMass = carriage.Mass;
    vagon.m_wheels = wheels.ToArray();
    vagon.m_hoverOffset = 0.3f;
    LineRenderer rope = root.AddComponent<LineRenderer>();
    rope.positionCount = 3;
    rope.startWidth = rope.endWidth = 0f;
    rope.enabled = false;

    // borrow the cart's axle loop for the wheels
    Vagon borrowed = cart != null ? cart.GetComponentInChildren<Vagon>(true) : null;
    // Takes the first non-null wheel loop from the cart. With no cart or no loop, m_wheelLoops is
    // set to an empty array rather than left null.
    ZSFX roll = borrowed != null
        ? borrowed.m_wheelLoops.FirstOrDefault(z => z != null) : null;
    if (roll != null) {
      GameObject loop = Object.Instantiate(roll.gameObject, root.transform, false);
      // The single copied loop sits midway between the wheels, at axle height and depth.
      loop.transform.localPosition = new Vector3(0f, carriage.Wheel.y, carriage.Wheel.z);
      vagon.m_wheelLoops = new[] { loop.GetComponent<ZSFX>() };
    } else vagon.m_wheelLoops = new ZSFX[0];
  }
}
