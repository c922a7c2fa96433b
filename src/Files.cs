/*
 * Loads a mod's assets through IModHost.ReadAsset and turns them into Unity objects: a custom
 * binary mesh becomes a Model with submeshes, slot names and boxes, a png becomes a centred
 * Sprite, a named prefab is taken out of an asset bundle, and a 16-bit wav becomes an AudioClip.
 * Models and bundles sit in static dictionaries keyed by host name, a slash and the asset name, so
 * two mods may use the same asset name without sharing. Icons and sounds are decoded again on
 * every call. Clear empties both caches and unloads each cached bundle.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using UnityEngine;

namespace Gunworks;

// What is read off a mod's assets. The mesh is a binary mesh file, the sound is a wav,
// the icon a png. Meshes and bundles are cached per mod.
public static class Files
{
    static readonly Dictionary<string, Model> models = new();
    static readonly Dictionary<string, AssetBundle> bundles = new();

    public static Model Mesh(IModHost host, string name)
    {
        // On a cache hit the same Model instance is returned, so every caller shares one Mesh.
        string cache = host.Name + "/" + name;
        if (models.TryGetValue(cache, out Model held)) return held;

        // Layout after the 4-byte tag: a part count, then for each part a length-prefixed UTF-8
        // slot name, a vertex count with 8 floats per vertex (position, normal, uv) and an index
        // count with part-local indices, then a box count and the boxes.
        using var file = new BinaryReader(new MemoryStream(host.ReadAsset("meshes/" + name + ".bfm")));
        if (Encoding.ASCII.GetString(file.ReadBytes(4)) != "BFM5") throw new InvalidDataException(name + " is not a mesh file");
        int parts = file.ReadInt32();
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var coords = new List<Vector2>();
        var triangles = new List<int[]>();
        var slots = new string[parts];

        for (int part = 0; part < parts; part++)
        {
            slots[part] = Encoding.UTF8.GetString(file.ReadBytes(file.ReadInt32()));
            // Indices in the file count from the part's own first vertex, so they are shifted by
            // where that part starts in the shared list: a part whose vertices start at 120 turns
            // index 3 into 123.
            int first = vertices.Count;
            int count = file.ReadInt32();
            for (int take = 0; take < count; take++)
            {
                vertices.Add(Vector(file));
                normals.Add(Vector(file));
                coords.Add(new Vector2(file.ReadSingle(), file.ReadSingle()));
            }
            int total = file.ReadInt32();
            var indices = new int[total];
            for (int take = 0; take < total; take++) indices[take] = first + file.ReadInt32();
            triangles.Add(indices);
        }

        var boxes = new List<Box>();
        int boxCount = file.ReadInt32();
        for (int take = 0; take < boxCount; take++)
        {
            // Each box is 12 floats: centre, size, then a forward and an up vector that
            // LookRotation turns into the rotation.
            boxes.Add(new Box
            {
                center = Vector(file),
                size = Vector(file),
                rotation = Quaternion.LookRotation(Vector(file), Vector(file))
            });
        }

        var mesh = new Mesh { name = "gw_" + name };
        // A 16-bit index buffer cannot address more vertices than this, so larger meshes switch to
        // 32-bit indices.
        if (vertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, coords);
        mesh.SetColors(Enumerable.Repeat(Color.white, vertices.Count).ToList());
        mesh.subMeshCount = parts;
        // Submesh i gets part i's triangles, so slots[i] belongs to submesh i.
        for (int take = 0; take < parts; take++) mesh.SetTriangles(triangles[take], take);
        mesh.RecalculateBounds();
        // Tangents are derived from the normals and uvs set above, so this must follow them.
        mesh.RecalculateTangents();

        var model = new Model { mesh = mesh, slots = slots, boxes = boxes };
        models[cache] = model;
        return model;
    }

    static Vector3 Vector(BinaryReader reader) =>
        new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    public static Sprite Icon(IModHost host, string name)
    {
        var picture = new Texture2D(2, 2);
        // The 2x2 size is only a start; LoadImage resizes the texture to the png's own size.
        picture.LoadImage(host.ReadAsset("icons/" + name + ".png"));
        return Sprite.Create(picture, new Rect(0, 0, picture.width, picture.height), new Vector2(0.5f, 0.5f));
    }

    public static GameObject Bundle(IModHost host, string file, string asset)
    {
        string cache = host.Name + "/" + file;
        if (!bundles.TryGetValue(cache, out AssetBundle held))
        {
            // A bundle is read once per mod and file; later calls only look up the asset in it.
            held = AssetBundle.LoadFromMemory(host.ReadAsset(file));
            if (held == null) throw new InvalidDataException(file + " is not an asset bundle of this Unity version");
            bundles[cache] = held;
        }
        GameObject found = held.LoadAsset<GameObject>(asset);
        // The error lists every asset name in the bundle to show what the prefab name should
        // match.
        if (found == null) throw new InvalidDataException(file + " has no prefab " + asset + ", it has " + string.Join(", ", held.GetAllAssetNames()));
        return found;
    }

    public static void Clear()
    {
        models.Clear();
        // Unload(true) also destroys objects already loaded from the bundle, so prefabs returned
        // by Bundle are gone after this.
        foreach (var held in bundles.Values) held.Unload(true);
        bundles.Clear();
    }

    public static AudioClip Sound(IModHost host, string name)
    {
        byte[] bytes = host.ReadAsset("sounds/" + name + ".wav");
        // A file shorter than 12 bytes makes GetString throw an ArgumentOutOfRangeException rather
        // than this FormatException.
        if (Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
        {
            throw new System.FormatException(name + ".wav is not a WAV file");
        }

        // Mono at 44100 Hz is used when the data chunk comes before any fmt chunk; chunks start
        // right after the 12-byte header.
        int channels = 1, rate = 44100, at = 12;
        while (at + 8 <= bytes.Length)
        {
            string chunk = Encoding.ASCII.GetString(bytes, at, 4);
            int size = System.BitConverter.ToInt32(bytes, at + 4);
            if (chunk == "fmt ")
            {
                // The chunk body starts at at + 8, so channels sit at body offset 2, the sample
                // rate at 4 and bits per sample at 14.
                channels = System.BitConverter.ToInt16(bytes, at + 10);
                rate = System.BitConverter.ToInt32(bytes, at + 12);
                if (System.BitConverter.ToInt16(bytes, at + 22) != 16) throw new System.FormatException(name + ".wav is not 16 bit");
            }
            else if (chunk == "data")
            {
                // The size is clipped to the bytes really present: a data chunk claiming 1000
                // bytes with 600 left gives 300 samples.
                int samples = System.Math.Min(size, bytes.Length - at - 8) / 2;
                var data = new float[samples];
                // Dividing by 32768 maps each little-endian sample into -1 up to just under 1.
                for (int take = 0; take < samples; take++) data[take] = System.BitConverter.ToInt16(bytes, at + 8 + take * 2) / 32768f;
                // The length is in frames, so 300 interleaved stereo samples make a 150-frame
                // clip.
                AudioClip clip = AudioClip.Create(host.Name + " " + name, samples / channels, channels, rate, false);
                clip.SetData(data, 0);
                return clip;
            }
            // Chunks are padded to an even size: a 7-byte chunk moves at on by 8 + 7 + 1 = 16.
            at += 8 + size + (size & 1);
        }
        throw new System.FormatException(name + ".wav has no data");
    }
}
