/*
 * A contract for gun add-ons that may be busy loading and are ticked every frame.
 */
using BepInEx.Logging;
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Gunworks
{
  public interface IGunExtra
  {
    bool Busy { get; }               // a load to finish first.
    void OnLoadShow();
    void Tick(bool loaded);          // called each frame.
  }
}
