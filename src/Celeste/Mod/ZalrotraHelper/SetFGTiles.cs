/*
 * A trigger that works only once. On the player's first entry it sets the current room's
 * foreground tiles to one tile id through ParallelUniverseManager.SetRoomFGTiles, with an optional
 * glitch.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System.Linq;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.ZalrotraHelper
{
    [CustomEntity("ZalrotraHelper/SetFGTilesTrigger")]
    public class SetFGTiles : Trigger
    {
        private char tileId;
        private bool used;
        private bool glitch;
        GlitchEffect glitcher = new GlitchEffect(GlitchEffect.Duration.Short, false);

        public SetFGTiles(EntityData data, Vector2 offset) : base(data, offset)
        {
            // Only the first character is used; an empty attribute gives '\0'.
            tileId = data.Attr("tileId", "").FirstOrDefault();
            // Without a tile id there is nothing to set, as with the pum_room_set command.
            used = tileId == default(char);
            glitch = data.Bool("glitch", true);
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            if (used)
                return;
            Level level = base.SceneAs<Level>();
            ParallelUniverseManager.SetRoomFGTiles(level, tileId, glitch);
            // Being marked used after the call means the trigger fires once; a trigger that starts
            // used never fires at all.
            used = true;
        }
    }
}
