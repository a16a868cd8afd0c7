/*
 * Spawns the two-part pair toy and drives it through the ToyWindow UI, checking what the toy's
 * flags, colliders and Rigidbody become. The first test works through the three toggles, which
 * each force the others: colliders off, pathfinding on and physics on. It also shows that a battle
 * lets physics move the toy, and that returning to placement puts it back at its saved pose. The
 * second test edits the nine transform fields, duplicates and destroys a toy, and checks that the
 * gizmo dropdown choices survive a map load.
 */
using System.Linq;
using Landfall.TABS.GameState;
using RuntimeGizmos;
using TMPro;
using UnityEngine;
using Xunit;

namespace ToyBox.Tests
{
    public class ToyTests : ToyBoxTest
    {
        [Fact]
        public void TogglesKeepTheToyRulesAndBattleReturnsPhysicsToysToTheirPose()
        {
            var toy = SpawnPair();
            var w = ToyWindow.Instance;
            // There is one collider per OBJ object, named after it and in file order.
            Assert.Equal(new[] { "floor", "post" }, toy.Colliders.Select(c => c.name));
            Assert.Equal(2, toy.GetComponentsInChildren<MeshCollider>().Length);

            // Turning colliders off also clears map layer and physics, and it leaves every
            // collider as a convex trigger.
            Click(w.CollidersToggle);
            Step();
            Assert.True(!toy.CollidersEnabled && !toy.IsMapLayer && !toy.PhysicsEnabled);
            Assert.All(toy.Colliders, c => Assert.True(c.convex && c.isTrigger));

            // Turning pathfinding on switches colliders back on, and the collider toggle follows.
            // It puts every collider on layer 9, non-convex and not a trigger.
            Click(w.AffectPathfindingToggle);
            Step();
            Assert.True(toy.IsMapLayer && toy.CollidersEnabled && w.CollidersToggle.isOn);
            Assert.All(toy.Colliders, c => Assert.True(c.gameObject.layer == 9 && !c.convex && !c.isTrigger));

            // Turning physics on clears map layer and turns the pathfinding toggle off. It adds a
            // kinematic, interpolated Rigidbody, with convex colliders on layer 0.
            Click(w.EnablePhysics);
            Step();
            var rig = toy.GetComponent<Rigidbody>();
            Assert.True(toy.PhysicsEnabled && toy.CollidersEnabled && !toy.IsMapLayer && !w.AffectPathfindingToggle.isOn);
            Assert.True(rig.isKinematic && rig.interpolation == RigidbodyInterpolation.Interpolate);
            Assert.All(toy.Colliders, c => Assert.True(c.gameObject.layer == 0 && c.convex));

            // The pose is saved before the battle starts. In Battle the body is not kinematic; the
            // test moves it by (1,3,0) and tilts it 40 degrees. Entering Placement restores the
            // saved position and an identity rotation, and it makes the colliders non-convex
            // again.
            var pose = toy.transform.position;
            TABSGame.SetState(GameState.Battle);
            Assert.False(rig.isKinematic);
            toy.transform.position += new Vector3(1, 3, 0);
            toy.transform.rotation = Quaternion.Euler(0, 0, 40);
            TABSGame.SetState(GameState.Placement);
            Assert.True(rig.isKinematic && toy.transform.position == pose && toy.transform.rotation == Quaternion.identity);
            Assert.All(toy.Colliders, c => Assert.False(c.convex));

            // Back in Build, turning pathfinding on switches physics off and removes the
            // Rigidbody. Assert.False passes because a destroyed Unity object compares as false.
            TABSGame.SetState(GameState.Build);
            Step();
            Click(w.AffectPathfindingToggle);
            Step();
            Assert.True(toy.IsMapLayer && !toy.PhysicsEnabled && !w.EnablePhysics.isOn);
            Assert.False(toy.GetComponent<Rigidbody>());
        }

        [Fact]
        public void FieldsButtonsAndDropdownsEditTheSelectedToy()
        {
            var toy = SpawnPair();
            var w = ToyWindow.Instance;
            // The nine fields other than search, in child order, are position, rotation and scale,
            // as the expected 1,2,3 / 0,0,0 / 1,1,1 shows.
            var fields = w.GetComponentsInChildren<TMP_InputField>().Where(f => f != w.SearchField).ToArray();
            toy.transform.position = new Vector3(1, 2, 3);
            Step();
            Assert.Equal(new[] { "1", "2", "3", "0", "0", "0", "1", "1", "1" }, fields.Select(f => f.text));

            // While the field is selected, the frame's refresh leaves the typed "1,5" alone; on
            // deselect it becomes y = 1.5. Typing "wide" into scale X sets it to 0.
            w.PosYField.OnSelect(null);
            w.PosYField.text = "1,5";
            Step();
            Assert.Equal("1,5", w.PosYField.text);
            w.PosYField.OnDeselect(null);
            w.ScaleXField.OnSelect(null);
            w.ScaleXField.text = "wide";
            w.ScaleXField.OnDeselect(null);
            Assert.Equal(new Vector3(1, 1.5f, 3), toy.transform.position);
            Assert.Equal(new Vector3(0, 1, 1), toy.transform.localScale);

            // The duplicate takes the selection and copies the source's path, flags and position.
            Click(w.AffectPathfindingToggle);
            Click(w.DuplicateButton);
            Step();
            var copy = ToyBuilding.Buildings.Single(b => b != toy);
            Assert.Equal(copy.transform, ToyWindowHandler.Selected);
            Assert.Equal(toy.path, copy.path);
            Assert.True(copy.IsMapLayer && copy.CollidersEnabled && !copy.PhysicsEnabled);
            Assert.True(copy.transform.position == toy.transform.position);

            // After destroy, nothing is selected and every field reads 0.
            Click(w.DestroyButton);
            Step(2);
            Assert.False(copy);
            Assert.False(ToyWindowHandler.Selected);
            Assert.All(fields, f => Assert.Equal("0", f.text));

            // Dropdown value 1 stands for Rotate, Local and Center. After the map load, the gizmo
            // is fetched again and keeps those choices.
            w.TypeDropdown.value = 1;
            w.SpaceDropdown.value = 1;
            w.PointDropdown.value = 1;
            var gizmo = ToyWindowHandler.TGizmo;
            Assert.True(gizmo.transformType == TransformType.Rotate && gizmo.space == TransformSpace.Local && gizmo.pivot == TransformPivot.Center);
            TABSGame.LoadMap("Other Map");
            Step();
            gizmo = ToyWindowHandler.TGizmo;
            Assert.True(gizmo.transformType == TransformType.Rotate && gizmo.space == TransformSpace.Local && gizmo.pivot == TransformPivot.Center);
        }
    }
}
