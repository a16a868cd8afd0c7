// Stand-in for Celeste's decal data: one decal placement (Level.cs reads them from a room's fgdecals and bgdecals).
using Microsoft.Xna.Framework;

namespace Celeste {
    public class DecalData {
        public string Texture;
        public Vector2 Position, Scale;
    }
}
