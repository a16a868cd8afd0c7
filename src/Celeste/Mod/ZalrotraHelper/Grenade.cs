/*
 * Implements a throwable grenade actor that the player can carry and that blows up on contact once
 * thrown. Releasing it arms it and swaps in a larger hitbox. After that, a blocked move, a
 * spinner, a seeker or a swat calls explode. explode finds platforms and actors whose nearest edge
 * lies within explodeRadius on an aligned side, and triggers their dash-collision or squish
 * responses with a direction pointing from the grenade toward them. It then plays effects and
 * removes the grenade. Update runs hand-written physics each frame: ledge creep on the ground,
 * carried lift speed, gravity and air drag, room-bound handling, then Holdable collider checks.
 */
using Celeste.Mod.Entities;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Runtime;

namespace Celeste.Mod.ZalrotraHelper
{
    ///<summary> Simple Grenade Entity </summary>
    [CustomEntity("Zalrotra/Grenade")]
    public class Grenade : Actor
    {
        /// <summary>
        /// Holdable component whose callbacks are wired in the constructor; its
        /// CheckAgainstColliders runs at the end of every Update.
        /// </summary>
        public Holdable hold;
        /// <summary>
        /// Cached delegates handed to MoveH and MoveV each frame; both just call explode, which
        /// does nothing while unarmed.
        /// </summary>
        private Collision onCollideH;
        private Collision onCollideV;
        /// <summary>
        /// Velocity in pixels per second, integrated by Update and exposed to the Holdable through
        /// SpeedGetter.
        /// </summary>
        public Vector2 speed;
        /// <summary>
        /// Seconds during which airborne gravity is skipped; set by a release, by spring bounces
        /// and by lift-speed launches.
        /// </summary>
        private float noGravityTimer;
        /// <summary>
        /// Lift speed seen on the previous grounded frame, applied as a launch on the first frame
        /// the lift speed drops to zero.
        /// </summary>
        private Vector2 prevLiftspeed;

        public Sprite sprite;
        /// <summary>
        /// False until the first release; explode ignores non-forced calls while it is false, and
        /// clears it before doing anything else.
        /// </summary>
        public bool armed;

        /// <summary>
        /// Largest edge gap, in pixels, at which a platform or actor is still affected by the
        /// blast.
        /// </summary>
        public float explodeRadius = 50f;

        public Grenade(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            base.Depth = 100;
            base.Collider = unarmed_collider;
            base.Add(this.hold = new Holdable(0.1f));
            this.hold.PickupCollider = pickup_collider;
            this.hold.SlowFall = false;
            this.hold.SlowRun = true;
            this.hold.OnPickup = this.OnPickup;
            this.hold.OnRelease = this.OnRelease;
            // Every HoldableCollider is told the grenade is dangerous, whatever its armed state.
            this.hold.DangerousCheck = this.Dangerous;
            this.hold.OnHitSeeker = this.HitSeeker;
            this.hold.OnSwat = this.Swat;
            this.hold.OnHitSpring = this.HitSpring;
            this.hold.OnHitSpinner = this.HitSpinner;
            this.hold.SpeedGetter = (() => speed);
            this.onCollideH = this.OnCollideH;
            this.onCollideV = this.OnCollideV;
            speed = new Vector2();

            Add(sprite = new Sprite(GFX.Game, "objects/grenade/smallBase"));
            sprite.AddLoop("idle", "", 0.1f);
            sprite.Play("idle", false, false);
            sprite.CenterOrigin();
            // Centering and then lifting by half the height puts the sprite's bottom edge on the
            // entity position, which matches the unarmed hitbox spanning from 10 px above the
            // position down to it.
            sprite.Y -= sprite.Height / 2;

            armed = false;
        }

        private void OnPickup()
        {
            // Carrying cancels any motion. The Persistent tag keeps the grenade in the scene
            // across room transitions while held, and OnRelease removes the tag again.
            this.speed = Vector2.Zero;
            base.AddTag(Tags.Persistent);
        }

        private void OnRelease(Vector2 force)
        {
            base.RemoveTag(Tags.Persistent);
            // A purely sideways throw gets a small upward component: force (1, 0) becomes (1,
            // -0.4), giving a speed of (200, -80) px/s.
            if (force.X != 0f && force.Y == 0f)
            {
                force.Y = -0.4f;
            }
            this.speed = force * 200f;
            if (this.speed != Vector2.Zero)
            {
                this.noGravityTimer = 0.1f;
            }
            // Every release arms it, even a plain drop with zero force, so the next blocked move
            // will detonate it.
            armed = true;
            // The armed hitbox is 12x20 and reaches from 14 px above the position to 6 px below
            // it.
            base.Collider = armed_collider;
        }

