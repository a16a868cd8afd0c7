// Stand-in for Celeste's decal placements read from a room's fgdecals and bgdecals.
using Microsoft.Xna.Framework;

namespace Celeste {
    public class DecalData {
        public string Texture;
        public Vector2 Position, Scale;
    }
}
