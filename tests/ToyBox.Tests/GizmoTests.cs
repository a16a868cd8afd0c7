/*
 * Drives the transform gizmo through mouse input. The constructor spawns and selects one box toy,
 * then aims the gizmo's camera at it from 12 units away. Mouse puts the pointer on a world point's
 * screen position, presses or releases the left button and steps a frame; Drag chains press, move
 * and release. Grab points are fractions of Len, which scales handleLength by the camera's
 * distance from the toy, and each test checks the pose the drag leaves.
 */
using RuntimeGizmos;
using UnityEngine;
using Xunit;

namespace ToyBox.Tests
{
    public class GizmoTests : ToyBoxTest
    {
        readonly Transform toy;
        readonly Camera cam;
        readonly Vector3 p;

        public GizmoTests()
        {
            AddObj("Props/box.obj");
            StartGame();
            OpenWindow();
            Click(ModelButton("Props/box"));
            Step();
            toy = ToyWindowHandler.Selected;
            p = toy.position;
            cam = ToyWindowHandler.TGizmo.GetComponent<Camera>();
            cam.transform.rotation = Quaternion.Euler(30, -25, 0);
            cam.transform.position = p - cam.transform.forward * 12;
        }

        float Len => ToyWindowHandler.TGizmo.handleLength * (cam.transform.position - p).magnitude;

        void Mouse(Vector3 world, bool down)
        {
            Input.mousePosition = cam.WorldToScreenPoint(world);
            if (down) Input.Press(KeyCode.Mouse0);
            else Input.Release(KeyCode.Mouse0);
            Step();
        }

        void Drag(Vector3 from, Vector3 to)
        {
            Mouse(from, true);
            Mouse(to, true);
            Mouse(to, false);
        }

        static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.01f, $"{expected} != {actual}");

        [Fact]
        public void ClickSelectsToyAndEmptyGroundClears()
        {
            // A ground point 3 units off in X and Z misses the box, so that click clears the
            // selection. A point half a unit right of and above p hits the box and reselects it.
            Mouse(p + new Vector3(3, 0, 3), true);
            Mouse(p + new Vector3(3, 0, 3), false);
            Assert.False(ToyWindowHandler.Selected);
            Mouse(p + new Vector3(0.5f, 0.5f, 0), true);
            Mouse(p + new Vector3(0.5f, 0.5f, 0), false);
            Assert.Same(toy, ToyWindowHandler.Selected);
        }

        [Fact]
        public void MoveHandleMovesAlongItsAxisInGlobalAndLocalSpace()
        {
            // Grabbing the X handle halfway along and dragging 2 units further moves the toy by
            // the same 2 units.
            Drag(p + Vector3.right * Len * 0.5f, p + Vector3.right * (Len * 0.5f + 2));
            Near(p + new Vector3(2, 0, 0), toy.position);

            toy.position = p;
            // Turned 90° about Y, the toy's right axis is world -Z. So a Local-space drag of 2
            // along it lands at p + (0, 0, -2).
            toy.rotation = Quaternion.Euler(0, 90, 0);
            ToyWindow.Instance.SpaceDropdown.value = (int)TransformSpace.Local;
            Drag(p + toy.right * Len * 0.5f, p + toy.right * (Len * 0.5f + 2));
            Near(p + new Vector3(0, 0, -2), toy.position);
        }

        [Fact]
        public void RotateHandleTurnsAboutItsAxis()
        {
            ToyWindow.Instance.TypeDropdown.value = (int)TransformType.Rotate;
            // The grab point sweeps from between +X and +Z to between +X and -Z on a circle of
            // radius Len. That quarter turn should give a 90° yaw and leave the position at p.
            Drag(p + new Vector3(1, 0, 1).normalized * Len, p + new Vector3(1, 0, -1).normalized * Len);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 90, 0), toy.rotation) < 0.5f);
            Near(p, toy.position);
        }

        [Fact]
        public void GlobalScaleHandleScalesTheTurnedToysNearestAxis()
        {
            ToyWindow.Instance.TypeDropdown.value = (int)TransformType.Scale;
            // Rolled 90° about Z, the toy's local X lies along world up. So dragging the global Y
            // handle from half to its full length should change only scale x, to 1.5.
            toy.rotation = Quaternion.Euler(0, 0, 90);
            Drag(p + Vector3.up * Len * 0.5f, p + Vector3.up * Len);
            Near(new Vector3(1.5f, 1, 1), toy.localScale);
        }

        [Fact]
        public void UndoAndRedoButtonsReverseAndRepeatADrag()
        {
            Drag(p + Vector3.forward * Len * 0.5f, p + Vector3.forward * (Len * 0.5f + 3));
            Click(ToyWindow.Instance.UndoButton);
            Near(p, toy.position);
            Click(ToyWindow.Instance.RedoButton);
            Near(p + new Vector3(0, 0, 3), toy.position);
        }

        [Fact]
        public void UndoAfterSpawnClearsSelection()
        {
            // With no drag yet, undo reverses the constructor's spawn and leaves nothing selected.
            Click(ToyWindow.Instance.UndoButton);
            Assert.False(ToyWindowHandler.Selected);
        }
    }
}
