/*
 * Tests clothing registration from a generated wardrobe folder. Wardrobe writes the meshes, skins,
 * straps, textures and icons once and hands out a FolderHost, and each test passes ClothesSpec
 * entries to Clothes.Register. The tests then check the built item prefabs, how skin bones are
 * matched to the player body, the materials, shared set and equip effects, and recipes. They also
 * check how worn pieces appear on the player after equipping and after a later registration, how a
 * strap follows body bones, and that broken inputs are logged and left out while the other pieces
 * are still built.
 */
using System.IO;
using System.Linq;
using Gunworks;
using UnityEngine;
using Xunit;
using static Kit;

public class ClothesTests
{
    /// <summary>
    /// Holds the wardrobe path. It stays null until Wardrobe first runs, and after that every test
    /// reuses the same files instead of writing them again.
    /// </summary>
    static string folder;

    /// <summary>
    /// Each tuple is one box for Mesh: a slot name, a center on the vertical axis at height y, and
    /// a 0.4 by 0.2 by 0.3 size. Each box gives eight vertices, so a one-cube mesh has 8 and the
    /// two-cube cape has 16, which the skin and strap vertex counts must match.
    /// </summary>
    static (string, Vector3, Vector3) Cube(string slot, float y) => (slot, new Vector3(0f, y, 0f), new Vector3(0.4f, 0.2f, 0.3f));

    /// <summary>A BFS1 skin: bone names, then four (bone, weight) pairs a vertex.</summary>
    static void Skin(string name, string[] bones, int vertices)
    {
        using BinaryWriter w = Writer(folder, "meshes/" + name + ".skin", "BFS1");
        // Writes the bone count, then the names in order. The name order sets the indices that the
        // per-vertex pairs below refer to.
        w.Write(bones.Length);
        foreach (string bone in bones) Text(w, bone);
        w.Write(vertices);
        for (int v = 0; v < vertices; v++)
            for (int i = 0; i < 4; i++)
            {
                // Only the first pair of each vertex carries weight, fully on bone v %
                // bones.Length. With the cape's three bones, vertices 0, 1, 2 and 3 go to Spine1,
                // Neck, NoSuchBone and Spine1 again.
                w.Write((ushort)(i == 0 ? v % bones.Length : 0));
                w.Write(i == 0 ? 1f : 0f);
            }
    }

    /// <summary>A BFT2 strap of three points along x, the two ends pinned to the first bone.</summary>
    static void Strap(string name, int vertices)
    {
        using BinaryWriter w = Writer(folder, "meshes/" + name + ".strap", "BFT2");
        // The header names two bones, Spine1 then LeftShoulder, followed by a 1 and then the three
        // points the loop below writes.
        w.Write(2);
        Text(w, "Spine1");
        Text(w, "LeftShoulder");
        w.Write(1);
        w.Write(3);
        for (int p = 0; p < 3; p++)
        {
            // The points are at x = -0.2, 0 and 0.2, at height 1.35 and depth 0.15. The third
            // point is where the strap's end bone is expected in AStrapFollowsTheBodysBones.
            Vector3 place = new(p * 0.2f - 0.2f, 1.35f, 0.15f);
            Vec(w, place);
            Vec(w, Vector3.up);
            Vec(w, Vector3.right);
            // This flag byte decides what follows. The ends write 1 and go on with their extra
            // data. The middle point writes 0 and stops here, so a reader must check the flag
            // before reading further.
            w.Write((byte)(p == 1 ? 0 : 1));
            if (p == 1) continue;
            for (int c = 0; c < 3; c++)
            {
                Vec(w, place);
                for (int i = 0; i < 4; i++)
                {
                    w.Write((ushort)0);
                    w.Write(i == 0 ? 1f : 0f);
                }
            }
            // The three shares 1, 0 and 0 close each end's entry.
            foreach (float share in new[] { 1f, 0f, 0f }) w.Write(share);
        }
        // The strap's vertex count must equal the mesh's. Writing 6 against an 8-vertex mesh gives
        // the "6 corners, the mesh 8" error.
        w.Write(vertices);
        for (int v = 0; v < vertices; v++)
        {
            w.Write((short)0);
            // Each vertex is tied to strap point v % 3, so vertices 0 to 3 map to points 0, 1, 2
            // and 0.
            w.Write((ushort)(v % 3));
        }
    }

