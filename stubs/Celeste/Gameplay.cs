// Stand-in for Celeste's DashBlock: a solid that the grenade's blast breaks (the stand-in player's dash doesn't).
using Microsoft.Xna.Framework;

namespace Celeste {
    public class DashBlock : Solid {
        public DashBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, true) {
            OnDashCollide = (player, direction) => { RemoveSelf(); return DashCollisionResults.Rebound; };
        }
    }
}
