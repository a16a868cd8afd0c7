/*
 * A throwable actor the player can carry. Dashing into it while it is not held removes it and
 * spawns a one-use Refill in its place, with a hitbox slightly smaller than its own. Its hitbox
 * and pickup area are sized from the idle sprite. While it is free, its own gravity and friction
 * act on Speed; the Holdable callbacks set Speed for springs, throws, seekers and swats. Every
 * frame it turns on each TouchSwitch it overlaps.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;
using Celeste;

namespace Celeste.Mod.ZalrotraHelper
{
    [CustomEntity("ZalrotraHelper/ThrowableRefillContainer")]
    public partial class SeaCucumber : Actor
    {
        public Holdable holdable;

        public bool isDouble;
        private string idleSpritePath;

        private Vector2 Speed;

        private Sprite sprite;

        private HoldableCollider hitSeeker;



        public SeaCucumber(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            base.Depth = 1000;

            this.isDouble = data.Bool("isDouble", false);
            this.idleSpritePath = data.Attr("idleSpritePath", "objects/throwableRefillContainer/idle");

            // Frames are loaded using idleSpritePath as the prefix, and the "idle" loop uses all
            // of them because its own path is empty.
            sprite = new Sprite(GFX.Game, idleSpritePath);

            sprite.AddLoop("idle", "", 0.1f);
            sprite.Play("idle");
            sprite.CenterOrigin();
            base.Add(sprite);

            // The hitbox is centred on Position and sized from the sprite's current frame; for
            // example, a 16x12 frame gives the offset (-8, -6).
            base.Collider = new Hitbox(sprite.Width, sprite.Height, -sprite.Width / 2, -sprite.Height / 2);

            Add(new PlayerCollider(OnCollide));
            Add(holdable = new Holdable());
            // The pickup area is 12 pixels larger on each axis, which means 6 extra pixels on
            // every side, and it stays centred.
            holdable.PickupCollider = new Hitbox(base.Collider.Width + 12f, base.Collider.Height + 12f, -(base.Collider.Width + 12f) / 2, -(base.Collider.Height + 12f) / 2);
            holdable.SlowFall = true;
            holdable.SlowRun = false;
            holdable.OnPickup = OnPickup;
            holdable.OnRelease = OnRelease;
            holdable.OnHitSeeker = HitSeeker;
            holdable.OnHitSpring = HitSpring;
            holdable.DangerousCheck = Dangerous;
            holdable.OnSwat = Swat;

            // Holdable reads this actor's velocity through this getter, because Speed is private.
            holdable.SpeedGetter = () => Speed;
            holdable.Active = true;

            Speed = new Vector2(0, 0);
        }

        private void OnCollide(Player player)
        {
            if (player.DashAttacking && !holdable.IsHeld)
            {
                RemoveSelf();
                Level level = base.SceneAs<Level>();
                // isDouble is passed through to choose the kind of refill.
                Refill refill = new Refill(base.Center, isDouble, true);
                // The refill hitbox is 4 pixels smaller per axis, with a floor of 4. For example,
                // 16x12 becomes 12x8, and a 6-wide container still gives width 4.
                float width = Math.Max(base.Collider.Width - 4, 4f);
                float height = Math.Max(base.Collider.Height - 4, 4f);
                refill.Collider = new Hitbox(width, height, -width / 2, -height / 2);
                level.Add(refill);
                Audio.Play("event:/game/general/wall_break_dirt", Position);
                // Bounces the player back, opposite to the horizontal part of the dash direction.
                player.Rebound(-(int)player.DashDir.X);
            }
        }

        public override void Update()
        {
            base.Update();

            // When it is grounded and not rising, vertical speed is cleared. Otherwise it falls,
            // approaching 30 px/s at 40 px/s², so a fall from rest reaches that speed in 0.75 s.
            if (OnGround() && Speed.Y >= 0f)
            {
                Speed.Y = 0;
            }
            else
            {
                Speed.Y = Calc.Approach(Speed.Y, 30f, 40f * Engine.DeltaTime);
            }

            // Horizontal speed decays toward zero at 60 px/s². A throw of force 1 (100 px/s) stops
            // after about 1.67 s.
            Speed.X = Calc.Approach(Speed.X, 0f, 60f * Engine.DeltaTime);

            // While it is held, the holder moves it and Speed is not applied.
            if (!holdable.IsHeld)
            {
                MoveH(Speed.X * Engine.DeltaTime, OnCollideH, null);
                MoveV(Speed.Y * Engine.DeltaTime, OnCollideV, null);
            }

            {
                Level level = base.SceneAs<Level>();
                // If it is free and rises more than 4 pixels above the room's top, it is placed 4
                // pixels below the top and its vertical speed is cleared. While held, it is left
                // alone.
                if (Top < level.Bounds.Top - 4)
                {
                    if (!holdable.IsHeld)
                    {
                        Top = level.Bounds.Top + 4;
                        Speed.Y = 0f;
                    }
                }
            }

            holdable.CheckAgainstColliders();
            // Forgets the collider recorded by Swat once the holdable no longer overlaps it, so
            // Dangerous treats that collider as a hit again.
            if (hitSeeker != null && !hitSeeker.Check(holdable))
            {
                hitSeeker = null;
            }

            CollideAll<TouchSwitch>().ForEach(s => ((TouchSwitch)s).TurnOn());
        }

        public bool HitSpring(Spring spring)
        {
            if (!holdable.IsHeld)
            {
                // Each spring acts only when the container is moving into it. A floor spring needs
                // it not to be rising; it halves X and launches it up at 220. A wall spring first
                // aligns it within 4 pixels of 5 below the spring's centre, then throws it
                // sideways at 220 and up at 80.
                if (spring.Orientation == Spring.Orientations.Floor && Speed.Y >= 0f)
                {
                    Speed.X *= 0.5f;
                    Speed.Y = -220f;
                    return true;
                }
                if (spring.Orientation == Spring.Orientations.WallLeft && Speed.X <= 0f)
                {
                    MoveTowardsY(spring.CenterY + 5f, 4f, null);
                    Speed.X = 220f;
                    Speed.Y = -80f;
                    return true;
                }
                if (spring.Orientation == Spring.Orientations.WallRight && Speed.X >= 0f)
                {
                    MoveTowardsY(spring.CenterY + 5f, 4f, null);
                    Speed.X = -220f;
                    Speed.Y = -80f;
                    return true;
                }
            }
            return false;
        }

        public bool Dangerous(HoldableCollider holdableCollider)
        {
            if (!holdable.IsHeld)
            {
                // While free, it counts as dangerous to every collider except the one it was just
                // swatted against.
                return hitSeeker != holdableCollider;
            }
            return false;
        }

        public void Swat(HoldableCollider hc, int dir)
        {
            // Only the first swat is recorded until the overlap ends; the direction is handed to
            // the holder's Swat.
            if (holdable.IsHeld && this.hitSeeker == null)
            {
                this.hitSeeker = hc;
                holdable.Holder.Swat(dir);
            }
        }

        public void HitSeeker(Seeker seeker)
        {
            if (!holdable.IsHeld)
            {
                Speed = Vector2.Zero;
            }
        }

        private void OnPickup()
        {
            Speed = Vector2.Zero;
            // Pushing is disabled and the Persistent tag is added while it is held; OnRelease
            // undoes both.
            AllowPushing = false;
            base.AddTag(Tags.Persistent);
        }

        private void OnRelease(Vector2 force)
        {
            base.RemoveTag(Tags.Persistent);
            // A purely horizontal throw gets a small upward push; for example, force (1, 0) gives
            // Speed (100, -40).
            if (force.Y == 0f && force.X != 0f)
            {
                force.Y = -0.4f;
            }
            AllowPushing = true;
            Speed = force * 100f;
        }

        protected override void OnSquish(CollisionData data)
        {
            // Tries to wiggle up to 3 pixels on each axis out of the squeeze, and removes itself
            // if that fails.
            if (!TrySquishWiggle(data, 3, 3))
            {
                RemoveSelf();
            }
        }

        public override void Render()
        {
            base.Render();
            Color color = Color.White;
            // The tint is 70% while it overlaps the player and 50% while it is held; held wins
            // because it is checked last. The colour is set after base.Render has drawn, so it
            // shows from the next frame.
            if (CollideCheck<Player>())
            {
                color = Color.White * 0.7f;
            }
            if (holdable.IsHeld)
            {
                color = Color.White * 0.5f;
            }
            sprite.SetColor(color);
        }
    }
}