    static FolderHost Wardrobe()
    {
        // The files are written only on the first call. Later calls return a host over the
        // existing folder.
        if (folder == null)
        {
            folder = Folder("clothes");
            Mesh(folder, "cape", Cube("cloth", 1.2f), Cube("trim", 1f));
            // NoSuchBone is listed on purpose. The cape skin then names a bone the player body
            // lacks, which leads to the logged warning and the index-0 remapping checked in the
            // first test.
            Skin("cape", new[] { "Spine1", "Neck", "NoSuchBone" }, 16);
            Mesh(folder, "hood", Cube("wool", 1.8f));
            Mesh(folder, "pack", Cube("cloth", 1.3f));
            Skin("pack", new[] { "Spine1" }, 8);
            Mesh(folder, "pack_strap", Cube("cloth", 1.35f));
            Strap("pack_strap", 8);
            Mesh(folder, "odd", Cube("cloth", 1f));
            // A plain text file under the skin name, refused as "not a skin file".
            File.WriteAllText(Path.Combine(folder, "meshes", "odd.skin"), "not a skin");
            Mesh(folder, "short", Cube("cloth", 1f));
            // Five skin vertices against the 8 of a one-cube mesh, for the vertex count mismatch
            // error.
            Skin("short", new[] { "Spine1" }, 5);
            Mesh(folder, "loose_strap", Cube("cloth", 1f));
            Strap("loose_strap", 6);
            // Only the wool slot has textures. The hood's material test checks the color map name
            // and the normal map keyword.
            foreach (string map in new[] { "_color", "_normal", "_metal" }) Png(folder, "textures/wool" + map + ".png", 4, 4);
            // hoodicon exists so specs can name an icon that differs from their mesh name. The
            // strap meshes get no icons.
            foreach (string icon in new[] { "cape", "hood", "hoodicon", "pack", "odd", "short" }) Png(folder, "icons/" + icon + ".png", 8, 8);
        }
        return Host("clothes", folder);
    }

    /// <summary>A trinket to copy: a worn model without the worn shader.</summary>
    static void Trinket()
    {
        // The donor prefab is built from scratch. It has a Trinket item type and a child named
        // "attach" drawn with Sprites/Default rather than Custom/Creature, so specs that copy it
        // cannot take the worn look from it.
        GameObject trinket = new("Trinket_test");
        trinket.SetActive(false);
        ItemDrop drop = trinket.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_trinket", m_itemType = ItemDrop.ItemData.ItemType.Trinket };
        GameObject attach = new("attach");
        attach.transform.SetParent(trinket.transform, false);
        attach.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Sprites/Default")) };
        ObjectDB.instance.m_items.Add(trinket);
        // After adding to m_items, UpdateRegisters refreshes ObjectDB's lookups so
        // GetItemPrefab("Trinket_test") finds the new entry.
        ObjectDB.instance.UpdateRegisters();
    }

