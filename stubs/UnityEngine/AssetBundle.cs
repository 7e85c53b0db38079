// Stand-in for the Unity engine (UnityEngine): an asset bundle. The stand-in's bundle file is text,
// one prefab path a line ("Eren_TitanArrivalFX/Steam_Linger"). Each prefab is a GameObject with those
// children, and each leaf holds a ParticleSystem with Unity's defaults.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Null when the file can't be read or names no prefab.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch { return null; }

            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in lines.Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                string[] parts = line.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (!bundle._prefabs.TryGetValue(parts[0], out GameObject node))
                    bundle._prefabs[parts[0]] = node = new GameObject(parts[0], false);
                foreach (string part in parts.Skip(1))
                {
                    Transform child = Enumerable.Range(0, node.transform.childCount).Select(node.transform.GetChild)
                        .FirstOrDefault(c => string.Equals(c.name, part, StringComparison.OrdinalIgnoreCase));
                    if (child is null)
                    {
                        child = new GameObject(part, false).transform;
                        child.SetParent(node.transform, false);
                    }
                    node = child.gameObject;
                }
            }
            if (bundle._prefabs.Count == 0) return null;
            foreach (GameObject prefab in bundle._prefabs.Values)
                foreach (Transform leaf in Leaves(prefab.transform))
                    leaf.gameObject.AddComponent<ParticleSystem>();
            return bundle;
        }

        private static IEnumerable<Transform> Leaves(Transform t) =>
            t.childCount == 0 ? new[] { t } : Enumerable.Range(0, t.childCount).SelectMany(i => Leaves(t.GetChild(i)));

        public T LoadAsset<T>(string name) where T : Object =>
            name != null && _prefabs.TryGetValue(name, out GameObject prefab) ? prefab as T : null;

        public void Unload(bool unloadAllLoadedObjects)
        {
            foreach (GameObject prefab in _prefabs.Values) Destroy(prefab);
            _prefabs.Clear();
        }
    }
}
