/*
 * Integration tests that load small generated maps, step the game, and check what the
 * ZalrotraHelper entities, triggers and console commands do to tile rows, entity state, session
 * data, audio and the active scene. Each test builds its rooms from entity strings. It drives the
 * scene with Host.Step for frames, Host.Run for console commands, and direct changes to the
 * player's position. Short helpers read one 40-tile row back from SolidsData, or reduce it to its
 * distinct tile characters, so the assertions stay compact. Some tests change global state such as
 * Calc.Random, Input.Grab.Check, Assists.Invincible or Engine.TimeRate.
 */
using System;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.ZalrotraHelper;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Utils;
using Xunit;
using Z = Celeste.Mod.ZalrotraHelper.ZalrotraHelper;

namespace ZalrotraHelper.Tests
{
    public class WorldTests : ModuleTest
    {
        /// <summary>
        /// Looked up through the tracker on every use, so once the player has died and been removed
        /// it yields null, as the kill-trigger test asserts.
        /// </summary>
        private static Player P => Engine.Scene.Tracker.GetEntity<Player>();
        /// <summary>
        /// Judging by the assertions, universe 1 uses the second colour (blue) and universe 2 the
        /// third (red). Callers pass extra fields starting with a comma.
        /// </summary>
        private static string Pum(string a = "") => Maps.E("Zalrotra/ParallelUniverseManager", "'switch_colors':'ffffff,0000ff,ff0000,666666'" + a);
        /// <summary>
        /// A 16x20 area at y 140. Tests put one at x 32, which the player touches right after
        /// loading, and one at x 192, which Move(200) reaches.
        /// </summary>
        private static string Box(string name, int x, string a = "") => Maps.E(name, $"'x':{x},'y':140,'width':16,'height':20" + a);
        /// <summary>
        /// Reads columns 0 to 39 of row y as one character per tile. That is the full width of
        /// every room built by Play.
        /// </summary>
        private static string Tiles(Level l, int y) => new string(Enumerable.Range(0, 40).Select(x => l.SolidsData[x, y]).ToArray());
        /// <summary>
        /// Sorted distinct characters, e.g. "b1a1" gives "1ab", so a random fill can be checked
        /// without knowing the exact order.
        /// </summary>
        private static string Kinds(string t) => string.Concat(t.Distinct().OrderBy(c => c));
        /// <summary>
        /// Steps once after the move so triggers and collisions at the new position are processed
        /// before any assertion.
        /// </summary>
        private static void Move(float x) { P.X = x; Host.Step(); }

        /// <summary>
        /// String.Replace swaps every run of forty '1' characters in the room's tile text for the
        /// requested tile, so passing '1' leaves the room unchanged.
        /// </summary>
        private static Level Play(string room, char tile, params string[] e) =>
            Host.Play(Maps.Map("", new string[0], Maps.Room(room, 0, e.Prepend(Maps.Player).ToArray()).Replace(new string('1', 40), new string(tile, 40))));

