using Celeste;

namespace Celeste.Mod.ZalrotraHelper
{
    public class ProximityRenderer : Monocle.Component
    {
        // Before the player gets this close, the entity is invisible.
        private float distanceSquared;
        // Cache this variable so we don't have to call GetEntity every frame.
        // This one is effectively const.
        private Player player = null;

        public ProximityRenderer(float distance) : base(true, false)
        {
            distanceSquared = distance * distance;
        }

        public override void EntityAwake()
        {
            player = (Scene as Level).Tracker.GetEntity<Player>();
        }

        public override void Update()
        {
            if ((player.Position - Entity.Position).LengthSquared() < distanceSquared)
            {
                Entity.Visible = Entity.Collidable = true;
            }
            else
            {
                Entity.Visible = Entity.Collidable = false;
            }
        }
    }
}
