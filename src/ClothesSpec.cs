/*
 * Plain data classes describing a wearable piece and the set it belongs to. Cost is a delegate, so
 * it is evaluated when it is read, not when the object is built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gunworks
{
  // A wearable: the vanilla item it is copied from, its mesh, fabrics, armour and recipe.
  public sealed class ClothesSpec
  {
    public string Prefab;
    public string Name;
    public string Description;
    public string Copy;
    public string Mesh;
    public string Icon;
    public bool Skinned;
    public string Strap;
    public float Armor;
    public float Weight = 1;
    public ClothesSet Set;
    public HitData.DamageModPair[] Resist = new HitData.DamageModPair[0];
    public bool HidesBeard;
    public string Station = "forge";
    /// <summary>
    /// Returns an empty string unless it is replaced.
    /// </summary>
    public Func<string> Cost = () => "";
    public float Gloss = 0.2f;
    public bool Baked;
    public Dictionary<string, Color> Colors = new Dictionary<string, Color>();
  }

  // The pieces worn together, and the skill the whole set raises.
  public sealed class ClothesSet
  {
    public string Name;
    public int Size;
    public string Title;
    public Skills.SkillType Skill;
    public float SkillLevel;
  }
}
