/*
 * Gives each test a reset TABSGame world and a throwaway plugins folder under the temp directory,
 * into which AddObj writes OBJ model text before StartGame loads the Main plugin from there, boots
 * and loads a map. Tests then drive the UI with Click and Step, find the toolbox button by
 * Main.ToolBoxSprite and find model buttons by their label. Dispose puts back the static state
 * that outlives a test: the window handler's watcher, ToyWindow's three dropdown choices and the
 * engine world. Dispose then deletes the folder, and test parallelization is off for the assembly
 * because this state is shared.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ToyBox.Tests
{
    // Each test gets a fresh engine world and plugins folder; StartGame runs the plugin and the game as they start.
    public abstract class ToyBoxTest : IDisposable
    {
        /// <summary>
        /// One object named body with four corners and a single four-sided face; AddObj writes it
        /// when no text is given.
        /// </summary>
        protected const string Quad = "o body\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3 4\n";
        // Two objects: a flat 4x4 floor and a thin 2-high post.
        protected const string Pair = "o floor\nv 0 0 0\nv 4 0 0\nv 4 0 4\nv 0 0 4\nf 1 2 3 4\no post\nv 0 0 0\nv 0 2 0\nv 0.2 2 0\nf 5 6 7\n";
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no dashes) makes each instance's folder unique, so
        /// one test never sees another test's models.
        /// </summary>
        protected readonly string Plugins = Path.Combine(Path.GetTempPath(), "toybox-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Creating Plugins/ToyBox here means a test that adds no model still starts with an
        /// existing, empty ToyBox folder.
        /// </summary>
        protected ToyBoxTest()
        {
            TABSGame.Reset();
            Directory.CreateDirectory(Path.Combine(Plugins, "ToyBox"));
        }

        /// <summary>
        /// The name may include subfolders: "Toys/pair.obj" lands in Plugins/ToyBox/Toys/pair.obj,
        /// so the parent directory is created first, and an existing file is overwritten.
        /// </summary>
        protected string AddObj(string name, string text = Quad)
        {
            var path = Path.Combine(Plugins, "ToyBox", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Models must be written with AddObj before this call, because the plugin is loaded from
        /// Plugins here. Steps run in this order: plugin load, boot, one frame, map load, two
        /// frames.
        /// </summary>
        protected void StartGame()
        {
            Chainloader.LoadPlugin<Main>(Plugins);
            TABSGame.Boot();
            Step();
            TABSGame.LoadMap("Test Map");
            Step(2);
        }

        protected static void Step(int frames = 1) => TABSGame.Step(frames);
        protected static void Click<T>(T control) where T : Component, IPointerClickHandler => EventSystem.current.Click(control);
        /// <summary>
        /// First throws when no button carries Main.ToolBoxSprite, for example before StartGame has
        /// run.
        /// </summary>
        protected static Button ToolboxButton => UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.GetComponent<Image>()?.sprite == Main.ToolBoxSprite);

        protected static void OpenWindow()
        {
            Click(ToolboxButton);
            Step();
        }

        // Labels of the list's shown buttons.
        protected static string[] Labels(Transform list) => list.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();

        /// <summary>
        /// The true argument includes inactive buttons. Labels are the path under ToyBox without
        /// its extension, so "Toys/pair.obj" is found as "Toys/pair".
        /// </summary>
        protected static Button ModelButton(string label) =>
            ToyWindow.Instance.ButtonListParent.GetComponentsInChildren<Button>(true).First(b => b.GetComponentInChildren<TextMeshProUGUI>().text == label);

        // Starts with the pair model (on another map if given), opens the window and spawns it from its button.
        protected ToyBuilding SpawnPair(string map = null)
        {
            AddObj("Toys/pair.obj", Pair);
            StartGame();
            if (map != null)
            {
                TABSGame.LoadMap(map);
                Step(2);
            }
            OpenWindow();
            Click(ModelButton("Toys/pair"));
            Step();
            // Single throws unless exactly one building exists, so this also checks that the click
            // spawned exactly one toy.
            return ToyBuilding.Buildings.Single();
        }

        /// <summary>
        /// Tries at most 500 times, sleeping 10 ms and stepping one frame each time, so it waits
        /// about five seconds at most. It returns done() one last time so the caller can assert on
        /// the result.
        /// </summary>
        protected static bool StepUntil(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++)
            {
                Thread.Sleep(10);
                Step();
            }
            return done();
        }

        /// <summary>
        /// Watcher may be null if no watcher was made. The three ToyWindow statics go back to 0 so
        /// the next test's dropdowns do not start on this test's choice, and the folder is deleted
        /// last, recursively.
        /// </summary>
        public void Dispose()
        {
            ToyWindowHandler.Watcher?.Dispose();
            (ToyWindow.currentType, ToyWindow.currentSpace, ToyWindow.currentPoint) = (0, 0, 0);
            TABSGame.Reset();
            Directory.Delete(Plugins, true);
        }
    }
}
