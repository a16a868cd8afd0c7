/*
 * Plays small maps with helper hazards and carryables, steers the player through the static Input
 * values and Host.Step, and checks positions, speeds, states, session flags and sound paths. The
 * constructor clears Audio.Active and zeroes the inputs, because these statics outlast each test.
 * StepUntil advances frames until a condition holds and fails the test if it never does. Run packs
 * per-frame state readings into (state, frames) runs, so the clam and shark tests can compare a
 * whole state sequence and its durations at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.ZalrotraHelper;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Utils;
using Xunit;
using Runs = System.Collections.Generic.List<(int State, int Frames)>;

namespace ZalrotraHelper.Tests
{
    public class HazardTests : ModuleTest
    {
        public HazardTests()
        {
            Audio.Active.Clear();
            Input.MoveX.Value = Input.MoveY.Value = 0;
            Input.Grab.Check = Input.Dash.Check = false;
        }

        /// <summary>
        /// Helper entity names. Grenade, the snowball trigger and the universe manager use the
        /// "Zalrotra/" prefix instead.
        /// </summary>
        private const string Z = "ZalrotraHelper/", Heart = Z + "HeartOfTheStorm", Cucumber = Z + "ThrowableRefillContainer";

        private static Level Play(params string[] entities) => Host.Play(Maps.OneRoom(entities));
        private static T Get<T>(Level level) where T : Entity => level.Tracker.GetEntity<T>();
        private static string E(string name, string attributes) => Maps.E(name, attributes);
        /// <summary>
        /// True when a sound with this event path is in Audio.Active, which the constructor
        /// emptied.
        /// </summary>
        private static bool Played(string path) => Audio.Active.Any(e => e.Path == path);

        /// <summary>
        /// Stops as soon as done holds, so frames (240 by default) is only a limit; the assertion
        /// after the loop fails the test on timeout.
        /// </summary>
        private static void StepUntil(Func<bool> done, int frames = 240)
        {
            for (int i = 0; i < frames && !done(); i++) Host.Step();
            Assert.True(done());
        }

        /// <summary>
        /// The expected vertical speed is -44*force/sqrt(1.04), for example about -53.93 at force
        /// 1.25 and -10.79 at 0.25; each case gives its own horizontal speed.
        /// </summary>
        [Theory]
        [InlineData(1.25f, -404.486f)]
        [InlineData(0.25f, -100f)]
        public void HeartBouncesThePlayerThenBreaksAndShowsTheTutorial(float force, float speedX)
        {
            Level level = Play(E(Heart, $"'x':80,'y':150.5,'bouncesBeforeShatter':1,'tutorial':true,'bounceForceMultiplier':{force}"));
            HeartOfTheStorm heart = Get<HeartOfTheStorm>(level);
            Player player = Get<Player>(level);
            // Zero dashes lets the assertion below show that a bounce gives one dash back.
            player.Dashes = 0;
            (player.Position, player.Speed.X, Input.MoveX.Value) = (new Vector2(72, 156), 90f, 1);
            StepUntil(() => heart.bouncesRemaining == 0);
            Assert.False(player.OnGround());
            Assert.Equal(speedX, player.Speed.X, 0.01f);
            Assert.Equal(-44f * force / MathF.Sqrt(1.04f), player.Speed.Y, 0.01f);
            Assert.Equal(1, player.Dashes);
            // With one bounce allowed, the heart then shatters, kills the player and sets the
            // heartbreak flag with the room name "a" appended. The tutorial is absent at first and
            // appears only later.
            StepUntil(() => player.Dead);
            Assert.True(level.Session.GetFlag(HeartOfTheStorm.HeartbreakFlag + "__a"));
            Assert.Empty(level.Tracker.GetEntities<BirdTutorialGui>());
            StepUntil(() => Get<BirdTutorialGui>(level) != null);
        }

        [Fact]
        public void HeartFallingBelowTheRoomBreaks()
        {
            // A y of 190 is below the room's 184-pixel height, so on the first frame the heart
            // breaks and the player dies.
            Level level = Play(E(Heart, "'x':80,'y':190"));
            Player player = Get<Player>(level);
            Host.Step();
            Assert.True(player.Dead);
            Assert.True(Get<HeartOfTheStorm>(level).breaking);
        }

        [Fact]
        public void OnlyTheClosestHeartStaysAndACarriedOneIsRepairedOnSafeGround()
        {
            // Room a holds hearts at 100, 290 and 200, the last one not holdable and always
            // spawned; room b holds one at 60. With the player at 280, the first tracked heart
            // after one frame is the one at 290, with its one default hit.
            Level level = Host.Play(Maps.TwoRooms(new[] { E("player", "'x':280,'y':160"), E(Heart, "'x':100,'y':150"),
                E(Heart, "'x':290,'y':150,'defaultHits':1"), E(Heart, "'x':200,'y':150,'defaultHits':1,'canHold':false,'alwaysSpawn':true") },
                E(Heart, "'x':60,'y':150")));
            Host.Step();
            HeartOfTheStorm heart = Get<HeartOfTheStorm>(level);
            Assert.Equal(290f, heart.X);
            Assert.Equal(1, heart.bouncesRemaining);
            // Grabbing the heart restores its bounces to 2 and plays the restore sound, while the
            // unholdable heart stays at 1.
            Input.Grab.Check = true;
            Host.Step(2);
            Assert.Equal(2, heart.bouncesRemaining);
            Assert.Equal(1, level.Entities.FindAll<HeartOfTheStorm>().Single(h => h.Hold == null).bouncesRemaining);
            Assert.True(Played("event:/zalrotras_toy_box/bubble_restore"));
            Input.MoveX.Value = 1;
            // Carried into room b, the held heart is the only tracked heart left; room b's own
            // heart at 60 is not among them.
            StepUntil(() => level.Session.Level == "b");
            Host.Step();
            Assert.Equal(new[] { heart }, level.Tracker.GetEntities<HeartOfTheStorm>());
        }

        [Fact]
        public void DroppedHeartIsDrawnIntoTheContainerAndFillsIt()
        {
            // The heart is picked up, then dropped by holding down and releasing grab. The
            // container at 70 pulls it at exactly its suckPower of 90 until the container is
            // filled and the heart leaves the scene.
            Level level = Play(E(Heart, "'x':48,'y':150"),
                E(Z + "HeartOfTheStormContainer", "'x':70,'y':146,'suckPower':90"));
            HeartOfTheStorm heart = Get<HeartOfTheStorm>(level);
            HeartOfTheStormContainer container = Get<HeartOfTheStormContainer>(level);
            Input.Grab.Check = true;
            Host.Step();
            Input.MoveY.Value = 1;
            Input.Grab.Check = false;
            Host.Step(2);
            Assert.Equal(90f, heart.Speed.Length(), 0.01f);
            StepUntil(() => container.filled);
            Assert.Null(heart.Scene);
        }

        [Fact]
        public void ThrownHeartBouncesOffASeekerBarrier()
        {
            // After being thrown right, the heart hits the barrier at x 70, its X speed turns
            // negative, and its right edge ends no further than the barrier.
            Level level = Play(E(Heart, "'x':48,'y':150"), E("seekerBarrier", "'x':70,'y':120,'width':8,'height':40"));
            HeartOfTheStorm heart = Get<HeartOfTheStorm>(level);
            Input.Grab.Check = true;
            Host.Step();
            Input.Grab.Check = false;
            Host.Step();
            StepUntil(() => heart.Speed.X < 0f, 30);
            Assert.True(heart.Right <= 70f);
        }

        [Fact]
        public void GrenadeCarriedAcrossRoomsThenThrownExplodesOnTheWall()
        {
            // The grenade is carried from room a into b and still belongs to the level. On release
            // it is armed, switches to the armed collider and flies at (200,-80). Its explosion
            // removes the dash block and the sea cucumber by the wall but not the glider, shakes
            // the level and adds three displacement bursts.
            Level level = Host.Play(Maps.TwoRooms(new[] { E("player", "'x':280,'y':160"), E("Zalrotra/Grenade", "'x':290,'y':160") },
                E("dashBlock", "'x':60,'y':100,'width':16,'height':60"), E(Cucumber, "'x':52,'y':156"), E("glider", "'x':250,'y':160")));
            Grenade grenade = Get<Grenade>(level);
            Input.Grab.Check = true;
            Input.MoveX.Value = 1;
            StepUntil(() => level.Session.Level == "b");
            Input.MoveX.Value = 0;
            Host.Step(10);
            Assert.Same(level, grenade.Scene);
            Entity[] near = { Get<DashBlock>(level), Get<SeaCucumber>(level) };
            Input.Grab.Check = false;
            Host.Step();
            Assert.True(grenade.armed);
            Assert.Same(Grenade.armed_collider, grenade.Collider);
            Assert.Equal(new Vector2(200f, -80f), grenade.speed);
            StepUntil(() => grenade.Scene == null, 60);
            Assert.All(near, e => Assert.Null(e.Scene));
            Assert.NotNull(Get<Glider>(level));
            Assert.True(level.ShakeTimer > 0f);
            Assert.Equal(3, level.Displacement.Bursts);
        }

        [Fact]
        public void UnarmedGrenadeNeverExplodesAndSpringsBounceIt()
        {
            // There are two unarmed grenades. The one at 120 falls to rest at y 160, and the one
            // over the spring is launched at -160. Over 60 more frames neither explodes and no
            // burst appears.
            Level level = Play(E("Zalrotra/Grenade", "'x':120,'y':100"), E("Zalrotra/Grenade", "'x':200,'y':100"), E("spring", "'x':200,'y':160"));
            List<Grenade> grenades = level.Entities.FindAll<Grenade>();
            StepUntil(() => grenades[1].speed.Y == -160f, 60);
            Host.Step(60);
            Assert.All(grenades, g => Assert.Same(level, g.Scene));
            Assert.Equal(160f, grenades[0].Y);
            Assert.Equal(0, level.Displacement.Bursts);
        }

        [Fact]
        public void SeaCucumberIsThrownAndADashBreaksItIntoARefill()
        {
            // The cucumber at 50 is the one thrown; the double one at 16 is the one dashed into.
            Level level = Play(E(Cucumber, "'x':50,'y':156"), E(Cucumber, "'x':16,'y':156,'isDouble':true"));
            SeaCucumber thrown = Get<SeaCucumber>(level), dashed = level.Entities.FindAll<SeaCucumber>()[1];
            Player player = Get<Player>(level);
            Input.Grab.Check = true;
            Host.Step();
            Input.Grab.Check = false;
            Host.Step();
            // The throw speed is (100,-40), read from the private Speed field.
            Assert.Equal(new Vector2(100f, -40f), (Vector2)new DynData<SeaCucumber>(thrown)["Speed"]);
            Input.MoveX.Value = -1;
            Input.Dash.Check = true;
            // Dashing left breaks the double cucumber into a 12x4 refill at its own position and
            // sends the player right and up. Once the player has two dashes, the refill is gone
            // two frames later.
            StepUntil(() => dashed.Scene == null, 20);
            Refill refill = Get<Refill>(level);
            Assert.Equal(new Vector2(16f, 156f), refill.Position);
            Assert.Equal(new Vector2(12f, 4f), new Vector2(refill.Width, refill.Height));
            Assert.True(player.Speed.X > 0f && player.Speed.Y < 0f);
            Input.Dash.Check = false;
            StepUntil(() => player.Dashes == 2);
            Host.Step(2);
            Assert.Null(refill.Scene);
        }

        /// <summary>
        /// Starts a new run when the list is empty or the state changed, then counts this frame
        /// into the last run; for example, states 0,0,1 give (0,2),(1,1).
        /// </summary>
        private static void Run(Runs runs, int state)
        {
            if (runs.Count == 0 || runs[^1].State != state) runs.Add((state, 0));
            runs[^1] = (state, runs[^1].Frames + 1);
        }

        [Fact]
        public void ClamRestsRisesSnapsFallsAndKills()
        {
            // Both clams share these settings; the second clam at 200 sits under the dash block.
            const string timing = "'y':155,'TimeBetweenSnaps':0.5,'LiftSpeed':120,'RiseDecelaration':240,'SnappingTime':0.25,'MaxFallSpeed':60,'FallAccelaration':600,'LandSFX':'event:/land','BonkSFX':'event:/bonk'";
            Level level = Play(E(Z + "SnappingClam", "'x':120," + timing), E(Z + "SnappingClam", "'x':200," + timing),
                E("dashBlock", "'x':190,'y':130,'width':20,'height':8"));
            List<SnappingClam> clams = level.Entities.FindAll<SnappingClam>();
            Runs[] runs = { new Runs(), new Runs() };
            float minSpeed = 0f, maxSpeed = 0f;
            // Over 130 frames, this records both clams' states and the lowest and highest vertical
            // speed of the first clam.
            for (int i = 0; i < 130; i++)
            {
                Host.Step();
                Run(runs[0], clams[0].State);
                Run(runs[1], clams[1].State);
                minSpeed = Math.Min(minSpeed, clams[0].Speed.Y);
                maxSpeed = Math.Max(maxSpeed, clams[0].Speed.Y);
            }
            // The first clam rests 29 frames, rises 30, snaps 16, then falls and rests again.
            // Those counts are roughly 0.5 s, 120/240 = 0.5 s and 0.25 s at 60 frames per second.
            // Its speed peaks at -120 (LiftSpeed) going up and 60 (MaxFallSpeed) going down, and
            // it ends back at y 155. With the dash block above it, the second clam goes from state
            // 1 straight to 3.
            Assert.Equal(new[] { 0, 1, 2, 3, 0 }, runs[0].Select(r => r.State));
            Assert.Equal(new[] { 29, 30, 16 }, runs[0].Take(3).Select(r => r.Frames));
            Assert.Equal((-120f, 60f, 155f), (minSpeed, maxSpeed, clams[0].Y));
            Assert.Equal(new[] { 0, 1, 3, 0 }, runs[1].Take(4).Select(r => r.State));
            Assert.All(new[] { "event:/zalrotras_toy_box/clam_snap", "event:/land", "event:/bonk" }, p => Assert.True(Played(p)));
            Player player = Get<Player>(level);
            // Walking right into the clam kills the player.
            Input.MoveX.Value = 1;
            StepUntil(() => player.Dead);
        }

        [Fact]
        public void SharkPatrolsChargesIsStunnedAndTurns()
        {
            // The first shark, at 200, runs states 0,3,0,1,2,3,0 for 16, 61, 12, 52, 61 and 61
            // frames. It is at 204 by the third frame and moves 10 pixels left between frames 97
            // and 100.
            Level level = Play(E(Z + "Shark", "'x':200,'y':132"), E(Z + "Shark", "'x':280,'y':140"), E("dashBlock", "'x':0,'y':100,'width':16,'height':60"));
            List<Shark> sharks = level.Entities.FindAll<Shark>();
            Player player = Get<Player>(level);
            Runs runs = new Runs();
            var xs = new List<float>();
            for (int i = 0; i < 280; i++)
            {
                Host.Step();
                Run(runs, sharks[0].State);
                xs.Add(sharks[0].X);
            }
            Assert.Equal(new[] { 0, 3, 0, 1, 2, 3, 0 }, runs.Select(r => r.State));
            Assert.Equal(new[] { 16, 61, 12, 52, 61, 61 }, runs.Take(6).Select(r => r.Frames));
            Assert.Equal(204f, xs[2]);
            Assert.Equal(-10f, xs[100] - xs[97]);
            // The second shark, at 280, stays hidden and not collidable until the player walks
            // right; by the player's death it is both.
            Assert.False(sharks[1].Visible || sharks[1].Collidable);
            Input.MoveX.Value = 1;
            StepUntil(() => player.Dead);
            Assert.True(sharks[1].Visible && sharks[1].Collidable);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CarriedJellyActivatesTheSpawnerWhichRespawnsIt(bool temporary)
        {
            // temporary is passed as a string. The flag jellySpawner_7_a, made of the spawner id
            // and the room, is set only when temporary is false.
            Level level = Play(E("glider", "'x':46,'y':160"), E(Z + "JellySpawner", $"'id':7,'x':120,'y':150,'bubble':true,'temporary':'{temporary}'"),
                E(Z + "SnappingClam", "'x':170,'y':155,'TimeBetweenSnaps':100"));
            JellySpawner spawner = Get<JellySpawner>(level);
            Player player = Get<Player>(level);
            Input.Grab.Check = true;
            Input.MoveX.Value = 1;
            // Carrying the glider right into the spawner at 120 makes it the spawner's mark. The
            // player then keeps walking into the clam at 170, whose long TimeBetweenSnaps keeps it
            // resting, and dies.
            StepUntil(() => spawner.mark != null);
            Assert.Same(Get<Glider>(level), spawner.mark);
            Assert.Equal(!temporary, level.Session.GetFlag("jellySpawner_7_a"));
            StepUntil(() => player.Dead);
            Input.Grab.Check = false;
            // After the respawn, a spawner that is not temporary places a bubbled glider at
            // (120,154) and plays the spawn sound; a temporary one does neither.
            StepUntil(() => Get<Player>(level) is Player p && p != player);
            Host.Step();
            Glider spawned = level.Entities.FindAll<Glider>().Find(g => g.Position == new Vector2(120f, 154f));
            Assert.Equal(!temporary, spawned != null && (bool)new DynData<Glider>(spawned)["bubble"]);
            Assert.Equal(!temporary, Played("event:/zalrotras_toy_box/jellyspawner_spawn"));
        }

        [Fact]
        public void AlwaysEnabledSpawnerSpawnsAtOnceAndATouchingJellyActivatesAnother()
        {
            // The alwaysEnabled spawner places a jelly at (200,104) on the first frame. The glider
            // that already touches spawner 2 becomes its mark and sets its flag.
            Level level = Play(E(Z + "JellySpawner", "'id':1,'x':200,'y':100,'alwaysEnabled':true"),
                E(Z + "JellySpawner", "'id':2,'x':260,'y':100"), E("glider", "'x':260,'y':104"));
            Glider jelly = Get<Glider>(level);
            Host.Step();
            List<JellySpawner> spawners = level.Entities.FindAll<JellySpawner>();
            Assert.Equal(new Vector2(200f, 104f), spawners[0].mark.Position);
            Assert.Same(jelly, spawners[1].mark);
            Assert.True(level.Session.GetFlag("jellySpawner_2_a"));
        }

        [Theory]
        [InlineData("Normal", Player.StLaunch, "event:/char/badeline/booster_begin")]
        [InlineData("Final", Player.StSummitLaunch, "event:/zalrotras_dsides/booster_final")]
        public void BoostRefillLaunchesThePlayerFromItsCentre(string type, int state, string sound)
        {
            // Walking into the refill centres the player on x 100 and enters the launch state for
            // the boost type, with that type's sound.
            Level level = Play(E(Z + "BoostRefill", $"'x':100,'y':150,'boostType':'{type}'"));
            BoostRefill refill = Get<BoostRefill>(level);
            Player player = Get<Player>(level);
            Input.MoveX.Value = 1;
            StepUntil(() => refill.Scene == null);
            Assert.Equal(100f, player.X);
            Assert.Equal(state, player.StateMachine.State);
            Assert.True(Played(sound));
        }

        [Fact]
        public void KillerSnowballTriggerSendsOneSnowballThatKills()
        {
            const string trigger = "'y':130,'width':16,'height':40,'speed':30";
            // The player starts inside the first trigger (x 30 to 46), which sends one snowball
            // from (329.5,154.5) and is removed. Walking through the second trigger removes it
            // too, and no second snowball appears.
            Level level = Play(E("Zalrotra/KillerSnowballTrigger", "'x':30," + trigger), E("Zalrotra/KillerSnowballTrigger", "'x':70," + trigger));
            Player player = Get<Player>(level);
            Host.Step(2);
            KillerSnowball ball = Get<KillerSnowball>(level);
            Assert.Equal(new Vector2(329.5f, 154.5f), ball.Position);
            Assert.Single(level.Tracker.GetEntities<KillerSnowballTrigger>());
            Input.MoveX.Value = 1;
            StepUntil(() => player.Dead);
            Assert.Empty(level.Tracker.GetEntities<KillerSnowballTrigger>());
            Assert.Equal(new[] { ball }, level.Entities.FindAll<KillerSnowball>());
        }

        [Fact]
        public void ProximityActivatorWakesItsEntityOnlyNearThePlayer()
        {
            // A bare entity with a 64-pixel ProximityActivator stays inactive, hidden and not
            // collidable while the player at (40,160) is about 120.4 away. Walking right wakes it
            // when the distance first falls between 62 and 64, which allows for one frame of
            // movement.
            Level level = Play();
            Entity entity = new Entity(new Vector2(160f, 150f));
            entity.Add(new ProximityActivator(64f));
            level.Add(entity);
            Host.Step(2);
            Assert.False(entity.Active || entity.Visible || entity.Collidable);
            Input.MoveX.Value = 1;
            StepUntil(() => entity.Active);
            Assert.True(entity.Visible && entity.Collidable);
            Assert.InRange(Vector2.Distance(Get<Player>(level).Position, entity.Position), 62f, 64f);
        }
    }
}
