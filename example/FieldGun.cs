/*
 * The library's example: an add-on mod that registers one carriage gun, with its asset files kept
 * next to its DLL (meshes/, sounds/, icons/).
 */
using System.IO;
using BepInEx;
using Gunworks;
using UnityEngine;

namespace Example;

[BepInPlugin("example.fieldgun", "FieldGun", "1.0.0")]
public class FieldGunPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Built once as a static field, so this one spec object is what Awake hands to Register. Tints
    /// is filled through a collection initializer, which adds to the dictionary MountedGun already
    /// holds instead of replacing it, so that field must be non-null when the object is made. Both
    /// Cost lambdas run only when something calls them.
    /// </summary>
    public static readonly MountedGun Gun = new()
    {
        Prefab = "gw_fieldgun",
        Keys = "fg",
        Name = "Field Gun",
        Description = "A light gun on two wheels, pulled by its trail.",
        Icon = "fieldgun",
        Cost = () => "Iron:20, Wood:10",
        Tints = { ["barrel"] = new Color(0.22f, 0.23f, 0.25f) },
        Carriage = new CarriageSpec
        {
            Wheel = new Vector3(0.6f, 0.35f, 0f), WheelModel = "wheel",
            CenterOfMass = new Vector3(0f, 0.4f, 0f), Hitch = new Vector3(0f, 0.33f, -0.8f),
        },
        Heat = new HeatSpec(),
        Feed = new FeedSpec
        {
            Item = new AmmoSpec
            {
                Prefab = "gw_fieldgun_belt", Name = "Field gun belt", Description = "250 rounds on a belt.",
                Model = "belt", Icon = "belt", Cost = () => "Iron:2, Coal:1",
            },
        },
        Build = Build,
    };

    /// <summary>
    /// Info.Location is the plugin DLL's path, so GetDirectoryName gives the folder holding the
    /// DLL. FolderHost receives that folder along with the key "fieldgun" and this plugin's logger.
    /// </summary>
    private void Awake() =>
        Guns.Register(new FolderHost("fieldgun", Logger, Path.GetDirectoryName(Info.Location)), Gun);

    private static void Build(GunBuilder gun)
    {
        gun.Part(gun.Root, "fieldgun", Vector3.zero, Quaternion.identity);
        gun.Solid(gun.Root, new Vector3(0f, 0.55f, 0f), new Vector3(1.1f, 0.9f, 1f), Quaternion.identity);
        gun.Swivel = gun.Point(gun.Root, "swivel", new Vector3(0f, 0.55f, 0f));
        gun.Barrel = gun.Point(gun.Root, "barrel", new Vector3(0f, 0.9f, -0.3f));
        // Unlike the other points, the muzzle's parent argument is gun.Barrel, not gun.Root. The
        // muzzle flash lamp below hangs on it, and the glow and steam hang on the barrel.
        gun.Muzzle = gun.Point(gun.Barrel, "muzzle", new Vector3(0f, 0f, 1.15f));
        gun.Seat = gun.Point(gun.Root, "seat", new Vector3(0f, 0f, -1f));
        gun.GripsAt(gun.Root, new Vector3(0f, 0.55f, -0.6f), new Vector3(0.4f, 0.3f, 0.2f));
        gun.SlotAt(gun.Root, new Vector3(0.18f, 0.9f, -0.35f), new Vector3(0.12f, 0.15f, 0.15f));
        // The handle's centre, at height 0.33 and depth -0.76, sits 0.04 in front of the
        // carriage's Hitch at (0, 0.33, -0.8).
        gun.Handle(gun.Root, new Vector3(0f, 0.33f, -0.76f), new Vector3(0.3f, 0.12f, 0.1f));
        gun.Flash = gun.Lamp(gun.Muzzle, new Color(1f, 0.7f, 0.3f), 6f, 4f);
        gun.Glow = gun.Lamp(gun.Barrel, new Color(1f, 0.25f, 0.05f), 2f, 0f);
        gun.Steam = gun.SteamAt(gun.Barrel);
    }
}
