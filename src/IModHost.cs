/*
 * What the mod exposes to its parts: a name, a logger, asset bytes and prefab registration.
 */
using BepInEx.Logging;
using System.Collections.Generic;
using UnityEngine;

namespace Gunworks
{
  public interface IModHost
  {
    string Name { get; }

    ManualLogSource Log { get; }

    byte[] ReadAsset(string relative);

    void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs);
  }
}