    static ItemDrop.ItemData.SharedData Shared(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

    /// <summary>
    /// Registers two pieces that share one set. The cape is skinned to the body with a color, a
    /// resistance and a cost. The hood sits on the helmet joint, is baked, and hides the beard.
    /// </summary>
    [Fact]
    public void WearablesAreBuiltSkinnedOrOnTheHelmetJointWithTheirFabricsSetsAndRecipes()
    {
        Player player = Stage.Begin();
        Trinket();
        // This inventory item exists before registration with only a name "Cape". Its m_shared is
        // later expected to be the registered cape's, so existing items are matched to new pieces
        // by name.
        player.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "Cape" } });
        // The one set object given to both specs must end up as one shared status effect on both
        // items.
        ClothesSet set = new() { Name = "gw_scout", Size = 2, Title = "Scout", Skill = Skills.SkillType.Sneak, SkillLevel = 15f };
        ClothesSpec cape = new()
        {
            Prefab = "gw_cape", Name = "Cape", Description = "Warm.", Copy = "ArmorPaddedCuirass", Mesh = "cape", Skinned = true,
            Armor = 6f, Weight = 2f, Set = set, Cost = () => "LeatherScraps:4", Colors = { ["cloth"] = Color.red },
            Resist = new[] { new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant } },
        };
        ClothesSpec hood = new() { Prefab = "gw_hood", Name = "Hood", Copy = "Trinket_test", Mesh = "hood", Icon = "hoodicon", Set = set, HidesBeard = true, Baked = true };
        Transform joint = World.Prefab("Player").GetComponent<VisEquipment>().m_helmet;
        // The helmet joint is turned 90 degrees about y only while registering, so the baked hood
        // reflects that turn. It is reset right afterwards, so the rest of the test and other
        // tests see the joint unturned.
        joint.localRotation = Quaternion.Euler(0f, 90f, 0f);
        string log = Stage.During(() =>
        {
            Clothes.Register(Wardrobe(), cape);
            Clothes.Register(Wardrobe(), hood);
        });
        joint.localRotation = Quaternion.identity;

        // The cape skin's third bone, NoSuchBone, is not found among the body bones.
        Assert.Contains("cape: bones not in the body: NoSuchBone", log);
        GameObject item = ObjectDB.instance.GetItemPrefab("gw_cape");
        Assert.Same(item, ZNetScene.instance.GetPrefab("gw_cape"));
        // Exactly one child whose name starts with "attach" must exist on the item.
        Assert.Single(item.transform.Cast<Transform>(), t => t.name.StartsWith("attach"));
        SkinnedMeshRenderer worn = Part(item, "attach_skin").GetComponent<SkinnedMeshRenderer>();
        SkinnedMeshRenderer body = World.Prefab("Player").GetComponent<VisEquipment>().m_bodyModel;
        int spine = System.Array.FindIndex(body.bones, b => b.name == "Spine1"), neck = System.Array.FindIndex(body.bones, b => b.name == "Neck");
        // Traced through Skin: vertices 0 to 3 name Spine1, Neck, NoSuchBone and Spine1. They must
        // land on the body's own indices for Spine1 and Neck, and the missing bone falls back to
        // index 0.
        Assert.Equal(new[] { spine, neck, 0, spine }, worn.sharedMesh.boneWeights.Take(4).Select(b => b.boneIndex0));
        Assert.Equal("Custom/Creature", worn.sharedMaterials[0].shader.name);
        // The cloth slot takes red from Colors. The trim slot has no color given and reads
        // magenta.
        Assert.Equal(Color.red, ((Texture2D)worn.sharedMaterials[0].mainTexture).GetPixel(0, 0));
        Assert.Equal(Color.magenta, ((Texture2D)worn.sharedMaterials[1].mainTexture).GetPixel(0, 0));

        ItemDrop.ItemData.SharedData shared = Shared("gw_cape"), hooded = Shared("gw_hood");
        Assert.Equal(("Cape", "Warm.", 6f, 2f, "gw_scout", 2), (shared.m_name, shared.m_description, shared.m_armor, shared.m_weight, shared.m_setName, shared.m_setSize));
        // The icon comes from icons/cape.png, which Wardrobe writes 8 pixels wide.
        Assert.Equal(8, shared.m_icons[0].texture.width);
        SE_Stats effect = (SE_Stats)shared.m_setStatusEffect;
        Assert.Same(effect, hooded.m_setStatusEffect);
        // m_skillLevel holds the skill type, Sneak, and m_skillLevelModifier holds the 15 levels
        // from the set.
        Assert.Equal(("Scout", Skills.SkillType.Sneak, 15f), (effect.m_name, effect.m_skillLevel, effect.m_skillLevelModifier));
        Assert.Equal(HitData.DamageModifier.Resistant, ((SE_Stats)shared.m_equipStatusEffect).m_mods.Single().m_modifier);
        // The hood has no Resist, so it gets no equip effect at all.
        Assert.Null(hooded.m_equipStatusEffect);
        Assert.Equal(ItemDrop.ItemData.HelmetHairType.Hidden, hooded.m_helmetHideBeard);
        // The donor keeps its own name, so copying ArmorPaddedCuirass does not change the donor's
        // shared data.
        Assert.Equal("$item_chest_pcuirass", Shared("ArmorPaddedCuirass").m_name);
        Assert.Same(shared, player.GetInventory().GetAllItems().Single().m_shared);

        // The recipe takes its name from the prefab. It is placed at the forge with the single
        // cost part LeatherScraps:4.
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_gw_cape");
        Assert.Equal("$piece_forge", recipe.m_craftingStation.m_name);
        Assert.Equal(new[] { ("LeatherScraps", 4) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        // Exactly the four scraps the cost asks for are enough for the craft to succeed.
        Give(player, "LeatherScraps", 4);
        Assert.True(player.Craft(recipe));

        // The hood was not skinned, so its model is a plain mesh renderer under the "attach"
        // child.
        GameObject onJoint = Part(ObjectDB.instance.GetItemPrefab("gw_hood"), "attach");
        Material wool = onJoint.GetComponent<MeshRenderer>().sharedMaterials[0];
        Assert.Equal("Custom/Creature", wool.shader.name);
        Assert.Equal("wool_color", wool.mainTexture.name);
        Assert.True(wool.IsKeywordEnabled("_NORMALMAP"));
        Mesh moved = onJoint.GetComponent<MeshFilter>().sharedMesh;
        // The file's lowest hood vertex is 1.7, the center at 1.8 less half the 0.2 height. It is
        // expected at 1.7 minus 1.82 after baking, within three decimals.
        Assert.Equal(1.7f - 1.82f, moved.vertices.Min(v => v.y), 3);
        // Tangents are compared with the direction between the first two moved vertices, so they
        // must be turned along with the vertex positions.
        Near((moved.vertices[1] - moved.vertices[0]).normalized, moved.tangents[0]);
    }

    static ItemDrop.ItemData Carry(Player player, string prefab)
    {
        // The newly added item is taken to be the last entry of the inventory list.
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
        return player.GetInventory().GetAllItems().Last();
    }

    /// <summary>
    /// Equips a skinned robe and a beard-hiding mask, checks how they show on the body, then
    /// registers another piece and checks that the worn robe is rebuilt.
    /// </summary>
    [Fact]
    public void WornPiecesShowOnTheBodyAnewAfterABuildAndATrinketHidesTheBeard()
    {
        Player player = Stage.Begin();
        Trinket();
        Clothes.Register(Wardrobe(), new ClothesSpec { Prefab = "gw_robe", Name = "Robe", Copy = "ArmorPaddedCuirass", Mesh = "cape", Skinned = true });
        Clothes.Register(Wardrobe(), new ClothesSpec { Prefab = "gw_mask", Name = "Mask", Copy = "Trinket_test", Mesh = "hood", Icon = "hoodicon", HidesBeard = true });
        VisEquipment look = player.GetComponent<VisEquipment>();
        // A frame with nothing equipped shows that the beard starts out visible.
        World.Frame();
        Assert.False(look.m_beardHidden);

        player.Equip(Carry(player, "gw_robe"));
        player.Equip(Carry(player, "gw_mask"));
        // The visuals are checked only after a frame has run following the two equips.
        World.Frame();
        GameObject robe = look.Shown("chest").Single();
        SkinnedMeshRenderer skin = robe.GetComponent<SkinnedMeshRenderer>();
        // The shown robe's bones must belong to the player, not to the item prefab, so the skin
        // moves with the body.
        Assert.True(skin.bones.All(b => b.IsChildOf(player.transform)));
        Assert.Equal("gw_robe".GetStableHashCode(), look.m_currentChestItemHash);
        // The mask copies the Trinket donor, and its shown model must be parented to the helmet
        // joint.
        Assert.Same(look.m_helmet, look.Shown("trinket").Single().transform.parent);
        Assert.True(look.m_beardHidden);

        // A later registration of another piece must replace the shown chest object: the old robe
        // object is destroyed and a single new one is shown.
        Clothes.Register(Wardrobe(), new ClothesSpec { Prefab = "gw_gloves", Name = "Gloves", Copy = "ArmorPaddedCuirass", Mesh = "hood", Icon = "hoodicon" });
        World.Frame();
        // Assert.False on a GameObject uses Unity's bool conversion, which is false once the
        // object is destroyed.
        Assert.False(robe);
        Assert.Single(look.Shown("chest"));
    }

    [Fact]
    public void AStrapFollowsTheBodysBones()
    {
        Player player = Stage.Begin();
        Clothes.Register(Wardrobe(), new ClothesSpec { Prefab = "gw_pack", Name = "Pack", Copy = "ArmorPaddedCuirass", Mesh = "pack", Skinned = true, Strap = "pack_strap" });
        // All children except "model" are collected. Both the pack skin and its strap come out
        // named attach_skin.
        GameObject[] attached = ObjectDB.instance.GetItemPrefab("gw_pack").transform.Cast<Transform>().Select(t => t.gameObject).Where(g => g.name != "model").ToArray();
        Assert.Equal(new[] { "attach_skin", "attach_skin" }, attached.Select(a => a.name));
        player.Equip(Carry(player, "gw_pack"));
        World.Frame();
        World.Frame();

        // The strap is found through its Straps component on the equipped player.
        SkinnedMeshRenderer strap = player.GetComponentsInChildren<Straps>().Single().GetComponent<SkinnedMeshRenderer>();
        Assert.True(strap.enabled);
        // There is one bone for each of the three strap points.
        Assert.Equal(3, strap.bones.Length);
        Vector3 end = strap.bones[2].position;
        // The end bone starts at the third point written by Strap, at (0.2, 1.35, 0.15).
        Near(new Vector3(0.2f, 1.35f, 0.15f), end);
        Transform spine = player.GetComponent<VisEquipment>().m_bodyModel.bones.First(b => b.name == "Spine1");
        // Turning Spine1 by 90 degrees about y carries the strap with it. The end at (0.2, _,
        // 0.15) goes to (0.15, _, -0.2), and the middle point at (0, _, 0.15) goes to (0.15, _,
        // 0).
        spine.localRotation = Quaternion.Euler(0f, 90f, 0f);
        World.Frame();
        Near(new Vector3(0.15f, 1.35f, -0.2f), strap.bones[2].position);
        Near(new Vector3(0.15f, 1.35f, 0f), strap.bones[1].position);
    }

    /// <summary>
    /// Registers four pieces that each fail differently and one sound piece. Each failure must be
    /// logged and leave no prefab, while the sound piece is still built.
    /// </summary>
    [Fact]
    public void ABrokenPieceIsLoggedAndLeftOutWhileTheOthersAreBuilt()
    {
        Stage.Begin();
        // Name is set to the prefab, so logs for these pieces name the prefab.
        ClothesSpec Piece(string prefab, string copy, string mesh, string strap = null) =>
            new() { Prefab = prefab, Name = prefab, Copy = copy, Mesh = mesh, Skinned = true, Strap = strap };
        string log = Stage.During(() =>
        {
            Clothes.Register(Wardrobe(), Piece("gw_nodonor", "NoSuchItem", "cape"));
            Clothes.Register(Wardrobe(), Piece("gw_odd", "ArmorPaddedCuirass", "odd"));
            Clothes.Register(Wardrobe(), Piece("gw_short", "ArmorPaddedCuirass", "short"));
            // The pack mesh is valid, but the strap given with it has 6 vertices against the
            // mesh's 8.
            Clothes.Register(Wardrobe(), Piece("gw_loose", "ArmorPaddedCuirass", "pack", "loose_strap"));
            // gw_good uses the same valid pack mesh with no strap, so the failures before it must
            // not block it.
            Clothes.Register(Wardrobe(), Piece("gw_good", "ArmorPaddedCuirass", "pack"));
        });
        Assert.Contains("gw_nodonor: no vanilla item NoSuchItem to copy", log);
        Assert.Contains("odd.skin is not a skin file", log);
        Assert.Contains("short.skin has 5 vertices, the mesh 8", log);
        Assert.Contains("loose_strap.strap has 6 corners, the mesh 8", log);
        Assert.All(new[] { "gw_nodonor", "gw_odd", "gw_short", "gw_loose" }, p => Assert.Null(ObjectDB.instance.GetItemPrefab(p)));
        Assert.NotNull(ObjectDB.instance.GetItemPrefab("gw_good"));

        // With ArmorPaddedCuirass removed, the fallback donor is gone as well.
        ObjectDB.instance.m_items.RemoveAll(i => i.name == "ArmorPaddedCuirass");
        ObjectDB.instance.UpdateRegisters();
        Trinket();
        log = Stage.During(() => Clothes.Register(Wardrobe(), new ClothesSpec { Prefab = "gw_bare", Name = "Bare", Copy = "Trinket_test", Mesh = "hood" }));
        // The message names both the Trinket donor and the fallback, and neither has a
        // Custom/Creature worn model.
        Assert.Contains("Bare: neither Trinket_test nor ArmorPaddedCuirass has a worn model with the shader Custom/Creature", log);
        Assert.Null(ObjectDB.instance.GetItemPrefab("gw_bare"));
    }
}
