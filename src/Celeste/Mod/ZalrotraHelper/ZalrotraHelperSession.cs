/*
 * Holds the mod's per-session state: the universe_id and element fields, plus collectibles grouped
 * under string keys. It also defines debug console commands. Each command works on Engine.Scene
 * cast to Level. They list collectible entities across every room using the module's RoomNames
 * helper, change or tune a ParallelUniverseManager's foreground tiles, normalisation and
 * randomisation, and drive the level camera's zoom.
 */
using System.Collections.Generic;
using Celeste;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ZalrotraHelper{
	public class ZalrotraHelperSession : EverestModuleSession{

    	public int universe_id;
    	public string element;

    	public ZalrotraHelperSession() {
    		// Starts as an empty dictionary, so a new session begins with a map rather than null.
    		collectibles = new Dictionary<string, List<string>>();
    	}

        public Dictionary<string, List<string>> collectibles { get; set; }

        public static string[] element_names = new string[]{
            "dark",
            "water",
            "lightning",
            "fire",
        };

        /// <summary>
        /// Walks every room's entity data and logs the group name, identifier, room and position of
        /// each entity whose name matches one of the three collectible names.
        /// </summary>
        [Command("list_collectibles", "Lists all collectibles in the current map.")]
        public static void CommandListCollectibles() {
            List<string> roomNames = ZalrotraHelper.RoomNames(Engine.Scene as Level);

            foreach(string roomName in roomNames) {
                foreach(EntityData e in (Engine.Scene as Level).Session.MapData.Get(roomName).Entities) {
                    if (e.Name == "ZalrotrasDSidesAfterStory/CatsnugCollectible" || e.Name == "ZalrotrasDSidesAfterStory/Collectible" || e.Name == "ZalrotraHelper/Collectible") {
                        ZalrotraHelper.Log(e.Attr("groupName","") + " " + e.Attr("identifier","") + " room: " + roomName + " " + e.Position.ToString());
                    }
                }
            }
        }

        [Command("pum_room_set", "Sets all the FG tiles in the current room to a value.")]
        public static void SetRoomFGTiles(string tile) {
            if (tile == null){
                return;
            }
            if (tile.Length <= 0){
                return;
            }
            ParallelUniverseManager.SetRoomFGTiles(Engine.Scene as Level, tile.ToCharArray()[0]);
        }

        [Command("pum_room_random", "Sets all the FG tiles in the current room to any char in the given string.")]
        public static void RandomiseRoomFGTiles(string tile) {
            if (tile == null){
                return;
            }
            if (tile.Length <= 0){
                return;
            }
            ParallelUniverseManager.RandomiseRoomFGTiles(Engine.Scene as Level, tile.ToCharArray());
        }

        [Command("pum_reset_room", "Resets all FG tiles in the room to initial values.")]
        public static void ResetRoomFGTiles() {
            ParallelUniverseManager.ResetRoomFGTiles(Engine.Scene as Level);
        }

        [Command("pum_add", "Adds a universe manager to the level.")]
        public static void AddUniverseManager() {
            ParallelUniverseManager pum = new ParallelUniverseManager();
            (Engine.Scene as Level).Add(pum);
        }

        [Command("pum_normalisation", "Set normalisation for the current parallel universe manager. 0 to disable. Params: [ground, air]")]
        public static void PUMNormalisation(float ground, float air) {
            Level l = Engine.Scene as Level;
            if (l == null) return;
            var ents = ZalrotraHelper.entitiesOfType<ParallelUniverseManager>(l);
            if (ents.Count == 0) return;

            ents[0].normalise_ground_tiles = ground;
            ents[0].normalise_air_tiles = air;
        }

        [Command("pum_randomisation", "Set randomisation for the current parallel universe manager. 0 to disable. Params: [time, chance, tiles]")]
        public static void PUMRandomisation(float time, float chance, string tiles) {
            Level l = Engine.Scene as Level;
            if (l == null) return;
            var ents = ZalrotraHelper.entitiesOfType<ParallelUniverseManager>(l);
            if (ents.Count == 0) return;

            ents[0].force_randomisation_time = time;
            ents[0].force_randomisation_chance = chance;
            // A null string gives a null tile array through the null-conditional.
            ents[0].forced_fg_tiles = tiles?.ToCharArray();
        }

        [Command("pum_refresh", "Gets the current tile data.")]
        public static void PUMRefresh(float time, float chance, string tiles) {
            ParallelUniverseManager.GetLevelData(Engine.Scene as Level, forced: true);
        }

        [Command("quavolin_zoom_to", "Zoom at [zoom, x, y, duration].")]
        public static void Zoom(float zoom, float x, float y, float duration) {
            if (zoom == 0) {
                (Engine.Scene as Level).ResetZoom();
                // Reset zoom

            } else if (x == 0 && y == 0) {
                (Engine.Scene as Level).Zoom = zoom;
                // No pos

            } else if (duration == 0) {
                (Engine.Scene as Level).ZoomSnap(new Vector2(x, y), zoom);
                // No duration

            }
            else {
                (Engine.Scene as Level).Add(new Entity { new Coroutine((Engine.Scene as Level).ZoomTo(new Vector2(x, y), zoom, duration)) });

            }

        }
	}
}
