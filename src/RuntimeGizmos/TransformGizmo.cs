using System.Collections.Generic;
using CommandUndoRedo;
using UnityEngine;

namespace RuntimeGizmos
{
    public class TransformGizmo : MonoBehaviour
    {
        public TransformSpace space = TransformSpace.Global;
        public TransformType transformType = TransformType.Move;
        public TransformPivot pivot = TransformPivot.Pivot;
        public CenterType centerType = CenterType.All;
        public ScaleType scaleType = ScaleType.FromPoint;

        public KeyCode SetMoveType = KeyCode.W;
        public KeyCode SetRotateType = KeyCode.E;
        public KeyCode SetScaleType = KeyCode.R;
        public KeyCode SetAllTransformType = KeyCode.Y;
        public KeyCode SetSpaceToggle = KeyCode.X;
        public KeyCode SetPivotModeToggle = KeyCode.Z;
        public KeyCode SetCenterTypeToggle = KeyCode.C;
        public KeyCode SetScaleTypeToggle = KeyCode.S;
        public KeyCode translationSnapping = KeyCode.LeftControl;
        public KeyCode AddSelection = KeyCode.LeftShift;
        public KeyCode RemoveSelection = KeyCode.LeftAlt;
        public KeyCode ActionKey = KeyCode.LeftShift;
        public KeyCode UndoAction = KeyCode.Z;
        public KeyCode RedoAction = KeyCode.Y;

        public float handleLength = 0.25f;
        public float handleWidth = 0.003f;
        public float planeSize = 0.035f;
        public float triangleSize = 0.03f;
        public float boxSize = 0.03f;

        readonly List<Transform> targets = new List<Transform>();

        public Transform mainTargetRoot => targets.Count > 0 ? targets[targets.Count - 1] : null;

        public void AddTarget(Transform target, bool addCommand = true)
        {
            if (!target || targets.Contains(target)) return;
            var before = new List<Transform>(targets);
            targets.Add(target);
            Record(before, addCommand);
        }

        public void RemoveTarget(Transform target, bool addCommand = true)
        {
            var before = new List<Transform>(targets);
            if (targets.Remove(target)) Record(before, addCommand);
        }

        public void ClearTargets(bool addCommand = true)
        {
            if (targets.Count == 0) return;
            var before = new List<Transform>(targets);
            targets.Clear();
            Record(before, addCommand);
        }

        public void SetTargets(List<Transform> list)
        {
            targets.Clear();
            targets.AddRange(list);
        }

        void Record(List<Transform> before, bool addCommand)
        {
            if (addCommand) UndoRedoManager.Insert(new SelectCommand(this, before, new List<Transform>(targets)));
        }
    }
}
