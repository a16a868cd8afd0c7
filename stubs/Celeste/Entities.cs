// Stand-in for Celeste's player, actors, solids, carried objects, colliding components and the gameplay entities the module touches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;
using FMOD.Studio;

namespace Celeste {
    public delegate void Collision(CollisionData data);

    public struct CollisionData {
        public Vector2 Direction, Moved, TargetPosition;
        public Solid Pusher;
    }

    public enum Facings { Right = 1, Left = -1 }
    public enum DashCollisionResults { Rebound }
    public enum CrystalColor { Blue, Red }

    public class Platform : Entity {
        public Func<Player, Vector2, DashCollisionResults> OnDashCollide;
        public bool Safe;
        public Platform(Vector2 position, bool safe) : base(position) { Safe = safe; }
    }

    public class Solid : Platform {
        public Solid(Vector2 position, float width, float height, bool safe) : base(position, safe) { Collider = new Hitbox(width, height); }
    }

    public class Actor : Entity {
        public Collision SquishCallback;
        public bool AllowPushing = true;
        public Vector2 LiftSpeed;
        private Vector2 movementCounter;
        public Actor(Vector2 position) : base(position) { SquishCallback = OnSquish; }
        public Vector2 ExactPosition => Position + movementCounter;
        protected virtual void OnSquish(CollisionData data) { if (!TrySquishWiggle(data)) RemoveSelf(); }
        protected bool TrySquishWiggle(CollisionData data) => On.Celeste.Actor.Run(this, data);
        protected bool TrySquishWiggle(CollisionData data, int wiggleX, int wiggleY) => On.Celeste.Actor.Run(this, data, wiggleX, wiggleY);
        internal bool Wiggle(CollisionData data, int wiggleX, int wiggleY) {
            for (int i = 0; i <= wiggleX; i++)
                for (int j = 0; j <= wiggleY; j++)
                    foreach (Vector2 v in new[] { new Vector2(i, j), new Vector2(-i, j), new Vector2(i, -j), new Vector2(-i, -j) })
                        if (v != Vector2.Zero && !CollideCheck<Solid>(Position + v)) { Position += v; return true; }
            return false;
        }
        /// <summary>
        /// Only solids count as ground here; Celeste's actors also stand on jump-through platforms.
        /// </summary>
        public bool OnGround(int downCheck = 1) => CollideCheck<Solid>(Position + Vector2.UnitY * downCheck);
        public bool OnGround(Vector2 at, int downCheck) => CollideCheck<Solid>(at + Vector2.UnitY * downCheck);
        public bool MoveH(float moveH, Collision onCollide = null, Solid pusher = null) => Move(Vector2.UnitX, ref movementCounter.X, moveH, onCollide, pusher);
        public bool MoveV(float moveV, Collision onCollide = null, Solid pusher = null) => Move(Vector2.UnitY, ref movementCounter.Y, moveV, onCollide, pusher);
        public bool MoveTowardsY(float targetY, float maxAmount, Collision onCollide = null) => MoveV(Calc.Approach(ExactPosition.Y, targetY, maxAmount) - ExactPosition.Y, onCollide);
        private bool Move(Vector2 axis, ref float counter, float amount, Collision onCollide, Solid pusher) {
            counter += amount;
            int move = (int)Math.Round(counter);
            counter -= move;
            for (int moved = 0; moved != move; moved += Math.Sign(move)) {
                Solid solid = CollideFirst<Solid>(Position + axis * Math.Sign(move));
                if (solid != null) {
                    movementCounter *= Vector2.One - axis;
                    onCollide?.Invoke(new CollisionData { Direction = axis * Math.Sign(move), Moved = axis * moved, TargetPosition = Position + axis * (move - moved), Pusher = pusher });
                    return true;
                }
                Position += axis * Math.Sign(move);
            }
            return false;
        }
    }

    public class Player : Actor {
        public enum IntroTypes { Transition, Respawn, None }
        public const int StNormal = 0, StDash = 2, StBoost = 4, StLaunch = 7, StSummitLaunch = 10, StDummy = 11, StReflectionFall = 18;
        public Vector2 Speed, DashDir;
        public bool Dead, OnSafeGround;
        public int Dashes = 1, MaxDashes = 1;
        public float Stamina = 110f;
        public Facings Facing = Facings.Right;
        public StateMachine StateMachine;
        public Leader Leader;
        public Holdable Holding;
        public Booster CurrentBooster, LastBooster;
        public PlayerSprite Sprite;
        private Level level;
        private SoundSource wallSlideSfx;
        private float varJumpTimer, dashTimer;