        [Fact]
        public void SwitchTouchedChangesTheUniverse()
        {
            // Backdrops tagged per universe; after switching to universe 1, only the first is
            // expected to be forced visible.
            string bg(int n) => Maps.E("ZalrotraHelper/BubbleEffect", $"'tag':'p_universe_{n}'");
            string decal(string t) => Maps.E("decal", $"'x':10,'y':10,'texture':'{t}.png'");
            // The later assertions show the effect in universe 1: the collectible is inactive and
            // hidden, the refill listed for 3;1 stays active and visible, and the spinner marked
            // true stays visible but inactive and turns blue.
            string room = Maps.Room("a", 0, Maps.Player, Pum(",'entity_data':'Collectible|2|false,Refill|3;1|false,CrystalStaticSpinner|2|true'"),
                Maps.E("Zalrotra/LiminalSwitch", "'x':40,'y':148,'element':1"), Maps.E("Zalrotra/LiminalSwitch", "'x':200,'y':148,'element':2"),
                Maps.E("Zalrotra/LiminalTileMarker", "'x':64,'y':160,'width':16,'height':8,'tiles':'1|0,2|k'"),
                Maps.E("Zalrotra/LiminalTileMarker", "'x':96,'y':160,'width':8,'height':8,'tiles':'2|k'"),
                Maps.E("Zalrotra/PUDecal", "'x':120,'y':100,'decals':'1|pu/one'"),
                Maps.E("ZalrotraHelper/Collectible", "'x':250"), Maps.E("refill", "'x':280"), Maps.E("spinner", "'x':150"));
            // Inserts an fgdecals block just before the room string's last two characters, so it
            // ends up inside the room.
            room = room.Insert(room.Length - 2, "," + Maps.E("fgdecals", "", decal("6-reflection/flower_b"), decal("5-temple/bg_eye_b")));
            Level level = Host.Play(Maps.Map("", new[] { bg(1), bg(2) }, room));
            // Sets every room tile to 'x' except those fixed by markers for the current universe.
            Host.Run("pum_room_set x");
            Host.Step();

            Assert.Equal(1, Z.Session.universe_id);
            // The 16-wide marker at x 64 covers columns 8 and 9 and gives '0' in universe 1. The
            // marker at x 96 covers column 12 and lists only universe 2, so that tile keeps '1'.
            Assert.Equal("xxxxxxxx00xx1" + new string('x', 27), Tiles(level, 20));
            VirtualMap<bool> solid = ((Grid)level.SolidTiles.Collider).Data;
            // Tile '0' leaves column 8 non-solid, while column 12 stays solid.
            Assert.Equal((false, true), (solid[8, 20], solid[12, 20]));
            Decal[] d = level.Entities.OfType<Decal>().ToArray();
            Assert.Contains(d[0].Name, new[] { "decals/9-core/machine_a", "decals/9-core/rock_e_ice", "decals/9-core/column_bot_a", "decals/9-core/nevoa_shovel" });
            Assert.Contains(d[1].Name, new[] { "decals/9-core/fossil_a", "decals/9-core/heart_bevel_c", "decals/9-core/fossil_b" });
            Assert.Equal(("decals/pu/one", new Vector2(120, 100)), (d[2].Name, d[2].Position));
            Assert.Equal(new[] { true, false }, level.Foreground.Backdrops.Select(b => b.ForceVisible));
            Entity[] ents = { level.Entities.FindFirst<Collectible>(), level.Entities.FindFirst<Refill>(), level.Entities.FindFirst<CrystalStaticSpinner>() };
            Assert.Equal(new[] { (false, false), (true, true), (false, true) }, ents.Select(e => (e.Active, e.Visible)));
            Assert.Equal(Color.Blue, ents[2].Components.Get<Image>().Color);
            Assert.Equal("event:/game/09_core/switch_to_cold", Audio.Active.Last().Path);

            LiminalSwitch[] sw = level.Entities.FindAll<LiminalSwitch>().ToArray();
            // Rendered first because the image visibility and colours checked next are read after
            // rendering.
            Array.ForEach(sw, s => s.Render());
            Assert.Equal((false, true, true, Color.Blue), (sw[0].active_image.Visible, sw[0].inactive_image.Visible, sw[0].bottom_lever_image.Visible, sw[0].top_lever_image.Color));
            Assert.Equal((true, true, Color.Red), (sw[1].active_image.Visible, sw[1].top_lever_image.Visible, sw[1].active_image.Color));

            Host.Exit();
            // Leaving the level must clear the static snapshots kept by the manager.
            Assert.All(new object[] { ParallelUniverseManager.initial_tile_data, ParallelUniverseManager.initial_texture_data, ParallelUniverseManager.initial_bg_data }, Assert.Null);
        }

        [Fact]
        public void SolidOverlapSwitchesAfterCooldownAndTransitionReapplies()
        {
            // TwoRooms takes the entities of room a, then those of room b. Room b starts 40 tiles
            // to the right, so its marker at x 8 lands on SolidsData column 41.
            Level level = Host.Play(Maps.TwoRooms(new[] { Maps.Player, Pum(), Maps.E("Zalrotra/LiminalSwitch", "'x':200,'y':176,'element':2"), Maps.E("Zalrotra/LiminalSwitch", "'x':120,'y':148,'element':1") },
                Maps.E("Zalrotra/LiminalTileMarker", "'x':8,'y':160,'width':8,'height':8,'tiles':'2|k'")));
            Host.Step();
            Assert.Equal(2, Z.Session.universe_id);
            Move(120);
            P.X = 40;
            // Standing away from both switches, the universe moves to 1 within 55 frames and back
            // to 2 six frames later.
            Host.Step(55);
            Assert.Equal(1, Z.Session.universe_id);
            Host.Step(6);
            Assert.Equal(2, Z.Session.universe_id);
            Move(330);
            // Entering room b applies universe 2 to its marker tile, while the next column keeps
            // '1'.
            Assert.Equal("k1", "" + level.SolidsData[41, 20] + level.SolidsData[42, 20]);
        }

