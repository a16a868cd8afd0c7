// Stand-in for BepInEx: the plugin base class, its attribute, Paths and the chainloader's creation of a plugin.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour { }

    public static class Paths
    {
        public static string PluginPath { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // As in the game: one kept manager object carries every plugin component.
        public static T LoadPlugin<T>(string pluginPath) where T : BaseUnityPlugin
        {
            Paths.PluginPath = pluginPath;
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<T>();
        }
    }
}
