using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
            var lines = File.ReadAllLines(path);
            List<Vector3> v = new List<Vector3>(), vn = new List<Vector3>();
            var vt = new List<Vector2>();
            var groups = new Dictionary<string, Dictionary<string, List<int[][]>>>();
            string obj = "default", mat = "default";

            foreach (var line in lines.Select(l => l.Clean()))
            {
                var p = line.Split(' ');
                switch (p[0])
                {
                    case "v": v.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                    case "vn": vn.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                    case "vt": vt.Add(new Vector2(F(p[1]), p.Length > 2 ? F(p[2]) : 0)); break;
                    case "o":
                    case "g": obj = p.Length > 1 ? string.Join(" ", p.Skip(1)) : "default"; break;
                    case "usemtl": mat = p.Length > 1 ? p[1] : "default"; break;
                    case "f":
                        var key = SplitMode == SplitMode.Object ? obj : SplitMode == SplitMode.Material ? mat : "default";
                        if (!groups.TryGetValue(key, out var mats)) groups[key] = mats = new Dictionary<string, List<int[][]>>();
                        if (!mats.TryGetValue(mat, out var faces)) mats[mat] = faces = new List<int[][]>();
                        faces.Add(p.Skip(1).Select(c => c.Split('/')).Select(c => new[] { Index(c, 0, v.Count), Index(c, 1, vt.Count), Index(c, 2, vn.Count) }).ToArray());
                        break;
                }
            }

            var root = new GameObject(Path.GetFileNameWithoutExtension(path));
            foreach (var (name, mats) in groups)
            {
                var corners = new Dictionary<(int, int, int), int>();
                var tris = mats.Values.Select(faces => faces.SelectMany(f => Enumerable.Range(1, f.Length - 2)
                    .SelectMany(i => new[] { f[0], f[i], f[i + 1] })).Select(c =>
                    {
                        var k = (c[0], c[1], c[2]);
                        if (!corners.TryGetValue(k, out var n)) corners[k] = n = corners.Count;
                        return n;
                    }).ToArray()).ToList();

                var keys = corners.Keys.ToArray();
                var mesh = new Mesh { name = name, vertices = keys.Select(k => v[k.Item1]).ToArray() };
                mesh.uv = keys.Select(k => k.Item2 < 0 ? Vector2.zero : vt[k.Item2]).ToArray();
                for (int i = 0; i < tris.Count; i++) mesh.SetTriangles(tris[i], i);
                if (keys.All(k => k.Item3 >= 0)) mesh.normals = keys.Select(k => vn[k.Item3]).ToArray();
                else mesh.RecalculateNormals();

                var child = new GameObject(name);
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = mats.Keys.Select(m => new Material(Shader.Find("Standard")) { name = m }).ToArray();
            }
            return root;
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // 1-based, or negative counting back from the last one read; -1 when absent.
        static int Index(string[] c, int i, int count)
        {
            if (c.Length <= i || c[i].Length == 0) return -1;
            var n = int.Parse(c[i], CultureInfo.InvariantCulture);
            return n < 0 ? count + n : n - 1;
        }
    }
}
