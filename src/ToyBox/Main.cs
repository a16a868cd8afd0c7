/*
 * BepInEx plugin entry point that applies Harmony patches and loads the window prefabs, button,
 * sprite and shaders from an embedded asset bundle into static fields other classes read. Awake
 * then resolves the models and saves folders and lists the .obj files found under the models
 * folder. A coroutine polls until the game's GameStateManager service exists, and only then
 * creates a child object hosting ToyWindowHandler. Because that handler is created only after the
 * assets and file list are in place, it can rely on the static fields being filled.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace ToyBox
{
    [BepInPlugin(modGUID, modName, modVersion)]
    public sealed class Main : BaseUnityPlugin
    {
        public const string modGUID = "me.modmaker.toyBox";
        public const string modName = "ToyBox";
        public const string modVersion = "2.0.0";
        public static string modPrefix => $"[{modName}]";

        public static string ModelsDirPath; // "BepInEx/plugins/ToyBox/"
        public static string SavesDirPath; // "BepInEx/plugins/ToyBoxSaves/"
        /// <summary>
        /// Filled once in Awake; empty on the run that first creates the models folder.
        /// </summary>
        public static List<string> ObjFiles;

        public readonly Harmony harmony = new Harmony(modGUID);

        #region Assets

        public static GameObject WindowObject;
        public static GameObject WindowSavesObject;
        public static GameObject ButtonObject;
        public static Sprite ToolBoxSprite;
        public static Shader LinesShader;
        public static Shader OutlineShader;

        #endregion

        /// <summary>
        /// Starts true and can only be changed from inside this class.
        /// </summary>
        public static bool Enabled { get; private set; } = true;

        private void Awake()
        {
            // PatchAll with no arguments applies every Harmony patch class in this assembly.
            harmony.PatchAll();

            // The bundle is an embedded resource; the stream is disposed once the assets are
            // loaded.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ToyBox.toybox"))
            {
                AssetBundle asset = AssetBundle.LoadFromStream(stream);

                WindowObject = asset.LoadAsset<GameObject>("Window");
                WindowSavesObject = asset.LoadAsset<GameObject>("WindowSaves");
                ButtonObject = asset.LoadAsset<GameObject>("Button");
                ToolBoxSprite = asset.LoadAsset<Sprite>("toybox");
                LinesShader = asset.LoadAsset<Shader>("Lines");
                OutlineShader = asset.LoadAsset<Shader>("Outline");
                // Unloading with false frees the bundle's data but keeps the loaded assets alive,
                // so the static references stay valid.
                asset.Unload(false);
            }

            FindObjectFolder();

            // Wait until the game state service is available.
            StartCoroutine(WaitForService());
        }

        private IEnumerator WaitForService()
        {
            // WaitUntil re-checks the lambda every frame until ServiceLocator returns a
            // GameStateManager.
            yield return new WaitUntil(() =>
            {
                GameStateManager service = ServiceLocator.GetService<GameStateManager>();
                return service != null;
            });

            GameObject windowHandler = new GameObject("ToyWindowHandler");
            // Parenting under the plugin's object ties the handler's lifetime to the plugin.
            windowHandler.transform.SetParent(transform);
            windowHandler.AddComponent<ToyWindowHandler>();
        }

        private void FindObjectFolder()
        {
            ModelsDirPath = Path.Combine(Paths.PluginPath, modName);
            SavesDirPath = Path.Combine(Paths.PluginPath, "ToyBoxSaves");

            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(SavesDirPath);
            ObjFiles = FindAllFiles();
        }

        /// <summary>
        /// Returns an empty list on the run that first creates the models folder. Otherwise it returns
        /// every .obj below it, sorted by the LastFolder key.
        /// </summary>
        public static List<string> FindAllFiles()
        {
            if (!Directory.Exists(ModelsDirPath))
            {
                Directory.CreateDirectory(ModelsDirPath);
                return new List<string>();
            }

            return Directory.GetFiles(ModelsDirPath, "*.obj", SearchOption.AllDirectories)
                ?.OrderBy(p => LastFolder(p))
                .ToList();
        }

        /// <summary>
        /// Builds a sort key from the immediate parent folder and the bare file name, so
        /// ".../ToyBox/cars/truck.obj" gives "cars/truck".
        /// </summary>
        public static string LastFolder(string path)
        {
            return $"{new DirectoryInfo(Path.GetDirectoryName(path)).Name}/{Path.GetFileNameWithoutExtension(path)}";
        }
    }
}
