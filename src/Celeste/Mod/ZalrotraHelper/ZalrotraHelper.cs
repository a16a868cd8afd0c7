/*
 * Acts as the mod's module. It registers the session type and keeps a static instance. On Load it
 * attaches game hooks and level events to handlers defined here and in the mod's entity classes,
 * and on Unload it detaches each of them. It also builds the mod's custom backdrops from map data.
 * The static helpers serve the rest of the mod: reflection access to non-public members,
 * room-scoped session flags, room teleports deferred to the end of the frame, point-bounce
 * launches, overlap and circle-drawing math, and follower and save checks. The reflection helpers
 * look members up by name at runtime, so setObjectField skips a missing field while getFieldValue
 * and runMethod throw on one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MonoMod.Utils;
using Monocle;
using Celeste;
using System.Linq;
using Microsoft.Xna.Framework;
using System.Reflection;
using Microsoft.Xna.Framework.Graphics;
using Celeste.Mod.Entities;


namespace Celeste.Mod.ZalrotraHelper {

    public class ZalrotraHelper : EverestModule {

        public enum HeartTier {
            Blue,
            Red,
            Gold,
            White,
        }

        public enum TeleportSpawnType {
            Nearest,
            Free,
        }

        /// <summary>
        /// Set by the constructor. The static Session property casts this instance's session object
        /// to the type returned by SessionType.
        /// </summary>
        public static ZalrotraHelper Instance;
        /// <summary>
        /// A 40×40 target that the before-render hook creates on first use, or again after
        /// disposal. The render hook reads its size without a null check, so the before-render hook
        /// must have run first.
        /// </summary>
        private VirtualRenderTarget grab_player;

        public override Type SessionType => typeof(ZalrotraHelperSession);
        public static ZalrotraHelperSession Session => (ZalrotraHelperSession)Instance._Session;
        public bool ExtendedVariantsIsLoaded { get; private set; }

        public ZalrotraHelper() {
            Instance = this;
        }

        /// <summary>
        /// 320×180 is the camera's view size. Widening the test by the entity's width and height
        /// counts partly visible entities. For example, with camera.X = 100 and a 16-wide entity, X
        /// passes between 84 and 436.
        /// </summary>
        public static bool EntityInView(Level level, Entity entity) {
            Camera camera = level.Camera;
            return entity.X > camera.X - entity.Width && entity.Y > camera.Y - entity.Height && 
                entity.X < camera.X + 320f + entity.Width && entity.Y < camera.Y + 180f + entity.Height;
        }

        public static void Log(string str) {
            Engine.Commands.Log(str);
        }

        public override void Load() {
            On.Celeste.Refill.RefillRoutine += RefreshHearts;

            Everest.Events.Level.OnLoadBackdrop += onLoadBackdrop;
            On.Celeste.DisplacementRenderer.BeforeRender += RippleEffect.OnDisplacementRendererBeforeRender;

            Everest.Events.Level.OnLoadLevel += ParallelUniverseManager.OnLoadLevel;
            Everest.Events.Level.OnExit += ParallelUniverseManager.OnExit;

            Everest.Events.Level.OnExit += LiminalFinalRunApparition.OnExit;

            Everest.Events.Level.OnTransitionTo += LiminalTileMarker.TransitionAwake;

            On.Celeste.Player.Die += ShieldedGoldenBerry.ShieldedBerryCheck;

            On.Celeste.Actor.TrySquishWiggle_CollisionData += Grenade.SquishWiggleHack;
            On.Celeste.Player.OnSquish += Grenade.OnPlayerSquish;
            On.Celeste.Actor.TrySquishWiggle_CollisionData_int_int += Grenade.SquishWiggleHack_int_int;

            On.Celeste.Strawberry.OnPlayer += ShieldedGoldenBerry.OnPlayer;
        }

        /// <summary>
        /// Runs the original before-render, then draws the player tinted black into the grab
        /// target. It then restores the player's colour and rebinds the gameplay buffer, so later
        /// rendering goes to the right target.
        /// </summary>
        private void LevelBeforeRenderGrabPlayer(On.Celeste.Level.orig_BeforeRender orig, Level self) {
            orig(self);

            var player = self.Tracker.GetEntity<Player>();
            if (player == null)
                return;

            if (grab_player == null || grab_player.IsDisposed) {
                grab_player = VirtualContent.CreateRenderTarget("grabby", 40, 40);
            }

            Engine.Graphics.GraphicsDevice.SetRenderTarget(grab_player);
            Engine.Graphics.GraphicsDevice.Clear(Calc.HexToColor("000000"));

            var oldColor = player.Sprite.Color;
            player.Sprite.SetColor(Color.Black);
            Draw.SpriteBatch.Begin();
            player.Render();
            Draw.SpriteBatch.End();
            player.Sprite.SetColor(oldColor);

            Engine.Instance.GraphicsDevice.SetRenderTarget(GameplayBuffers.Gameplay);
        }

        private void LevelRenderDarkenPlayerInWater(On.Celeste.Level.orig_Render orig, Level self) {
            orig(self);

            var player = self.Tracker.GetEntity<Player>();
            if (player == null) return;

            // The whole captured target is drawn with its top-left at the player's position, after
            // the level has rendered.
            Rectangle grab_bounds = new Rectangle(0, 0, grab_player.Width, grab_player.Height);

            Draw.SpriteBatch.Begin();
            Draw.SpriteBatch.Draw(grab_player, player.Position, grab_bounds, Color.White);
            Draw.SpriteBatch.End();
        }

        private static void HiccupJumpAdvanceCassettes(On.Celeste.Player.orig_HiccupJump orig, Player player)
        {
            Level level = player.SceneAs<Level>();
            if (level == null)
            {
                orig(player);
                return;
            }
            CassetteBlockManager beatManager = level.Tracker.GetEntity<CassetteBlockManager>();
            if (beatManager == null)
            {
                orig(player);
                return;
            }
            // Puts the manager's private beat index at beatsPerTick + ticksPerSwap − 1, then
            // advances its music by one sixth of a second before the jump runs. For example, with
            // 4 beats per tick and 2 ticks per swap, the index becomes 5.
            int beatsPerTick = (int)ZalrotraHelper.getFieldValue(beatManager, "beatsPerTick");
            int ticksPerSwap = (int)ZalrotraHelper.getFieldValue(beatManager, "ticksPerSwap");
            ZalrotraHelper.setObjectField(beatManager, "beatIndex", beatsPerTick + ticksPerSwap - 1);
            beatManager.AdvanceMusic(0.16666667f);
            orig(player);
        }

        /// <summary>
        /// Returns the loaded dependency matching both name and version, or null when Everest has
        /// none.
        /// </summary>
        public static EverestModule LoadModule(string ModuleName, Version version) {
            var metadata = new EverestModuleMetadata {
                Name = ModuleName,
                Version = version
            };
            EverestModule module;
            if (Everest.Loader.TryGetDependency(metadata, out module)) {
                return module;
            }
            return null;
        }

        /// <summary>
        /// FMOD reports the timeline position in milliseconds. Any non-OK result is reported as −1,
        /// so callers must treat negative values as failure.
        /// </summary>
        public static int GetMusicTime(FMOD.Studio.EventInstance music)
        {
            var result = music.getTimelinePosition(out var time);
            if (result == FMOD.RESULT.OK)
            {
                return time;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Reads MapData's non-public "levelsByName" dictionary and returns a copy of its keys. It
        /// returns an empty list when the dictionary is null.
        /// </summary>
        public static List<string> RoomNames(Level level) {
            MapData map = level.Session.MapData;
            FieldInfo fieldInfo = ZalrotraHelper.getField(map, "levelsByName");

            Dictionary<string, LevelData> TrueLevelsByName = (Dictionary<string, LevelData>)fieldInfo.GetValue(map);
            if (TrueLevelsByName == null) {
                return new List<string>();
            }
            else {
                return TrueLevelsByName.Keys.ToList();
            }
        }

        /// <summary>
        /// Asks the save data whether one fixed strawberry in area 10, Normal mode, has been
        /// collected.
        /// </summary>
        public static bool CheckFWG()
        {
            return SaveData.Instance.CheckStrawberry(new AreaKey(10, AreaMode.Normal), new EntityID("a-00", 449));
        }

        /// <summary>
        /// Each time the game calls RefillRoutine, every HeartOfTheStorm in the current scene gets
        /// its bounce count reset to its maximum. The original coroutine is then returned
        /// unchanged.
        /// </summary>
        public static IEnumerator RefreshHearts(On.Celeste.Refill.orig_RefillRoutine orig, Refill self, Player player) {
            foreach (HeartOfTheStorm h in Engine.Scene.Tracker.GetEntities<HeartOfTheStorm>()) {
                h.bouncesRemaining = h.maxBouncesBeforeShatter;
            }
            
            return orig(self, player);
        }

        /// <summary>
        /// Flags are suffixed with "__" and the current room name, so one flag name is kept
        /// separately per room. For example, "opened" in room "a-01" becomes "opened__a-01".
        /// </summary>
        public static bool CheckLevelFlag(Level level, string flag) {
            return level.Session.GetFlag(flag + "__" + level.Session.Level);
        }

        public static void SetLevelFlag(Level level, string flag) {
            level.Session.SetFlag(flag + "__" + level.Session.Level, true);
        }

        /// <summary>
        /// Uses each collider's bounding edges, and each axis overlap is clamped at zero. For
        /// example, X spans 0–10 and 6–20 overlap by 4, while disjoint spans give 0.
        /// </summary>
        public static float ColliderOverlapArea(Collider rect1, Collider rect2) {
            float overlapX = Math.Max(0, Math.Min(rect1.Right, rect2.Right) - Math.Max(rect1.Left, rect2.Left));
            float overlapY = Math.Max(0, Math.Min(rect1.Bottom, rect2.Bottom) - Math.Max(rect1.Top, rect2.Top));
            float overlapArea = overlapX * overlapY;
            return overlapArea;
        }

        /// <summary>
        /// Fills row by row, and for each y from 0 to the radius it finds the widest x inside the
        /// circle. It draws that span mirrored above and below the centre. The scan starts at the
        /// previous row's width, because widths only shrink as y grows. For radius 3 the
        /// half-widths are 3, 2, 2 and 0.
        /// </summary>
        public static void DrawFilledCircle(Vector2 position, float radius, Color color) {
            float outerWhilstUnchecked = radius;
            for (int y = 0; y <= radius; y ++) {
                for (int x = (int)outerWhilstUnchecked; x >= 0; x --) {
                    if (x * x + y * y <= radius * radius) {
                        Draw.Line(new Vector2(position.X - x, position.Y + y), new Vector2(position.X + x, position.Y + y), color);
                        Draw.Line(new Vector2(position.X - x, position.Y - y), new Vector2(position.X + x, position.Y - y), color);
                        outerWhilstUnchecked = x;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Pushes away from "from", optionally snapping to the dominant axis. Near-horizontal
        /// results (Y between −0.2 exclusive and 0.4 inclusive) get an upward Y. The vector is then
        /// renormalised, scaled to 220 × forceMultiplier and X is boosted by 1.5. For example, a
        /// direction of (1,0) becomes (1,−0.2), then about (0.98,−0.20), then (215.7,−43.1), and
        /// finally X is 323.6.
        /// </summary>
        public static void AdvancedPointBounce(out Vector2 speed, Vector2 currentPos, Vector2 from, float forceMultiplier = 1f, bool refillDash = true, bool dir4normalise = false) {
            speed = Calc.SafeNormalize(currentPos - from);

            if (dir4normalise) {
                if (Math.Abs(speed.Y) > Math.Abs(speed.X)) {
                    speed.Y = Math.Sign(speed.Y);
                    speed.X = 0;
                }
                else {
                    speed.X = Math.Sign(speed.X);
                    speed.Y = 0;
                }
            }

            if (speed.Y <= 0.4f && speed.Y > -0.2f) {
                if (dir4normalise) {
                    speed.Y =  -0.5f;
                } else {
                    speed.Y =  -0.2f;
                }
            }

            speed = Calc.SafeNormalize(speed);
            speed *= 220f * forceMultiplier;
            speed.X *= 1.5f;

            // Without axis snapping, |X| is raised to at least 100 while keeping its sign. A zero
            // X stays 0, because Math.Sign(0) is 0.
            if (!dir4normalise && Math.Abs(speed.X) < 100f)
                speed.X = Math.Sign(speed.X) * 100f;
        }

        /// <summary>
        /// First leaves the dash state and releases any booster, then refills the dash (when asked)
        /// and stamina. It then applies the same direction math as AdvancedPointBounce to
        /// player.Speed.
        /// </summary>
        public static void AdvancedPlayerPointBounce(Player player, Vector2 from, float forceMultiplier = 1f, bool refillDash = true, bool dir4normalise = false) {
            if (player.StateMachine.State == Player.StDash) {
                player.StateMachine.State = Player.StNormal;
            }
            if (player.StateMachine.State == Player.StBoost && player.CurrentBooster != null) {
                player.CurrentBooster.PlayerReleased();
            }

            if (refillDash) {
                player.RefillDash();
            }
            player.RefillStamina();

            Vector2 speed = Calc.SafeNormalize(player.Center - from);

            if (dir4normalise) {
                if (Math.Abs(speed.Y) > Math.Abs(speed.X)) {
                    speed.Y = Math.Sign(speed.Y);
                    speed.X = 0;
                }
                else {
                    speed.X = Math.Sign(speed.X);
                    speed.Y = 0;
                }
            }

            if (speed.Y <= 0.4f && speed.Y > -0.2f) {
                if (dir4normalise) {
                    speed.Y = -0.5f;
                }
                else {
                    speed.Y = -0.2f;
                }
            }

            speed = speed.SafeNormalize();
            player.Speed = speed * 220f * forceMultiplier;
            player.Speed.X *= 1.5f;

            if (!dir4normalise && Math.Abs(player.Speed.X) < 100f) {
                // A purely vertical bounce would leave X at 0, so the player is instead pushed 100
                // away from the way they face. Facing right gives X = −100.
                if (player.Speed.X == 0) {
                    player.Speed.X = -(int)player.Facing * 100f;
                }
                else {
                    player.Speed.X = Math.Sign(player.Speed.X) * 100f;
                }
            }
        }

        /// <summary>
        /// Calls every tracked DashListener's OnDash with dashDir, as though the player had dashed
        /// that way.
        /// </summary>
        public static void SimulateDash(Scene scene, Vector2 dashDir) {
            foreach (DashListener comp in scene.Tracker.GetComponents<DashListener>()) {
                if (comp.OnDash != null)
                    comp.OnDash(dashDir);
            }
        }

        public static Level getLevelFromPlayer(Player player) {
            return getField(player, "level").GetValue(player) as Level;
        }

        /// <summary>
        /// Snaps vectors that are almost axis-aligned through float error. For example, (0.0005,
        /// 0.9999) becomes (0, 1). The X test is checked first, so it wins when both components are
        /// tiny.
        /// </summary>
        public static Vector2 CorrectDashPrecision(Vector2 dir) {
            if (dir.X != 0 && Math.Abs(dir.X) < 0.001f) {
                dir.X = 0;
                dir.Y = Math.Sign(dir.Y);

            }
            else if (dir.Y != 0 && Math.Abs(dir.Y) < 0.001f) {
                dir.Y = 0;
                dir.X = Math.Sign(dir.X);

            }
            return dir;
        }

        public static List<T> entitiesOfType<T>(Scene s) where T : Entity {
            return s.Entities.FindAll<T>();
        }

        /// <summary>
        /// C#'s % keeps the dividend's sign, so adding m and taking % again yields a value in [0,
        /// m) for positive m. For example, Mod(−1, 4) = 3.
        /// </summary>
        public static float Mod(float x, float m) {
            return (x % m + m) % m;
        }

        /// <summary>
        /// Names are matched case-insensitively. Any other backdrop name returns null, so this
        /// handler builds nothing for it. Missing attributes fall back to the defaults given here.
        /// </summary>
        private Backdrop onLoadBackdrop(MapData map, BinaryPacker.Element child, BinaryPacker.Element above) {
            if (child.Name.Equals("ZalrotraHelper/HeatWaveGradeFix", StringComparison.OrdinalIgnoreCase))
                return new HeatWaveGradeFix();
            else if (child.Name.Equals("ZalrotraHelper/BubbleEffect", StringComparison.OrdinalIgnoreCase))
                return new BubbleEffect(
                        child.AttrInt("bubbleCount", 0),
                        child.Attr("color"), 
                        child.AttrFloat("scrollX", 0),
                        child.AttrFloat("scrollY", 0),
                        child.AttrBool("fadein", false),
                        child.AttrFloat("speedMultiplier", 0)
                    );
            else if (child.Name.Equals("ZalrotraHelper/RippleEffect", StringComparison.OrdinalIgnoreCase))
                return new RippleEffect(
                    child.AttrFloat("innerStrength", 0f),
                    child.AttrFloat("outerStrength", 0f),
                    child.AttrFloat("wavelength", 0f),
                    child.AttrFloat("speed", 0f),
                    child.AttrFloat("rippleWidth", 0f),
                    child.AttrInt("resolution", 32)
                );
            else
                return null;
        }

        /// <summary>
        /// An unknown room name falls back to the current room. The work is queued on OnEndOfFrame,
        /// so the unload and reload happen after the frame's updates finish.
        /// </summary>
        public static void Teleport(Level level, Player player, string roomName, Vector2? spawnPos, Player.IntroTypes introType = Player.IntroTypes.None, bool Wipe = false, string ColorGrade = "") {
            List<String> rooms = RoomNames(level);
            if (!rooms.Contains(roomName))
            {
                roomName = level.Session.Level;
            }

            if (introType == Player.IntroTypes.Transition) { // Causes entities to spawn twice.
                introType = Player.IntroTypes.None;
            }

            level.OnEndOfFrame += delegate {
                // Strawberries are stored before the old player is removed and restored on the new
                // one, so followers carry across rooms.
                player.Leader.StoreStrawberries();

                level.Remove(player);

                level.UnloadLevel();

                level.Session.Level = roomName;
                // The respawn point is the spawn nearest to the new room's top-left corner plus
                // spawnPos, or nearest the corner itself when spawnPos is null.
                level.Session.RespawnPoint = level.GetSpawnPoint(new Vector2(level.Bounds.Left, level.Bounds.Top) + (spawnPos != null? spawnPos.Value : Vector2.Zero));

                level.LoadLevel(introType, false);
                level.Entities.UpdateLists();

                // LoadLevel creates a fresh player, so the captured variable is rebound to it
                // before the camera and followers use it.
                player = level.Tracker.GetEntity<Player>();

                // The screen wipe is cancelled unless one was requested. An empty ColorGrade
                // leaves the current grade in place.
                if (!Wipe && level.Wipe != null)
                    level.Wipe.Cancel();

                level.Camera.Position = player.CameraTarget;
                level.Update();
                player.Leader.RestoreStrawberries();
                if (ColorGrade != "") {
                    level.SnapColorGrade(ColorGrade);
                }
            };
        }

        /// <summary>
        /// Keeps the same player object at the same room-relative offset. For example, the player
        /// at (1050,230) in a room at (1000,200) lands at (2050,530) in a room at (2000,500).
        /// </summary>
        public static void TeleportInPlace(Level level, Player player, string roomName)
        {
            List<String> rooms = RoomNames(level);
            if (!rooms.Contains(roomName))
            {
                roomName = level.Session.Level;
            }

            level.OnEndOfFrame += delegate
            {
                player.Leader.StoreStrawberries();
                Vector2 playerPos = player.Position - new Vector2(level.Bounds.Left, level.Bounds.Top);

                level.UnloadLevel();
                level.Session.Level = roomName;
                level.LoadLevel(Player.IntroTypes.None, false);

                level.Entities.UpdateLists();
                // LoadLevel spawns its own player, which is removed so the original instance can
                // be re-added.
                level.Tracker.GetEntity<Player>().RemoveSelf();
                level.Add(player);
                player.Position = new Vector2(level.Bounds.Left + playerPos.X, level.Bounds.Top + playerPos.Y);

                level.Session.RespawnPoint = level.GetSpawnPoint(player.Position);

                if (level.Wipe != null)
                    level.Wipe.Cancel();

                level.Camera.Position = player.CameraTarget;
                level.Update();
                player.Leader.RestoreStrawberries();
            };
        }

        public static bool PlayerHasGold(Player p) {
            foreach (Follower f in p.Leader.Followers) {
                if (f.Entity is Strawberry) {
                    if ((f.Entity as Strawberry).Golden) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Silently does nothing when no field of that name is found.
        /// </summary>
        public static void setObjectField(object o, string fieldname, object val) {
            FieldInfo field = getField(o, fieldname);
            if (field != null)
                field.SetValue(o, val);
        }

        /// <summary>
        /// Searches the object's runtime type for an instance field of any visibility.
        /// </summary>
        public static FieldInfo getField(Object o, string fieldname) {
            return o.GetType().GetField(fieldname, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
        }

        public static object getFieldValue(Object o, string fieldname) {
            return o.GetType().GetField(fieldname, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);
        }

        public static MethodInfo getMethod(Object o, string fieldname) {
            return o.GetType().GetMethod(fieldname, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Finds only non-public instance methods, and invokes the result without checking it for
        /// null.
        /// </summary>
        public static object runMethod(Object o, string fieldname, object[] args) {
            return o.GetType().GetMethod(fieldname, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
        }

        /// <summary>
        /// Detaches every handler attached in Load, so unloading leaves no hooks behind.
        /// </summary>
        public override void Unload() {
            On.Celeste.Refill.RefillRoutine -= RefreshHearts;

            Everest.Events.Level.OnLoadBackdrop -= onLoadBackdrop;
            On.Celeste.DisplacementRenderer.BeforeRender -= RippleEffect.OnDisplacementRendererBeforeRender;
            Everest.Events.Level.OnLoadLevel -= ParallelUniverseManager.OnLoadLevel;
            Everest.Events.Level.OnExit -= ParallelUniverseManager.OnExit;
            Everest.Events.Level.OnExit -= LiminalFinalRunApparition.OnExit;
            Everest.Events.Level.OnTransitionTo -= LiminalTileMarker.TransitionAwake;
            On.Celeste.Player.Die -= ShieldedGoldenBerry.ShieldedBerryCheck;
            On.Celeste.Actor.TrySquishWiggle_CollisionData -= Grenade.SquishWiggleHack;
            On.Celeste.Player.OnSquish -= Grenade.OnPlayerSquish;
            On.Celeste.Actor.TrySquishWiggle_CollisionData_int_int -= Grenade.SquishWiggleHack_int_int;
            On.Celeste.Strawberry.OnPlayer -= ShieldedGoldenBerry.OnPlayer;
            
        }
    }
}
