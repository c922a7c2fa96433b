/*
 * Serves a mod's files from its folder and adds its prefabs to a scene, replacing any scene prefab
 * of the same name. A relative asset path is tried first as given and then as a bare file name
 * directly in the folder, and if neither exists a FileNotFoundException is thrown.
 */
using System.IO;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace Gunworks
{
    /// <summary>reads the assets of a mod from a folder in the game's plugins folder</summary>
    public sealed class FolderHost : IModHost
    {
        readonly string folder;

        public FolderHost(string name, ManualLogSource log, string folder)
        {
            Name = name;
            Log = log;
            this.folder = folder;
        }

        public string Name { get; }
        public ManualLogSource Log { get; }

        public byte[] ReadAsset(string relative)
        {
            // Forward slashes become the system separator, so "models/gun.bundle" is read from
            // folder/models/gun.bundle, or else from folder/gun.bundle.
            string path = Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
            // falls back to the file lying directly next to the dll
            if (!File.Exists(path))
            {
                path = Path.Combine(folder, Path.GetFileName(path));
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException(Name + " has no " + relative + " next to its dll, install the whole mod folder");
            }

            return File.ReadAllBytes(path);
        }

        public void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs)
        {
            // a prefab of the same name replaces the earlier one rather than going in twice
            bool live = ZNetScene.instance == scene;
            foreach (GameObject prefab in prefabs)
            {
                // Removes every earlier prefab with this name, null entries excepted.
                scene.m_prefabs.RemoveAll(p => p != null && p.name == prefab.name);
                scene.m_prefabs.Add(prefab);
                // a live scene also needs the prefab under its name hash
                if (live)
                {
                    scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
                }
            }
        }
    }
}