        [Fact]
        public void CoreRoomsChangeUnchangedTilesNearThePlayer()
        {
            Level level = Play("c02r01", 'h', Pum());
            Host.Step(2);
            // Only columns 4 to 6, next to the player, change from 'h' to 'l'; the columns on
            // either side stay 'h'.
            Assert.Equal("hlllh", Tiles(level, 20).Substring(3, 5));
        }

        [Fact]
        public void SecretRoomsTurnTile8AndNearSpinnersRed()
        {
            Level level = Play("c11r01owOC", '8', Pum(), Maps.E("spinner", "'x':60,'y':150"), Maps.E("spinner", "'x':200,'y':150"));
            Host.Step();
            // Tile '8' becomes 'n' in this room.
            Assert.Equal('n', level.SolidsData[5, 20]);
            var s = level.Entities.FindAll<CrystalStaticSpinner>();
            // Only the spinner at x 60, near the player, turns red; the one at x 200 stays white.
            // The spinner's private color field changes too.
            Assert.Equal(new[] { Color.Red, Color.White }, s.Select(x => x.Components.Get<Image>().Color));
            Assert.Equal(CrystalColor.Red, new DynData<CrystalStaticSpinner>(s[0])["color"]);
        }

        [Fact]
        public void LizardRoomsChangeFarTilesOnTheBeat()
        {
            // Seeded so the beat-driven tile changes are reproducible.
            Calc.Random = new Random(7);
            Level level = Play("c14r01", '1', Pum());
            Host.Step(120);
            string row = Tiles(level, 20);
            // The first 11 columns near the player stay '1', while something in the remaining 29
            // columns has changed.
            Assert.Equal(new string('1', 11), row.Substring(0, 11));
            Assert.NotEqual(new string('1', 29), row.Substring(11));
        }

        [Fact]
        public void FarewellRoomsRestoreTilesWithinNormalisation()
        {
            Level level = Play("c13r01", '1', Pum());
            Host.Run("pum_normalisation 2 2");
            Host.Run("pum_room_set x");
            Host.Step();
            // After the 2 2 normalisation, column 5 of row 20 reverts to '1' while the row below
            // keeps the 'x' just set.
            Assert.Equal("1x", "" + level.SolidsData[5, 20] + level.SolidsData[5, 21]);
        }

        [Fact]
        public void ForcedRandomisationRunsOnItsInterval()
        {
            Level level = Play("a", '1', Pum());
            Host.Run("pum_randomisation 0.5 1 z");
            Host.Step(35);
            // Within 35 frames the forced randomisation has filled row 22 entirely with 'z'.
            Assert.Equal(new string('z', 40), Tiles(level, 22));
        }

        [Fact]
        public void SetFGTilesTriggerSetsTilesOnceWithAGlitch()
        {
            Level level = Play("a", '1', Box("ZalrotraHelper/SetFGTilesTrigger", 32, ",'tileId':'q'"));
            Host.Step(2);
            Assert.Equal(new string('q', 40), Tiles(level, 20));
            // The glitch is raised on the frame the tiles are set and is back to zero, with no
            // effect entity left, 20 frames later.
            Assert.True(Glitch.Value > 0f);
            Host.Step(20);
            Assert.Equal(0f, Glitch.Value);
            Assert.Empty(level.Entities.OfType<GlitchEffect>());
            Host.Run("pum_room_set r");
            Move(200);
            Move(40);
            // Re-entering the trigger after the room was set to 'r' does not write 'q' again, so
            // it fires only once.
            Assert.Equal('r', level.SolidsData[0, 20]);
        }

