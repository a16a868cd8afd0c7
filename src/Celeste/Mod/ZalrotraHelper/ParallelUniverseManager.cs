/*
 * Swaps a room's foreground tiles, decals, backdrops, spinner colours and entity activity between
 * numbered universes, and runs per-frame tile effects chosen by the room's name. The static
 * snapshots initial_tile_data, initial_texture_data and initial_bg_data are filled by GetLevelData
 * when a manager is added or found on level load. OnExit clears them, and ChangeUniverse,
 * ResetRoomFGTiles and Update read them as the layout to restore. Most tile edits follow one
 * pattern: copy an area of SolidsData into a scratch VirtualMap and change tiles in both. Then run
 * the foreground autotiler over the scratch map, write the resulting textures into SolidTiles, and
 * mark collision wherever a texture exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Monocle;

using Microsoft.Xna.Framework;

using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;

namespace Celeste.Mod.ZalrotraHelper
{
    // Define a custom entity.
    [CustomEntity("Zalrotra/ParallelUniverseManager")]
    [Tracked(false)]
    public class ParallelUniverseManager : Entity
    {
        /// <summary>
        /// One activity rule for an entity type: the universe ids in which its entities run, and
        /// whether they stay drawn outside those ids. decode_entities builds one per
        /// comma-separated item, and ChangeUniverse applies it.
        /// </summary>
        public class EntityEntry
        {
            /// <summary>
            /// Compared with GetType().Name, so it must be the bare class name without a namespace.
            /// </summary>
            public string type_name;
            /// <summary>
            /// Universe ids in which matching entities are left Active; in every other id they are
            /// paused.
            /// </summary>
            public List<int> active_elements;
            /// <summary>
            /// When false, entities are hidden as well as paused outside their universes; when true
            /// they stay visible but frozen.
            /// </summary>
            public bool visibile_when_inactive;
            public EntityEntry(string name, List<int> activations, bool visibile_when_inactive = true)
            {
                this.type_name = name;
                this.active_elements = activations;
                this.visibile_when_inactive = visibile_when_inactive;
            }
        }

        /// <summary>
        /// Per-type rules applied in ChangeUniverse; empty when the map attribute is empty.
        /// </summary>
        public List<EntityEntry> entity_data;
        /// <summary>
        /// Indexed by universe id; an id with no colour at its index leaves spinner colours as they
        /// are.
        /// </summary>
        public List<Color> switch_colors;

        // The original contents of the map tile and background tile data
        public static VirtualMap<char> initial_tile_data;
        /// <summary>
        /// Static, so one snapshot is shared by every manager instance and survives room changes
        /// until OnExit clears it.
        /// </summary>
        public static VirtualMap<char> initial_bg_data;
        /// <summary>
        /// The autotiled foreground textures at capture time. RestoreInitialTile reads them back
        /// directly, so restored cells need no new autotiling.
        /// </summary>
        public static VirtualMap<MTexture> initial_texture_data;

        private string sg_flag = "";

        /// <summary>
        /// Radius in tiles, used while the player is on the ground, within which Update restores
        /// original tiles. It is squared before comparison, so 6 gives a threshold of 36.
        /// </summary>
        public float normalise_ground_tiles = 6;
        /// <summary>
        /// Radius used while airborne. Multiplied by 8, it is also the pixel distance (80 by
        /// default) inside which Update never recolours spinners.
        /// </summary>
        public float normalise_air_tiles = 10;

        /// <summary>
        /// Seconds between forced randomisations in Update; 0 turns the feature off, and
        /// forced_fg_tiles must also be set.
        /// </summary>
        public float force_randomisation_time = 0;
        /// <summary>
        /// Passed as the per-tile chance to RandomiseRoomFGTiles.
        /// </summary>
        public float force_randomisation_chance = 0;
        /// <summary>
        /// Tile ids that forced randomisation picks from.
        /// </summary>
        public char[] forced_fg_tiles;

        /// <summary>
        /// The Global tag keeps this entity alive across room transitions, so the universe rules
        /// stay in effect through the whole map.
        /// </summary>
        public ParallelUniverseManager(EntityData data, Vector2 offset)
          : base(data.Position + offset)
        {
            entity_data = decode_entities(data.Attr("entity_data",""));
            switch_colors = decode_colors(data.Attr("switch_colors",""));
            Tag = Tags.Global;
        }

        /// <summary>
        /// Builds a global manager with no entity rules and no switch colours.
        /// </summary>
        public ParallelUniverseManager()
          : base(Vector2.Zero)
        {
            entity_data = new List<EntityEntry>();
            switch_colors = new List<Color>();
            Tag = Tags.Global;
        }

        /// <summary>
        /// Takes the snapshot only when none exists yet, so a later manager never overwrites the
        /// layout captured first.
        /// </summary>
        public override void Added(Scene scene)
        {
            base.Added(scene);
            if (initial_tile_data == null)
            {
                GetLevelData(SceneAs<Level>());
            }
        }

        /// <summary>
        /// Splits comma-separated hex colours in order. For example, "ff0000,00ff00" gives two
        /// colours, used for universes 0 and 1. An empty string gives an empty list.
        /// </summary>
        public static List<Color> decode_colors(string input_data)
        {
            var l = new List<Color>();
            if (input_data == "") return l;
            var values = input_data.Split(',').ToList();
            foreach (string value in values)
            {
                l.Add(Calc.HexToColor(value));
            }
            return l;
        }

        /// <summary>
        /// Each comma item has the form "TypeName|ids|bool", with ids separated by ';'. For
        /// example, "Spring|0;2|false" makes Spring active in universes 0 and 2 and hidden
        /// elsewhere. An item with fewer than three parts, or with text that int.Parse or
        /// bool.Parse reject, throws.
        /// </summary>
        public static List<EntityEntry> decode_entities(string input_data)
        {
            var l = new List<EntityEntry>();
            if (input_data == "") return l;
            var items = input_data.Split(',').ToList();
            foreach (string item in items)
            {
                var components = item.Split('|');
                string entity_name = components[0];

                var initial_list = new List<int>();
                foreach (string element in components[1].Split(';'))
                {
                    initial_list.Add(int.Parse(element));
                }
                bool visible_when_inactive = bool.Parse(components[2]);

                var entry_data = new EntityEntry(entity_name, initial_list, visible_when_inactive);
                l.Add(entry_data);
            }
            return l;
        }

        /// <summary>
        /// Reads the map's private levelsByName dictionary through reflection and returns its keys
        /// in dictionary order. It returns an empty list when the field holds null.
        /// </summary>
        public static List<string> RoomNames(Level level)
        {
            MapData md = level.Session.MapData;
            System.Reflection.FieldInfo fieldInfo = ZalrotraHelper.getField(md, "levelsByName");
            var levels = (Dictionary<string, LevelData>)fieldInfo.GetValue(md);
            if (levels == null)
            {
                return new List<string>();
            }
            else
            {
                return levels.Keys.ToList();
            }
        }

        /// <summary>
        /// Clones each map, so later edits to the live level leave the snapshot untouched; forced
        /// retakes all three from the current state. Without forced, only the parts that are still
        /// null are captured.
        /// </summary>
        public static void GetLevelData(Level level, bool forced = false)
        {
            if (forced || initial_tile_data == null)
            { initial_tile_data = level.SolidsData.Clone(); }
            if (forced || initial_texture_data == null)
            {
                initial_texture_data = level.SolidTiles.Tiles.Tiles.Clone();
            }
            if (forced || initial_bg_data == null)
            {
                initial_bg_data = level.BgData.Clone();
            }
        }

        /// <summary>
        /// Level-load hook. If exactly one manager is among the loaded entities, it is used.
        /// Otherwise the map's rooms are searched in RoomNames order, and the first room holding a
        /// manager has one built from its data at zero offset and added. Only when a manager
        /// results is the snapshot taken, so maps without one keep null snapshots.
        /// </summary>
        public static void OnLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
        {
            List<ParallelUniverseManager> manager_ents = level.Entities.FindAll<ParallelUniverseManager>();
            ParallelUniverseManager manager = manager_ents.Count == 1 ? manager_ents[0] : null;
            if (manager == null)
            {
                // Priority is to take manager entity from current room.
                // Second highest is taken from the first room with the entity
                List<string> names = RoomNames(level);
                foreach (string room_name in names)
                {
                    LevelData room = level.Session.MapData.Get(room_name);
                    EntityData manager_data = room.Entities.ToList().Find(x => x.Name == "Zalrotra/ParallelUniverseManager");
                    if (manager_data != null)
                    {
                        manager = new ParallelUniverseManager(manager_data, Vector2.Zero);
                        level.Add(manager);
                        break;
                    }
                }
            }
            if (manager != null) GetLevelData(level);
        }

        /// <summary>
        /// Drops the snapshots when leaving, so the next map loaded captures its own layout.
        /// </summary>
        public static void OnExit(Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow)
        {
            initial_tile_data = null;
            initial_texture_data = null;
            initial_bg_data = null;
        }

        // The boundary calculations should be used instead of the calculations performed by the base level loader
        // for more efficient and accurate modification close to excess borders
        public static VirtualMap<char> calc_solids_data(Level level, Rectangle tbounds)
        {
            // Copies the current room's area of SolidsData starting at LevelSolidOffset. The loops
            // also read one tile past each room edge, and the map is sized Width+2 by Height+2.
            Point offset = level.LevelSolidOffset;
            VirtualMap<char> data = new VirtualMap<char>(tbounds.Width + 2, tbounds.Height + 2, '0');
            for (int axis1 = -1; axis1 < tbounds.Width + 1; axis1++)
            {
                for (int axis2 = -1; axis2 < tbounds.Height + 1; axis2++)
                {
                    data[axis1, axis2] = level.SolidsData[axis1 + offset.X, axis2 + offset.Y];
                }
            }
            return data;
        }

        /// <summary>
        /// Order matters here: foreground tiles are rebuilt first, then decals are swapped,
        /// PUDecals are notified, backdrops and entity rules are applied, spinners are recoloured,
        /// and finally the id is stored in the session.
        /// </summary>
        public void ChangeUniverse(Level level, int universe_id)
        {
            MapData md = level.Session.MapData;

            Rectangle tbounds = level.Session.LevelData.TileBounds;
            Point off = level.LevelSolidOffset;
            VirtualMap<char> data = calc_solids_data(level, tbounds);

            // Converts each marker's position to tile indices relative to the map bounds. For
            // example, a marker at Bounds.X + 64 with Width 16 covers columns 8 to 9 (l2 = 8, r2 =
            // 10 exclusive). Only foreground markers are handled here.
            foreach (LiminalTileMarker marker in level.Tracker.GetEntities<LiminalTileMarker>())
            {
                int l2 = (int)(marker.X - md.Bounds.X) / 8;
                int r2 = (int)(l2 + marker.Width / 8);
                int t2 = (int)(marker.Y - md.Bounds.Y) / 8;
                int b2 = (int)(t2 + marker.Height / 8);
                // A marker with no entry for this id puts back the snapshot tile, so leaving a
                // universe undoes its tiles.
                bool has_key = marker.tiles.ContainsKey(universe_id);
                if (marker.is_fg)
                {
                    for (int x = l2; x < r2; x++)
                    {
                        for (int y = t2; y < b2; y++)
                        {
                            char tile = has_key ? marker.universe_tile(universe_id) : initial_tile_data[x, y];
                            level.SolidsData[x, y] = tile;
                            data[x - l2 + ((int)marker.X - level.Bounds.X) / 8, y - t2 + ((int)marker.Y - level.Bounds.Y) / 8] = tile;
                        }
                    }
                }
            }

            // Autotiles the whole room and writes the textures back. The loops include index Width
            // and Height, one row and column past the room. Collision is set exactly where a
            // texture exists.
            Autotiler.Generated tileset = GFX.FGAutotiler.GenerateMap(data, true);
            var collision_data = ((Grid)level.SolidTiles.Collider).Data;
            for (int ax1 = 0; ax1 <= tbounds.Width; ax1++)
            {
                for (int ax2 = 0; ax2 <= tbounds.Height; ax2++)
                {
                    MTexture texture = tileset.TileGrid.Tiles[ax1, ax2];
                    level.SolidTiles.Tiles.Tiles[ax1 + off.X, ax2 + off.Y] = texture;

                    collision_data[ax1 + off.X, ax2 + off.Y] = texture != null;
                }
            }

            // SPARK DECAL HANDLING
            List<string> core_textures = new List<string>
            {
              "5-temple/statue_a",
              "5-temple-dark/bg_symbols_h_e",
              "5-temple/Mosaic_a",
              "5-temple/bg_eye_b",
              "5-temple/crystal_a",
              "5-temple/weird_eye_hole",
              "5-temple/chest_a",
            };
            List<string> reflection_textures = new List<string>
            {
              "10-farewell/creature_c",
              "10-farewell/rock_b",
              "6-reflection/crystal_c",
              "6-reflection/flower_b",
              "6-reflection/big_crystal_a",

            };
            List<string> summit_textures = new List<string>
            {
              "9-core/fossil_a",
              "9-core/heart_bevel_c",
              "9-core/rock_e_ice",
              "9-core/machine_a",
              "9-core/column_bot_a",
              "9-core/fossil_b"
            , "9-core/nevoa_shovel"
            };
            List<string> secrets_textures = new List<string>
            {
              "zalrotra/catsnugSmall",
              "10-farewell/glitch_ground",
              "10-farewell/glitch_c",
              "10-farewell/glitch_d",
              "10-farewell/glitch_e",
              "10-farewell/hatch",
            };
            // The list order decides which decal set a universe id selects: 0 reflection, 1
            // summit, 2 secrets, 3 core. An id past 3 would index outside this list once a listed
            // decal is found.
            List<List<string>> textures_by_element = new List<List<string>>
            {
              reflection_textures,
              summit_textures,
              secrets_textures,
              core_textures,
            };
            // Flattened union of every set, used only to test whether a decal is swappable.
            List<string> all_textures = new List<string>();
            foreach (var s in textures_by_element)
            {
                all_textures.AddRange(s);
            }

            // Decals in this list are swapped only for other ground decals, and the rest only for
            // non-ground ones. Ground decals also get half the vertical correction in
            // DecalConvert.
            List<string> ground_textures = new List<string>
            {
              "9-core/machine_a",
              "10-farewell/glitch_ground",
              "5-temple/statue_a",
              "10-farewell/rock_b",
              "6-reflection/flower_b",
              "9-core/rock_e_ice",
              "9-core/column_bot_a",
              "9-core/nevoa_shovel",
              "10-farewell/hatch",
              "6-reflection/big_crystal_a",
              "5-temple/weird_eye_hole",
            };
            DecalConvert(level, universe_id, textures_by_element, all_textures, ground_textures);
            foreach (PUDecal decal in level.Tracker.GetEntities<PUDecal>())
            {
                decal.OnUniverseChange(universe_id);
            }

            foreach (Backdrop bg in level.Background.Backdrops)
            {
                ModifyBackdropVisibility(bg);
            }
            foreach (Backdrop bg in level.Foreground.Backdrops)
            {
                ModifyBackdropVisibility(bg);
            }

            // Each rule scans every entity in the level by short type name. Entities of types with
            // no rule keep their current Active and Visible state.
            foreach (var entry in entity_data)
            {
                List<Entity> ents = level.Entities.ToList().FindAll(x => x.GetType().Name == entry.type_name);
                foreach (Entity ent in ents)
                {
                    ent.Active = entry.active_elements.Contains(universe_id);
                    // An active entity is always drawn; an inactive one only when its rule allows
                    // it.
                    ent.Visible = ent.Active || entry.visibile_when_inactive;
                }
            }

            // Guards the index, so ids beyond the colour list skip recolouring.
            if (universe_id < switch_colors.Count) SpinnerColorConvert(level, switch_colors[universe_id]);

            ZalrotraHelper.Session.universe_id = universe_id;

            // Backdrops tagged with the "p_universe_" prefix are forced visible only when the tag
            // names this id. For example, id 2 shows "p_universe_2" and hides "p_universe_1".
            // Untagged backdrops are untouched, and with several such tags the last one checked
            // decides.
            void ModifyBackdropVisibility(Backdrop bg)
            {
                foreach (string tag in bg.Tags)
                {
                    if (tag.StartsWith("p_universe_"))
                    {
                        bg.ForceVisible = tag == "p_universe_" + universe_id.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Sets the colour on every Image component of the spinner's private filler entity, found
        /// through reflection, and then on the spinner's own Images. The spinner's CrystalColor
        /// field is not changed here.
        /// </summary>
        private static void SingleSpinnerConvertColor(CrystalStaticSpinner speen, Color color)
        {
            // ASSUMES speen.color == Color.Red
            // Performs horrible black magic to effectively change the colour
            // of the crystal spinner. I apologise for this code to future me.
            FieldInfo fillerinfo = ZalrotraHelper.getField(speen, "filler");
            if (fillerinfo != null)
            {
                Entity filler = (Entity)fillerinfo.GetValue(speen);
                // If spinner is on red blocks (which denote that the spinner is to be removed)
                // we bypass this entire process.
                if (filler != null)
                {
                    foreach (var component in filler.Components)
                    {
                        Image comp_as_image = component as Image;
                        if (comp_as_image != null) { comp_as_image.Color = color; }
                    }
                }
            }
            var components = speen.Components.GetAll<Image>();
            foreach (var image in components)
            {
                image.Color = color;
            }
        }

        /// <summary>
        /// Applies the same colour to every spinner the helper returns.
        /// </summary>
        private static void SpinnerColorConvert(Level level, Color color)
        {
            foreach (CrystalStaticSpinner speen in ZalrotraHelper.entitiesOfType<CrystalStaticSpinner>(level))
            {
                SingleSpinnerConvertColor(speen, color);
            }
        }

        /// <summary>
        /// Each decal whose Name equals "decals/" plus a listed path is replaced by a random path
        /// from the chosen universe's set, kept to the same ground or non-ground group. If that
        /// group is empty the decal is left alone. For example, ground "decals/9-core/machine_a" in
        /// universe 0 can become rock_b, flower_b or big_crystal_a.
        /// </summary>
        private static void DecalConvert(Level level, int element, List<List<string>> textures_by_element,
          List<string> all_textures, List<string> ground_textures)
        {
            foreach (Decal dec in level.Entities.OfType<Decal>())
            {
                if (all_textures.Select(x => "decals/" + x).ToList().Contains(dec.Name))
                {
                    List<string> available_textures = textures_by_element[element];
                    bool is_ground = ground_textures.Select(x => "decals/" + x).Contains(dec.Name);
                    if (is_ground) { available_textures = available_textures.FindAll(x => ground_textures.Contains(x)); }
                    else { available_textures = available_textures.FindAll(x => !ground_textures.Contains(x)); }
                    if (available_textures.Count <= 0) { continue; }

                    Decal replace = new Decal(available_textures[Calc.Random.Next(0, available_textures.Count)], dec.Position,
                      dec.Scale, dec.Depth);
                    // Moves the replacement left by the width difference. For example, a 24-wide
                    // replacement for a 16-wide decal moves 8 pixels left.
                    replace.Position.X -= (replace.Width - dec.Width);
                    // Heights come from the first frame of each decal's private textures list. For
                    // example, a 32-tall replacement for a 16-tall decal moves up 8 pixels when
                    // ground and 16 otherwise.
                    List<MTexture> new_tex = (List<MTexture>)ZalrotraHelper.getFieldValue(replace, "textures");
                    List<MTexture> old_tex = (List<MTexture>)ZalrotraHelper.getFieldValue(dec, "textures");
                    if (is_ground) { replace.Position.Y -= (new_tex[0].Height - old_tex[0].Height) / 2; }
                    else { replace.Position.Y -= (new_tex[0].Height - old_tex[0].Height); }

                    // The original is removed and the replacement added, so the new decal keeps
                    // the scale and depth copied above.
                    dec.RemoveSelf();
                    level.Add(replace);
                }
            }
        }

        /// <summary>
        /// Rewrites background tiles in a marker's area from the marker's tile for this id, or from
        /// initial_bg_data. It autotiles the area and writes textures for columns l..r and rows
        /// t..b inclusive.
        /// </summary>
        private static void BGEdit(Level level, int element, LiminalTileMarker marker,
          int l /*left bound*/, int r, int t, int b, bool has_key)
        {
            // There is no need to perform boundary checking as one requirement of LiminalMarkers is that
            // the wider area they are in must also have tile entities loaded

            VirtualMap<char> data = new VirtualMap<char>(r - l + 2, b - t + 2, '0');
            for (int axis1 = l - 1; axis1 <= r + 1; axis1++)
            {
                for (int axis2 = t - 1; axis2 <= b + 1; axis2++)
                {
                    char tile = has_key ? marker.universe_tile(element) : initial_bg_data[axis1, axis2];
                    level.BgData[axis1, axis2] = tile;
                    data[axis1 - l, axis2 - t] = tile;
                }
            }

            Autotiler.Generated tileset = GFX.BGAutotiler.GenerateMap(data, true);
            for (int ax1 = l; ax1 <= r; ax1++)
            {
                for (int ax2 = t; ax2 <= b; ax2++)
                {
                    level.BgTiles.Tiles.Tiles[ax1, ax2] = tileset.TileGrid.Tiles[ax1 - l, ax2 - t];
                }
            }
        }
        /// <summary>
        /// Foreground counterpart of BGEdit. It also sets collision directly from whether each tile
        /// is not '0', before autotiling.
        /// </summary>
        private static void FGEdit(Level level, int element, LiminalTileMarker marker,
          int l /*left bound*/, int r, int t, int b, bool has_key)
        {
            // There is no need to perform boundary checking as one requirement of LiminalMarkers is that
            // the wider area they are in must also have tile entities loaded

            VirtualMap<char> data = new VirtualMap<char>(r - l + 2, b - t + 2, '0');
            for (int axis1 = l - 2; axis1 <= r + 2; axis1++)
            {
                for (int axis2 = t - 2; axis2 <= b + 2; axis2++)
                {
                    char tile = has_key ? marker.universe_tile(element) : initial_tile_data[axis1, axis2];
                    level.SolidsData[axis1, axis2] = tile;
                    data[axis1 - l, axis2 - t] = tile;
                    ((Grid)level.SolidTiles.Collider).Data[axis1, axis2] = (tile != '0');
                }
            }

            Autotiler.Generated tileset = GFX.FGAutotiler.GenerateMap(data, true);
            for (int ax1 = l; ax1 <= r; ax1++)
            {
                for (int ax2 = t; ax2 <= b; ax2++)
                {
                    level.SolidTiles.Tiles.Tiles[ax1, ax2] = tileset.TileGrid.Tiles[ax1 - l, ax2 - t];
                }
            }
        }

        /// <summary>
        /// Picks one flag uniformly. Every background backdrop is forced visible only if its tags
        /// contain it, so all others are hidden.
        /// </summary>
        public static void RandomiseForceFlag(Level level, List<string> flags)
        {
            string chosen = Calc.Choose<string>(Calc.Random, flags);
            foreach (Backdrop b in level.Background.Backdrops)
            {
                b.ForceVisible = b.Tags.Contains(chosen);

            }
        }

        /// <summary>
        /// Without a snapshot there is nothing to restore to, so it only logs and returns.
        /// </summary>
        public static void ResetRoomFGTiles(Level level)
        {
            if (initial_tile_data == null)
            {
                ZalrotraHelper.Log("Resetting only works if a ParallelUniverseManager entity exists in the map. Use Command pum_add");
                return;
            }
            // Converts the room's TileBounds to map-relative tiles. For example, a room at tile
            // column 100 in a map starting at column 20 gives X = 80, which is the index space of
            // SolidsData and the snapshot.
            Rectangle mbounds = level.Session.MapData.TileBounds;
            Rectangle lbounds = level.Session.LevelData.TileBounds;
            Rectangle tbounds = new Rectangle(lbounds.X - mbounds.X, lbounds.Y - mbounds.Y,
                        lbounds.Width, lbounds.Height);
            Rectangle modify_bounds = tbounds;

            VirtualMap<char> data = new VirtualMap<char>(modify_bounds.Width + 2,
                        modify_bounds.Height + 2, '0');
            for (int axis1 = -1; axis1 < modify_bounds.Width + 1; axis1++)
            {
                for (int axis2 = -1; axis2 < modify_bounds.Height + 1; axis2++)
                {
                    data[axis1, axis2] = level.SolidsData[axis1 +
                                level.LevelSolidOffset.X, axis2 + level.LevelSolidOffset.Y];
                }
            }

            // Only cells that are solid now get their snapshot tile back. Cells that are air now
            // stay air even if they were solid originally.
            for (int ax1 = 0; ax1 < modify_bounds.Width; ax1++)
            {
                for (int ax2 = 0; ax2 < modify_bounds.Height; ax2++)
                {
                    int level_x = ax1 + modify_bounds.X;
                    int level_y = ax2 + modify_bounds.Y;
                    if (level.SolidsData[level_x, level_y] == '0') { continue; }
                    level.SolidsData[level_x, level_y] = initial_tile_data[level_x, level_y];
                    data[ax1, ax2] = level.SolidsData[level_x, level_y];
                }
            }
            // The textures loops include Width and Height, one past the room, and collision
            // follows texture presence.
            Autotiler.Generated newFgTiles = GFX.FGAutotiler.GenerateMap(data, true);
            VirtualMap<bool> collision_data = ((Grid)level.SolidTiles.Collider).Data;
            for (int ax1 = 0; ax1 <= modify_bounds.Width; ax1++)
            {
                for (int ax2 = 0; ax2 <= modify_bounds.Height; ax2++)
                {
                    int level_x = ax1 + modify_bounds.X;
                    int level_y = ax2 + modify_bounds.Y;
                    MTexture texture = newFgTiles.TileGrid.Tiles[ax1, ax2];
                    level.SolidTiles.Tiles.Tiles[level_x, level_y] = texture;
                    collision_data[level_x, level_y] = (texture != null);
                }
            }
        }

        /// <summary>
        /// Each solid cell, with probability chance, becomes a random id from tiles, while air is
        /// never touched. With chance 1 every solid cell changes; with 0.25 about a quarter do.
        /// glitch adds a short glitch effect afterwards.
        /// </summary>
        public static void RandomiseRoomFGTiles(Level level, char[] tiles, float chance = 1f, bool glitch = false)
        {
            Rectangle mbounds = level.Session.MapData.TileBounds;
            Rectangle lbounds = level.Session.LevelData.TileBounds;
            Rectangle tbounds = new Rectangle(lbounds.X - mbounds.X, lbounds.Y - mbounds.Y,
                        lbounds.Width, lbounds.Height);
            Rectangle modify_bounds = tbounds;

            VirtualMap<char> data = new VirtualMap<char>(modify_bounds.Width + 2,
                        modify_bounds.Height + 2, '0');
            for (int axis1 = -1; axis1 < modify_bounds.Width + 1; axis1++)
            {
                for (int axis2 = -1; axis2 < modify_bounds.Height + 1; axis2++)
                {
                    data[axis1, axis2] = level.SolidsData[axis1 +
                                level.LevelSolidOffset.X, axis2 + level.LevelSolidOffset.Y];
                }
            }

            for (int ax1 = 0; ax1 < modify_bounds.Width; ax1++)
            {
                for (int ax2 = 0; ax2 < modify_bounds.Height; ax2++)
                {
                    if (Calc.Random.NextDouble() > chance) { continue; }
                    int level_x = ax1 + modify_bounds.X;
                    int level_y = ax2 + modify_bounds.Y;
                    if (level.SolidsData[level_x, level_y] == '0') { continue; }
                    char tile = Calc.Choose(Calc.Random, tiles);
                    level.SolidsData[level_x, level_y] = tile;
                    data[ax1, ax2] = tile;
                }
            }
            Autotiler.Generated newFgTiles = GFX.FGAutotiler.GenerateMap(data, true);
            VirtualMap<bool> collision_data = ((Grid)level.SolidTiles.Collider).Data;
            for (int ax1 = 0; ax1 <= modify_bounds.Width; ax1++)
            {
                for (int ax2 = 0; ax2 <= modify_bounds.Height; ax2++)
                {
                    int level_x = ax1 + modify_bounds.X;
                    int level_y = ax2 + modify_bounds.Y;
                    MTexture texture = newFgTiles.TileGrid.Tiles[ax1, ax2];
                    level.SolidTiles.Tiles.Tiles[level_x, level_y] = texture;
                    collision_data[level_x, level_y] = (texture != null);
                }
            }
            if (glitch)
            {
                GlitchEffect g = new GlitchEffect(GlitchEffect.Duration.Short, false);
                level.Add(g);
                g.Invoke();
            }
        }

        /// <summary>
        /// Every non-air cell in the room becomes tileID, and air stays air. The rebuild and the
        /// glitch option match RandomiseRoomFGTiles.
        /// </summary>
        public static void SetRoomFGTiles(Level level, char tileID, bool glitch = false)
        {
            Rectangle mbounds = level.Session.MapData.TileBounds;
            Rectangle lbounds = level.Session.LevelData.TileBounds;
            Rectangle tbounds = new Rectangle(lbounds.X - mbounds.X, lbounds.Y - mbounds.Y,
                        lbounds.Width, lbounds.Height);
            Rectangle modify_bounds = tbounds;

            VirtualMap<char> data = new VirtualMap<char>(modify_bounds.Width + 2,
                        modify_bounds.Height + 2, '0');
            for (int axis1 = -1; axis1 < modify_bounds.Width + 1; axis1++)
            {
                for (int axis2 = -1; axis2 < modify_bounds.Height + 1; axis2++)
                {
                    data[axis1, axis2] = level.SolidsData[axis1 +
                                level.LevelSolidOffset.X, axis2 + level.LevelSolidOffset.Y];
                }
            }

            for (int ax1 = 0; ax1 < modify_bounds.Width; ax1++)
            {
                for (int ax2 = 0; ax2 < modify_bounds.Height; ax2++)
                {
                    int level_x = ax1 + modify_bounds.X;
                    int level_y = ax2 + modify_bounds.Y;
                    if (level.SolidsData[level_x, level_y] == '0') { continue; }
                    level.SolidsData[level_x, level_y] = tileID;
                    data[ax1, ax2] = tileID;
                }
            }
            Autotiler.Generated newFgTiles = GFX.FGAutotiler.GenerateMap(data, true);
            VirtualMap<bool> collision_data = ((Grid)level.SolidTiles.Collider).Data;
            for (int ax1 = 0; ax1 <= modify_bounds.Width; ax1++)
            {
                for (int ax2 = 0; ax2 <= modify_bounds.Height; ax2++)
                {
                    int level_x = ax1 + modify_bounds.X;
                    int level_y = ax2 + modify_bounds.Y;
                    MTexture texture = newFgTiles.TileGrid.Tiles[ax1, ax2];
                    level.SolidTiles.Tiles.Tiles[level_x, level_y] = texture;
                    collision_data[level_x, level_y] = (texture != null);
                }
            }
            if (glitch)
            {
                GlitchEffect g = new GlitchEffect(GlitchEffect.Duration.Short, false);
                level.Add(g);
                g.Invoke();
            }
        }

        public override void Update()
        {
            base.Update();
            var level = SceneAs<Level>();

            // Forced randomisation runs on each interval tick, independently of the room-name
            // effects below.
            if (force_randomisation_time != 0 && forced_fg_tiles != null)
            {
              if (level.OnInterval(force_randomisation_time))
              {
                  RandomiseRoomFGTiles(level, forced_fg_tiles, force_randomisation_chance);
              }
            }

            // The effect family is chosen from the current room name's prefix, or its suffix for
            // secrets rooms.
            bool timed = LevelStartsWith("c02") || LevelStartsWith("c03") || LevelStartsWith("c04") || LevelStartsWith("c06");
            bool farewell = LevelStartsWith("c13r");
            bool reflection = LevelStartsWith("c14r");
            bool chapter15 = LevelStartsWith("c15r");
            bool secrets = level.Session.Level.EndsWith("owOC");

            bool lizard = reflection || chapter15;
            Player player = level.Tracker.GetEntity<Player>();
            // In secrets rooms, spinners within 40 pixels of the player whose first Image is not
            // already red are switched to red in both their color field and their images.
            if (player != null && secrets)
            {
                foreach (CrystalStaticSpinner spinner in ZalrotraHelper.entitiesOfType<CrystalStaticSpinner>(level))
                {
                    // !!! More efficient to make a special spinner class for this but this requires lots of work.
                    // The interactions of 'crystal spinner color' with 'removal from the world' are complex to untangle
                    Color col = Color.Red;
                    Image img = spinner.Components.Get<Image>();
                    if (img == null || img.Color == col || Vector2.Distance(spinner.Position, player.Position) > 40) { continue; }
                    ZalrotraHelper.setObjectField(spinner, "color", CrystalColor.Red);
                    SingleSpinnerConvertColor(spinner, col);
                }
            }

            // Every effect below needs one of the room families and a player.
            if (!(timed || lizard || secrets || farewell) || player == null) return;

            // Seconds per beat. Lizard rooms pick a new backdrop flag once per beat.
            float beat_time = 1.848f;

            float normalisation;
            if (player.OnGround()) { normalisation = normalise_ground_tiles; }
            else { normalisation = normalise_air_tiles; }

            float squared_norm = normalisation * normalisation;
            // Cells count as core when their squared tile distance is below 5. That is 13 cells:
            // the player's tile, the 8 around it, and the 4 two steps away in a straight line.
            float squared_core = 5;

            bool modify = lizard && level.OnInterval(beat_time);

            // Reads the two digits at positions 4 and 5 of the room name; for example "c14r07"
            // gives 7. chapter15 rooms always use 40. A name without digits there throws.
            int data_index = int.Parse(level.Session.Level.Substring(4, 2));
            if (chapter15) data_index = 40;

            // The flip chance grows with the index: 7 gives 0.1175, and 40 gives 0.2.
            float normal_ture_false_prob = 0.1f + data_index / 400.0f;

            float normal_max_time;
            // Later rooms flip faster. For example, index 7 gives 1.848 / 4 = 0.462 seconds, and
            // 40 gives 1.848 / 16 = 0.1155 seconds.
            if (data_index < 7) { normal_max_time = beat_time / 2; }
            else if (data_index < 12) { normal_max_time = beat_time / 4; }
            else if (data_index < 26) { normal_max_time = beat_time / 8; }
            else { normal_max_time = beat_time / 16; }

            Rectangle mbounds = level.Session.MapData.TileBounds;
            Rectangle lbounds = level.Session.LevelData.TileBounds;
            Rectangle tbounds = new Rectangle(lbounds.X - mbounds.X, lbounds.Y - mbounds.Y,
                        lbounds.Width, lbounds.Height);

            Rectangle modify_bounds = new Rectangle();

            // Places an 80 by 46 tile window centred on the player: the player's tile within the
            // room minus 40 and 23, made map-relative through tbounds.
            modify_bounds.X = tbounds.X - 40 + ((int)player.Position.X / 8 - lbounds.X);
            modify_bounds.Y = tbounds.Y - 23 + ((int)player.Position.Y / 8 - lbounds.Y);
            modify_bounds.Width = 80;
            modify_bounds.Height = 46;

            // Despite its name, this copies foreground SolidsData for the window plus a one-tile
            // margin. It is the autotiler's input.
            VirtualMap<char> bg_tile_view = new VirtualMap<char>(modify_bounds.Width + 2,
                        modify_bounds.Height + 2, '0');
            for (int axis1 = -1; axis1 < modify_bounds.Width + 1; axis1++)
            {
                for (int axis2 = -1; axis2 < modify_bounds.Height + 1; axis2++)
                {
                    bg_tile_view[axis1, axis2] = level.SolidsData[axis1 +
                                modify_bounds.X, axis2 + modify_bounds.Y];
                }
            }
            // Marks the cells changed this frame; in lizard, timed and secrets rooms only those
            // cells receive generated textures.
            VirtualMap<bool> prod = new VirtualMap<bool>(modify_bounds.Width + 2,
                        modify_bounds.Height + 2, false);
            for (int axis1 = 0; axis1 < modify_bounds.Width; axis1++)
            {
                for (int axis2 = 0; axis2 < modify_bounds.Height; axis2++)
                {
                    int level_x = axis1 + modify_bounds.X;
                    int level_y = axis2 + modify_bounds.Y;

                    // Reads the snapshot, so cells that were air originally are never altered.
                    char data = initial_tile_data[level_x, level_y];
                    if (data == '0') { continue; }
                    // Tile offset from the player's centre tile, in the same map-relative
                    // coordinates as level_x and level_y.
                    float dx = level_x - tbounds.X - ((int)player.Center.X / 8 - lbounds.X);
                    float dy = level_y - tbounds.Y - ((int)player.Center.Y / 8 - lbounds.Y);
                    float dist = dx * dx + dy * dy; // DOES NOT TAKE SQRT

                    bool standard = dist < squared_core;
                    if (timed || secrets)
                    {
                        char tiletype = '0';
                        if (standard)
                        {
                            // Each cell that still matches its original type is converted once to
                            // its pair. IsUnchangedTile needs the snapshot and the current tile to
                            // agree, so a converted cell never converts again.
                            if (timed)
                            {
                                if (IsUnchangedTile('h', level_x, level_y)) { tiletype = 'l'; }
                                else if (IsUnchangedTile('C', level_x, level_y)) { tiletype = 'H'; }
                                else if (IsUnchangedTile('l', level_x, level_y)) { tiletype = 'm'; }
                                else if (IsUnchangedTile('m', level_x, level_y)) { tiletype = 'g'; }
                                else if (IsUnchangedTile('n', level_x, level_y)) { tiletype = 'G'; }
                            }
                            // In the original game this is blocked from appearing (see chapter 11)
                            else if (secrets)
                            {
                                if (IsUnchangedTile('8', level_x, level_y))
                                {
                                    tiletype = 'n';
                                }
                            }

                            if (tiletype != '0')
                            {
                                level.SolidsData[level_x, level_y] = tiletype;
                                bg_tile_view[axis1, axis2] = tiletype;
                                prod[axis1, axis2] = true;
                            }
                        }
                    }
                    else if (lizard && level.OnInterval(normal_max_time))
                    {
                        if (Calc.Random.NextDouble() < normal_ture_false_prob)
                        {
                            char set_tile;
                            if (level.SolidsData[level_x, level_y] != data)
                            {
                                set_tile = initial_tile_data[level_x, level_y];
                            }
                            else
                            {
                                // Choose while excluding the current universe so it is guaranteed
                                // to change
                                var allowed = (new char[]{
                  'b', 'c', 'd', 'e', 'g', 'h', 'j', 'k', 'l', 'm', 'E', 'C', 'C',
                  'n', 'A', 'M', 'P'}).ToList();
                                allowed.Remove(level.SolidsData[level_x, level_y]);
                                allowed.Remove(initial_tile_data[level_x, level_y]);
                                set_tile = Calc.Choose(Calc.Random, allowed);
                            }
                            level.SolidsData[level_x, level_y] = set_tile;
                            bg_tile_view[axis1, axis2] = set_tile;
                            prod[axis1, axis2] = true;
                        }
                        else
                        {
                            prod[axis1, axis2] = (level.SolidsData[level_x, level_y] != data);
                            level.SolidsData[level_x, level_y] = data;
                            bg_tile_view[axis1, axis2] = data;
                        }
                    }
                }
            }
            // Autotiles the whole window once, and the writes below pick which of its textures to
            // keep.
            Autotiler.Generated newFgTiles = GFX.FGAutotiler.GenerateMap(bg_tile_view, true);
            VirtualMap<bool> collision_data = ((Grid)level.SolidTiles.Collider).Data;

            for (int axis1 = 0; axis1 <= modify_bounds.Width; axis1++)
            {
                for (int axis2 = 0; axis2 <= modify_bounds.Height; axis2++)
                {
                    int level_x = modify_bounds.X + axis1;
                    int level_y = modify_bounds.Y + axis2;

                    float dx = level_x - tbounds.X - ((int)player.Center.X / 8 - lbounds.X);
                    float dy = level_y - tbounds.Y - ((int)player.Center.Y / 8 - lbounds.Y);
                    float dist = dx * dx + dy * dy;

                    // In lizard and farewell rooms, cells within the normalisation radius get back
                    // their original tile and texture, keeping the player's surroundings intact.
                    // Farther out, only lizard rooms show their changed cells. Timed and secrets
                    // rooms show changes only inside the core radius.
                    if (lizard | farewell)
                    {
                        if (dist < squared_norm)
                        {
                            // If we're in the danger zone and a vital block is at risk, restore it automatically.
                            RestoreInitialTile(axis1, axis2, level_x, level_y);
                        }
                        else if (!farewell)
                        {
                            if (!prod[axis1, axis2]) { continue; }
                            SetGeneratedTile(axis1, axis2);
                        }
                    }
                    else if (timed | secrets)
                    {
                        if (dist < squared_core)
                        {
                            if (!prod[axis1, axis2]) { continue; }
                            SetGeneratedTile(axis1, axis2);
                        }
                    }
                }
            }

            // On interval ticks in lizard rooms, spinners at least normalise_air_tiles * 8 pixels
            // away may, with the flip chance, take one of the three colours.
            if (lizard && level.OnInterval(normal_max_time))
            {
                foreach (CrystalStaticSpinner spinner in ZalrotraHelper.entitiesOfType<CrystalStaticSpinner>(level))
                {
                    if (Vector2.Distance(spinner.Position, player.Position) < normalise_air_tiles * 8) { continue; }
                    // Equal Chance to become one of 3 colours
                    if (Calc.Random.NextDouble() >= normal_ture_false_prob) { continue; }
                    Color[] colours = { Color.White, Color.Yellow, Color.Red };
                    Color chosen = Calc.Choose(Calc.Random, colours);
                    SingleSpinnerConvertColor(spinner, chosen);
                }
            }

            // Once per beat in lizard rooms, RandomiseForceFlag shows one of these five tagged
            // backgrounds.
            if (modify)
            {
                List<string> textures = new List<string> { "sg_sea", "sg_core", "sg_summit", "sg_temple", "sg_summit2" };
                string sg_flag = Calc.Choose(Calc.Random, textures);

                RandomiseForceFlag(level, textures);
            }

            // Helper method for checking the Level name
            bool LevelStartsWith(string name)
            {
                return level.Session.Level.StartsWith(name);
            }

            // True only when the cell both started as v and still is v.
            bool IsUnchangedTile(char v, int level_x, int level_y)
            { return initial_tile_data[level_x, level_y] == v && level.SolidsData[level_x, level_y] == v; }

            // Restores the saved texture instead of autotiling, so neighbouring generated tiles
            // are not re-blended; collision follows texture presence.
            void RestoreInitialTile(int x, int y, int level_x, int level_y)
            {
                level.SolidsData[level_x, level_y] = initial_tile_data[level_x,
                            level_y];
                MTexture texture = initial_texture_data[x + modify_bounds.X, y +
                            modify_bounds.Y];
                level.SolidTiles.Tiles.Tiles[x + modify_bounds.X, y + modify_bounds.Y]
                            = texture;
                collision_data[x + modify_bounds.X, y + modify_bounds.Y] = (texture
                            != null);
            }

            void SetGeneratedTile(int x, int y)
            {
                // If we're not in the danger zone, just set the random tile.
                // NOTE: There's a bug: the randomised FG tiles will never change as updates
                // are needed. This is okay for now but will necessitate some refactoring.
                MTexture texture = newFgTiles.TileGrid.Tiles[x, y];
                level.SolidTiles.Tiles.Tiles[x + modify_bounds.X, y + modify_bounds.Y]
                            = texture;
                collision_data[x + modify_bounds.X, y + modify_bounds.Y] = (texture
                            != null);
            }
        }
    }
}
