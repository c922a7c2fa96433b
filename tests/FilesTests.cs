/*
 * Tests the file readers Files.Mesh, Files.Sound, Files.Icon and Files.Bundle on files written
 * into fresh folders, and FolderHost's asset lookup and prefab registration. Wav assembles WAV
 * bytes in memory so each case can vary the channel count, bit depth, an extra chunk or a missing
 * data chunk. The tests compare decoded values and the exact messages of refused files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Gunworks;
using UnityEngine;
using Xunit;
using static Kit;

public class FilesTests
{
    /// <summary>
    /// Writes the RIFF header, a 16-byte fmt chunk with format 1 at 22050 Hz, then optional extra
    /// and data chunks. The byte rate and block align are derived from channels and bits: mono 16
    /// bit gives 44100 and 2.
    /// </summary>
    static byte[] Wav(short channels, short bits, int samples, bool odd = false, bool data = true)
    {
        using MemoryStream bytes = new();
        using BinaryWriter w = new(bytes);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(0);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write(channels);
        w.Write(22050);
        w.Write(22050 * channels * bits / 8);
        w.Write((short)(channels * bits / 8));
        w.Write(bits);
        // The LIST chunk declares 3 bytes but is followed by 4. RIFF pads odd-sized chunks to even
        // length, so a reader must round the size up to skip to the next chunk.
        if (odd)
        {
            w.Write(Encoding.ASCII.GetBytes("LIST"));
            w.Write(3);
            w.Write(new byte[] { 1, 2, 3, 0 });
        }
        if (data)
        {
            w.Write(Encoding.ASCII.GetBytes("data"));
            // The data size counts 16-bit values regardless of channels, so 100 values are 100
            // mono frames but 50 stereo frames.
            w.Write(samples * 2);
            // Values alternate between 16384 and -32768. Divided by 32768, they read back as 0.5
            // and -1.
            for (int i = 0; i < samples; i++) w.Write((short)(i % 2 == 0 ? 16384 : -32768));
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// Reads a two-box mesh and checks its parts, slots, boxes and bounds. It also checks the
    /// per-host cache, the index format of a mesh past 65535 vertices, and the refusal of a
    /// non-mesh file.
    /// </summary>
    [Fact]
    public void MeshesAreReadWithTheirPartsSlotsAndBoxesKeptPerModAndOtherFilesRefused()
    {
        string folder = Folder("files");
        Mesh(folder, "crate", ("wood", new Vector3(0f, 0.5f, 0f), Vector3.one), ("iron", new Vector3(0f, 1.5f, 0f), new Vector3(0.5f, 1f, 0.5f)));
        // 8200 boxes at 8 vertices each make 65600 vertices. That is more than 16-bit indices can
        // address, so the mesh must switch to UInt32.
        Mesh(folder, "big", Enumerable.Range(0, 8200).Select(i => ("iron", new Vector3(i, 0f, 0f), Vector3.one)).ToArray());
        File.WriteAllText(Path.Combine(folder, "meshes", "junk.bfm"), "BFM4 and more");
        // Two hosts over one folder show that loaded meshes are cached per host, not per path.
        FolderHost host = Host("files", folder), other = Host("other", folder);

        Model crate = Files.Mesh(host, "crate");
        Assert.Equal(new[] { "wood", "iron" }, crate.slots);
        Assert.Equal(16, crate.mesh.vertexCount);
        Assert.Equal(2, crate.mesh.subMeshCount);
        // The iron submesh's indices start at 8, after the wood box's eight vertices.
        Assert.Equal(8, crate.mesh.GetTriangles(1).Min());
        Near(new Vector3(0f, 1.5f, 0f), crate.boxes[1].center);
        Near(new Vector3(0.5f, 1f, 0.5f), crate.boxes[1].size);
        // The wood box reaches x and z 0.5 and the iron box tops out at 1.5 + 0.5 = 2. Taking
        // (0.5, 0, 0.5) off the max leaves (0, 2, 0).
        Near(new Vector3(0f, 2f, 0f), crate.mesh.bounds.max - new Vector3(0.5f, 0f, 0.5f));
        Assert.Same(crate, Files.Mesh(host, "crate"));
        Assert.NotSame(crate, Files.Mesh(other, "crate"));
        Model big = Files.Mesh(host, "big");
        Assert.Equal(65600, big.mesh.vertexCount);
        Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt32, big.mesh.indexFormat);
        Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt16, crate.mesh.indexFormat);
        Assert.Equal("junk is not a mesh file", Assert.Throws<InvalidDataException>(() => Files.Mesh(host, "junk")).Message);
    }

    /// <summary>
    /// Decodes mono and stereo 16-bit sounds, refuses 8-bit, data-less and non-WAV files with their
    /// messages, and reads an icon.
    /// </summary>
    [Fact]
    public void SoundsAreRead16BitMonoOrStereoAndOtherFilesRefusedIconsAreRead()
    {
        string folder = Folder("sounds");
        Directory.CreateDirectory(Path.Combine(folder, "sounds"));
        void Put(string name, byte[] bytes) => File.WriteAllBytes(Path.Combine(folder, "sounds", name + ".wav"), bytes);
        Put("mono", Wav(1, 16, 100));
        Put("stereo", Wav(2, 16, 100, odd: true));
        Put("eight", Wav(1, 8, 100));
        Put("empty", Wav(1, 16, 0, data: false));
        Put("text", Encoding.ASCII.GetBytes("this is no sound at all"));
        Png(folder, "icons/badge.png", 24, 12);
        FolderHost host = Host("sounds", folder);

        AudioClip mono = Files.Sound(host, "mono");
        Assert.Equal((100, 1, 22050), (mono.samples, mono.channels, mono.frequency));
        float[] samples = new float[2];
        mono.GetData(samples, 0);
        Assert.Equal(new[] { 0.5f, -1f }, samples);
        AudioClip stereo = Files.Sound(host, "stereo");
        // The stereo file also carries the odd-sized LIST chunk, so this checks that it is skipped
        // and the frames halve to 50.
        Assert.Equal((50, 2), (stereo.samples, stereo.channels));
        Assert.Equal("eight.wav is not 16 bit", Assert.Throws<FormatException>(() => Files.Sound(host, "eight")).Message);
        Assert.Equal("empty.wav has no data", Assert.Throws<FormatException>(() => Files.Sound(host, "empty")).Message);
        Assert.Equal("text.wav is not a WAV file", Assert.Throws<FormatException>(() => Files.Sound(host, "text")).Message);

        Sprite badge = Files.Icon(host, "badge");
        // The sprite covers the whole 24 by 12 texture.
        Assert.Equal((24, 12), (badge.texture.width, badge.texture.height));
        Assert.Equal(24f, badge.rect.width);
    }

    /// <summary>
    /// The host first resolves the given path. Failing that, it uses the bare file name at the
    /// folder's top, so "other/flat.txt" reads the top flat.txt. When neither exists it throws the
    /// install hint.
    /// </summary>
    [Fact]
    public void AFolderHostReadsAPathOrTheFileBesideTheDllAndReplacesPrefabsByName()
    {
        string folder = Folder("host");
        File.WriteAllText(Path.Combine(folder, "flat.txt"), "flat");
        Directory.CreateDirectory(Path.Combine(folder, "deep"));
        File.WriteAllText(Path.Combine(folder, "deep", "flat.txt"), "deep");
        FolderHost host = Host("hostmod", folder);
        Assert.Equal("deep", Encoding.ASCII.GetString(host.ReadAsset("deep/flat.txt")));
        Assert.Equal("flat", Encoding.ASCII.GetString(host.ReadAsset("other/flat.txt")));
        Assert.Equal("hostmod has no other/none.txt next to its dll, install the whole mod folder",
            Assert.Throws<FileNotFoundException>(() => host.ReadAsset("other/none.txt")).Message);

        Stage.Begin();
        GameObject first = new("gw_same"), second = new("gw_same");
        // Adding a prefab with the same name twice must keep one entry, with the second replacing
        // the first.
        host.AddPrefabs(ZNetScene.instance, new[] { first });
        host.AddPrefabs(ZNetScene.instance, new[] { second });
        Assert.Single(ZNetScene.instance.m_prefabs, p => p.name == "gw_same");
        Assert.Same(second, ZNetScene.instance.GetPrefab("gw_same"));
        GameObject spare = new("spare");
        spare.SetActive(false);
        // This ZNetScene sits on an inactive object. The prefab still goes into m_prefabs, while
        // m_namedPrefabs stays empty.
        ZNetScene off = spare.AddComponent<ZNetScene>();
        host.AddPrefabs(off, new[] { first });
        Assert.Same(first, off.m_prefabs.Single());
        Assert.Empty(off.m_namedPrefabs);
    }

    [Fact]
    public void AGunIsBuiltFromABundlePrefabAndFiredAndBadBundlesAreRefused()
    {
        string folder = Folder("bundle");
        GameObject model = new("gun");
        model.SetActive(false);
        // Builds a named child at a local position. Solid children get a 0.3 box collider, which
        // the grips, slot, handle and body have.
        GameObject Child(string name, Transform parent, Vector3 at, bool solid)
        {
            GameObject part = new(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = at;
            if (solid) part.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            return part;
        }
        Child("Swivel", model.transform, new Vector3(0f, 0.5f, 0f), false);
        // The muzzle is a child of the barrel, one unit ahead of it, rather than a direct child of
        // the root.
        Child("Muzzle", Child("Barrel", model.transform, new Vector3(0f, 1f, 0f), false).transform, new Vector3(0f, 0f, 1f), false);
        Child("Seat", model.transform, new Vector3(0f, 0f, -1f), false);
        Child("Grips", model.transform, new Vector3(0f, 0.6f, -0.6f), true);
        Child("Slot", model.transform, new Vector3(0.2f, 1f, -0.3f), true);
        Child("Handle", model.transform, new Vector3(0f, 0.3f, -0.8f), true);
        Child("Body", model.transform, new Vector3(0f, 0.5f, 0f), true);
        Directory.CreateDirectory(Path.Combine(folder, "models"));
        File.WriteAllBytes(Path.Combine(folder, "models", "gun.bundle"), AssetBundle.Write(model));
        File.WriteAllText(Path.Combine(folder, "models", "junk.bundle"), "no bundle");
        // Real example sounds, icons and the belt mesh are copied in for the parts of the gun spec
        // that this bundle does not provide.
        foreach (string file in new[] { "sounds/shot.wav", "sounds/tail.wav", "icons/fieldgun.png", "meshes/belt.bfm", "icons/belt.png" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
            File.Copy(Path.Combine(ExampleFolder, file), Path.Combine(folder, file));
        }
        FolderHost host = Host("bundlemod", folder);
        // The message lists the prefab the bundle does hold, gun.
        Assert.Equal("models/gun.bundle has no prefab cannon, it has gun", Assert.Throws<InvalidDataException>(() => Files.Bundle(host, "models/gun.bundle", "cannon")).Message);
        Assert.Equal("models/junk.bundle is not an asset bundle of this Unity version", Assert.Throws<InvalidDataException>(() => Files.Bundle(host, "models/junk.bundle", "gun")).Message);

        Player player = Stage.Begin();
        MountedGun spec = Gun("gw_bundled", "bundled");
        // Build is replaced so the gun's model comes from the bundle's prefab, and the parts are
        // found by their child names.
        spec.Build = b => b.FromPrefab(Files.Bundle(b.Host, "models/gun.bundle", "gun"));
        Guns.Register(host, spec);
        GameObject prefab = ZNetScene.instance.GetPrefab("gw_bundled");
        Gun built = prefab.GetComponent<Gun>();
        Assert.Equal(("Swivel", "Barrel", "Muzzle", "Seat", "Grips"), (built.m_swivel.name, built.m_barrel.name, built.m_muzzle.name, built.m_seat.name, built.m_grips.name));
        Assert.NotNull(Part(prefab, "Grips").GetComponent<Grips>());
        Assert.NotNull(Part(prefab, "Slot").GetComponent<Slot>());
        Assert.NotNull(Part(prefab, "Handle").GetComponent<Handle>());
        Assert.NotNull(Part(prefab, "Body").GetComponent<Inert>());

        GameObject gun = Place(player, "gw_bundled", new Vector3(0f, 0f, 6f));
        Character boar = Creature(new Vector3(0f, 0.9f, 36f));
        Gun manned = Man(player, gun);
        Assert.Same(manned, player.GetDoodadController());
        Shoot(player, boar.transform.position, 0.05f);
        // A creature shown elsewhere at 100 health loses one 20-damage round and ends at 80.
        Assert.Equal(80f, boar.m_health);
    }
}
