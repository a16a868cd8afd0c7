/*
 * A tracked 16 by 16 map entity centred on its placed position; it reads suckRange (default 48)
 * and suckPower (default 60) from map data and draws a circle, white once Fill(true) is called and
 * gray otherwise.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.ZalrotraHelper
{
    [CustomEntity("ZalrotraHelper/HeartOfTheStormContainer"), Tracked]
    public class HeartOfTheStormContainer : Entity
    {
        public float suckRange;
        public float suckPower;
        public bool filled = false;

        public HeartOfTheStormContainer(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            suckRange = data.Float("suckRange", 48f);
            suckPower = data.Float("suckPower", 60f);
            Collider = new Hitbox(16f, 16f, -8f, -8f);
            Depth = -9998;
        }

        public Vector2 center()
        {
            return Center;
        }

        public void Fill(bool filled)
        {
            this.filled = filled;
        }

        public override void Render()
        {
            base.Render();
            Draw.Circle(Center, 8f, filled ? Color.White : Color.Gray, 16);
        }
    }
}
