/*
 * A hazard that kills the player on contact, pushing the death away from its centre, and cycles
 * vertically through four states. It rests for TimeBetweenSnaps seconds, then rises at RiseSpeed,
 * slowing by RiseDecelaration until it stops. It stays snapped for SnappingTime seconds while
 * SnapSFX plays, then falls with FallAcceleration up to MaxFallSpeed until it lands and rests
 * again. Hitting a ceiling while rising skips the snap and starts the fall at once. Each frame it
 * also turns on every TouchSwitch it overlaps.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod.Entities;
using System;

namespace Celeste.Mod.ZalrotraHelper
{
    [CustomEntity("ZalrotraHelper/SnappingClam"), Tracked(false)]
    public class SnappingClam : Actor
    {
        public float RiseSpeed;
        public float RiseDecelaration;
        public float FallAcceleration;
        public float MaxFallSpeed;
        public float TimeBetweenSnaps;
        public float SnappingTime;
        public float TimeInState;
        
        public Vector2 Speed;

        public string SnapSFX;
        public string LandSFX;
        public string BonkSFX;

        public StateMachine State;

        public Sprite sprite;

        public SnappingClam(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            // RiseSpeed comes from the "LiftSpeed" attribute. Rise speed, deceleration, fall
            // acceleration and maximum fall speed are used through Math.Abs, so their sign in map
            // data does not change the motion.
            RiseSpeed = data.Float("LiftSpeed", 300f);
            RiseDecelaration = data.Float("RiseDecelaration", 600f);
            FallAcceleration = data.Float("FallAccelaration", 300f);
            MaxFallSpeed = data.Float("MaxFallSpeed", 100f);
            TimeBetweenSnaps = data.Float("TimeBetweenSnaps", 2f);
            SnappingTime = data.Float("SnappingTime", 1f);
            SnapSFX = data.Attr("SnapSFX", "event:/zalrotras_toy_box/clam_snap");
            LandSFX = data.Attr("LandSFX", null);
            BonkSFX = data.Attr("BonkSFX", null);
            Speed = new Vector2();
            Collider = new Hitbox(14, 10, -7, -5);
            Add(new PlayerCollider(OnPlayer));

            // States: 0 resting, 1 rising, 2 snapped, 3 falling.
            Add(State = new StateMachine(4));
            State.SetCallbacks(0, RestUpdate, begin: RestingBegin);
            State.SetCallbacks(1, RiseUpdate, begin: RisingBegin);
            State.SetCallbacks(2, SnapUpdate, begin: SnappingBegin);
            State.SetCallbacks(3, FallUpdate, begin: FallingBegin);

            this.sprite = new Sprite(GFX.Game, "objects/snappingClam/");
            sprite.AddLoop("idle", "idle", 0.1f);
            sprite.CenterOrigin();
            Add(sprite);
            this.sprite.Play("idle");

        }

        private void OnPlayer(Player player)
        {
            // The death direction points from the clam's centre to the player's centre, scaled to
            // unit length.
            Vector2 direction = Vector2.Subtract(player.Center, Center);
            direction.Normalize();
            player.Die(direction);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);

            // Each time it is added to a scene, it starts in the resting state with a fresh timer.
            TimeInState = 0;
            State.State = 0;
        }

        private void RisingBegin()
        {
            // The rise always goes upward, whatever the sign of RiseSpeed.
            Speed.Y = -Math.Abs(RiseSpeed);
        }

        public int RestUpdate()
        {
            // Counts up from the zero set in RestingBegin; after TimeBetweenSnaps (2 s by default)
            // the clam rises.
            TimeInState += Engine.DeltaTime;
            if (TimeInState > TimeBetweenSnaps)
            {
                return 1;
            }
            return 0;
        }

        private void SnappingBegin()
        {
            // The snap timer restarts here, and SnapSFX is played only when it is not null.
            TimeInState = 0;
            if (SnapSFX != null)
            {
                Audio.Play(SnapSFX);
            }
        }
        private void FallingBegin()
        {
            Speed.Y = 0;
        }

        private void RestingBegin() {
            TimeInState = 0;
            Speed.Y = 0;
            Audio.Play(LandSFX);
        }

        public int RiseUpdate()
        {

            bool hitCeiling = MoveV(Speed.Y * Engine.DeltaTime);
            if (hitCeiling)
            {
                Audio.Play(BonkSFX);
                return 3;
            }

            // The clam slows each frame. With the defaults, 300 px/s and 600 px/s², it stops after
            // 0.5 s, having risen about 75 px (300²/(2·600)).
            Speed.Y += Math.Abs(RiseDecelaration * Engine.DeltaTime);

            if (Speed.Y >= 0)
            {
                return 2;
            }

            return 1;
        }

        public int SnapUpdate()
        {
            

            TimeInState += Engine.DeltaTime;
            if (TimeInState > SnappingTime)
            {
                return 3;
            }
            return 2;

        }

        public int FallUpdate()
        {
            // The fall starts from 0, which FallingBegin sets. With the defaults, 300 px/s² toward
            // 100 px/s, it reaches full speed in about 0.33 s.
            Speed.Y = Calc.Approach(Speed.Y, Math.Abs(MaxFallSpeed), Math.Abs(FallAcceleration) * Engine.DeltaTime);

            // A blocked downward move counts as landing and returns the clam to resting.
            bool hitFloor = MoveV(Speed.Y * Engine.DeltaTime);
            if (hitFloor)
            {
                return 0;
            }

            return 3;
        }

        public override void Update()
        {
            base.Update();
            foreach (TouchSwitch touchSwitch in CollideAll<TouchSwitch>())
            {
                touchSwitch.TurnOn();
            }
        }

        public override void Render()
        {
            base.Render();

            if (sprite == null || !sprite.Animating)
            {
                Color color = Color.White;
                // The rectangle is a fallback drawn only while the sprite is missing or not
                // animating; its colours are green for resting, orange for rising, red for snapped
                // and yellow for falling.
                if (State == 0) color = Color.Green;
                if (State == 1) color = Color.Orange;
                if (State == 2) color = Color.Red;
                if (State == 3) color = Color.Yellow;
                Draw.Rect(Collider, color);
            }
        }
    }
}
