// Stand-in for the A* Pathfinding Project the game ships: a plain graph with a node on top of each collider on the mask's layers in its bounds.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pathfinding
{
    public struct Int3
    {
        public int x, y, z;
        public Int3(Vector3 v) { x = (int)Math.Round(v.x * 1000); y = (int)Math.Round(v.y * 1000); z = (int)Math.Round(v.z * 1000); }
        public static explicit operator Vector3(Int3 i) => new Vector3(i.x * 0.001f, i.y * 0.001f, i.z * 0.001f);
    }

    public class GraphNode
    {
        public Int3 position;
        public bool Walkable;
    }

    public abstract class NavGraph
    {
        public string name;
        internal readonly List<GraphNode> nodes = new List<GraphNode>();
        public void GetNodes(Action<GraphNode> action) => nodes.ToList().ForEach(action);
        internal abstract void Scan();
        internal abstract void Update(Bounds area);
    }

    public sealed class RecastGraph : NavGraph
    {
        public float characterRadius, cellSize, maxEdgeLength, maxSlope, minRegionSize, walkableClimb, walkableHeight;
        public int mask, editorTileSize, tileXCount, tileZCount;
        public bool rasterizeColliders, rasterizeMeshes, rasterizeTerrain;
        public Vector3 forcedBoundsCenter, forcedBoundsSize;

        internal override void Scan()
        {
            nodes.Clear();
            Update(new Bounds(forcedBoundsCenter, forcedBoundsSize));
        }

        // Nodes in the area are dropped, then one is put on top of each solid collider on the mask's layers inside the area and the forced bounds; walkable where as wide as the character.
        internal override void Update(Bounds area)
        {
            var within = new Bounds(forcedBoundsCenter, forcedBoundsSize);
            var grown = new Bounds(area.center, area.size + Vector3.one * 0.01f);
            nodes.RemoveAll(n => grown.Contains((Vector3)n.position));
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Collider>())
            {
                var b = c.bounds;
                var p = new Vector3(b.center.x, b.max.y, b.center.z);
                if (c.enabled && !c.isTrigger && (mask & 1 << c.gameObject.layer) != 0 && area.Contains(p) && within.Contains(p))
                    nodes.Add(new GraphNode { position = new Int3(p), Walkable = Mathf.Min(b.size.x, b.size.z) >= 2 * characterRadius });
            }
        }
    }

    public sealed class AstarData
    {
        internal readonly List<NavGraph> graphs = new List<NavGraph>();

        public NavGraph AddGraph(Type type)
        {
            var g = (NavGraph)Activator.CreateInstance(type);
            graphs.Add(g);
            return g;
        }
    }

    public sealed class AstarPath : MonoBehaviour
    {
        public static AstarPath active;
        public readonly AstarData data = new AstarData();
        public NavGraph[] graphs => data.graphs.ToArray();

        void Awake() => active = this;

        public void Scan(NavGraph[] graphsToScan = null)
        {
            foreach (var g in graphsToScan ?? graphs) g.Scan();
        }

        /// <summary>
        /// Graphs are updated at once within this call, unlike the A* Pathfinding Project, where
        /// UpdateGraphs queues the update and applies it in a later frame or when the queue is
        /// flushed.
        /// </summary>
        public void UpdateGraphs(Bounds bounds) => Array.ForEach(graphs, g => g.Update(bounds));
    }

    /// <summary>
    /// An empty component in this stub, unlike the library's Seeker, which requests paths and
    /// returns them through callbacks.
    /// </summary>
    public sealed class Seeker : MonoBehaviour { }

    public sealed class FunnelModifier : MonoBehaviour { }
}