        public Player(Vector2 position) : base(position) {
            Collider = new Hitbox(8f, 11f, -4f, -11f);
            Tag = Tags.Persistent;
            Add(Leader = new Leader());
            Add(Sprite = new PlayerSprite());
            Add(wallSlideSfx = new SoundSource());
            Add(StateMachine = new StateMachine(23));
            // Only the normal and dash states get callbacks, and the player has no jump or climb;
            // Celeste's player registers routines for its other states as well.
            StateMachine.SetCallbacks(StNormal, NormalUpdate);
            StateMachine.SetCallbacks(StDash, DashUpdate, DashBegin);
        }

        public bool DashAttacking => StateMachine.State == StDash;
        public Vector2 CameraTarget => new Vector2(MathHelper.Clamp(X - 160f, level.Bounds.Left, level.Bounds.Right - 320f), MathHelper.Clamp(Y - 90f, level.Bounds.Top, level.Bounds.Bottom - 180f));
        public override void Added(Scene scene) { base.Added(scene); level = scene as Level; }

        public override void Update() {
            base.Update();
            if (Dead || Scene == null) return;
            Solid ground = CollideFirst<Solid>(Position + Vector2.UnitY);
            OnSafeGround = ground != null && ground.Safe;
            if (ground != null && StateMachine.State == StNormal) { RefillDash(); RefillStamina(); }
            MoveH(Speed.X * Engine.DeltaTime, d => Speed.X = 0f);
            MoveV(Speed.Y * Engine.DeltaTime, d => Speed.Y = 0f);
            if (Holding != null && !Input.Grab.Check) Throw();
            else if (Holding != null) Holding.Entity.Position = Position + new Vector2(0f, -12f);
            else if (Input.Grab.Check) Holding = Scene.Tracker.GetComponents<Holdable>().Cast<Holdable>().FirstOrDefault(h => h.Check(this) && h.Pickup(this));
            foreach (PlayerCollider pc in Scene.Tracker.GetComponents<PlayerCollider>()) if (!Dead && pc.Entity?.Scene != null) pc.Check(this);
            foreach (Trigger t in Scene?.Tracker.GetEntities<Trigger>() ?? new List<Entity>()) {
                bool inside = !Dead && CollideCheck(t);
                if (inside && !t.Triggered) { t.Triggered = true; t.OnEnter(this); }
                else if (!inside) t.Triggered = false;
            }
        }

        private int NormalUpdate() {
            int move = Input.MoveX.Value;
            if (move != 0) Facing = (Facings)move;
            Speed.X = Calc.Approach(Speed.X, move * 90f, 1000f * Engine.DeltaTime);
            if (!OnGround()) Speed.Y = Calc.Approach(Speed.Y, 160f, 900f * Engine.DeltaTime);
            return Input.Dash.Pressed && Dashes > 0 ? StDash : StNormal;
        }

        private void DashBegin() {
            Dashes--;
            dashTimer = 0.15f;
            Vector2 aim = new Vector2(Input.MoveX.Value, Input.MoveY.Value);
            DashDir = (aim == Vector2.Zero ? Vector2.UnitX * (int)Facing : aim).SafeNormalize();
            Speed = DashDir * 240f;
            foreach (DashListener l in Scene.Tracker.GetComponents<DashListener>()) l.OnDash?.Invoke(DashDir);
        }

        private int DashUpdate() => (dashTimer -= Engine.DeltaTime) > 0f ? StDash : StNormal;

        public bool RefillDash() { if (Dashes >= MaxDashes) return false; Dashes = MaxDashes; return true; }
        public void RefillStamina() => Stamina = 110f;
        public bool UseRefill(bool twoDashes) {
            int dashes = twoDashes ? 2 : MaxDashes;
            if (Dashes >= dashes && Stamina >= 20f) return false;
            Dashes = dashes;
            RefillStamina();
            return true;
        }
        public void Rebound(int direction = 0) { Speed = new Vector2(direction * 120f, -120f); StateMachine.State = StNormal; }
        public void Swat(int dir) => Speed.X = dir * 90f;
        public void BadelineBoostLaunch(float atX) { X = atX; Speed = new Vector2(0f, -330f); StateMachine.State = StLaunch; }
        public void SummitLaunch(float targetX) { X = targetX; Speed = new Vector2(0f, -480f); StateMachine.State = StSummitLaunch; }
        public void Stop(SoundSource sfx) => sfx?.Stop();
        public void Throw() { Holdable h = Holding; Holding = null; h.Release(Input.MoveY.Value == 1 ? Vector2.Zero : Vector2.UnitX * (int)Facing); }
        public void Drop() { Holdable h = Holding; Holding = null; h?.Release(Vector2.Zero); }

