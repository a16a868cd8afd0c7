/*
 * A camera-side editor for selecting ToyBuilding roots and moving, rotating or scaling them with
 * drawn handles. Each frame, Update drops destroyed targets and applies key toggles or undo/redo.
 * It then either continues or ends a running drag, or, on a fresh click, tries to grab a handle
 * and otherwise changes the selection. Handles builds the same geometry for hit testing in
 * BeginDrag and for drawing in OnPostRender. Selection changes and finished drags go to
 * UndoRedoManager as SelectCommand and TransformCommand.
 */
using System.Collections.Generic;
using System.Linq;
using CommandUndoRedo;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RuntimeGizmos
{
    public class TransformGizmo : MonoBehaviour
    {
        public TransformSpace space = TransformSpace.Global;
        public TransformType transformType = TransformType.Move;
        public TransformPivot pivot = TransformPivot.Pivot;
        public CenterType centerType = CenterType.All;
        public ScaleType scaleType = ScaleType.FromPoint;

        /// <summary>
        /// A binding set to KeyCode.None never fires.
        /// </summary>
        public KeyCode SetMoveType = KeyCode.W;
        public KeyCode SetRotateType = KeyCode.E;
        public KeyCode SetScaleType = KeyCode.R;
        public KeyCode SetAllTransformType = KeyCode.Y;
        public KeyCode SetSpaceToggle = KeyCode.X;
        public KeyCode SetPivotModeToggle = KeyCode.Z;
        public KeyCode SetCenterTypeToggle = KeyCode.C;
        public KeyCode SetScaleTypeToggle = KeyCode.S;
        public KeyCode translationSnapping = KeyCode.LeftControl;
        /// <summary>
        /// By default AddSelection and ActionKey are the same key, so shift-click adds to the
        /// selection while shift-Z undoes.
        /// </summary>
        public KeyCode AddSelection = KeyCode.LeftShift;
        public KeyCode RemoveSelection = KeyCode.LeftAlt;
        public KeyCode ActionKey = KeyCode.LeftShift;
        public KeyCode UndoAction = KeyCode.Z;
        public KeyCode RedoAction = KeyCode.Y;

        /// <summary>
        /// These sizes are fractions of the distance from the camera (through WorldSize), so
        /// handles keep a similar size on screen.
        /// </summary>
        public float handleLength = 0.25f;
        public float handleWidth = 0.003f;
        public float planeSize = 0.035f;
        public float triangleSize = 0.03f;
        public float boxSize = 0.03f;

        /// <summary>
        /// Selection in the order added; the last entry is the main target, which sets the pivot
        /// and the local axes.
        /// </summary>
        readonly List<Transform> targets = new List<Transform>();
        Camera cam;
        Material lineMaterial, outlineMaterial;
        /// <summary>
        /// A copy of the grabbed handle; it is read while command is non-null, including for the
        /// highlight colour.
        /// </summary>
        Handle drag;
        TransformCommand command;
        /// <summary>
        /// dragPivot and dragDir are fixed at drag start, startPoint is where the drag began on the
        /// axis or plane, and lastPoint is the previous frame's point, used for rotation.
        /// </summary>
        Vector3 dragPivot, dragDir, startPoint, lastPoint;
        /// <summary>
        /// dragLength is the handle length in world units at drag start and serves as the scale
        /// divisor; angle is the rotation in degrees summed so far.
        /// </summary>
        float dragLength, angle;

        /// <summary>
        /// A polyline of world points; a positive radius adds a camera-facing square at the last
        /// point and widens its hit area.
        /// </summary>
        struct Handle
        {
            public Axis axis;
            public TransformType type;
            public Vector3[] points;
            public float radius;
        }

        public Transform mainTargetRoot => targets.Count > 0 ? targets[targets.Count - 1] : null;

        void Awake()
        {
            cam = GetComponent<Camera>();
        }

        void Update()
        {
            targets.RemoveAll(t => !t);
            HandleKeys();
            // A non-null command means a drag is running: it follows the mouse until release ends
            // it. A fresh click that is not over UI tries the handles first and falls back to
            // Select.
            if (command != null)
            {
                if (Input.GetMouseButton(0)) Drag();
                else EndDrag();
            }
            else if (Input.GetMouseButtonDown(0) && !EventSystem.current.IsPointerOverGameObject() && !BeginDrag())
            {
                Select();
            }
        }

        static bool Down(KeyCode key) => key != KeyCode.None && Input.GetKeyDown(key);

        static bool Held(KeyCode key) => key != KeyCode.None && Input.GetKey(key);

        void HandleKeys()
        {
            // Returning here stops Z and Y from also toggling pivot or type while ActionKey is
            // held.
            if (Held(ActionKey))
            {
                if (Down(UndoAction)) UndoRedoManager.Undo();
                else if (Down(RedoAction)) UndoRedoManager.Redo();
                return;
            }
            if (Down(SetMoveType)) transformType = TransformType.Move;
            if (Down(SetRotateType)) transformType = TransformType.Rotate;
            if (Down(SetScaleType)) transformType = TransformType.Scale;
            if (Down(SetAllTransformType)) transformType = TransformType.All;
            if (Down(SetSpaceToggle)) space = space == TransformSpace.Global ? TransformSpace.Local : TransformSpace.Global;
            if (Down(SetPivotModeToggle)) pivot = pivot == TransformPivot.Pivot ? TransformPivot.Center : TransformPivot.Pivot;
            if (Down(SetCenterTypeToggle)) centerType = centerType == CenterType.All ? CenterType.Solo : CenterType.All;
            if (Down(SetScaleTypeToggle)) scaleType = scaleType == ScaleType.FromPoint ? ScaleType.FromPointOffset : ScaleType.FromPoint;
        }

        void Select()
        {
            // Only the root of the hit object counts, and only if it has a ToyBuilding; a miss or
            // any other object gives null.
            var hit = Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition), out var info) ? info.transform.root : null;
            if (hit && !hit.GetComponent<ToyBox.ToyBuilding>()) hit = null;
            // With no hit, adding or removing does nothing, while a plain click clears the
            // selection.
            if (Held(AddSelection)) AddTarget(hit);
            else if (Held(RemoveSelection)) RemoveTarget(hit);
            else
            {
                var before = new List<Transform>(targets);
                targets.Clear();
                if (hit) targets.Add(hit);
                // Record adds no history when the selection is unchanged, as when clicking the one
                // object already selected.
                Record(before, true);
            }
        }

        public void AddTarget(Transform target, bool addCommand = true)
        {
            if (!target || targets.Contains(target)) return;
            var before = new List<Transform>(targets);
            targets.Add(target);
            Record(before, addCommand);
        }

        void RemoveTarget(Transform target)
        {
            var before = new List<Transform>(targets);
            if (targets.Remove(target)) Record(before, true);
        }

        public void ClearTargets(bool addCommand = true)
        {
            if (targets.Count == 0) return;
            var before = new List<Transform>(targets);
            targets.Clear();
            Record(before, addCommand);
        }

        /// <summary>
        /// Called by SelectCommand; it records nothing itself, so undo and redo add no history, and
        /// it keeps only live transforms.
        /// </summary>
        internal void SetTargets(List<Transform> list)
        {
            targets.Clear();
            targets.AddRange(list.FindAll(t => t));
        }

        void Record(List<Transform> before, bool addCommand)
        {
            if (addCommand && !before.SequenceEqual(targets)) UndoRedoManager.Insert(new SelectCommand(this, before, new List<Transform>(targets)));
        }

        /// <summary>
        /// Needs at least one target, which holds for each caller. Pivot mode uses the main target;
        /// Center with Solo averages positions, so (0,0,0) and (2,0,4) give (1,0,2).
        /// </summary>
        Vector3 PivotPoint()
        {
            if (pivot == TransformPivot.Pivot) return mainTargetRoot.position;
            var sum = Vector3.zero;
            if (centerType == CenterType.Solo)
            {
                foreach (var t in targets) sum += t.position;
                return sum * (1f / targets.Count);
            }
            // Center with All takes the centre of the renderer bounds of every target and its
            // children; when there are no renderers, the main target's position is used.
            var bounds = new Bounds(mainTargetRoot.position, Vector3.zero);
            var first = true;
            foreach (var t in targets)
            {
                foreach (var r in t.GetComponentsInChildren<Renderer>())
                {
                    if (first) bounds = r.bounds;
                    else bounds.Encapsulate(r.bounds);
                    first = false;
                }
            }
            return bounds.center;
        }

        Vector3 AxisDirection(Axis axis)
        {
            var t = mainTargetRoot;
            var local = space == TransformSpace.Local;
            if (axis == Axis.X) return local ? t.right : Vector3.right;
            if (axis == Axis.Y) return local ? t.up : Vector3.up;
            return local ? t.forward : Vector3.forward;
        }

        /// <summary>
        /// The distance from the camera to the point; at 8 units, handleLength 0.25 gives a 2-unit
        /// handle.
        /// </summary>
        float WorldSize(Vector3 point) => (point - transform.position).magnitude;

        List<Handle> Handles()
        {
            var list = new List<Handle>();
            if (!mainTargetRoot) return list;
            var p = PivotPoint();
            var s = WorldSize(p);
            float len = handleLength * s, tri = triangleSize * s, box = boxSize * s;
            bool all = transformType == TransformType.All, move = all || transformType == TransformType.Move;
            bool rotate = all || transformType == TransformType.Rotate, scale = transformType == TransformType.Scale;
            // The centre handle moves on the camera-facing plane in Move and All modes, and scales
            // uniformly in Scale mode.
            if (move || scale) list.Add(new Handle { axis = Axis.Any, type = move ? TransformType.Move : TransformType.Scale, points = new[] { p }, radius = move ? planeSize * s : box });
            for (var axis = Axis.X; axis <= Axis.Z; axis++)
            {
                var d = AxisDirection(axis);
                // The arrow's shaft runs out to len, and its head runs on to len + tri.
                if (move) list.Add(new Handle { axis = axis, type = TransformType.Move, points = new[] { p, p + d * len, p + d * (len + tri) } });
                if (scale) list.Add(new Handle { axis = axis, type = TransformType.Scale, points = new[] { p, p + d * len }, radius = box });
                if (all) list.Add(new Handle { axis = axis, type = TransformType.Scale, points = new[] { p + d * (len + tri + box) }, radius = box });
                if (rotate)
                {
                    // u is the next axis in X, Y, Z order and v is d × u, so the circle lies in
                    // the plane perpendicular to d.
                    Vector3 u = AxisDirection(axis == Axis.Z ? Axis.X : axis + 1), v = Vector3.Cross(d, u);
                    var circle = new Vector3[33];
                    // 33 points at π/16 steps give 32 segments; the last point repeats the first
                    // and closes the ring.
                    for (int i = 0; i <= 32; i++)
                    {
                        var a = i * Mathf.PI / 16f;
                        circle[i] = p + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * len;
                    }
                    list.Add(new Handle { axis = axis, type = TransformType.Rotate, points = circle });
                }
            }
            return list;
        }

        Vector3 ToScreen(Vector3 point)
        {
            var v = cam.WorldToScreenPoint(point);
            return new Vector3(v.x, v.y, 0f);
        }

        static float SegmentDistance(Vector3 m, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            var lengthSq = Vector3.Dot(ab, ab);
            // Distance to the closest point clamped to the segment: a=(0,0), b=(10,0) and m=(5,3)
            // give 3; m=(15,0) clamps to b and gives 5; a zero-length segment measures to a.
            var t = lengthSq > 0f ? Mathf.Clamp01(Vector3.Dot(m - a, ab) / lengthSq) : 0f;
            return (a + ab * t - m).magnitude;
        }

        bool BeginDrag()
        {
            var mouse = new Vector3(Input.mousePosition.x, Input.mousePosition.y, 0f);
            // A handle must come within 10 pixels, and strict less-than keeps the earlier handle
            // on ties.
            var best = 10f;
            var found = false;
            foreach (var h in Handles())
            {
                var a = ToScreen(h.points[0]);
                var d = (mouse - a).magnitude;
                for (int i = 1; i < h.points.Length; i++)
                {
                    var b = ToScreen(h.points[i]);
                    d = Mathf.Min(d, SegmentDistance(mouse, a, b));
                    a = b;
                }
                // Subtracting the radius in pixels makes a click inside a handle's square count as
                // a hit.
                d -= (ToScreen(h.points[0] + cam.transform.right * h.radius) - ToScreen(h.points[0])).magnitude;
                if (d < best)
                {
                    best = d;
                    drag = h;
                    found = true;
                }
            }
            if (!found) return false;
            dragPivot = PivotPoint();
            dragLength = handleLength * WorldSize(dragPivot);
            // Handles with no axis drag on the plane facing the camera.
            dragDir = drag.axis == Axis.Any ? cam.transform.forward : AxisDirection(drag.axis);
            // If the ray cannot meet the axis or plane, the click falls through to Select.
            if (!DragPoint(out startPoint)) return false;
            lastPoint = startPoint;
            angle = 0f;
            // Creating the command snapshots the starting poses and marks the drag as active for
            // Update.
            command = new TransformCommand(targets);
            return true;
        }

        // Where the mouse ray meets the dragged axis line, or the plane through the pivot facing dragDir.
        bool DragPoint(out Vector3 point)
        {
            // An axis drag takes the point on the axis line closest to the ray: with unit vectors,
            // b is the cosine between them, and 1 − b² falls to 0 as they become parallel. Rotate
            // and centre handles intersect the plane instead, which fails when the ray runs along
            // it.
            var ray = cam.ScreenPointToRay(Input.mousePosition);
            var w = dragPivot - ray.origin;
            var b = Vector3.Dot(dragDir, ray.direction);
            point = dragPivot;
            if (drag.axis != Axis.Any && drag.type != TransformType.Rotate)
            {
                var denom = 1f - b * b;
                if (denom < 1e-6f) return false;
                point = dragPivot + dragDir * ((b * Vector3.Dot(ray.direction, w) - Vector3.Dot(dragDir, w)) / denom);
                return true;
            }
            if (Mathf.Abs(b) < 1e-6f) return false;
            point = ray.origin + ray.direction * (Vector3.Dot(w, dragDir) / b);
            return true;
        }

        void Drag()
        {
            if (!DragPoint(out var point)) return;
            // delta is measured from startPoint and applied to the saved poses, so each frame sets
            // absolute values rather than adding to the last frame's.
            var delta = point - startPoint;
            var any = drag.axis == Axis.Any;
            if (drag.type == TransformType.Move && Held(translationSnapping))
            {
                // Snapping rounds to whole units: per component for the centre handle, or the
                // distance along the axis, so 2.6 becomes 3.
                delta = any ? new Vector3(Mathf.Round(delta.x), Mathf.Round(delta.y), Mathf.Round(delta.z)) : dragDir * Mathf.Round(Vector3.Dot(delta, dragDir));
            }
            if (drag.type == TransformType.Rotate)
            {
                Vector3 a = lastPoint - dragPivot, b = point - dragPivot;
                // The signed angle about dragDir is added each frame; going from (1,0,0) to
                // (0,1,0) about Z adds 90. Summing these steps lets a rotation pass 180 degrees.
                angle += Mathf.Atan2(Vector3.Dot(Vector3.Cross(a, b), dragDir), Vector3.Dot(a, b)) * Mathf.Rad2Deg;
                lastPoint = point;
            }
            // Dragging 1 unit along the axis with dragLength 2 gives f = 1.5; the centre handle
            // measures along the camera's up-right diagonal.
            var f = 1f + Vector3.Dot(delta, any ? (cam.transform.right + cam.transform.up).normalized : dragDir) / dragLength;
            var rotation = Quaternion.AngleAxis(angle, dragDir);
            for (int i = 0; i < command.before.Count; i++)
            {
                var pose = command.before[i];
                var t = pose.t;
                if (!t) continue;
                if (drag.type == TransformType.Move) t.position = pose.position + delta;
                else if (drag.type == TransformType.Rotate)
                {
                    t.rotation = rotation * pose.rotation;
                    t.position = dragPivot + rotation * (pose.position - dragPivot);
                }
                else
                {
                    var s = pose.scale;
                    // The toy's local axis nearest to the dragged direction.
                    float x = Mathf.Abs(Vector3.Dot(t.right, dragDir)), y = Mathf.Abs(Vector3.Dot(t.up, dragDir)), z = Mathf.Abs(Vector3.Dot(t.forward, dragDir));
                    // Exactly one local axis is scaled, with ties going to X and then Y; a toy
                    // turned 90 degrees about Y and dragged along world X scales its Z.
                    t.localScale = any ? s * f : new Vector3(x >= y && x >= z ? s.x * f : s.x, y > x && y >= z ? s.y * f : s.y, z > x && z > y ? s.z * f : s.z);
                    if (scaleType == ScaleType.FromPointOffset)
                    {
                        var offset = pose.position - dragPivot;
                        // With FromPointOffset, positions spread as well: the centre handle scales
                        // the whole offset, and an axis handle scales only the part along the
                        // axis, so 2 units with f 1.5 moves the toy 1 unit outward.
                        t.position = any ? dragPivot + offset * f : pose.position + dragDir * (Vector3.Dot(offset, dragDir) * (f - 1f));
                    }
                }
            }
        }

        void EndDrag()
        {
            command.End();
            // A click on a handle with no movement leaves the poses equal and adds no history.
            if (!command.before.SequenceEqual(command.after)) UndoRedoManager.Insert(command);
            command = null;
        }

        // The gizmo sits on the camera: Unity calls this after the camera renders.
        void OnPostRender()
        {
            if (!mainTargetRoot) return;
            if (!lineMaterial)
            {
                lineMaterial = new Material(ToyBox.Main.LinesShader);
                outlineMaterial = new Material(ToyBox.Main.OutlineShader);
            }
            // The targets' meshes are drawn again with the outline material, and the handles are
            // then drawn as camera-facing GL quads.
            outlineMaterial.SetPass(0);
            foreach (var t in targets)
            {
                foreach (var filter in t.GetComponentsInChildren<MeshFilter>())
                {
                    Graphics.DrawMeshNow(filter.sharedMesh, filter.transform.localToWorldMatrix);
                }
            }
            lineMaterial.SetPass(0);
            var camera = cam.transform;
            GL.Begin(GL.QUADS);
            foreach (var h in Handles())
            {
                var s = WorldSize(h.points[0]) * 0.5f;
                // The grabbed handle is drawn yellow; axis handles are red, green and blue for X,
                // Y and Z, and the centre handle is white.
                GL.Color(command != null && h.axis == drag.axis && h.type == drag.type ? Color.yellow : h.axis == Axis.X ? Color.red : h.axis == Axis.Y ? Color.green : h.axis == Axis.Z ? Color.blue : Color.white);
                for (int i = 1; i < h.points.Length; i++)
                {
                    // n is perpendicular to both the segment and the view direction, so each strip
                    // faces the camera; its width grows with half the distance.
                    Vector3 a = h.points[i - 1], b = h.points[i], n = Vector3.Cross(b - a, camera.forward).normalized * s;
                    // The arrow's second segment becomes a triangle by repeating its tip vertex.
                    if (h.type == TransformType.Move && i == 2) Quad(a - n * triangleSize, a + n * triangleSize, b, b);
                    else Quad(a - n * handleWidth, a + n * handleWidth, b + n * handleWidth, b - n * handleWidth);
                }
                // The square is centred on the last point and reaches radius from it on each side.
                if (h.radius > 0f)
                {
                    Vector3 c = h.points[h.points.Length - 1], r = camera.right * h.radius, u = camera.up * h.radius;
                    Quad(c - r - u, c - r + u, c + r + u, c + r - u);
                }
            }
            GL.End();
        }

        /// <summary>
        /// Must run between GL.Begin(GL.QUADS) and GL.End, emitting the four corners in order.
        /// </summary>
        static void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            GL.Vertex(a);
            GL.Vertex(b);
            GL.Vertex(c);
            GL.Vertex(d);
        }
    }
}