        private void OnCollideH(CollisionData data)
        {
            explode();
        }

        private void OnCollideV(CollisionData data)
        {
            explode();
        }

        public void HitSpinner(Entity spinner)
        {
            explode();
        }

        public void HitSeeker(Seeker seeker)
        {
            explode();
        }

        public void Swat(HoldableCollider hc, int dir)
        {
            explode();
        }

        public bool Dangerous(HoldableCollider holdableCollider)
        {
            return true;
        }

        public static Collider unarmed_collider = new Hitbox(8f, 10f, -4f, -10f);

        /// <summary>
        /// Pickup area of 16x22, wider and taller than the unarmed body.
        /// </summary>
        public static Collider pickup_collider = new Hitbox(16f, 22f, -8f, -16f);

        public static Collider armed_collider = new Hitbox(12f, 20f, -6f, -14f);

        /// <summary>
        /// True when the grenade's horizontal span lies within p's span widened by one grenade
        /// width on each side. Example: armed width 12 and p spanning x 100..140 need Left ≥ 88 and
        /// Right &lt; 152.
        /// </summary>
        private bool horiz_range(Entity p)
        {
            return this.Left >= p.Left - this.Width && this.Right < p.Right + this.Width;
        }

        private bool verti_range(Entity p)
        {
            return this.Top >= p.Top - this.Height && this.Bottom < p.Bottom + this.Height;
        }

        /// <summary>
        /// True when f is no larger than any of the four gaps, with ties counting, and also within
        /// explodeRadius.
        /// </summary>
        private bool IsNearest(float f, ref EdgeDistances distances)
        {
            return f <= distances.bdist && f <= distances.tdist && f <= distances.ldist && f <= distances.rdist && f <= explodeRadius;
        }

        private struct EdgeDistances
        {
            public float bdist;

            public float tdist;

            public float ldist;

            public float rdist;

            public Grenade owner;
        }