        public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) => On.Celeste.Player.Run(this, direction, evenIfInvincible, registerDeathInStats);
        internal PlayerDeadBody DieOrig(Vector2 direction, bool evenIfInvincible, bool registerDeathInStats) {
            // Celeste's Die also does nothing while the player is in StReflectionFall; this stub
            // checks only Dead and the invincibility assist.
            if (Dead || (!evenIfInvincible && SaveData.Instance.Assists.Invincible)) return null;
            if (registerDeathInStats) { level.Session.Deaths++; level.Session.DeathsInCurrentLevel++; SaveData.Instance.AddDeath(level.Session.Area); }
            Dead = true;
            Drop();
            Collidable = false;
            Speed = Vector2.Zero;
            PlayerDeadBody body = new PlayerDeadBody(this, direction);
            level.Add(body);
            level.Remove(this);
            return body;
        }
        protected override void OnSquish(CollisionData data) => On.Celeste.Player.Run(this, data);
        internal void OnSquishOrig(CollisionData data) { if (!TrySquishWiggle(data)) Die(Vector2.Zero); }
    }

    public class PlayerSprite : Sprite { public PlayerSprite() : base(GFX.Game, "characters/player/") { } }

    public class PlayerDeadBody : Entity {
        public Action DeathAction;
        public Vector2 Direction;
        private float timer;
        public PlayerDeadBody(Player player, Vector2 direction) : base(player.Position) { Direction = direction; Depth = -1000000; }
        public override void Update() {
            base.Update();
            if ((timer += Engine.DeltaTime) < 0.5f || Scene == null) return;
            Level level = SceneAs<Level>();
            RemoveSelf();
            (DeathAction ?? level.Reload)();
        }
    }

    public class Holdable : Component {
        public Collider PickupCollider;
        public bool SlowFall, SlowRun;
        public Action OnPickup;
        public Action<Vector2> OnRelease;
        public Action<Seeker> OnHitSeeker;
        public Func<Spring, bool> OnHitSpring;
        public Action<Entity> OnHitSpinner;
        public Func<HoldableCollider, bool> DangerousCheck;
        public Action<HoldableCollider, int> OnSwat;
        public Func<Vector2> SpeedGetter;
        public Player Holder;
        private float cannotHoldDelay, cannotHoldTimer;
        public Holdable(float cannotHoldDelay = 0.1f) : base(true, false) { this.cannotHoldDelay = cannotHoldDelay; }
        public bool IsHeld => Holder != null;
        public bool ShouldHaveGravity => !IsHeld;
        public bool Check(Player player) => !IsHeld && cannotHoldTimer <= 0f && Collide.Check(PickupCollider ?? Entity.Collider, Entity.Position, player.Collider, player.Position);
        public bool Pickup(Player player) { Holder = player; OnPickup?.Invoke(); return true; }
        public void Release(Vector2 force) { Holder = null; cannotHoldTimer = cannotHoldDelay; OnRelease?.Invoke(force); }
        public override void Update() => cannotHoldTimer -= Engine.DeltaTime;
        public void CheckAgainstColliders() {
            foreach (HoldableCollider hc in Scene.Tracker.GetComponents<HoldableCollider>()) if (hc.Check(this)) hc.OnCollide(this);
        }
    }

    public class HoldableCollider : Component {
        public Action<Holdable> OnCollide;
        public Collider Collider;
        public HoldableCollider(Action<Holdable> onCollide, Collider collider = null) : base(false, false) { OnCollide = onCollide; Collider = collider; }
        public bool Check(Holdable holdable) => holdable.Entity != Entity && Collide.Check(Collider ?? Entity.Collider, Entity.Position, holdable.Entity.Collider, holdable.Entity.Position);
    }

    public class PlayerCollider : Component {
        public Action<Player> OnCollide;
        public Collider Collider;
        /// <summary>
        /// featherCollider is dropped; Celeste tests it instead of the main collider while the
        /// player flies as a feather.
        /// </summary>
        public PlayerCollider(Action<Player> onCollide, Collider collider = null, Collider featherCollider = null) : base(false, false) { OnCollide = onCollide; Collider = collider; }
        public bool Check(Player player) {
            if (!Entity.Collidable || !Collide.Check(Collider ?? Entity.Collider, Entity.Position, player.Collider, player.Position)) return false;
            OnCollide?.Invoke(player);
            return true;
        }
    }

    public class DashListener : Component {
        public Action<Vector2> OnDash;
        public DashListener(Action<Vector2> onDash = null) : base(false, false) { OnDash = onDash; }
    }

    public class Leader : Component {
        private static List<Follower> stored = new List<Follower>();
        public List<Follower> Followers = new List<Follower>();
        public Leader() : base(true, false) { }
        public void GainFollower(Follower follower) { follower.Leader?.Followers.Remove(follower); follower.Leader = this; Followers.Add(follower); follower.Entity.AddTag(Tags.Persistent); }
        public static void StoreStrawberries(Leader leader) {
            foreach (Follower f in leader.Followers.FindAll(x => x.Entity is Strawberry)) { leader.Followers.Remove(f); f.Leader = null; f.Entity.AddTag(Tags.Global); stored.Add(f); }
        }
        public static void RestoreStrawberries(Leader leader) {
            foreach (Follower f in stored) { f.Entity.RemoveTag(Tags.Global); leader.GainFollower(f); }
            stored.Clear();
        }
        public void StoreStrawberries() => StoreStrawberries(this);
        public void RestoreStrawberries() => RestoreStrawberries(this);
    }

    public class Follower : Component {
        public Leader Leader;
        public Follower() : base(true, false) { }
        public override void EntityRemoved(Scene scene) { Leader?.Followers.Remove(this); Leader = null; }
    }

    public class Trigger : Entity {
        public bool Triggered;
        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) { Collider = new Hitbox(data.Width, data.Height); }
        /// <summary>
        /// Only entry is reported; Celeste's triggers also get OnStay each frame inside and OnLeave
        /// on exit, while here leaving just clears Triggered.
        /// </summary>
        public virtual void OnEnter(Player player) { }
    }

    public class Refill : Entity {
        private bool twoDashes, oneUse;
        private float respawnTimer;
        public Refill(Vector2 position, bool twoDashes, bool oneUse) : base(position) {
            this.twoDashes = twoDashes;
            this.oneUse = oneUse;
            Collider = new Hitbox(16f, 16f, -8f, -8f);
            Add(new PlayerCollider(OnPlayer));
        }
        public Refill(EntityData data, Vector2 offset) : this(data.Position + offset, data.Bool("twoDash"), data.Bool("oneUse")) { }
        private void OnPlayer(Player player) {
            if (!player.UseRefill(twoDashes)) return;
            Collidable = false;
            respawnTimer = 2.5f;
            Add(new Coroutine(RefillRoutine(player)));
        }
        private IEnumerator RefillRoutine(Player player) => On.Celeste.Refill.Run(this, player);
        internal IEnumerator Routine(Player player) { yield return null; if (oneUse) RemoveSelf(); }
        public override void Update() { base.Update(); if (respawnTimer > 0f && (respawnTimer -= Engine.DeltaTime) <= 0f) Collidable = true; }
    }

    public class Strawberry : Entity {
        public EntityID ID;
        public bool Golden;
        public Follower Follower;
        private Sprite sprite;
        public Strawberry(EntityData data, Vector2 offset, EntityID gid) : base(data.Position + offset) {
            ID = gid;
            Golden = data.Name == "goldenBerry";
            Collider = new Hitbox(14f, 14f, -7f, -7f);
            Add(Follower = new Follower());
            Add(sprite = new Sprite(GFX.Game, "collectables/strawberry/"));
            Add(new PlayerCollider(OnPlayer));
        }
        public void OnPlayer(Player player) => On.Celeste.Strawberry.Run(this, player);
        internal void OnPlayerOrig(Player player) { if (Follower.Leader == null) player.Leader.GainFollower(Follower); }
        /// <summary>
        /// Followers sit 16 pixels above the leader; in Celeste they trail behind along the
        /// leader's recent path.
        /// </summary>
        public override void Update() { base.Update(); if (Follower.Leader?.Entity != null) Position = Follower.Leader.Entity.Position + new Vector2(0f, -16f); }
    }

    public class Decal : Entity {
        public string Name;
        public Vector2 Scale;
        private List<MTexture> textures;
        public Decal(string texture, Vector2 position, Vector2 scale, int depth) : base(position) {
            Name = "decals/" + texture;
            Scale = scale;
            Depth = depth;
            textures = GFX.Game.GetAtlasSubtextures(Name);
            if (textures.Count == 0) textures.Add(GFX.Game[Name]);
        }
    }

    public class CrystalStaticSpinner : Entity {
        private Entity filler;
        private CrystalColor color;
        /// <summary>
        /// No PlayerCollider is added, so touching this spinner does nothing; Celeste's spinner
        /// kills the player.
        /// </summary>
        public CrystalStaticSpinner(Vector2 position, bool attachToSolid, CrystalColor color) : base(position) { this.color = color; Collider = new Circle(6f); Add(new Image(GFX.Game["danger/crystal/fg_" + color.ToString().ToLower() + "00"])); }
    }

    public class CassetteBlockManager : Entity {
        private EventInstance sfx;
        private float beatTimer;
        private int beatIndex, currentIndex, beatsPerTick = 4, ticksPerSwap = 2;
        /// <summary>
        /// Only adds to the timer; Celeste's version also advances the beat and swaps which
        /// cassette blocks are solid.
        /// </summary>
        public void AdvanceMusic(float time) => beatTimer += time;
    }

    public class Glider : Actor {
        public Holdable Hold;
        private bool bubble;
        /// <summary>
        /// No Update is defined, so this glider neither falls nor glides; Celeste's glider moves
        /// under gravity and slows the player's fall while held.
        /// </summary>
        public Glider(Vector2 position, bool bubble, bool tutorial) : base(position) { this.bubble = bubble; Collider = new Hitbox(8f, 10f, -4f, -10f); Add(Hold = new Holdable(0.3f)); }
        public Glider(EntityData data, Vector2 offset) : this(data.Position + offset, data.Bool("bubble"), data.Bool("tutorial")) { }
    }

    public class Spring : Entity {
        public enum Orientations { Floor, WallLeft, WallRight }
        public Orientations Orientation;
        public Spring(Vector2 position, Orientations orientation, bool playerCanUse) : base(position) {
            Orientation = orientation;
            Collider = new Hitbox(16f, 6f, -8f, -6f);
            // Only holdables are handled; Celeste's spring also has a PlayerCollider that bounces
            // the player.
            Add(new HoldableCollider(h => h.OnHitSpring?.Invoke(this)));
        }
    }

    public class Seeker : Actor { public Seeker(Vector2 position) : base(position) { } }
    public class SeekerBarrier : Solid {
        public SeekerBarrier(Vector2 position, float width, float height) : base(position, width, height, false) { Collidable = false; }
        public SeekerBarrier(EntityData data, Vector2 offset) : this(data.Position + offset, data.Width, data.Height) { }
    }
    /// <summary>
    /// Always solid; Celeste's temple gate opens and closes.
    /// </summary>
    public class TempleGate : Solid { public TempleGate(Vector2 position, int height) : base(position, 8f, height, true) { } }
    public class TouchSwitch : Entity { public static ParticleType P_FireWhite = new ParticleType(); public bool Activated; public void TurnOn() => Activated = true; }
    public class Booster : Entity { public void PlayerReleased() { } public void PlayerDied() { } }
    public class Lookout : Entity { public void StopInteracting() { } }
    /// <summary>
    /// Empty, so spikes don't harm the player here, unlike Celeste's.
    /// </summary>
    public class Spikes : Entity { }

    public class BirdTutorialGui : Entity {
        public enum ButtonPrompt { Grab }
        public bool Open;
        public BirdTutorialGui(Entity entity, Vector2 position, object info, params object[] controls) : base(position) { }
    }

    public class DeathEffect : Component { public DeathEffect(Color color, Vector2? offset = null) : base(true, false) { } }
    public class LevelEndingHook : Component { public Action OnEnd; public LevelEndingHook(Action onEnd) : base(false, false) { OnEnd = onEnd; } }
    /// <summary>
    /// Plays nothing, and Stop does nothing; Celeste's SoundSource plays and stops an FMOD event.
    /// </summary>
    public class SoundSource : Component { public SoundSource() : base(true, false) { } public void Stop(bool allowFadeout = true) { } }
}

namespace Celeste.Pico8 {
    public class Classic { }
}
