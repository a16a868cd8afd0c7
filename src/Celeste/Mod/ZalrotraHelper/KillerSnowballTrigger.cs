/*
 * Reads speed, reset time, sine frequency and sprite path from map data, then on entry adds a
 * KillerSnowball constructed from this trigger and removes itself.
 */
using Monocle;
using MonoMod.Cil;
using MonoMod.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Celeste.Mod.Entities;

using On.Celeste;

namespace Celeste.Mod.ZalrotraHelper {
    [CustomEntity("Zalrotra/KillerSnowballTrigger")]
    public class KillerSnowballTrigger : Trigger {
        public float sineFrequency;
        public float speed;
        public float reset_time;        
        public string spritePath;

        public KillerSnowballTrigger(EntityData data, Vector2 offset) : base(data, offset) {
            
            reset_time = data.Float("resetTime", 0.8f);
            speed = data.Float("speed", 200f);
            sineFrequency = data.Float("sineFrequency", 0f);
            

            spritePath = data.Attr("spritePath", "");
        }

        public override void OnEnter(Player player) {
            base.OnEnter(player);
            // Skipping creation when a KillerSnowball already exists means several such triggers
            // never stack snowballs in one scene.
            if (Scene.Entities.FindFirst<KillerSnowball>() == null) {
                Scene.Add(new KillerSnowball(this));
            }
            RemoveSelf();//no need to be reicked by trigger virus :)
        }
    }
}