        [Fact]
        public void RandomiseFGTilesTriggerChangesTilesByChance()
        {
            Level level = Play("a", '1', Box("ZalrotraHelper/RandomiseFGTilesTrigger", 32, ",'tileIds':'ab','chance':0.5,'glitch':false"));
            Host.Step(2);
            // With a chance of 0.5, the three rows hold original '1' tiles as well as both new
            // ids.
            Assert.Equal("1ab", Kinds(Tiles(level, 20) + Tiles(level, 21) + Tiles(level, 22)));
            Assert.Empty(level.Entities.OfType<GlitchEffect>());
        }

        [Fact]
        public void PumCommandsWithoutAManagerUntilPumAdd()
        {
            Level level = Play("a", '1', Maps.E("Zalrotra/LiminalSwitch", "'x':200,'y':148,'element':1"));
            level.Entities.FindFirst<LiminalSwitch>().Render();
            // Randomising works without a manager in the room, but resetting prints a single
            // message instead.
            Host.Run("pum_room_random ab");
            string t = Tiles(level, 21);
            Assert.Equal("ab", Kinds(t));
            Host.Run("pum_reset_room");
            Assert.StartsWith("Resetting only works", Assert.Single(Engine.Commands.Output));
            Host.Run("pum_add");
            Host.Step();
            Host.Run("pum_room_set y");
            Host.Run("pum_reset_room");
            // After pum_add, the reset restores the randomised row recorded before the room was
            // set to 'y'.
            Assert.Equal(t, Tiles(level, 21));
            Move(200);
            // The switch added before the manager still works once the manager exists.
            Assert.Equal(1, Z.Session.universe_id);
        }

        [Fact]
        public void CollectibleRecordsOnceAndFlagsItsGroup()
        {
            const string c = "'groupName':'shells','sprite':'objects/boostRefill/idle','sfx':'event:/shell','bobspin':true,'y':150,";
            Level level = Play("a", '1', Maps.E("ZalrotraHelper/Collectible", c + "'x':40,'identifier':'blue'"), Maps.E("ZalrotraHelper/Collectible", c + "'x':200,'identifier':'red'"),
                Maps.E("ZalrotraHelper/Collectible", "'groupName':'stars','identifier':'gold','x':300,'y':150"));
            Host.Step(2);
            // Only the collectible at x 40, at the player's start, is collected after loading, and
            // its sound plays exactly once.
            Assert.Equal(new[] { "blue" }, Z.Session.collectibles["shells"]);
            Assert.Equal(new[] { "collectible_shells_blue_collected" }, level.Session.Flags);
            Assert.Equal(1, Audio.Active.Count(e => e.Path == "event:/shell"));
            // A non-zero sprite offset shows the bob setting is applied.
            Assert.NotEqual(0f, level.Entities.FindFirst<Collectible>().sprite.Y);
            Move(200);
            // The group flag is added only once every collectible in "shells" is taken; the
            // "stars" collectible is not needed.
            Assert.Equal(new[] { "collectible_shells_blue_collected", "collectible_shells_red_collected", "collectible_shells_group_collected" }, level.Session.Flags);
        }

        [Fact]
        public void GrabbedBerryShieldsADeathAndRechargesInNewRooms()
        {
            // Grab is held on the first frame so the player picks up the berry, then released.
            Input.Grab.Check = true;
            Level level = Host.Play(Maps.TwoRooms(new[] { Maps.Player, Maps.E("ZalrotraHelper/ShieldedGoldenBerry", "'x':40,'y':150,'maxShields':1") }));
            Host.Step();
            Input.Grab.Check = false;
            ShieldedGoldenBerry berry = level.Entities.FindFirst<ShieldedGoldenBerry>();
            PlayerDeadBody body = P.Die(-Vector2.UnitY);
            // The shielded death records no death, turns the body direction to UnitX and sends the
            // berry to the default spawn point.
            Assert.Equal((Vector2.UnitX, level.DefaultSpawnPoint, 0), (body.Direction, berry.Position, level.Session.Deaths));
            Host.Step(40);
            Assert.Same(berry, Assert.Single(P.Leader.Followers).Entity);
            Move(330);
            Host.Step();
            P.Die(Vector2.Zero);
            Host.Step(40);
            // Entering room b restores the single shield, so this death is absorbed too. The next
            // death then counts.
            Assert.Equal(0, level.Session.Deaths);
            P.Die(Vector2.Zero);
            Assert.Equal(1, level.Session.Deaths);
            berry.Render();
            // Bronze tint read from the private sprite after rendering.
            Assert.Equal(new Color(205, 127, 50), ((Sprite)new DynData<Strawberry>(berry)["sprite"]).Color);
        }

