/*
 * Builds the fixtures the tests share: log sources and hosts, gun specs, placed and manned pieces,
 * aiming and firing, target objects, and binary asset files in fresh temporary folders. Placing
 * and manning give the player the items each step consumes before interacting, then let a frame
 * pass so the result can be checked right away. The file writers open through Writer, which writes
 * a leading tag, then encode strings with Text and vectors with Vec. Mesh and Png write only as
 * much of a format as the loaders under test read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Example;
using Gunworks;
using UnityEngine;

/// <summary>What the tests build with: hosts over asset folders, guns, targets and asset files.</summary>
public static class Kit
{
    /// <summary>
    /// The folder holding the example plugin's assembly; hosts read from it unless another folder
    /// is given.
    /// </summary>
    public static readonly string ExampleFolder = Path.GetDirectoryName(typeof(FieldGunPlugin).Assembly.Location);

    /// <summary>
    /// A host over the example's own asset folder by default. Each call makes a new log source
    /// named like the host.
    /// </summary>
    public static FolderHost Host(string name, string folder = null) => new(name, new ManualLogSource(name), folder ?? ExampleFolder);

    /// <summary>A gun like the example's, under its own prefab and keys.</summary>
    public static MountedGun Gun(string prefab, string keys) => new()
    {
        Prefab = prefab, Keys = keys, Name = prefab, Icon = "fieldgun", Cost = () => "Iron:1",
        Tints = { ["barrel"] = Color.gray }, Heat = new HeatSpec(), Build = FieldGunPlugin.Gun.Build,
        Feed = new FeedSpec { Item = new AmmoSpec { Prefab = prefab + "_belt", Name = prefab + " belt", Model = "belt", Icon = "belt" } },
    };

    /// <summary>
    /// The piece table carried by the Hammer item, used to check which pieces are on the hammer.
    /// </summary>
    public static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    public static void Give(Player player, string item, int amount) => player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);

    /// <summary>Places a piece of the hammer with its resources given, standing still after a frame.</summary>
    public static GameObject Place(Player player, string prefab, Vector3 at)
    {
        GameObject piece = ZNetScene.instance.GetPrefab(prefab);
        // Gives every requirement of the piece before placing, so the placement never fails for
        // lack of resources. The test can then expect the inventory to be empty again afterwards.
        foreach (Piece.Requirement r in piece.GetComponent<Piece>().m_resources) Give(player, r.m_resItem.name, r.m_amount);
        GameObject placed = player.PlacePiece(piece, at, Quaternion.identity);
        // One frame lets the placed piece settle and run its start before the caller inspects it.
        World.Frame();
        return placed;
    }

    /// <summary>
    /// Matches the child's name without regard to case and includes inactive children. First throws
    /// when no child matches, so a missing part fails the test at this point.
    /// </summary>
    public static GameObject Part(GameObject root, string name) =>
        root.GetComponentsInChildren<Transform>(true).First(t => t.name.ToLowerInvariant() == name.ToLowerInvariant()).gameObject;

    /// <summary>Mans the gun, with rounds loaded through its slot.</summary>
    public static Gun Man(Player player, GameObject gun, int items = 1)
    {
        Gun g = gun.GetComponent<Gun>();
        for (int i = 0; i < items; i++)
        {
            // Each loop gives one round of the gun's feed item and puts it in through the slot, so
            // the number of items equals the rounds loaded.
            Give(player, g.Spec.Feed.Item.Prefab, 1);
            player.Interact(Part(gun, "slot"), false, false);
        }
        // The grips are used only after loading, so the player takes control of a gun that is
        // already fed.
        player.Interact(Part(gun, "grips"), false, false);
        World.Frame();
        return g;
    }

    public static void Fire(Player player, float seconds)
    {
        // Holding attack for the given seconds fires as often as the gun's rate allows in that
        // time. The trailing frame processes the release.
        player.m_attackHeld = true;
        World.Run(seconds);
        player.m_attackHeld = false;
        World.Frame();
    }

    /// <summary>Turns the barrel to the target, then fires at it.</summary>
    public static void Shoot(Player player, Vector3 target, float seconds)
    {
        // Aims from the camera's position, not the muzzle, so the direction differs slightly from
        // a muzzle-to-target line.
        player.m_lookDir = (target - GameCamera.instance.transform.position).normalized;
        // Half a second gives the barrel time to turn, and the final 0.3 seconds lets rounds in
        // flight land before the test checks damage.
        World.Run(0.5f);
        Fire(player, seconds);
        World.Run(0.3f);
    }

    /// <summary>
    /// Returns null when no live object has exactly this name.
    /// </summary>
    public static GameObject Live(string name) => Frames.Live.FirstOrDefault(go => go.name == name);

    /// <summary>
    /// Fails when the two points are 0.001 or more apart, and prints both in the message.
    /// </summary>
    public static void Near(Vector3 expected, Vector3 actual) => Xunit.Assert.True(Vector3.Distance(expected, actual) < 0.001f, expected + " != " + actual);

    /// <summary>
    /// Removes every angle-bracket tag, so for example "&lt;b&gt;E&lt;/b&gt; Get in" becomes "E Get
    /// in".
    /// </summary>
    public static string Plain(string text) => Regex.Replace(text, "<[^>]+>", "");

    /// <summary>
    /// A bare target: a box collider of the given size on the named layer, with the component under
    /// test added last.
    /// </summary>
    public static GameObject Thing<T>(string name, Vector3 at, string layer, Vector3 size) where T : Component
    {
        GameObject go = new(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
        go.AddComponent<T>();
        return go;
    }

    public static Character Creature(Vector3 at, Character.Faction faction = Character.Faction.ForestMonsters)
    {
        // Uses a 1.2 by 1.8 by 1.2 box on the character layer. BaseAI is added so the object
        // counts as a creature of the given faction.
        Character beast = Thing<Character>("Boar", at, "character", new Vector3(1.2f, 1.8f, 1.2f)).GetComponent<Character>();
        beast.gameObject.AddComponent<BaseAI>();
        beast.m_faction = faction;
        return beast;
    }

    /// <summary>A BFM5 mesh of cuboids, one part per slot, one box per cuboid.</summary>
    public static void Mesh(string folder, string name, params (string slot, Vector3 center, Vector3 size)[] cubes)
    {
        using BinaryWriter w = Writer(folder, "meshes/" + name + ".bfm", "BFM5");
        // GroupBy keeps slots in the order they first appear, and cuboids that share a slot go
        // into one part. With steel, glass, steel the file gets two parts: steel with two boxes,
        // then glass.
        var parts = cubes.GroupBy(c => c.slot).ToList();
        w.Write(parts.Count);
        foreach (var part in parts)
        {
            Text(w, part.Key);
            // Vertex count for the part: eight corners for each of its cuboids.
            w.Write(part.Count() * 8);
            foreach (var c in part)
                for (int i = 0; i < 8; i++)
                {
                    // Bits of i pick each corner's side: bit 0 sets x, bit 1 sets y and bit 2 sets
                    // z, each to -1 or +1 of the half size. For i = 5, x = +1, y = 5/2%2*2-1 = -1
                    // and z = 5/4*2-1 = +1, giving the corner center + (sx/2, -sy/2, sz/2). The
                    // normal is always up and the UV comes from the x and y bits.
                    Vec(w, c.center + Vector3.Scale(c.size * 0.5f, new Vector3(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1)));
                    Vec(w, Vector3.up);
                    w.Write((float)(i % 2));
                    w.Write((float)(i / 2 % 2));
                }
            // Twelve triangles over the eight corner indices, with two per face of the box.
            int[] faces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            w.Write(part.Count() * faces.Length);
            for (int k = 0; k < part.Count(); k++)
                foreach (int f in faces) w.Write(k * 8 + f);
        }
        // After all parts comes one box record for each cuboid, in the order given, with no
        // grouping: center, size, then a fixed forward and up.
        w.Write(cubes.Length);
        foreach (var c in cubes)
        {
            Vec(w, c.center);
            Vec(w, c.size);
            Vec(w, Vector3.forward);
            Vec(w, Vector3.up);
        }
    }

    /// <summary>A PNG header of the given size: enough for LoadImage to take its width and height.</summary>
    public static void Png(string folder, string file, int width, int height)
    {
        using BinaryWriter w = Writer(folder, file, "");
        // Fixed opening bytes, written unchanged before the size.
        w.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 });
        // Width and height each go out as four big-endian bytes, most significant first. A width
        // of 8 becomes 0, 0, 0, 8. Five fixed bytes follow.
        w.Write(new[] { (byte)(width >> 24), (byte)(width >> 16), (byte)(width >> 8), (byte)width, (byte)(height >> 24), (byte)(height >> 16), (byte)(height >> 8), (byte)height, (byte)8, (byte)6, (byte)0, (byte)0, (byte)0 });
    }

    public static BinaryWriter Writer(string folder, string file, string tag)
    {
        string path = Path.Combine(folder, file);
        // Creates any missing folders on the path, for example "meshes" or "textures", before the
        // file is made.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // File.Create replaces an existing file. The caller owns the writer and disposes it
        // through using.
        BinaryWriter w = new(File.Create(path));
        // The tag is written as raw ASCII with no length prefix. An empty tag writes nothing,
        // which is how Png starts its file.
        w.Write(Encoding.ASCII.GetBytes(tag));
        return w;
    }

    public static void Text(BinaryWriter w, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        // Writes the byte count as a four-byte int rather than BinaryWriter's own string prefix,
        // followed by the UTF-8 bytes.
        w.Write(bytes.Length);
        w.Write(bytes);
    }

    public static void Vec(BinaryWriter w, Vector3 v)
    {
        // Three single-precision floats in x, y, z order.
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }

    public static string Folder(string name)
    {
        // A new GUID in the name gives every call its own empty folder, so runs never share files.
        string folder = Path.Combine(Path.GetTempPath(), "gunworks-" + name + "-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
