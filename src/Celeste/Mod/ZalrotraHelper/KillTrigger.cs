/*
 * Kills the player the moment they enter the trigger area, optionally even when the invincibility
 * assist is on.
 */
using Monocle;
using MonoMod.Cil;
using MonoMod.Utils;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;

namespace Celeste.Mod.ZalrotraHelper {
    [CustomEntity("ZalrotraHelper/KillTrigger")]
    public class KillTrigger : Trigger {

        private bool killIfInvincible;

        public KillTrigger(EntityData data, Vector2 offset) : base(data, offset) {
            this.killIfInvincible = data.Bool("killIfInvincible", false);
        }

        public override void OnEnter(Player player) {
            base.OnEnter(player);
            // Zero direction; killIfInvincible overrides the invincibility assist, and true
            // records the death in stats.
            player.Die(new Vector2(0, 0), killIfInvincible, true);
        }
    }
}
