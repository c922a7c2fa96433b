/*
 * Plain data holders describing a vehicle's body, driving, doors, tracks, damage and treads, plus
 * a gun mounted on it. Speed and TurnRate are delegates, so they are evaluated anew on every read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gunworks;

public sealed class VehicleSpec {
  public Vector3 CenterOfMass;
  public Vector3 Driver;
  public float Mass = 20000f;
  public Func<float> Speed = () => 1.7f;
  public Func<float> TurnRate = () => 12f;
  public float Acceleration = 1.2f;
  public List<(Vector3, Vector3)> Doors = new List<(Vector3, Vector3)>();
  public List<(Vector3 center, float radius, float height)> Tracks = new List<(Vector3, float, float)>();
  public bool StopsRounds = true;
  public float BreakFrom = 0.6f;
  public float RockDamage = 30f, RockEvery = 0.5f;
  public float RutEvery = 1f;
  public float RutDepth = 0.5f;
  /// <summary>
  /// Each tread entry pairs the mesh of a shoe with the file of the places it is laid at.
  /// </summary>
  public List<(string shoe, string places)> Treads = new List<(string, string)>();
}

public sealed class MountSpec {
  public MountedGun Gun;
  public Vector3 Pivot;
  public float Heading;
  public string Barrel;
  public Vector3 Seat;
  /// <summary>
  /// Muzzle defaults to 0.5, with the pivot, heading, barrel and seat left for each mount to set.
  /// </summary>
  public float Muzzle = 0.5f;
}
