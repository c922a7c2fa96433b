/*
 * Plain data classes with defaults that describe a mounted gun and its ammunition. The fields that
 * are Func delegates are evaluated when they are read, not when the object is built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gunworks
{
  // A mounted gun: its piece, carriage, heat, feed, traverse, fire, round
  // and sounds.
  public sealed class MountedGun
  {
    public string Prefab;
    public string Keys;
    public string Name;
    public string Description;
    public string Icon;
    public Piece.PieceCategory Category;
    public Action<GunBuilder> Build;
    public CarriageSpec Carriage;
    public HeatSpec Heat;
    public FeedSpec Feed;
    public bool Mounted;

    public string Station = "forge";
    /// <summary>
    /// Returns an empty string unless it is replaced.
    /// </summary>
    public Func<string> Cost = () => "";
    public float Health = 1000;
    // A multiplier to the model.
    public float Scale = 1;
    public Dictionary<string, Color> Tints = new Dictionary<string, Color>();
    public TraverseSpec Traverse = new TraverseSpec();
    public FireSpec Fire = new FireSpec();
    public RoundSpec Round = new RoundSpec();
    public SoundSpec Sounds = new SoundSpec();
  }

  // The carriage and its wheels.
  public sealed class CarriageSpec
  {
    /// <summary>
    /// The mass, wheel mass and wheel radius default to 66, 4 and 0.35.
    /// </summary>
    public float Mass = 66; public float WheelMass = 4; public float WheelRadius = 0.35f;
    public Vector3 Wheel, CenterOfMass, Hitch;
    public string WheelModel;
    public float HitchHalf = 0.3f;
    // Where the carriage goes, for the hands it is carried by.
    public Vector3 Hands = new Vector3(0, 0.6f, 0);
    public float DetachDistance = 2;
  }

  // How far and how fast the gun turns.
  public sealed class TraverseSpec
  {
    /// <summary>
    /// Defaults: 20 up, 15 down, 180 to the side, at a speed of 240.
    /// </summary>
    public float Up = 20, Down = 15, Side = 180f, Speed = 240;
  }

  public sealed class FireSpec
  {
    /// <summary>
    /// The rate and the infinite-ammunition switch are delegates, so they are read anew each time
    /// they are called.
    /// </summary>
    public Func<float> RoundsPerMinute = () => 600;
    public Func<bool> InfiniteAmmo = () => false;
    // The spread standing still and while on the move.
    public float Range = 250, Spread = 0.8f, MovingSpread = 4;
  }

  public sealed class RoundSpec
  {
    public Func<float> Damage = () => 20;
    public float Speed = 300, Gravity, PushForce = 2, DentChance = 0.17f;
    public float TracerLength = 9, TracerWidth = 0.26f, CoreWidth = 0.07f;
    /// <summary>
    /// The colour channels go above 1.
    /// </summary>
    public Color Glow = new Color(4, 1.5f, 0.35f, 1), Core = new Color(9, 7, 4, 1);
    public float BlastRadius; public Func<float> BlastDamage = () => 0; public bool MuzzleBlast;
  }

  public sealed class HeatSpec
  {
    /// <summary>
    /// The default thresholds rise in order: 300, 600, 650, then 800.
    /// </summary>
    public float SteamFrom = 300, BurnFrom = 600, JamAt = 800, GlowFrom = 650, JamSeconds = 20, CoolAfter = 3, CoolPerSecond = 25;
  }

  public sealed class FeedSpec
  {
    public string Noun = "belt"; public string Nouns = "belts";
    /// <summary>
    /// With the defaults, Most is four times RoundsPerItem.
    /// </summary>
    public int Most = 1000; public int RoundsPerItem = 250;
    public string EmptyHint = "No rounds. Load at the slot of the gun";
    public AmmoSpec Item;
  }

  // The ammunition item and its recipe.
  public sealed class AmmoSpec
  {
    public string Prefab, Name, Description, Model, Icon, Look = "BoltIron";
    public float Weight = 1;
    public int MaxStack = 10;
    public Func<string> Cost = () => "";
    public string Station = "forge";
  }


  public sealed class SoundSpec
  {
    public string Shot = "shot", Tail = "tail";
    public int Voices = 4;
    public float MaxDistance = 120, Pitch = 1;
  }
}
