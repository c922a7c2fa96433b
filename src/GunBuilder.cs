/*
 * A toolkit handed to a gun's piece script while the gun is built. It makes mesh parts, empty
 * points, box colliders tagged by role, lamps, steam copied from the smelter, and sound sources,
 * all under parents the script chooses. The public transform and effect fields are filled by the
 * script or by FromPrefab and read back afterwards. materials maps the mesh slot names to
 * materials, and smelter is only the template for steam.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Gunworks;

// What a piece script is allowed to put on the gun while it is being built.
public sealed class GunBuilder
{
  private readonly Dictionary<string, Material> materials;
  private readonly GameObject smelter;

  internal GunBuilder(IModHost host, MountedGun gun, Transform root, Dictionary<string, Material> materials,
    GameObject smelter)
  {
    Host = host;
    Gun = gun;
    Root = root;
    this.materials = materials;
    this.smelter = smelter;
  }

  public IModHost Host { get; }
  public MountedGun Gun { get; }
  public Transform Root { get; }
  /// <summary>
  /// Null until the script or FromPrefab sets it.
  /// </summary>
  public Transform Swivel;
  public Transform Barrel;
  public Transform Muzzle;
  public Transform Seat;
  public Transform Grips;
  public Light Flash;
  public Light Glow;
  public ParticleSystem Steam;

  /// <summary>
  /// Loads the mesh by name, names the new object after the model, copies the parent's layer and
  /// scales it uniformly by Gun.Scale; every slot must be a key in materials.
  /// </summary>
  public Transform Part(Transform parent, string model, Vector3 at, Quaternion rotation)
  {
    Model m = Files.Mesh(Host, model);
    GameObject part = new(model) { layer = parent.gameObject.layer };
    part.transform.SetParent(parent, false);
    part.transform.localPosition = at;
    part.transform.localRotation = rotation;
    part.transform.localScale = Vector3.one * Gun.Scale;
    part.AddComponent<MeshFilter>().sharedMesh = m.mesh;
    part.AddComponent<MeshRenderer>().sharedMaterials = m.slots.Select(slot => materials[slot]).ToArray();
    return part.transform;
  }

  // Same, but without the scale of the gun, for the models that are already part sized.
  public Transform Inner(Transform parent, string model, Vector3 at, Quaternion rotation)
  {
    Transform t = Part(parent, model, at, rotation);
    // Overwrites the gun scale that Part set.
    t.localScale = Vector3.one;
    return t;
  }

  // An empty transform in the gun space, for a character to stand at or for effects.
  public Transform Point(Transform parent, string name, Vector3 at)
  {
    // Gets neither the parent's layer nor a scale; only its local position is set.
    GameObject point = new(name);
    point.transform.SetParent(parent, false);
    point.transform.localPosition = at;
    return point.transform;
  }

  // The solid parts, the rounds can not pass. The rotation makes the box fit a turned barrel.
  public GameObject Solid(Transform parent, Vector3 center, Vector3 size, Quaternion rotation)
  {
    GameObject col = Box(parent, "collider", center, size);
    col.transform.localRotation = rotation;
    // Inert marks the box as a plain solid part, not a handle, grips or slot.
    col.AddComponent<Inert>();
    return col;
  }

  public void Handle(Transform parent, Vector3 center, Vector3 size)
  {
    GameObject col = Box(parent, "handle", center, size);
    col.AddComponent<Handle>();
  }

  // The part where the gun is carried, in the gun space.
  public void GripsAt(Transform parent, Vector3 center, Vector3 size)
  {
    GameObject col = Box(parent, "grips", center, size);
    col.AddComponent<Grips>();
    // Only the last call is remembered in Grips.
    Grips = col.transform;
  }

  // The part where the ammo is pushed in.
  public void SlotAt(Transform parent, Vector3 center, Vector3 size)
  {
    Box(parent, "slot", center, size).AddComponent<Slot>();
  }

  public Light Lamp(Transform at, Color color, float range, float intensity)
  {
    // The light goes on the given object itself, so one object can hold only one; it starts off,
    // without shadows, for the caller to switch on.
    Light lamp = at.gameObject.AddComponent<Light>();
    lamp.type = LightType.Point;
    lamp.color = color;
    lamp.range = range;
    lamp.intensity = intensity;
    lamp.shadows = LightShadows.None;
    lamp.enabled = false;
    return lamp;
  }

  // A copy of the steam the smelter blows out, the smoke effect the game already has.
  public ParticleSystem SteamAt(Transform at)
  {
    // Takes the first particle system whose name contains "smoke" in any case; if there is no
    // smelter or no match, a warning is logged and null returned.
    ParticleSystem smoke = smelter
      ? smelter.GetComponentsInChildren<ParticleSystem>(true)
          .FirstOrDefault(p => p.name.ToLowerInvariant().Contains("smoke"))
      : null;
    if (!smoke)
    {
      Host.Log.LogWarning("the smoke of the smelter was not found, " + Gun.Name + " has no steam");
      return null;
    }

    GameObject particles = Object.Instantiate(smoke.gameObject, at, false);
    particles.transform.localPosition = Vector3.zero;
    particles.transform.localRotation = Quaternion.identity;
    // Activated because the template may be inactive inside the smelter.
    particles.SetActive(true);
    ParticleSystem steam = particles.GetComponent<ParticleSystem>();
    ParticleSystem.MainModule main = steam.main;
    main.startColor = new Color(0.95f, 0.95f, 0.95f, 0.7f);
    main.loop = true;
    main.playOnAwake = true;
    ParticleSystem.EmissionModule emission = steam.emission;
    // A zero rate makes the looping system emit nothing until the rate is raised.
    emission.rateOverTime = 0f;
    return steam;
  }

  // The sound of the gun.
  public AudioClip Sound(string name) => Files.Sound(Host, name);

  // A sound source on the gun.
  public AudioSource Speaker(AudioClip clip, float maxDistance) => Guns.Speaker(Root.gameObject, clip, maxDistance);

  // A part built by eye, in the gun space. Copied so the prefab can live with the gun.
  public Transform FromPrefab(GameObject model)
  {
    GameObject copy = Object.Instantiate(model, Root, false);
    // Names match exactly after lower-casing, so "Barrel" is found as "barrel"; an absent name
    // leaves the field's earlier value.
    Transform Find(string name) => copy.GetComponentsInChildren<Transform>(true)
      .FirstOrDefault(t => t.name.ToLowerInvariant() == name);

    copy.name = model.name;
    Swivel = Find("swivel") ?? Swivel;
    Barrel = Find("barrel") ?? Barrel;
    Muzzle = Find("muzzle") ?? Muzzle;
    Seat = Find("seat") ?? Seat;
    Transform grips = Find("grips");
    Transform slot = Find("slot");
    Transform handle = Find("handle");
    // Each collider gets exactly one role: the one on the transform named grips, slot or handle
    // gets that role, all others become Inert. A named transform without a collider gets no role
    // and does not set Grips.
    foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
    {
      Transform t = collider.transform;
      if (t == grips)
      {
        t.gameObject.AddComponent<Grips>();
        Grips = t;
      }
      else if (t == slot)
      {
        t.gameObject.AddComponent<Slot>();
      }
      else if (t == handle)
      {
        t.gameObject.AddComponent<Handle>();
      }
      else
      {
        t.gameObject.AddComponent<Inert>();
      }
    }

    return copy.transform;
  }

  private static GameObject Box(Transform parent, string name, Vector3 center, Vector3 size)
  {
    GameObject go = new(name) { layer = parent.gameObject.layer };
    go.transform.SetParent(parent, false);
    go.transform.localPosition = center;
    // Rotation stays at its initial identity; only Solid turns the box.
    go.AddComponent<BoxCollider>().size = size;
    return go;
  }
}
