/*
 * Places a single-use launcher that, when the player touches its circle of radius 16, centres the
 * player on it horizontally, plays a sound and launches them, then removes itself. The map-data
 * constructor reads "boostType" (default Normal) and chains to the main constructor, which builds
 * a looping idle sprite and a separate flash sprite. Update replays the flash every two seconds of
 * scene time while the idle sprite is visible, and the flash hides itself when its animation ends.
 * Normal boosts use the Badeline launch; Final boosts use the summit launch.
 */
using Celeste.Mod.Entities;
using Monocle;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.ZalrotraHelper
{
    [Tracked(false)]
    [CustomEntity("ZalrotraHelper/BoostRefill")]
    public class BoostRefill : Entity {
        public enum BoostType {
            Normal,
            Final,
        }

        public BoostType type;
        public Sprite sprite;
        public Sprite flash;

        public BoostRefill(BoostType type, Vector2 offset) : base(offset) {
            Collider = new Circle(16f);
            this.type = type;
            Add(sprite = new Sprite(GFX.Game, "objects/boostRefill/idle"));
            sprite.AddLoop("idle", "", 0.1f);
            sprite.Play("idle");
            sprite.CenterOrigin();

            if (this.type == BoostType.Normal) {
                // Zeroing only the red channel tints Normal boosts so they look different from
                // Final ones, which keep the sprite's own colour.
                sprite.Color.R = 0;
            }

            Depth = -100;
            Add(flash = new Sprite(GFX.Game, "objects/boostRefill/flash"));
            flash.Add("flash", "", 0.05f);
            flash.OnFinish = ((string a) => {
                flash.Visible = false;
            });
            flash.CenterOrigin();
            Add(new PlayerCollider(onPlayer));
        }

        public override void Update() {
            base.Update();
            if (Scene.OnInterval(2f) && sprite.Visible) {
                flash.Play("flash", true, false);
                flash.Visible = true;
            }
        }

        public BoostRefill(EntityData data, Vector2 offset) : this(data.Enum("boostType", BoostType.Normal), data.Position + offset){
        }
        private void onPlayer(Player player) {
            flash.Visible = false;
            
            // The player is snapped to the refill's centre X before launching, and the same
            // CenterX is passed to the launch call.
            player.X = base.CenterX;
            if (type == BoostType.Normal)
            {
                Audio.Play("event:/char/badeline/booster_begin", Position);
                player.BadelineBoostLaunch(base.CenterX);
            } else if (type == BoostType.Final) {
                Audio.Play("event:/zalrotras_dsides/booster_final", Position);
                player.SummitLaunch(base.CenterX);
            }

            RemoveSelf();
        }
    }
}