        [Fact]
        public void GiveSbronzeWithoutGrabIsPlainAndASecondRemovesItself()
        {
            Level level = Play("a", '1');
            Host.Run("give_sbronze 2");
            Host.Step();
            Host.Run("give_sbronze 2");
            Host.Step();
            // The second command leaves a single berry, 16 pixels above the player. That death is
            // not absorbed.
            Assert.Equal(P.Position - 16 * Vector2.UnitY, Assert.Single(level.Entities.OfType<ShieldedGoldenBerry>()).Position);
            Assert.Single(P.Leader.Followers);
            P.Die(Vector2.Zero);
            Assert.Equal(1, level.Session.Deaths);
        }

        [Fact]
        public void ColorGradeTriggerSnapsOrFades()
        {
            Level level = Play("a", '1', Box("ZalrotraHelper/ColorGradeTrigger", 32, ",'colorGrade':'cold'"), Box("ZalrotraHelper/ColorGradeTrigger", 192, ",'colorGrade':'none','fadeTime':2"));
            var l = new DynData<Level>(level);
            Host.Step();
            // No fadeTime snaps the grade, with the ease already at 1.
            Assert.Equal(("cold", 1f), (level.Session.ColorGrade, (float)l["colorGradeEase"]));
            Move(200);
            Host.Step(59);
            Assert.Null(level.Session.ColorGrade);
            // 60 frames into the 2-second fade, the ease is near halfway and the grade is already
            // cleared.
            Assert.InRange((float)l["colorGradeEase"], 0.45f, 0.55f);
        }

        [Fact]
        public void KillTriggerSparesInvincibleUnlessKillIfInvincible()
        {
            SaveData.Instance.Assists.Invincible = true;
            Level level = Play("a", '1', Box("ZalrotraHelper/KillTrigger", 32), Box("ZalrotraHelper/KillTrigger", 192, ",'killIfInvincible':true"));
            Host.Step();
            // The plain trigger spares an invincible player; the second one kills regardless.
            // Invincibility is switched off again before the checks.
            Assert.False(P.Dead);
            Move(200);
            SaveData.Instance.Assists.Invincible = false;
            Assert.Null(P);
            Assert.Equal(1, level.Session.Deaths);
        }

        [Theory, InlineData(true, LevelExit.Mode.Completed), InlineData(false, LevelExit.Mode.GiveUp)]
        public void ReturnToMapTriggerLeavesTheLevel(bool complete, LevelExit.Mode mode)
        {
            Level level = Play("a", '1', Box("ZalrotraHelper/ReturnToMapTrigger", 32, ",'completeLevel':" + complete.ToString().ToLower()));
            bool ended = false;
            // Records whether the level-ending hook was invoked.
            level.Add(new Entity { new LevelEndingHook(() => ended = true) });
            Audio.SetMusic("event:/music");
            EventInstance sfx = Audio.Play("event:/sfx");
            Engine.TimeRate = 0.5f;
            Host.Step();
            Assert.Equal(mode, Assert.IsType<LevelExit>(Engine.Scene).ExitMode);
            Assert.Null(Audio.CurrentMusicEventInstance);
            // Leaving restores the time rate to 1, stops the playing sound and signals level
            // ending.
            Assert.Equal((1f, false, true), (Engine.TimeRate, sfx.Playing, ended));
        }

