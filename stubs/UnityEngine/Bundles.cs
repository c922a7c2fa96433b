/* Stand-in for UnityEngine's AssetBundle. The bundle is a plain format of the stand-in's own: Write (in
 * place of the editor's bundle build) stores named prefabs with their child transforms and box colliders,
 * and LoadFromMemory rebuilds them under an inactive holder, so nothing on them wakes. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        const string Magic = "GWBUNDLE1";
        GameObject holder;
        readonly List<GameObject> prefabs = new();

        public static byte[] Write(params GameObject[] prefabs)
        {
            var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream, Encoding.UTF8);
            writer.Write(Encoding.ASCII.GetBytes(Magic));
            writer.Write(prefabs.Length);
            foreach (var prefab in prefabs) WriteNode(writer, prefab.transform);
            writer.Flush();
            return stream.ToArray();
        }

        // A node: name, local position, rotation and scale, layer, box colliders (center, size), children.
        static void WriteNode(BinaryWriter w, Transform t)
        {
            w.Write(t.gameObject.name);
            Vector3 p = t.localPosition, s = t.localScale;
            Quaternion r = t.localRotation;
            foreach (float f in new[] { p.x, p.y, p.z, r.x, r.y, r.z, r.w, s.x, s.y, s.z }) w.Write(f);
            w.Write(t.gameObject.layer);
            var boxes = t.gameObject.GetComponents<BoxCollider>();
            w.Write(boxes.Length);
            foreach (var box in boxes)
                foreach (float f in new[] { box.center.x, box.center.y, box.center.z, box.size.x, box.size.y, box.size.z }) w.Write(f);
            w.Write(t.childCount);
            for (int i = 0; i < t.childCount; i++) WriteNode(w, t.GetChild(i));
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length < Magic.Length || Encoding.ASCII.GetString(binary, 0, Magic.Length) != Magic) return null;
            using var reader = new BinaryReader(new MemoryStream(binary, Magic.Length, binary.Length - Magic.Length), Encoding.UTF8);
            var bundle = new AssetBundle { name = "AssetBundle" };
            bundle.holder = new GameObject("AssetBundle holder");
            bundle.holder.SetActive(false);
            DontDestroyOnLoad(bundle.holder);
            for (int count = reader.ReadInt32(); count > 0; count--) bundle.prefabs.Add(ReadNode(reader, bundle.holder.transform));
            return bundle;
        }

        static GameObject ReadNode(BinaryReader r, Transform parent)
        {
            var go = new GameObject(r.ReadString());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            go.transform.localRotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            go.transform.localScale = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            go.layer = r.ReadInt32();
            for (int count = r.ReadInt32(); count > 0; count--)
            {
                var box = go.AddComponent<BoxCollider>();
                box.center = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                box.size = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            }
            for (int count = r.ReadInt32(); count > 0; count--) ReadNode(r, go.transform);
            return go;
        }

        // Unity's asset names are lower-case paths, so names compare without case.
        public T LoadAsset<T>(string name) where T : Object =>
            prefabs.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)) as T;

        public string[] GetAllAssetNames() => prefabs.Select(p => p.name.ToLowerInvariant()).ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) DestroyImmediate(holder);
            prefabs.Clear();
            DestroyImmediate(this);
        }
    }
}
