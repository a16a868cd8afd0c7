/*
 * Checks the plugin from startup to its helpers. It covers patching and model listing, window
 * visibility across game states, model and layout lists with search and live folder changes, and
 * where a spawned toy lands. It also covers parking the placement brush, dragging the window by
 * its title, and the string, colour and OBJ-loading helpers. The tests build on ToyBoxTest: AddObj
 * writes a model file and returns its path, Step advances frames, and Click presses a control.
 */
using System;
using System.IO;
using System.Linq;
using Dummiesman;
using Dummiesman.Extensions;
using HarmonyLib;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace ToyBox.Tests
{
    public class JobTests : ToyBoxTest
    {
        [Fact]
        public void PluginStartPatchesListsModelsAndWaitsForGameState()
        {
            AddObj("Props/b.obj");
            AddObj("Cars/z.obj");
            AddObj("Props/a.obj");
            // Loading the plugin directly, rather than through StartGame, lets the test see the
            // state before the game boots. No window handler exists yet.
            BepInEx.Bootstrap.Chainloader.LoadPlugin<Main>(Plugins);
            Step(3);

            Assert.False(ToyWindowHandler.Instance);
            Assert.True(Directory.Exists(Path.Combine(Plugins, "ToyBoxSaves")));
            // The list is sorted by path whatever the order of adding, Cars before Props and a
            // before b. LastFolder gives folder/name without the extension, as in Props/a.obj
            // giving Props/a.
            Assert.Equal(new[] { "Cars/z", "Props/a", "Props/b" }, Main.ObjFiles.Select(Main.LastFolder));
            // Both prefixes must belong to this mod's Harmony GUID, not just exist.
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(UnitPlacementBrush), "Update")).Prefixes, p => p.owner == Main.modGUID);
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlacementUI), "SelectUnit")).Prefixes, p => p.owner == Main.modGUID);

            // The window handler appears one frame after the game state boots.
            TABSGame.Boot();
            Step();
            Assert.True(ToyWindowHandler.Instance);
        }

        [Fact]
        public void PluginStartsOnAPluginsFolderWithoutToyBox()
        {
            // Directory.Delete without recursion throws on a non-empty folder. So the ToyBox
            // folder must exist here and still be empty.
            Directory.Delete(Path.Combine(Plugins, "ToyBox"));
            StartGame();
            OpenWindow();
            Assert.True(ToyWindowHandler.Window.activeSelf && Main.ObjFiles.Count == 0);
        }

        [Fact]
        public void WindowsShowOnlyInBuildStateAndToolboxToggles()
        {
            StartGame();
            var window = ToyWindowHandler.Window;
            Assert.Equal("PopupPanelCanvas", window.transform.parent.name);
            Assert.Equal("PopupPanelCanvas", ToyWindowHandler.WindowSaves.transform.parent.name);
            Assert.False(window.activeSelf);

            OpenWindow();
            Assert.True(window.activeSelf && ToyWindowHandler.WindowSaves.activeSelf);
            // Battle hides both windows. In Build, an open menu or free look each hide the main
            // window, and it shows again once both are cleared.
            TABSGame.SetState(GameState.Battle);
            Step();
            Assert.False(window.activeSelf || ToyWindowHandler.WindowSaves.activeSelf);
            TABSGame.SetState(GameState.Build);
            TABSGame.Mode.MenuOpen = true;
            Step();
            Assert.False(window.activeSelf);
            TABSGame.Mode.MenuOpen = false;
            TABSGame.Mode.IsInFreeLook = true;
            Step();
            Assert.False(window.activeSelf);
            TABSGame.Mode.IsInFreeLook = false;
            Step();
            Assert.True(window.activeSelf);

            // The toolbox button toggles the open window shut. Loading another map also closes it
            // after two frames.
            Click(ToolboxButton);
            Step();
            Assert.False(window.activeSelf);
            OpenWindow();
            TABSGame.LoadMap("Other Map");
            Step(2);
            Assert.False(window.activeSelf);
            // The toolbox button shares a parent with the BattleUIManager's first child and sits
            // 62.5 units below it.
            var original = UnityEngine.Object.FindObjectOfType<Landfall.TABS.BattleUIManager>().transform.GetChild(0);
            Assert.True(ToolboxButton.transform.parent == original.parent && ToolboxButton.transform.position == original.position - Vector3.up * 62.5f);
        }

        [Fact]
        public void ModelButtonsFilterAndFollowTheFolder()
        {
            AddObj("Cars/truck.obj");
            AddObj("Props/crate.obj");
            Directory.CreateDirectory(Path.Combine(Plugins, "ToyBoxSaves", "Test Map"));
            File.WriteAllText(Path.Combine(Plugins, "ToyBoxSaves", "Test Map", "Crates.toyl"), "{}");
            File.WriteAllText(Path.Combine(Plugins, "ToyBoxSaves", "Test Map", "Town.toyl"), "{}");
            StartGame();
            OpenWindow();
            var list = ToyWindow.Instance.ButtonListParent;
            var saves = ToyWindowSaves.Instance.ButtonListParent;
            Assert.Equal(new[] { "Cars/truck", "Props/crate" }, Labels(list));

            // Model search ignores case, so CRATE finds Props/crate. Layout buttons are labelled
            // by file name without .toyl and are read from the current map's folder, Test Map.
            ToyWindow.Instance.SearchField.text = "CRATE";
            ToyWindowSaves.Instance.SearchField.text = "crate";
            Assert.Equal(new[] { "Props/crate" }, Labels(list));
            Assert.Equal(new[] { "Crates" }, Labels(saves));

            ToyWindow.Instance.SearchField.text = "";
            ToyWindowSaves.Instance.SearchField.text = "";
            Assert.Equal(new[] { "Crates", "Town" }, Labels(saves).OrderBy(l => l));
            var barrel = AddObj("Props/barrel.obj");
            // Folder changes are picked up over frames, so StepUntil waits for the new model's
            // button and then for its removal after deletion.
            Assert.True(StepUntil(() => Labels(list).Contains("Props/barrel")));
            File.Delete(barrel);
            Assert.True(StepUntil(() => !Labels(list).Contains("Props/barrel")));
        }

        [Fact]
        public void ModelButtonSpawnsWhereTheCameraLooks()
        {
            AddObj("Cars/truck.obj");
            StartGame();
            var root = MainCam.instance.m_cameraRootTransform;
            root.position += new Vector3(3, 0, 2);
            OpenWindow();
            Click(ModelButton("Cars/truck"));
            Step();

            var toy = ToyBuilding.Buildings.Single();
            // With the camera root level, the toy lands at the root's own position, (3, 0, 2). It
            // is built with colliders on, off the map layer and without physics, and it is
            // selected.
            Assert.True(toy.transform.position == new Vector3(3, 0, 2));
            Assert.Equal("Cars/truck.obj", toy.path.Replace('\\', '/'));
            Assert.True(toy.CollidersEnabled && !toy.IsMapLayer && !toy.PhysicsEnabled);
            Assert.Single(toy.Colliders);
            Assert.Equal(toy.transform, ToyWindowHandler.Selected);

            // Pitched 30° up, the spawn is one unit along the root's forward instead. Buildings
            // still holds a single toy, which is the new selection.
            root.rotation = Quaternion.Euler(-30, 0, 0);
            Click(ModelButton("Cars/truck"));
            Step();
            Assert.True(root.position + root.forward == ToyWindowHandler.Selected.position);
            Assert.Equal(ToyWindowHandler.Selected, ToyBuilding.Buildings.Single().transform);
        }

        [Fact]
        public void OpenWindowParksTheBrushAndSelectingAUnitClosesIt()
        {
            StartGame();
            var brush = UnityEngine.Object.FindObjectOfType<UnitPlacementBrush>();
            MainCam.instance.m_cameraRootTransform.position += Vector3.right;
            Step();
            Assert.True(brush.Cursor.transform.position == Vector3.right);

            OpenWindow();
            Step();
            // An open window parks the brush cursor at y = -1000. Selecting a unit closes the
            // window, and the cursor follows the camera root again.
            Assert.Equal(-1000f, brush.Cursor.transform.position.y);

            UnityEngine.Object.FindObjectOfType<PlacementUI>().SelectUnit("Farmer");
            Step();
            Assert.False(ToyWindowHandler.Window.activeSelf);
            Assert.True(brush.Cursor.transform.position == Vector3.right);
        }

        [Fact]
        public void DraggingTheTitleMovesTheWindowByDeltaOverScale()
        {
            StartGame();
            OpenWindow();
            var window = (RectTransform)ToyWindowHandler.Window.transform;
            window.parent.GetComponent<Canvas>().scaleFactor = 2;
            var title = window.GetComponentInChildren<DragBox>();
            var start = window.anchoredPosition;

            // Pointer down brings the window to the last sibling index. The drag delta (10, -4)
            // divided by canvas scale 2 moves it by (5, -2).
            title.OnPointerDown(new PointerEventData(null));
            title.OnDrag(new PointerEventData(null) { delta = new Vector2(10, -4) });
            Assert.Equal(window.parent.childCount - 1, window.GetSiblingIndex());
            Assert.Equal(start + new Vector2(5, -2), window.anchoredPosition);
        }

        [Fact]
        public void LibraryCallsCleanFlipAndSplit()
        {
            // Clean turns runs of tabs and spaces into one space and trims the ends. FlipRB swaps
            // red and blue for both Color and Color32.
            Assert.Equal("a b", "\ta  \t b ".Clean());
            Assert.Equal(new Color(0.3f, 0.2f, 0.1f, 0.4f), new Color(0.1f, 0.2f, 0.3f, 0.4f).FlipRB());
            Assert.Equal(1, new Color32(3, 2, 1, 4).FlipRB().r);

            // The quad f 1 2 3 4 gives two triangles, that is 6 indices, and the tab and double
            // space in the first object's name are cleaned to first part. The negative indices
            // -4..-2 pick vertices 1..3. The second object keeps Red until usemtl Blue, so it has
            // both materials.
            var path = AddObj("Parts/two.obj",
                "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvn 0 0 1\no\tfirst  part\nusemtl Red\nf 1/1/1 2/1/1 3/1/1 4/1/1\n" +
                "o second\nf -4//-1 -3//-1 -2//-1\nusemtl Blue\nf 1/1 3/1 4/1\n");
            var byObject = new OBJLoader().Load(path);
            Assert.Equal("two", byObject.name);
            Assert.Equal(new[] { "first part", "second" }, byObject.GetComponentsInChildren<MeshFilter>().Select(f => f.name));
            Assert.Equal(6, byObject.GetComponentsInChildren<MeshFilter>()[0].sharedMesh.triangles.Length);
            Assert.Equal(new[] { "Red", "Blue" }, byObject.GetComponentsInChildren<MeshRenderer>()[1].sharedMaterials.Select(m => m.name));
            var byMaterial = new OBJLoader { SplitMode = SplitMode.Material }.Load(path);
            Assert.Equal(new[] { "Red", "Blue" }, byMaterial.GetComponentsInChildren<MeshFilter>().Select(f => f.name));
            var whole = new OBJLoader { SplitMode = SplitMode.None }.Load(path).GetComponentInChildren<MeshFilter>().sharedMesh;
            // Unsplit, the submeshes follow materials. Red holds the quad's 6 indices plus the
            // second object's first triangle for 9, and Blue holds the last triangle's 3.
            Assert.Equal(new[] { 9, 3 }, new[] { whole.GetTriangles(0).Length, whole.GetTriangles(1).Length });
            Assert.Throws<FileNotFoundException>(() => new OBJLoader().Load(path + ".missing"));
        }
    }
}