        /// <summary>
        /// Picks the closest edge pair and returns the direction from the grenade toward e across
        /// that gap. Grenade below e gives (0,-1), above gives (0,1), left of e gives (1,0), right
        /// gives (-1,0). Branches are tried bottom, top, left, right. If the nearest gap fails its
        /// range check, a later branch can only match on a tie, so the result is false. Example:
        /// e's bottom 30 px above the grenade's top, all other gaps larger, grenade aligned
        /// horizontally → (0,-1).
        /// </summary>
        private bool collision_direction(Entity e, out Vector2 collide_dir)
        {
            var distances = new EdgeDistances()
            {
                owner = this,
                bdist = Math.Abs(e.Bottom - this.Top),
                tdist = Math.Abs(e.Top - this.Bottom),
                ldist = Math.Abs(e.Left - this.Right),
                rdist = Math.Abs(e.Right - this.Left)
            };
            collide_dir = Vector2.Zero;
            bool found = false;
            if (IsNearest(distances.bdist, ref distances) && this.horiz_range(e))
            {
                collide_dir.Y = -1f;
                found = true;
            }
            else if (IsNearest(distances.tdist, ref distances) && this.horiz_range(e))
            {
                collide_dir.Y = 1f;
                found = true;
            }
            else if (IsNearest(distances.ldist, ref distances) && this.verti_range(e))
            {
                collide_dir.X = 1f;
                found = true;
            }
            else if (IsNearest(distances.rdist, ref distances) && this.verti_range(e))
            {
                collide_dir.X = -1f;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Fires OnDashCollide on each tracked platform that has one and passes
        /// collision_direction, as if the player dashed into it from the grenade's side. The
        /// callback's result is discarded.
        /// </summary>
        public void explodeOnPlatforms()
        {
            Player player = base.SceneAs<Level>().Tracker.GetEntity<Player>();
            // OnDashCollide takes a Player argument, so with no player in the scene no platform is
            // affected.
            if (player == null)
            {
                return;
            }
            foreach (Platform platform in SceneAs<Level>().Tracker.GetEntities<Platform>())
            {
                if (platform.OnDashCollide == null)
                {
                    continue;
                }
                Vector2 dir;
                if (collision_direction(platform, out dir))
                    platform.OnDashCollide.Invoke(player, dir);
            }
        }

        public void explodeOnActors()
        {
            // Invokes the squish callback of each nearby non-player actor with Pusher left null,
            // which is the case the static hooks below single out.
            foreach (Actor actor in SceneAs<Level>().Tracker.GetEntities<Actor>())
            {
                if (actor is Player)
                {
                    continue;
                }
                Vector2 dir;
                if (collision_direction(actor, out dir))
                {
                    actor.SquishCallback.Invoke(new CollisionData
                    {
                        Direction = dir,
                        Moved = Vector2.Zero,
                        TargetPosition = Position
                    });
                }
            }
        }

        public void explode(bool forceExplode = false)
        {
            if (!forceExplode && !armed)
                return;
            // Clearing this before the platform and actor callbacks means any non-forced explode
            // that reaches this grenade during them returns at once.
            armed = false;

            explodeOnPlatforms();
            explodeOnActors();
            Audio.Play("event:/new_content/game/10_farewell/puffer_splode", Position);
            Level level = base.SceneAs<Level>();
            level.Shake();
            // Three displacement bursts with staggered radii, so the ripple spreads in rings.
            level.Displacement.AddBurst(base.Position, 0.4f, 12f, 36f, 0.5f, null, null);
            level.Displacement.AddBurst(base.Position, 0.4f, 24f, 48f, 0.5f, null, null);
            level.Displacement.AddBurst(base.Position, 0.4f, 36f, 60f, 0.5f, null, null);
            RemoveSelf();
        }

        /// <summary>
        /// Hook for Actor.TrySquishWiggle. A squish without a Pusher reports failure without trying
        /// to wiggle the actor free; any other squish runs the original.
        /// </summary>
        public static bool SquishWiggleHack(On.Celeste.Actor.orig_TrySquishWiggle_CollisionData orig, Actor self, CollisionData data)
        {
            if (data.Pusher == null)
            {
                return false;
            }
            return orig(self, data);
        }

        /// <summary>
        /// Hook for Player.OnSquish. A squish without a Pusher kills the player directly and skips
        /// the original handling. evenIfInvincible is false, so the invincibility assist still
        /// applies.
        /// </summary>
        internal static void OnPlayerSquish(On.Celeste.Player.orig_OnSquish orig, Player self, CollisionData data)
        {
            if (data.Pusher == null)
            {
                self.Die(Vector2.Zero, evenIfInvincible: false, registerDeathInStats: true);
            }
            else
            {
                orig(self, data);
            }
        }

        /// <summary>
        /// Same rule as SquishWiggleHack, for the overload that takes explicit wiggle ranges.
        /// </summary>
        internal static bool SquishWiggleHack_int_int(On.Celeste.Actor.orig_TrySquishWiggle_CollisionData_int_int orig, Actor self, CollisionData data, int wiggleX, int wiggleY)
        {
            if (data.Pusher == null)
            {
                return false;
            }
            return orig(self, data, wiggleX, wiggleY);
        }

        /// <summary>
        /// Returns true when the spring handled the grenade. Only a loose grenade moving toward the
        /// spring bounces; a held grenade, or one moving away, gets false.
        /// </summary>
        public bool HitSpring(Spring spring)
        {
            if (!this.hold.IsHeld)
            {
                if (spring.Orientation == Spring.Orientations.Floor && this.speed.Y >= 0f)
                {
                    this.speed.X = this.speed.X * 0.5f;
                    // Floor spring: half the horizontal speed is kept and the grenade is launched
                    // up at 160 px/s with 0.15 s of no gravity.
                    this.speed.Y = -160f;
                    this.noGravityTimer = 0.15f;
                    return true;
                }
                if (spring.Orientation == Spring.Orientations.WallLeft && this.speed.X <= 0f)
                {
                    // Before the sideways launch, the grenade is pulled toward 5 px below the
                    // spring's center, by at most 4 px.
                    base.MoveTowardsY(spring.CenterY + 5f, 4f, null);
                    this.speed.X = 220f;
                    this.speed.Y = -80f;
                    this.noGravityTimer = 0.1f;
                    return true;
                }
                if (spring.Orientation == Spring.Orientations.WallRight && this.speed.X >= 0f)
                {
                    base.MoveTowardsY(spring.CenterY + 5f, 4f, null);
                    this.speed.X = -220f;
                    this.speed.Y = -80f;
                    this.noGravityTimer = 0.1f;
                    return true;
                }
            }
            return false;
        }

        public override void Update()
        {
            base.Update();
            Level level = base.SceneAs<Level>();
            if (base.OnGround(1))
            {
                // Ground is probed 3 px to each side. No ground to the right gives 20, ground to
                // the right but none to the left gives -20, and ground on both gives 0, so a
                // grenade resting on a ledge creeps off it.
                float target = !base.OnGround(this.Position + Vector2.UnitX * 3f, 1) ? 20f :
                    (base.OnGround(this.Position - Vector2.UnitX * 3f, 1) ? 0f : -20f);
                this.speed.X = Calc.Approach(this.speed.X, target, 800f * Engine.DeltaTime);
                // Example: prevLiftspeed (120, -50) becomes speed (120, -30) with 0.15 s of no
                // gravity. A flat carry (120, 0) gets a -60 hop instead. A downward carry keeps a
                // Y of 0.
                if (base.LiftSpeed == Vector2.Zero && this.prevLiftspeed != Vector2.Zero)
                {
                    this.speed = this.prevLiftspeed;
                    this.prevLiftspeed = Vector2.Zero;
                    this.speed.Y = Math.Min(this.speed.Y * 0.6f, 0f);
                    if (this.speed.X != 0f && this.speed.Y == 0f)
                    {
                        this.speed.Y = -60f;
                    }
                    if (this.speed.Y < 0f)
                    {
                        this.noGravityTimer = 0.15f;
                    }
                }
                else
                {
                    this.prevLiftspeed = base.LiftSpeed;
                    // While the platform rises, the grenade's own upward speed is dropped so it
                    // rides along.
                    if (base.LiftSpeed.Y < 0f && this.speed.Y < 0f)
                    {
                        this.speed.Y = 0f;
                    }
                }
            }
            else
            {
                if (this.hold.ShouldHaveGravity)
                {
                    float gravity = 800f;
                    // Gravity halves near the apex (|speed.Y| ≤ 30) and horizontal drag halves
                    // while rising. Falling speed approaches 200 px/s.
                    if (Math.Abs(this.speed.Y) <= 30f)
                    {
                        gravity *= 0.5f;
                    }
                    float airDrag = 250f;
                    if (this.speed.Y < 0f)
                    {
                        airDrag *= 0.5f;
                    }
                    this.speed.X = Calc.Approach(this.speed.X, 0f, airDrag * Engine.DeltaTime);
                    if (this.noGravityTimer > 0f)
                    {
                        this.noGravityTimer -= Engine.DeltaTime;
                    }
                    else
                    {
                        this.speed.Y = Calc.Approach(this.speed.Y, 200f, gravity * Engine.DeltaTime);
                    }
                }
            }
            // Horizontal first, then vertical; a blocked move on either axis reaches explode
            // through the cached callbacks.
            base.MoveH(this.speed.X * Engine.DeltaTime, this.onCollideH, null);
            base.MoveV(this.speed.Y * Engine.DeltaTime, this.onCollideV, null);
            // Only the first matching bounds case in this chain applies each frame.
            if (this.Center.X > level.Bounds.Right)
            {
                // Past the right edge, the grenade drifts right at 32 px/s and is removed once its
                // left edge is more than 8 px beyond the boundary.
                base.MoveH(32f * Engine.DeltaTime, null, null);
                if (base.Left - 8f > level.Bounds.Right)
                {
                    base.RemoveSelf();
                }
            }
            else if (base.Left < level.Bounds.Left)
            {
                base.Left = level.Bounds.Left;
                // Bounces off the left boundary, reversed, at 40% of its horizontal speed.
                this.speed.X = -0.4f * speed.X;
            }
            else if (base.Top < level.Bounds.Top + 4)
            {
                base.Top = level.Bounds.Top + 4;
                this.speed.Y = 0f;
            }
            else if (base.Bottom > level.Bounds.Bottom && SaveData.Instance.Assists.Invincible)
            {
                // With the invincibility assist on, the bottom boundary bounces the grenade up at
                // 300 px/s. Without it, falling fully below the room removes it.
                base.Bottom = level.Bounds.Bottom;
                this.speed.Y = -300f;
                Audio.Play("event:/game/general/assist_screenbottom", this.Position);
            }
            else if (base.Top > level.Bounds.Bottom)
            {
                base.RemoveSelf();
                // Returning here skips the gate and holdable checks for a removed entity.
                return;
            }
            // Within 10 px of the left boundary, the grenade is nudged right at 32 px/s.
            if (base.X < level.Bounds.Left + 10)
            {
                base.MoveH(32f * Engine.DeltaTime, null, null);
            }
            Player player = base.Scene.Tracker.GetEntity<Player>();
            TempleGate templeGate = base.CollideFirst<TempleGate>();
            if (templeGate != null && player != null)
            {
                // The gate is made non-collidable only for this move, so MoveH toward the player
                // is not blocked by it; then it is restored.
                templeGate.Collidable = false;
                base.MoveH(Math.Sign(player.X - base.X) * 32 * Engine.DeltaTime, null, null);
                templeGate.Collidable = true;
            }
            this.hold.CheckAgainstColliders();
        }
    }
}
