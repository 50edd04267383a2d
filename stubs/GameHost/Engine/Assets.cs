// Stand-in for the engine's AssetBundle and JsonUtility (UnityEngine). A placeholder bundle is a
// text file naming its assets, one per line; each name loads as a blank GameObject (one child with
// a renderer) or a blank Sprite, whichever type is asked for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static GameObject s_holder;
        private readonly List<string> m_names;
        private readonly Dictionary<(string, Type), Object> m_loaded = new Dictionary<(string, Type), Object>();

        private AssetBundle(List<string> names) { m_names = names; }

        /// <summary>Null unless the bytes are a text file that names at least one asset.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Contains((byte)0)) return null;
            var names = Encoding.UTF8.GetString(binary).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            return names.Count == 0 ? null : new AssetBundle(names);
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            string listed = m_names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return listed == null ? null : Load<T>(listed);
        }

        public T[] LoadAllAssets<T>() where T : Object => m_names.Select(Load<T>).Where(a => a != null).ToArray();

        private T Load<T>(string name) where T : Object
        {
            if (m_loaded.TryGetValue((name, typeof(T)), out var asset)) return (T)asset;
            if (typeof(T) == typeof(GameObject)) asset = BlankPrefab(name);
            else if (typeof(T) == typeof(Sprite)) asset = Sprite.Create(new Texture2D(1, 1) { name = name }, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            else return null;
            asset.name = name;
            m_loaded[(name, typeof(T))] = asset;
            return (T)asset;
        }

        private static GameObject BlankPrefab(string name)
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("AssetBundleAssets");
                s_holder.SetActive(false);
            }
            var root = new GameObject(name);
            root.transform.SetParent(s_holder.transform, false);
            var mesh = new GameObject(name + "_Mesh");
            mesh.transform.SetParent(root.transform, false);
            mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name + "_Mat" };
            return root;
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), s_options);

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, s_options);
    }
}
