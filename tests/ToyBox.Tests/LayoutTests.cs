/*
 * Covers layouts saved as JSON .toyl files under ToyBoxSaves in a folder per map, and the
 * pathfinding bake. Log pairs the log's text with its colour, and Layout finds a saved layout's
 * button by its label. Save types a name, clicks save and steps a frame. Pose gives a toy a fixed
 * position, rotation and scale and toggles pathfinding, which the saved isMapLayer flag shows as
 * True.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pathfinding;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ToyBox.Tests
{
    public class LayoutTests : ToyBoxTest
    {
        static ToyWindowSaves Saves => ToyWindowSaves.Instance;
        static (string, Color) Log => (Saves.LogText.text, Saves.LogText.color);
        static Button Layout(string name) => Saves.ButtonListParent.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TextMeshProUGUI>().text == name);
        static string Xyz(JToken j) => string.Join(" ", new[] { "x", "y", "z" }.Select(k => System.Math.Round((double)j[k], 3)));

        static void Save(string name)
        {
            Saves.NameField.text = name;
            Click(Saves.SaveButton);
            Step();
        }

        static void Pose(Transform t)
        {
            t.position = new Vector3(1, 0, 2);
            t.rotation = Quaternion.Euler(0, 30, 0);
            t.localScale = new Vector3(2, 1, 1);
            Click(ToyWindow.Instance.AffectPathfindingToggle);
        }

        [Fact]
        public void SaveWritesEveryToyUnderTheMapFolderAndRefusesBadNames()
        {
            // The save folder is NightDesert, the name given to SpawnPair without its slash.
            // Duplicating puts a second toy with the same pose into the save.
            Pose(SpawnPair("Night/Desert").transform);
            Click(ToyWindow.Instance.DuplicateButton);
            var dir = Path.Combine(Plugins, "ToyBoxSaves", "NightDesert");
            // A blank name or one with a slash gets a yellow warning, and no map folder is
            // created.
            foreach (var bad in new[] { " ", "a/b" })
            {
                Save(bad);
                Assert.Equal(("File name invalid! Please refrain from using special characters.", Color.yellow), Log);
            }
            Assert.False(Directory.Exists(dir));

            Save("Base");
            Assert.Equal(("Save file was created successfully!", Color.green), Log);
            Assert.Equal("", Saves.NameField.text);
            Assert.Equal(new[] { "Base" }, Labels(Saves.ButtonListParent));
            var toys = JObject.Parse(File.ReadAllText(Path.Combine(dir, "Base.toyl")))["toys"];
            Assert.Equal(2, toys.Count());
            // Xyz rounds each component to 3 decimals, so small float drift in the stored values
            // still compares equal.
            Assert.All(toys, t => Assert.Equal("Toys/pair.obj|1 0 2|0 30 0|2 1 1|True True False",
                string.Join("|", t["objFilePath"], Xyz(t["position"]), Xyz(t["rotation"]), Xyz(t["scale"]), $"{t["enableColliders"]} {t["isMapLayer"]} {t["enablePhysics"]}")));
            // Rotation is stored as three Euler angles (x, y, z) rather than a four-part
            // quaternion.
            Assert.Equal(3, toys[0]["rotation"].Count());

            // Saving the same name again overwrites the file, reports in cyan and adds no second
            // button.
            Save("Base");
            Assert.Equal(("Save file was overwritten successfully!", Color.cyan), Log);
            Assert.Equal(new[] { "Base" }, Labels(Saves.ButtonListParent));
        }

        [Fact]
        public void LoadRebuildsTheSavedToysThenBakesAndReportsMissingFiles()
        {
            Pose(SpawnPair().transform);
            Save("Base");
            // Layouts are listed per map, so the other map shows none.
            TABSGame.LoadMap("Other Map");
            Step(2);
            Assert.Empty(Labels(Saves.ButtonListParent));
            TABSGame.LoadMap("Test Map");
            Step(2);
            OpenWindow();
            Click(Layout("Base"));
            // The success message arrives only after some frames, so the test steps until it
            // appears.
            Assert.True(StepUntil(() => Log == ("Successfully loaded save!", Color.green)));
            var toy = ToyBuilding.Buildings.Single().transform;
            Assert.Equal("Toys/pair.obj", toy.GetComponent<ToyBuilding>().path);
            Assert.True(toy.position == new Vector3(1, 0, 2) && toy.rotation == Quaternion.Euler(0, 30, 0) && toy.localScale == new Vector3(2, 1, 1));
            Assert.True(toy.GetComponent<ToyBuilding>().IsMapLayer && toy.GetComponent<ToyBuilding>().CollidersEnabled && !toy.GetComponent<ToyBuilding>().PhysicsEnabled);
            Assert.True(AstarPath.active);

            // Baking begins after loading, and the button is disabled until it ends.
            Assert.True(StepUntil(() => ToyWindow.Instance.BakePathfindingButton.interactable));
            File.Delete(Path.Combine(Plugins, "ToyBox", "Toys", "pair.obj"));
            // A missing model, a missing layout file and a file without toys each give the red
            // error.
            Click(Layout("Base"));
            Step();
            Assert.Equal(("Error when loading!", Color.red), Log);
            Assert.Empty(ToyBuilding.Buildings);
            Saves.ClearLog();
            File.Delete(Path.Combine(Plugins, "ToyBoxSaves", "Test Map", "Base.toyl"));
            Click(Layout("Base"));
            Assert.Equal(("Error when loading!", Color.red), Log);
            Saves.ClearLog();
            File.WriteAllText(Path.Combine(Plugins, "ToyBoxSaves", "Test Map", "Base.toyl"), "{}");
            Click(Layout("Base"));
            Assert.Equal(("Error when loading!", Color.red), Log);
        }

        static string[] Nodes() => Object.FindObjectsOfType<SphereCollider>()
            .Select(c => c.transform.position + (c.GetComponent<Renderer>().material.color == Color.green ? " green" : " red")).ToArray();

        [Fact]
        public void BakeUpdatesTheGraphOverMapLayerToysAndNodesShowIt()
        {
            var toy = SpawnPair();
            var w = ToyWindow.Instance;
            Click(w.AffectPathfindingToggle);
            Click(w.BakePathfindingButton);
            var graph = (RecastGraph)AstarPath.active.graphs.Single();
            // 512 sets only bit 9 of the graph mask. The graph is bounded as a 100 by 100 slab, 2
            // high, centred at y = 1.
            Assert.Equal(512, graph.mask);
            Assert.Equal("(0.00, 1.00, 0.00) (100.00, 2.00, 100.00)", graph.forcedBoundsCenter + " " + graph.forcedBoundsSize);
            // The button is still disabled after 80 frames and enabled again by 90.
            Step(80);
            Assert.False(w.BakePathfindingButton.interactable);
            Step(10);
            Assert.True(w.BakePathfindingButton.interactable);

            Click(w.NodesVisibilityButton);
            Assert.Equal(new[] { "(0.00, 0.00, 0.00) green", "(2.00, 0.00, 2.00) green", "(0.10, 2.00, 0.00) red" }, Nodes());
            // Moving the toy by (10, 0, 10) shifts both of its nodes by that much after a rebake,
            // while the origin node stays.
            toy.transform.position = new Vector3(10, 0, 10);
            Click(w.BakePathfindingButton);
            Step(90);
            Assert.Equal(new[] { "(0.00, 0.00, 0.00) green", "(12.00, 0.00, 12.00) green", "(10.10, 2.00, 10.00) red" }, Nodes());
            // With pathfinding turned off for the toy, a rebake leaves only the origin node.
            Click(w.AffectPathfindingToggle);
            Click(w.BakePathfindingButton);
            Step(90);
            Assert.Equal(new[] { "(0.00, 0.00, 0.00) green" }, Nodes());

            Click(w.NodesVisibilityButton);
            Step();
            Assert.Empty(Nodes());
        }
    }
}
