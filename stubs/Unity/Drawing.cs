// Stand-in for Unity's immediate-mode drawing (GL, Graphics.DrawMeshNow): draws nothing.
namespace UnityEngine
{
    public static class GL
    {
        public const int QUADS = 7;

        public static void Begin(int mode) { }

        public static void End() { }

        public static void Color(Color c) { }

        public static void Vertex(Vector3 v) { }
    }

    public static class Graphics
    {
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
    }
}
