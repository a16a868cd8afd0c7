/*
 * One pass over the lines gathers global vertex, uv and normal lists and turns each face into
 * triangles of corner numbers, kept per group and per material. A second pass builds one Mesh per
 * group from its distinct corners, with one submesh per material. Corners are numbered in the
 * order they are first seen, and the mesh arrays are filled by enumerating the same dictionary, so
 * that enumeration must follow insertion order for the triangle indices to line up.
 */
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
        /// <summary>
        /// With Object, faces group by the latest o or g name; with Material, by the latest usemtl;
        /// with any other value, every face goes into one "default" group.
        /// </summary>
        public SplitMode SplitMode = SplitMode.Object;

        public GameObject Load(string path)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            // Per group: its distinct corners (vertex, uv, normal; -1 when absent), numbered, and per material its triangles.
            var corners = new Dictionary<string, Dictionary<(int, int, int), int>>();
            var triangles = new Dictionary<string, Dictionary<string, List<int>>>();
            string objectName = "default";
            string materialName = "default";
            foreach (string line in File.ReadAllLines(path))
            {
                // Lines whose first token matches none of these keywords are skipped. A vt without
                // a second value gets v = 0, a bare o or g resets the name to "default", and
                // usemtl keeps only the first token after it.
                string[] parts = line.Clean().Split(' ');
                if (parts[0] == "v") vertices.Add(ReadVector(parts));
                else if (parts[0] == "vn") normals.Add(ReadVector(parts));
                else if (parts[0] == "vt") uvs.Add(new Vector2(ReadFloat(parts[1]), parts.Length > 2 ? ReadFloat(parts[2]) : 0));
                else if (parts[0] == "o" || parts[0] == "g") objectName = parts.Length > 1 ? string.Join(" ", parts, 1, parts.Length - 1) : "default";
                else if (parts[0] == "usemtl") materialName = parts.Length > 1 ? parts[1] : "default";
                else if (parts[0] == "f")
                {
                    string group = SplitMode == SplitMode.Object ? objectName : SplitMode == SplitMode.Material ? materialName : "default";
                    if (!corners.ContainsKey(group)) corners[group] = new Dictionary<(int, int, int), int>();
                    if (!triangles.ContainsKey(group)) triangles[group] = new Dictionary<string, List<int>>();
                    // Faces that come before any usemtl go under the material "default".
                    if (!triangles[group].ContainsKey(materialName)) triangles[group][materialName] = new List<int>();
                    // A face of n corners is fanned out from its first corner into n - 2 triangles.
                    for (int i = 2; i < parts.Length - 1; i++)
                        foreach (string text in new[] { parts[1], parts[i], parts[i + 1] })
                        {
                            // For "f 1 2 3 4" (five parts), i runs 2 and 3, giving corners 1,2,3
                            // and then 1,3,4; each corner is resolved against the counts read so
                            // far, so relative indices point at data above the face.
                            var corner = (ReadIndex(text, 0, vertices.Count), ReadIndex(text, 1, uvs.Count), ReadIndex(text, 2, normals.Count));
                            // A repeated v/vt/vn triple reuses its number and becomes one mesh
                            // vertex; the same v with a different vt or vn becomes a separate
                            // vertex.
                            if (!corners[group].ContainsKey(corner)) corners[group][corner] = corners[group].Count;
                            triangles[group][materialName].Add(corners[group][corner]);
                        }
                }
            }
            var root = new GameObject(Path.GetFileNameWithoutExtension(path));
            foreach (string group in corners.Keys)
            {
                var meshVertices = new List<Vector3>();
                var meshNormals = new List<Vector3>();
                var meshUvs = new List<Vector2>();
                foreach (var (vertex, uv, normal) in corners[group].Keys)
                {
                    meshVertices.Add(vertices[vertex]);
                    meshUvs.Add(uv < 0 ? Vector2.zero : uvs[uv]);
                    if (normal >= 0) meshNormals.Add(normals[normal]);
                }
                var mesh = new Mesh { name = group, vertices = meshVertices.ToArray(), uv = meshUvs.ToArray() };
                var materials = new List<Material>();
                foreach (string material in triangles[group].Keys)
                {
                    // Submesh i pairs with material i, since both use materials.Count before it
                    // grows.
                    mesh.SetTriangles(triangles[group][material].ToArray(), materials.Count);
                    // The material only carries the usemtl name, on the Standard shader; no
                    // material file is read.
                    materials.Add(new Material(Shader.Find("Standard")) { name = material });
                }
                // Normals are used only when every corner had one, because the array must match
                // the vertex count; otherwise Unity computes them from the triangles.
                if (meshNormals.Count == meshVertices.Count) mesh.normals = meshNormals.ToArray();
                else mesh.RecalculateNormals();
                var child = new GameObject(group);
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = materials.ToArray();
            }
            return root;
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same way on any locale.
        /// </summary>
        static float ReadFloat(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        static Vector3 ReadVector(string[] parts) => new Vector3(ReadFloat(parts[1]), ReadFloat(parts[2]), ReadFloat(parts[3]));

        // Slot 0, 1 or 2 of a "v/vt/vn" corner (from 1, or back from the last when negative); -1 when absent; past those read throws.
        static int ReadIndex(string corner, int slot, int count)
        {
            string[] slots = corner.Split('/');
            // "5//2" has an empty vt slot and "5" has none; both give -1.
            if (slots.Length <= slot || slots[slot].Length == 0) return -1;
            int number = int.Parse(slots[slot], CultureInfo.InvariantCulture);
            // With 10 vertices read, "-1" maps to 9 and "3" maps to 2; "0" maps to -1 and throws
            // below.
            int index = number < 0 ? count + number : number - 1;
            if (index < 0 || index >= count) throw new InvalidDataException("Face index " + number + " is out of range.");
            return index;
        }
    }
}
