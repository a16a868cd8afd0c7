// Stand-in for Celeste's DashBlock: a solid that breaks when dashed into.
using Microsoft.Xna.Framework;

namespace Celeste {
    public class DashBlock : Solid {
        public DashBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, true) {
            OnDashCollide = (player, direction) => { RemoveSelf(); return DashCollisionResults.Rebound; };
        }
    }
}
