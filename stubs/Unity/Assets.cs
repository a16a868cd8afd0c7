// Stand-in for UnityEngine.AssetBundle (reads a JSON tree of objects, components and field references) and SceneManagement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine.Events;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        // {"asset": "Sprite"} or {"asset": {"c": {"Component": {"field": value or "node name"}}, "ch": {"child": {...}}}}
        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using var doc = JsonDocument.Parse(stream);
            Engine.loadingAssets = true;
            try
            {
                foreach (var a in doc.RootElement.EnumerateObject())
                {
                    if (a.Value.ValueKind == JsonValueKind.String)
                    {
                        var o = (Object)Activator.CreateInstance(Find(a.Value.GetString()), true);
                        o.name = a.Name;
                        bundle.assets[a.Name] = o;
                        continue;
                    }
                    var nodes = new Dictionary<string, GameObject>();
                    var fields = new List<(Component, JsonElement)>();
                    bundle.assets[a.Name] = Build(a.Name, a.Value, nodes, fields);
                    foreach (var (c, f) in fields)
                        foreach (var p in f.EnumerateObject())
                        {
                            var field = c.GetType().GetField(p.Name);
                            var prop = c.GetType().GetProperty(p.Name);
                            var t = field?.FieldType ?? prop.PropertyType;
                            object v = !typeof(Object).IsAssignableFrom(t) ? p.Value.Deserialize(t)
                                : t == typeof(GameObject) ? nodes[p.Value.GetString()] : nodes[p.Value.GetString()].GetComponent(t);
                            if (field != null) field.SetValue(c, v);
                            else prop.SetValue(c, v);
                        }
                }
            }
            finally { Engine.loadingAssets = false; }
            return bundle;
        }

        static GameObject Build(string name, JsonElement e, Dictionary<string, GameObject> nodes, List<(Component, JsonElement)> fields)
        {
            var g = nodes[name] = new GameObject(name, typeof(RectTransform));
            if (e.TryGetProperty("c", out var cs))
                foreach (var c in cs.EnumerateObject()) fields.Add((g.AddComponent(Find(c.Name)), c.Value));
            if (e.TryGetProperty("ch", out var ch))
                foreach (var c in ch.EnumerateObject()) Build(c.Name, c.Value, nodes, fields).transform.Attach(g.transform, false);
            return g;
        }

        static Type Find(string name)
        {
            if (!types.TryGetValue(name, out var t))
                types[name] = t = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                    .First(x => x.Name == name && typeof(Object).IsAssignableFrom(x));
            return t;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var o) ? o as T : null;

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var o in assets.Values) o.destroyed = true;
            assets.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        static Scene active;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // A single load destroys every object not kept by DontDestroyOnLoad; build makes the new scene's objects.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single, Action build = null)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var g in Engine.objects.Where(g => g.transform.parent == null && !g.persistent).ToArray()) Engine.Kill(g);
            // The whole load, including build and the sceneLoaded event, runs within this call,
            // unlike Unity, where LoadScene completes on the next frame.
            active = new Scene { name = sceneName };
            build?.Invoke();
            sceneLoaded?.Invoke(active, mode);
        }

        internal static void Reset() => sceneLoaded = null;
    }
}
