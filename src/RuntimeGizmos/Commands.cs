/*
 * Undo commands for the transform gizmo. SelectCommand swaps the gizmo's target list between two
 * saved lists. TransformCommand snapshots each target's world position, world rotation and local
 * scale when it is built and again at End, and reapplies either set.
 */
using System.Collections.Generic;
using CommandUndoRedo;
using UnityEngine;

namespace RuntimeGizmos
{
    class SelectCommand : ICommand
    {
        readonly TransformGizmo gizmo;
        readonly List<Transform> before, after;

        public SelectCommand(TransformGizmo gizmo, List<Transform> before, List<Transform> after)
        {
            this.gizmo = gizmo;
            this.before = before;
            this.after = after;
        }

        public void Execute() => gizmo.SetTargets(after);

        public void UnExecute() => gizmo.SetTargets(before);
    }

    class TransformCommand : ICommand
    {
        /// <summary>
        /// A struct with default field-by-field equality, which EndDrag's SequenceEqual uses to
        /// tell whether a drag changed anything.
        /// </summary>
        public struct Pose
        {
            public Transform t;
            public Vector3 position, scale;
            public Quaternion rotation;
        }

        public readonly List<Pose> before = new List<Pose>(), after = new List<Pose>();

        public TransformCommand(List<Transform> targets)
        {
            foreach (var t in targets) before.Add(Save(t));
        }

        public void End()
        {
            // after keeps before's order and transforms, so index i in both lists is the same
            // object.
            foreach (var p in before) after.Add(Save(p.t));
        }

        static Pose Save(Transform t) => new Pose { t = t, position = t.position, rotation = t.rotation, scale = t.localScale };

        static void Apply(List<Pose> poses)
        {
            foreach (var p in poses)
            {
                // Destroyed transforms test false and are skipped.
                if (!p.t) continue;
                p.t.position = p.position;
                p.t.rotation = p.rotation;
                p.t.localScale = p.scale;
            }
        }

        public void Execute() => Apply(after);

        public void UnExecute() => Apply(before);
    }
}
