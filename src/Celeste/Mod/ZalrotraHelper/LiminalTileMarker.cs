/*
 * Marks a rectangular area of a level with a tile character for each universe id, along with a
 * color and a foreground flag. universe_tile returns the character for a given universe and falls
 * back to '0' when that universe is not listed. At the start of a room transition, TransitionAwake
 * makes the first ParallelUniverseManager reapply the session's universe, but only when the level
 * holds both markers and a manager.
 */
using System;
using System.Collections.Generic;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ZalrotraHelper
{
    [CustomEntity("Zalrotra/LiminalTileMarker")]
    [Tracked(false)]
    public class LiminalTileMarker : Entity
    {
        public Color color;
        public Dictionary<int, char> tiles;
        public bool is_fg;

        public LiminalTileMarker(EntityData data, Vector2 offset)
            : base(data.Position + offset)
        {
            this.is_fg = data.Bool("is_fg", true);
            this.tiles = new Dictionary<int, char>();
            // For example, "0|a,2|b" yields {0:'a', 2:'b'}, and stray commas are skipped. Each
            // entry must be an integer, then '|', then a single character, or parsing throws. A
            // repeated id makes Dictionary.Add throw.
            foreach (string n in data.Attr("tiles", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] d = n.Split('|');
                this.tiles.Add(int.Parse(d[0]), char.Parse(d[1]));
            }
            this.color = Calc.HexToColor(data.Attr("color", "FFFFFF"));
            // The hitbox covers the placed width and height, starting at the entity's position.
            this.Collider = new Hitbox(data.Width, data.Height, 0, 0);
        }

        public char universe_tile(int universe_number)
        {
            char answer;
            if (this.tiles.TryGetValue(universe_number, out answer))
            {
                return answer;
            }
            else
            {
                return '0';
            }
        }

        //update the tiles grids at start of a transition
        public static void TransitionAwake(Level level, LevelData next, Vector2 direction)
        {
            var markers = ZalrotraHelper.entitiesOfType<LiminalTileMarker>(level);
            List<ParallelUniverseManager> managers = ZalrotraHelper.entitiesOfType<ParallelUniverseManager>(level);
            if (markers.Count > 0 && managers.Count > 0)
            {
                ParallelUniverseManager manager = managers[0];
                int universe_id = ZalrotraHelper.Session.universe_id;
                manager.ChangeUniverse(level, universe_id);
            }
        }
    }
}
