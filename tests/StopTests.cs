/*
 * Destroys the plugin component and checks that the destruction takes back everything registration
 * added: pieces and the placement ghost, items, recipes, terrain operations, RPC handlers, prefabs
 * and holder objects. It then adds the plugin again and registers the gun anew to show that the
 * undo leaves things in a state where registration can start over.
 */
using System.Linq;
using BepInEx.Bootstrap;
using Example;
using Gunworks;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Kit;

public class StopTests
{
    [Fact]
    public void StopUndoesEverythingWhenThePluginIsDestroyedAndRegisteringAgainWorks()
    {
        Player player = Stage.Begin();
        // Extra model and clothes registrations, so the undo is also checked for modules beyond
        // guns.
        Models.Register(Host("models"), new ModelPiece { Prefab = "gw_stop_plate", Name = "Stop plate", Icon = "belt" });
        Clothes.Register(Host("clothes", ExampleFolder), new ClothesSpec { Prefab = "gw_stop_belt", Name = "Stop belt", Copy = "ArmorPaddedCuirass", Mesh = "belt", Icon = "belt" });
        GameObject prefab = ZNetScene.instance.GetPrefab("gw_fieldgun");
        GameObject gun = Place(player, "gw_fieldgun", new Vector3(0f, 0f, 6f));
        Man(player, gun);
        player.SelectPiece(prefab);
        Assert.NotNull(player.m_placementGhost);
        Assert.NotNull(ObjectDB.instance.GetItemPrefab("gw_stop_belt"));
        Assert.Equal(2, ObjectDB.instance.m_terrainOps.Count);

        // Destroys the component and runs a frame so its destroy handling has run before anything
        // is checked.
        PluginInfoDestroy();
        Assert.Null(player.GetDoodadController());
        Assert.DoesNotContain(prefab, Hammer.m_pieces);
        Assert.Null(player.m_placementGhost);
        Assert.Null(ObjectDB.instance.GetItemPrefab("gw_fieldgun_belt"));
        Assert.Null(ObjectDB.instance.GetItemPrefab("gw_stop_belt"));
        Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.name.StartsWith("Recipe_gw_"));
        Assert.Empty(ObjectDB.instance.m_terrainOps);
        foreach (string rpc in new[] { "gw_give", "gw_settings", "gw_settings_ask" })
            Assert.False(ZRoutedRpc.instance.m_functions.ContainsKey(rpc.GetStableHashCode()));
        // Unity's bool conversion is false for a destroyed object, so this checks that the gun
        // prefab itself is gone.
        Assert.False(prefab);
        Assert.All(new[] { "GunworksPrefabs", "GunworksModels", "GunworksClothes" }, h => Assert.Null(Live(h)));

        // Removes any Harmony patches left under the plugin's id, so the newly added component
        // patches from nothing.
        new Harmony(GunworksPlugin.Id).UnpatchAll(GunworksPlugin.Id);
        Assert.Contains("gunworks 0.2.0 ready", Stage.During(() => Chainloader.ManagerObject.AddComponent<GunworksPlugin>()));
        string log = Stage.During(() => Guns.Register(Host("fieldgun"), FieldGunPlugin.Gun));
        Assert.Contains("Field Gun built: gw_fieldgun, cart sound found", log);
        Assert.Contains("Field Gun on the hammer, station forge", log);
        // A fresh world, then a placement, checks that the gun registered a second time can be
        // built.
        Assert.NotNull(Place(Stage.Begin(), "gw_fieldgun", new Vector3(0f, 0f, 6f)));
    }

    static void PluginInfoDestroy()
    {
        // Runs a frame after Destroy, which takes effect only at the end of a frame.
        Object.Destroy(Chainloader.ManagerObject.GetComponent<GunworksPlugin>());
        World.Frame();
    }
}
