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

        private static Level Play(params string[] entities) => Host.Play(Maps.OneRoom(entities));
        private static T Get<T>(Level level) where T : Entity => level.Tracker.GetEntity<T>();
        private static string E(string name, string attributes) => Maps.E(name, attributes);
        private static bool Played(string path) => Audio.Active.Any(e => e.Path == path);

        private static void StepUntil(Func<bool> done, int frames = 240)
        {
            for (int i = 0; i < frames && !done(); i++)
                Host.Step();
            Assert.True(done());
        }

        private static Level PlayTwoRooms(string a, string b) => Host.Play(Maps.Map("", new string[0],
            Maps.Room("a", 0, Maps.E("player", "'x':280,'y':160"), a), Maps.Room("b", 320, b)));

        [Fact]
        public void HeartBouncesThePlayerThenBreaksAndShowsTheTutorial()
        {
            Level level = Play(E("ZalrotraHelper/HeartOfTheStorm", "'x':80,'y':154.5,'bouncesBeforeShatter':1,'tutorial':true"));
            HeartOfTheStorm heart = Get<HeartOfTheStorm>(level);
            Player player = Get<Player>(level);
            player.Dashes = 0;
            Input.MoveX.Value = 1;
            StepUntil(() => heart.bouncesRemaining == 0);
            Assert.Equal(-275f / MathF.Sqrt(1.04f) * 1.5f, player.Speed.X, 0.01f);
            Assert.Equal(-55f / MathF.Sqrt(1.04f), player.Speed.Y, 0.01f);
            Assert.Equal(1, player.Dashes);
            StepUntil(() => player.Dead);
            Assert.True(level.Session.GetFlag(HeartOfTheStorm.HeartbreakFlag + "__a"));
            Assert.Empty(level.Tracker.GetEntities<BirdTutorialGui>());
            StepUntil(() => Get<BirdTutorialGui>(level) != null);
        }

        [Fact]
        public void WeakHeartBounceStillThrowsThePlayer100Across()
        {
            Level level = Play(E("ZalrotraHelper/HeartOfTheStorm", "'x':80,'y':154.5,'bounceForceMultiplier':0.25"));
            Input.MoveX.Value = 1;
            StepUntil(() => Get<HeartOfTheStorm>(level).bouncesRemaining == 1);
            Assert.Equal(-100f, Get<Player>(level).Speed.X);
        }

        [Fact]
        public void HeartFallingBelowTheRoomBreaks()
        {
            Level level = Play(E("ZalrotraHelper/HeartOfTheStorm", "'x':80,'y':190"));
            Player player = Get<Player>(level);
            Host.Step();
            Assert.True(player.Dead);
            Assert.True(Get<HeartOfTheStorm>(level).breaking);
        }

        [Fact]
        public void OnlyTheClosestHeartStaysAndACarriedOneIsRepairedOnSafeGround()
        {
            Level level = PlayTwoRooms(E("ZalrotraHelper/HeartOfTheStorm", "'x':100,'y':150") + "," +
                E("ZalrotraHelper/HeartOfTheStorm", "'x':290,'y':150,'defaultHits':1"),
                E("ZalrotraHelper/HeartOfTheStorm", "'x':60,'y':150"));
            Host.Step();
            HeartOfTheStorm heart = Get<HeartOfTheStorm>(level);
            Assert.Equal(290f, heart.X);
            Assert.Equal(1, heart.bouncesRemaining);
            Input.Grab.Check = true;
            Host.Step(2);
            Assert.Equal(2, heart.bouncesRemaining);
            Assert.True(Played("event:/zalrotras_toy_box/bubble_restore"));
            Input.MoveX.Value = 1;
            StepUntil(() => level.Session.Level == "b");
            Host.Step();
            Assert.Equal(new[] { heart }, level.Tracker.GetEntities<HeartOfTheStorm>());
        }

        [Fact]
        public void DroppedHeartIsDrawnIntoTheContainerAndFillsIt()
        {
            Level level = Play(E("ZalrotraHelper/HeartOfTheStorm", "'x':48,'y':150"),
                E("ZalrotraHelper/HeartOfTheStormContainer", "'x':70,'y':146,'suckPower':90"));
            HeartOfTheStorm heart = Get<HeartOfTheStorm>(level);
            HeartOfTheStormContainer container = Get<HeartOfTheStormContainer>(level);
            Input.Grab.Check = true;
            Host.Step();
            Input.MoveY.Value = 1;
            Input.Grab.Check = false;
            Host.Step(2);
            Assert.Equal(90f, heart.Speed.Length(), 0.01f);
            Assert.True(heart.Speed.X > 0f);
            StepUntil(() => container.filled);
            Assert.Null(heart.Scene);
        }

        [Fact]
        public void ThrownHeartBouncesOffASeekerBarrier()
        {
            Level level = Play(E("ZalrotraHelper/HeartOfTheStorm", "'x':48,'y':150"), E("seekerBarrier", "'x':70,'y':120,'width':8,'height':40"));
            HeartOfTheStorm heart = Get<HeartOfTheStorm>(level);
            Input.Grab.Check = true;
            Host.Step();
            Input.Grab.Check = false;
            Host.Step();
            Assert.True(heart.Speed.X > 0f);
            StepUntil(() => heart.Speed.X < 0f, 30);
            Assert.True(heart.Right <= 70f);
        }

        [Fact]
        public void GrenadeCarriedAcrossRoomsThenThrownExplodesOnTheWall()
        {
            Level level = PlayTwoRooms(E("Zalrotra/Grenade", "'x':290,'y':160"),
                E("dashBlock", "'x':60,'y':100,'width':16,'height':60") + "," + E("ZalrotraHelper/ThrowableRefillContainer", "'x':52,'y':156") + "," + E("glider", "'x':250,'y':160"));
            Grenade grenade = Get<Grenade>(level);
            Player player = Get<Player>(level);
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
            Assert.False(player.Dead);
            Assert.True(level.ShakeTimer > 0f);
            Assert.Equal(3, level.Displacement.Bursts);
        }

        [Fact]
        public void UnarmedGrenadeNeverExplodesAndSpringsBounceIt()
        {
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
            Level level = Play(E("ZalrotraHelper/ThrowableRefillContainer", "'x':50,'y':156"), E("ZalrotraHelper/ThrowableRefillContainer", "'x':16,'y':156,'isDouble':true"));
            SeaCucumber thrown = Get<SeaCucumber>(level), dashed = level.Entities.FindAll<SeaCucumber>()[1];
            Player player = Get<Player>(level);
            Input.Grab.Check = true;
            Host.Step();
            Input.Grab.Check = false;
            Host.Step();
            Assert.Equal(new Vector2(100f, -40f), new DynData<SeaCucumber>(thrown).Get<Vector2>("Speed"));
            Input.MoveX.Value = -1;
            Input.Dash.Check = true;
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
    }
}
