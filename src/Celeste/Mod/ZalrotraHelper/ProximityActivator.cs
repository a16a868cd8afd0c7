using Celeste;

namespace Celeste.Mod.ZalrotraHelper
{
    public class ProximityActivator : Monocle.Component
    {
        // Before the player gets this close, the entity is inactive and invisible.
        private float distanceSquared;
        // Cache this variable so we don't have to call GetEntity every frame.
        // This one is effectively const.
        private Player player = null;

        public ProximityActivator(float distance) : base(true, false)
        {
            distanceSquared = distance * distance;
        }

        public override void EntityAwake()
        {
            player = (Scene as Level).Tracker.GetEntity<Player>();
            Scene.Add(new Monocle.Entity { new Monocle.Coroutine(Tick()) });
        }

        private System.Collections.IEnumerator Tick()
        {
            while (Entity?.Scene != null)
            {
                Update();
                yield return null;
            }
        }

        public override void Update()
        {
            if ((player.Position - Entity.Position).LengthSquared() < distanceSquared)
            {
                Entity.Active = Entity.Visible = Entity.Collidable = true;
            }
            else
            {
                Entity.Active = Entity.Visible = Entity.Collidable = false;
            }
        }
    }
}
