/*
 * Plugin entry point: on load it starts Guns with a folder host rooted at the plugin's directory,
 * a Harmony instance keyed by Id, and Number; when it is destroyed it stops Guns.
 */
using HarmonyLib;
using BepInEx;

namespace Gunworks;

[BepInPlugin(Id, "Gunworks", Number)]
public class GunworksPlugin : BaseUnityPlugin {
  public const string Id = "ralbevik.gunworks";
  public const string Number = "0.2.0";
  private void Awake() => Guns.Start(new FolderHost("gunworks", Logger,
      System.IO.Path.GetDirectoryName(Info.Location)), new Harmony(Id), Number);
  private void OnDestroy() => Guns.Stop();
}