        [Fact]
        public void CassetteMusicTriggerStartsTheMusicOnce()
        {
            Level level = Play("a", '1', Maps.E("cassetteBlock"), Box("ZalrotraHelper/CassetteMusicTrigger", 32, ",'musicEvent':'event:/tape','resetBeatIndex':true,'onlyOnce':true"));
            var m = new DynData<CassetteBlockManager>(level.Tracker.GetEntity<CassetteBlockManager>());
            // Beat state is set to non-zero values so the reset can be seen.
            m["beatIndex"] = 3;
            m["beatTimer"] = 0.5f;
            EventInstance music = Audio.Play("event:/cassette");
            m["sfx"] = music;
            Host.Step();
            var tape = (EventInstance)m["sfx"];
            Assert.Equal((false, true), (music.Playing, music.Released));
            // The old cassette sound is stopped and released, and the new tape plays from beat 0
            // with the timer at 0.
            Assert.Equal(("event:/tape", true, 0, 0f), (tape.Path, tape.Playing, (int)m["beatIndex"], (float)m["beatTimer"]));
            Assert.Equal("event:/game/general/cassette_block_switch_2", Audio.Active.Last().Path);
            Move(200);
            Move(40);
            // Leaving and re-entering keeps the same instance, so with onlyOnce the music is not
            // restarted.
            Assert.Same(tape, m["sfx"]);
        }

        [Fact]
        public void ApparitionPlaysAndCountsDown()
        {
            Audio.SetMusic("event:/level");
            EventInstance music = Audio.CurrentMusicEventInstance;
            Level level = Play("a", '1', Maps.E("Zalrotra/LiminalFinalRunApparition"));
            LiminalFinalRunApparition app = level.Entities.FindFirst<LiminalFinalRunApparition>();
            EventInstance kiss = Audio.Active.Last();
            // Spawning the apparition starts the kiss event and stops the level music.
            Assert.Equal(("event:/zalrotras_toy_box/kiss", false), (kiss.Path, music.Playing));
            Host.Step(60);
            Assert.InRange(app.TimeRemaining(), 858690, 858710);
            kiss.Seconds = 860;
            // Moving the event's playback past its length makes the countdown negative.
            Assert.True(app.TimeRemaining() < 0);
            Host.Exit();
            // Exiting stops the event and leaves the countdown at a fixed value.
            Assert.Equal((false, 859700), (kiss.Playing, app.TimeRemaining()));
        }

        [Fact]
        public void ZoomToResetsSetsOrSnaps()
        {
            Level level = Play("a", '1');
            Host.Run("quavolin_zoom_to 3 0 0 0");
            Assert.Equal(3f, level.Zoom);
            Host.Run("quavolin_zoom_to 2 40 30 0");
            Assert.Equal((2f, new Vector2(40, 30)), (level.Zoom, level.ZoomFocusPoint));
            Host.Run("quavolin_zoom_to 0 0 0 0");
            // A zoom of 0 resets to 1 instead of being applied.
            Assert.Equal(1f, level.Zoom);
        }

        [Fact]
        public void TeleportGoesToTheNearestSpawnWithBerries()
        {
            Level level = Host.Play(Maps.TwoRooms(new[] { Maps.Player, Maps.E("ZalrotraHelper/ShieldedGoldenBerry", "'x':40,'y':150") },
                Maps.E("player", "'x':20,'y':160"), Maps.E("player", "'x':240,'y':160")));
            Host.Step();
            ShieldedGoldenBerry berry = level.Entities.FindFirst<ShieldedGoldenBerry>();
            Z.Teleport(level, P, "b", new Vector2(230, 150), ColorGrade: "cold");
            Host.Step();
            // The target x 230 is closest to the spawn at 240, which sits at world x 560 because
            // room b starts 320 pixels right. The colour grade and the follower berry carry over.
            Assert.Equal(("b", new Vector2(560, 160), "cold"), (level.Session.Level, P.Position, level.Session.ColorGrade));
            Assert.Same(berry, Assert.Single(P.Leader.Followers).Entity);
        }

        [Fact]
        public void TeleportInPlaceLoadsTheRoomAtTheSameOffset()
        {
            Level level = Host.Play(Maps.TwoRooms(new[] { Maps.Player }, Maps.E("Zalrotra/PUDecal", "'x':100,'y':100")));
            foreach (string room in new[] { "b", "nowhere" })
            {
                Z.TeleportInPlace(level, P, room);
                Host.Step();
                // The player keeps its offset within the room, so x 40 in room a becomes 360 in
                // room b. In the second pass an unknown room name still leaves the player in b at
                // the same position.
                Assert.Equal(("b", new Vector2(360, 160)), (level.Session.Level, P.Position));
                Assert.NotNull(level.Tracker.GetEntity<PUDecal>());
            }
        }
    }
}
