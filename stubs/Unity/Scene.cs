// Stand-in for Unity's meshes, renderers, colliders, physics queries, cameras and canvases (no rendering).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds { get; set; }

        public Vector3[] vertices { get => verts; set { verts = value; RecalculateBounds(); } }
        public int[] triangles { get => subMeshes.SelectMany(t => t).ToArray(); set { subMeshes.Clear(); subMeshes.Add(value); } }

        public void SetTriangles(int[] tris, int submesh)
        {
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            subMeshes[submesh] = tris;
        }

        public int[] GetTriangles(int submesh) => subMeshes[submesh];

        public void RecalculateBounds()
        {
            var b = new Bounds(verts.FirstOrDefault(), Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                for (int k = 0; k < 3; k++) n[t[i + k]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        internal static Mesh Cube()
        {
            var m = new Mesh { name = "Cube" };
            m.vertices = new[] { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f) };
            return m;
        }
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Sprite : Object { }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        /// <summary>
        /// Before Material.SetPass: "Always true and does nothing here. Unity's SetPass activates
        /// the pass for rendering."
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = { new Material(Shader.Find("Standard")) };
        public LightProbeUsage lightProbeUsage;
        public ReflectionProbeUsage reflectionProbeUsage;
        public RayTracingMode rayTracingMode;
        public ShadowCastingMode shadowCastingMode;
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// Before the material property: "The getter hands back the shared material itself. Unity's
        /// renderer.material getter gives the renderer its own copy."
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Bounds bounds => Physics.World(transform, GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default);
    }

    public sealed class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        internal virtual Bounds local => default;
        public Bounds bounds => Physics.World(transform, local);
    }

    public sealed class MeshCollider : Collider
    {
        Mesh m;
        public bool convex;
        public Mesh sharedMesh { get => m ??= GetComponent<MeshFilter>()?.sharedMesh; set => m = value; }
        internal override Bounds local => sharedMesh?.bounds ?? default;
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal override Bounds local => new Bounds(Vector3.zero, Vector3.one * radius * 2);
    }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public RigidbodyInterpolation interpolation;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(new Ray(origin, direction), out hit, maxDistance, layerMask);

        /// <summary>
        /// Before the Raycast method: "Hits are tested against each collider's world-space bounding
        /// box, not its real shape as in Unity. So a sphere or mesh collider is hit anywhere inside
        /// its box."
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            hit = default;
            hit.distance = maxDistance;
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && c.bounds.IntersectRay(ray, out var d) && d <= hit.distance)
                    hit = new RaycastHit { point = ray.GetPoint(d), distance = d, collider = c };
            return hit.collider;
        }

        internal static Bounds World(Transform t, Bounds b)
        {
            var w = new Bounds(t.TransformPoint(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                w.Encapsulate(t.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(i & 1, i >> 1 & 1, i >> 2 & 1) * 2 - Vector3.one)));
            return w;
        }
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
    }

    public sealed class Canvas : Behaviour
    {
        public float scaleFactor = 1;
    }

    public class ScriptableObject : Object { }
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum RayTracingMode { Off, Static, DynamicTransform }
}

namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour { }
}
