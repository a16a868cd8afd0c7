using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Dummiesman
{
    /// <summary>
    /// Reads a Wavefront .obj file (v, vt, vn, f, o, g, usemtl) into a GameObject named after the file, with one
    /// MeshFilter/MeshRenderer child per split group and one submesh and material per usemtl name.
    /// </summary>
    public class OBJLoader
    {
        public SplitMode SplitMode = SplitMode.Object;

        public GameObject Load(string path)
        {
            var (vertices, uvs, normals) = (new List<Vector3>(), new List<Vector2>(), new List<Vector3>());
            // Per group its distinct (vertex, uv, normal) corners, numbered; per group and material its triangles, fanned out.
            var corners = new Dictionary<string, Dictionary<(int, int, int), int>>();
            var triangles = new Dictionary<(string, string), List<int>>();
            string objectName = "default", materialName = "default";
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Clean().Split(' ');
                if (parts[0] == "v" || parts[0] == "vn") (parts[0] == "v" ? vertices : normals).Add(new Vector3(Float(parts[1]), Float(parts[2]), Float(parts[3])));
                else if (parts[0] == "vt") uvs.Add(new Vector2(Float(parts[1]), parts.Length > 2 ? Float(parts[2]) : 0));
                else if (parts[0] == "o" || parts[0] == "g") objectName = parts.Length > 1 ? string.Join(" ", parts, 1, parts.Length - 1) : "default";
                else if (parts[0] == "usemtl") materialName = parts.Length > 1 ? parts[1] : "default";
                else if (parts[0] == "f")
                {
                    string group = SplitMode == SplitMode.Object ? objectName : SplitMode == SplitMode.Material ? materialName : "default";
                    if (!corners.ContainsKey(group)) corners[group] = new Dictionary<(int, int, int), int>();
                    if (!triangles.ContainsKey((group, materialName))) triangles[(group, materialName)] = new List<int>();
                    for (int i = 2; i < parts.Length - 1; i++)
                        foreach (string text in new[] { parts[1], parts[i], parts[i + 1] })
                        {
                            var corner = (Index(text, 0, vertices.Count), Index(text, 1, uvs.Count), Index(text, 2, normals.Count));
                            if (!corners[group].ContainsKey(corner)) corners[group][corner] = corners[group].Count;
                            triangles[(group, materialName)].Add(corners[group][corner]);
                        }
                }
            }
            var root = new GameObject(Path.GetFileNameWithoutExtension(path));
            foreach (var group in corners)
            {
                var (meshVertices, meshUvs, meshNormals) = (new List<Vector3>(), new List<Vector2>(), new List<Vector3>());
                foreach (var (vertex, uv, normal) in group.Value.Keys)
                {
                    meshVertices.Add(vertices[vertex]);
                    meshUvs.Add(uv < 0 ? Vector2.zero : uvs[uv]);
                    if (normal >= 0) meshNormals.Add(normals[normal]);
                }
                var mesh = new Mesh { name = group.Key, vertices = meshVertices.ToArray(), uv = meshUvs.ToArray() };
                var materials = new List<Material>();
                foreach (var ((groupName, material), list) in triangles)
                {
                    if (groupName != group.Key) continue;
                    mesh.SetTriangles(list.ToArray(), materials.Count);
                    materials.Add(new Material(Shader.Find("Standard")) { name = material });
                }
                if (meshNormals.Count == meshVertices.Count) mesh.normals = meshNormals.ToArray();
                else mesh.RecalculateNormals();
                var child = new GameObject(group.Key);
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = materials.ToArray();
            }
            return root;
        }

        static float Float(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        // Slot 0, 1 or 2 of a "v/vt/vn" corner: 1-based, or negative counting back; -1 when absent. Past those read throws.
        static int Index(string corner, int slot, int count)
        {
            string[] slots = corner.Split('/');
            if (slots.Length <= slot || slots[slot].Length == 0) return -1;
            int number = int.Parse(slots[slot], CultureInfo.InvariantCulture);
            int index = number < 0 ? count + number : number - 1;
            return index >= 0 && index < count ? index : throw new InvalidDataException($"Face index {number} is out of range.");
        }
    }
}
