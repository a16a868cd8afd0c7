/*
 * A trigger that works only once. On the player's first entry it asks
 * ParallelUniverseManager.RandomiseRoomFGTiles to randomise the current room's foreground tiles,
 * passing the configured tile ids, chance and glitch flag.
 */
using Monocle;
using Microsoft.Xna.Framework;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.ZalrotraHelper
{
    [CustomEntity("ZalrotraHelper/RandomiseFGTilesTrigger")]
    public class RandomiseFGTiles : Trigger
    {
        private char[] tileIds;
        private bool used;
        private bool glitch;
        private float chance;
        GlitchEffect glitcher = new GlitchEffect(GlitchEffect.Duration.Short, false);

        public RandomiseFGTiles(EntityData data, Vector2 offset) : base(data, offset)
        {
            // Each character of the attribute is one tile id, so the default empty string gives an
            // empty array.
            tileIds = data.Attr("tileIds", "").ToCharArray();
            used = false;
            chance = data.Float("chance", 0);
            glitch = data.Bool("glitch", true);
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            if (used)
                return;
            Level level = base.SceneAs<Level>();
            ParallelUniverseManager.RandomiseRoomFGTiles(level, tileIds, chance, glitch);
            // Set after the call, so every later entry returns early and the room is randomised
            // only once per trigger instance.
            used = true;
        }
    }
}
