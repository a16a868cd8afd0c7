/*
 * A holdable actor that the player carries, throws and bounces off, and that can be delivered into
 * a container. While it is not held, each player contact uses up one bounce and launches the
 * player through ZalrotraHelper.AdvancedPlayerPointBounce. Once no bounces remain, the next
 * contact calls Heartbreak, which kills the player, sets a session flag and switches Render to two
 * drifting split sprites. Carrying it while standing on safe ground calls Repair, which restores
 * the count. Update applies drag, seeker-barrier rebounds, the pull toward the nearest unfilled
 * HeartOfTheStormContainer and level-edge handling; Awake removes spare copies unless alwaysSpawn
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;
using Celeste.Mod;
using Celeste;

namespace Celeste.Mod.ZalrotraHelper
{
[CustomEntity("ZalrotraHelper/HeartOfTheStorm"), Tracked]
public partial class HeartOfTheStorm : Actor
{
    /// <summary>
    /// Set by Heartbreak; Added checks it so the carry tutorial appears only after a heart has
    /// broken.
    /// </summary>
    public static string HeartbreakFlag = "zalrotra_helper_hots_heart_has_broken";
    /// <summary>
    /// Shared by every instance and filled on first construction; UpdateHeartImage uses index 2 for
    /// full bounces, 0 for none and 1 for anything in between.
    /// </summary>
    private static Image[] smallImages = null;
    private static Image[] bigImages = null;

    public Holdable Hold;
    private Collision onCollideH;
    private Collision onCollideV;
    public Vector2 Speed;
    private Player player;
    private float hardVerticalHitSoundCooldown;
    private HoldableCollider hitSeeker;
    private Collider madelineCollider;
    /// <summary>
    /// Seconds during which OnPlayer ignores contact; Update keeps decrementing it, so it can go
    /// negative, and every bounce or release sets it back to 0.1.
    /// </summary>
    private float bounceImmunityDelay = 0f;
    public int bouncesRemaining;
    public int maxBouncesBeforeShatter = 2;
    private float repairParticleTime;
    public int defaultHits = 0;
    public bool removeFlag = false;
    public string roomName = "";
    /// <summary>
    /// Set when the heart is released while overlapping the player; it blocks OnPlayer until the
    /// player leaves the 8x8 collider or dashes.
    /// </summary>
    private bool playerInReleasedHeart;
    /// <summary>
    /// Once true, Render draws the split sprites instead of the heart, and falling out of the level
    /// no longer calls Heartbreak again.
    /// </summary>
    public bool breaking = false;
    /// <summary>
    /// Added fills the sprites and Heartbreak fills the speeds; Render indexes [0] and [1] of both,
    /// so both lists must hold two items before breaking is set.
    /// </summary>
    public List<Image> splitSprites = new List<Image>(2);
    public List<Vector2> splitSpeeds = new List<Vector2>(2);
    public bool alwaysSpawn = false;
    private bool canHold = true;
    private FMOD.Studio.EventInstance restoringSFX;
    public bool refillOnHit = true;
    public float bounceForceMultiplier = 1.25f;
    private Image heartImage;
    private bool small = true;
    private bool tutorial;
    private BirdTutorialGui tutorialGui;

    public HeartOfTheStorm(EntityData data, Vector2 position)
        : base(position)
    {
        this.Position += data.Position;
        this.small = data.Bool("small", true);
        this.tutorial = data.Bool("tutorial", false);

        base.Depth = -9999;
        this.Speed = Vector2.Zero;
        this.refillOnHit = data.Bool("refillOnHit", true);
        this.bounceForceMultiplier = data.Float("bounceForceMultiplier", 1.25f);
        this.alwaysSpawn = data.Bool("alwaysSpawn", false);
        this.defaultHits = data.Int("defaultHits", 0);
        this.maxBouncesBeforeShatter = data.Int("bouncesBeforeShatter", 2);
        // Negative defaultHits counts as 0; with bouncesBeforeShatter 2 and defaultHits 1 the
        // heart starts with 1 bounce.
        this.bouncesRemaining = this.maxBouncesBeforeShatter - Math.Max(defaultHits, 0);
        // This 8x8 box is used for movement and solids; for the big heart, player contact uses the
        // separate 16x16 madelineCollider.
        base.Collider = new Hitbox(8f, 8f, -4f, -4f);
        if (this.small)
        {
            this.madelineCollider = base.Collider;
        }
        else
        {
            this.madelineCollider = new Hitbox(16f, 16f, -8f, -8f);
        }
        base.Add(new PlayerCollider(this.OnPlayer, this.madelineCollider, null));
        this.canHold = data.Bool("canHold", true);
        if (this.canHold)
        {
            base.Add(this.Hold = new Holdable(0.1f));
            // The pickup box is 12 px wider than the contact box and centred on it (both offsets
            // use Width, which is safe because the box is square); for the big heart it is 28x28
            // at -14,-14.
            this.Hold.PickupCollider = new Hitbox(this.madelineCollider.Width + 12f, this.madelineCollider.Height + 12f, -(this.madelineCollider.Width + 12f) / 2f, -(this.madelineCollider.Width + 12f) / 2f);
            this.Hold.SlowFall = true;
            this.Hold.SlowRun = false;
            this.Hold.OnPickup = OnPickup;
            this.Hold.OnRelease = OnRelease;
            this.Hold.OnHitSeeker = HitSeeker;
            this.Hold.OnHitSpring = HitSpring;
            this.Hold.DangerousCheck = Dangerous;
            this.Hold.OnSwat = Swat;
            this.Hold.SpeedGetter = () => Speed;
            this.Hold.Active = true;
            // These are assigned only when canHold is set; otherwise Update passes no collision
            // callbacks to MoveH and MoveV.
            this.onCollideH = OnCollideH;
            this.onCollideV = OnCollideV;
        }
        string name = "objects/crystalHeart/";
        if (smallImages == null)
        {
            smallImages = new Image[3];
            smallImages[0] = new Image(GFX.Game[name + "life0"]);
            smallImages[1] = new Image(GFX.Game[name + "life1"]);
            smallImages[2] = new Image(GFX.Game[name + "life2"]);
        }
        if (bigImages == null)
        {
            bigImages = new Image[3];
            bigImages[0] = new Image(GFX.Game[name + "big_life0"]);
            bigImages[1] = new Image(GFX.Game[name + "big_life1"]);
            bigImages[2] = new Image(GFX.Game[name + "big_life2"]);
        }
        // A dash clears both bounce guards, so the player can bounce off the heart again
        // immediately after dashing.
        base.Add(new DashListener(OnPlayerDash));
    }
    private void OnPlayerDash(Vector2 direction)
    {
        this.bounceImmunityDelay = 0f;
        this.playerInReleasedHeart = false;
    }
    public void Repair()
    {
        restoringSFX = Audio.Play("event:/zalrotras_toy_box/bubble_restore");
        this.bouncesRemaining = this.maxBouncesBeforeShatter;
        repairParticleTime = 1.2f;
    }

    /// <summary>
    /// Drag and collision rules used while the heart is loose and moving are applied here.
    /// </summary>
    public override void Update()
    {
        base.Update();
        this.hardVerticalHitSoundCooldown -= Engine.DeltaTime;
        float verticalDrag = 800f;
        float horizontalDrag = 310f;
        this.player = base.Scene.Tracker.GetEntity<Player>();
        // This uses the 8x8 Collider, not madelineCollider, so for the big heart the guard clears
        // before the player fully leaves the contact area.
        if (this.player != null && !base.CollideCheck(this.player))
        {
            this.playerInReleasedHeart = false;
        }
        this.bounceImmunityDelay -= Engine.DeltaTime;
        // Repair runs every frame this holds while bounces are missing; because Repair refills the
        // count, it fires once per landing.
        if (this.player != null && this.player.OnGround() && this.player.OnSafeGround && this.Hold != null && this.player.Holding == this.Hold)
        {
            if (this.bouncesRemaining != this.maxBouncesBeforeShatter)
            {
                this.Repair();
            }
        }
        foreach (SeekerBarrier barrier in base.Scene.Tracker.GetEntities<SeekerBarrier>())
        {
            // Barriers are toggled collidable only for this overlap test and are always left
            // non-collidable afterwards, whatever their earlier state.
            barrier.Collidable = true;
            bool touching = base.CollideCheck(barrier);
            barrier.Collidable = false;
            if (touching)
            {
                Audio.Play("event:/game/05_mirror_temple/seeker_hit_lightwall", this.Position);
                // Each distance compares opposite edges, so the smallest one shows which barrier
                // side is touched. For example, a small bdist means the heart touches the
                // barrier's bottom from below: offset becomes (0,-1) and the loose heart is moved
                // down 1 px. Ties add to more than one axis.
                float bdist = Math.Abs(barrier.Bottom - base.Top);
                float tdist = Math.Abs(barrier.Top - base.Bottom);
                float ldist = Math.Abs(barrier.Left - base.Right);
                float rdist = Math.Abs(barrier.Right - base.Left);
                bool isNearest(float f) {
                    return (f <= bdist && f <= tdist && f <= ldist && f <= rdist);
                }
                
                Vector2 offset = new Vector2();
                
                if (isNearest(bdist)) { offset.Y -= 1; }
                if (isNearest(tdist)) { offset.Y += 1; }
                if (isNearest(ldist)) { offset.X += 1; }
                if (isNearest(rdist)) { offset.X -= 1; }
                
                if (Hold != null && Hold.IsHeld)
                {
                    // While held, the player is bounced from a point just beside their centre
                    // toward the barrier, which pushes them away from it.
                    ZalrotraHelper.AdvancedPlayerPointBounce(player, player.Center + offset, 1.35f, false, true);
                }
                else
                {
                    // A loose heart reverses its velocity, is moved 1 px out of the barrier and
                    // advanced one frame, so it leaves the barrier before the next check.
                    Speed = -Speed;
                    Position -= offset;
                    Position += Speed * Engine.DeltaTime;
                }
            }
        }
        // No gravity is applied; vertical speed only decays toward zero at 800 per second, so a
        // thrown heart drifts to a float.
        if (base.OnGround() && this.Speed.Y >= 0f)
        {
            this.Speed.Y = 0f;
        }
        else
        {
            this.Speed.Y = Calc.Approach(this.Speed.Y, 0f, verticalDrag * Engine.DeltaTime);
        }
        // Downward speed is capped at 10, and horizontal drag is halved while the cap applies (310
        // becomes 155).
        if (this.Speed.Y > 10f)
        {
            this.Speed.Y = 10f;
            horizontalDrag *= 0.5f;
        }
        this.Speed.X = Calc.Approach(this.Speed.X, 0f, horizontalDrag * Engine.DeltaTime);
        if (this.canHold && this.Hold != null && !this.Hold.IsHeld)
        {
            float radius = 10f;
            var availableContainers = ZalrotraHelper.entitiesOfType<HeartOfTheStormContainer>(Scene);
            availableContainers.RemoveAll(x => x.filled);
            // Candidates are sorted by distance from Position to each container's centre, so index
            // 0 is the nearest unfilled container.
            availableContainers.Sort((x, y) => Vector2.Distance(x.center(), Position).CompareTo(Vector2.Distance(y.center(), Position)));
            HeartOfTheStormContainer closestContainer = availableContainers.Count > 0 ? availableContainers[0] : null;
            if (closestContainer != null) {
                Vector2 dif = closestContainer.center() - Position;
                float dist = dif.Length();
                // Within 10 px the container is filled and the heart removed; within suckRange the
                // velocity is aimed at the container, at no less than suckPower but keeping a
                // higher current speed.
                if (dist <= radius) {
                    closestContainer.Fill(true);
                    RemoveWithGui();
                } else if (dist <= closestContainer.suckRange) {
                    dif.Normalize();
                    float oldSpeedLength = Speed.Length();
                    float suckPower = closestContainer.suckPower;
                    if (oldSpeedLength < suckPower) oldSpeedLength = suckPower;
                    Speed = dif * oldSpeedLength;
                }
            }
        } else {
            // While held, the Persistent tag carries the heart between rooms; updating roomName
            // lets ClosestHeart count it as belonging to the new room.
            roomName = (base.SceneAs<Level>().Session.Level);
        }
        base.MoveH(this.Speed.X * Engine.DeltaTime, this.onCollideH, null);
        base.MoveV(this.Speed.Y * Engine.DeltaTime, this.onCollideV, null);
        Level level = base.SceneAs<Level>();
        // Past the right edge the heart is pushed further out and removed once its left side is 8
        // px beyond the bound.
        if (base.Center.X > level.Bounds.Right)
        {
            base.MoveH(32f * Engine.DeltaTime, null, null);
            if (base.Left - 8f > level.Bounds.Right)
            {
                RemoveWithGui();
            }
        }
        else if (base.Left < level.Bounds.Left)
        {
            base.Left = level.Bounds.Left;
            // Rebounds off the left bound at 40% speed: a speed of -100 becomes 40.
            this.Speed.X = this.Speed.X * -0.4f;
        }
        else if (base.Top < level.Bounds.Top - 4)
        {
            if (this.Hold == null || !this.Hold.IsHeld)
            {
                // A loose heart above the top bound is clamped 4 px below it; a held one is left
                // alone.
                base.Top = level.Bounds.Top + 4;
                this.Speed.Y = 0f;
            }
        }
        else if (base.Bottom > level.Bounds.Bottom && SaveData.Instance.Assists.Invincible)
        {
            base.Bottom = level.Bounds.Bottom;
            this.Speed.Y = -300f;
            Audio.Play("event:/game/general/assist_screenbottom", this.Position);
        }
        else if (base.Top > level.Bounds.Bottom && !this.breaking)
        {
            Heartbreak(Vector2.Zero);
        }
        if (base.X < level.Bounds.Left + 10)
        {
            base.MoveH(32f * Engine.DeltaTime, null, null);
        }
        this.Hold?.CheckAgainstColliders();
        // Once the recorded seeker no longer overlaps, it is forgotten, so Dangerous and Swat
        // treat that seeker as new again.
        if (this.hitSeeker != null && !this.hitSeeker.Check(this.Hold))
        {
            this.hitSeeker = null;
        }
        base.CollideAll<TouchSwitch>().ForEach(delegate(Entity s)
        {
            ((TouchSwitch)s).TurnOn();
        });
        if (this.bouncesRemaining > 0)
        {
            // More bounces left means faster sparks: with a maximum of 2, a full heart emits every
            // 0.08 s and a heart with 1 bounce every 0.12 s.
            if (base.Scene.OnInterval(0.16f - (float)bouncesRemaining / maxBouncesBeforeShatter * 0.08f))
            {
                Vector2 position = this.Position + Calc.AngleToVector(Calc.NextAngle(Calc.Random), 3f);
                base.SceneAs<Level>().ParticlesBG.Emit(TouchSwitch.P_FireWhite, position);
            }
            // repairParticleTime is decremented only on frames where the interval fires, so the
            // repair sparks last well beyond 1.2 seconds.
            if (repairParticleTime > 0 && base.Scene.OnInterval(0.1f))
            {
                Vector2 position = this.Position + Calc.AngleToVector(Calc.NextAngle(Calc.Random), 6f);
                base.SceneAs<Level>().ParticlesBG.Emit(TouchSwitch.P_FireWhite, position);
                repairParticleTime -= Engine.DeltaTime;
            }
        }

        if (tutorialGui != null) {
            tutorialGui.Open = tutorial && (Hold == null || !Hold.IsHeld);
        }
    }
    public override void Added(Scene scene)
    {
        base.Added(scene);
        Level level = scene as Level;
        this.roomName = level.Session.Level;
        UpdateHeartImage();
        splitSprites.Add(new Image(GFX.Game["objects/crystalHeart/split0"]));
        splitSprites.Add(new Image(GFX.Game["objects/crystalHeart/split1"]));
        // The tutorial is created only after HeartbreakFlag is set in this level, and only for
        // hearts with tutorial enabled.
        if (tutorial && ZalrotraHelper.CheckLevelFlag(level, HeartbreakFlag)) {
            tutorialGui = new BirdTutorialGui(this, new Vector2(0, -24),
                Dialog.Clean("tutorial_carry"),
                new object[] { Dialog.Clean("tutorial_hold"), BirdTutorialGui.ButtonPrompt.Grab}
            );
            tutorialGui.Open = true;
            level.Add(tutorialGui);
        }
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);
        Level level = scene as Level;
        this.player = scene.Tracker.GetEntity<Player>();
        // Without alwaysSpawn the heart removes itself if the player is already holding anything
        // (such as a heart carried in from another room) or if it is not the heart nearest the
        // player in this room.
        if (!this.alwaysSpawn) {
            bool playerHoldingSpawner = this.player.Holding != null;
            bool isClosestHeart = this == ClosestHeart(level);
            if (playerHoldingSpawner || !isClosestHeart) {
                RemoveWithGui();
            }
        }
    }
    
    /// <summary>
    /// The tutorial GUI is a separate entity in the level, so it has to be removed along with the
    /// heart.
    /// </summary>
    public void RemoveWithGui() {
        Level level = Engine.Scene as Level;
        if (tutorialGui != null) {
            level.Remove(tutorialGui);
        }
        base.RemoveSelf();
    }

    private HeartOfTheStorm ClosestHeart(Level level)
    {
        HeartOfTheStorm ret = null;
        foreach (HeartOfTheStorm heart in level.Tracker.GetEntities<HeartOfTheStorm>())
        {
            // Only hearts whose roomName matches the current room are compared, by the distance
            // from Position to the player.
            if (heart.roomName == level.Session.Level && (ret == null || Vector2.Distance(heart.Position, player.Position) < Vector2.Distance(ret.Position, player.Position)))
            {
                ret = heart;
            }
        }

        return ret;
    }

    /// <summary>
    /// The true result tells the spring it was used. Springs act only on a loose heart that is not
    /// already moving fast in the push direction; wall springs also pull it toward 5 px below the
    /// spring centre.
    /// </summary>
    public bool HitSpring(Spring spring)
    {
        if (!this.Hold.IsHeld)
        {
            if (spring.Orientation == Spring.Orientations.Floor && Speed.Y >= -110f)
            {
                Speed.X *= 0.5f;
                Speed.Y = -220f;
                return true;
            }
            if (spring.Orientation == Spring.Orientations.WallLeft && Speed.X <= 110f)
            {
                MoveTowardsY(spring.CenterY + 5f, 4f);
                Speed.X = 220f;
                Speed.Y = -80f;
                return true;
            }
            if (spring.Orientation == Spring.Orientations.WallRight && Speed.X >= -110f)
            {
                MoveTowardsY(spring.CenterY + 5f, 4f);
                Speed.X = -220f;
                Speed.Y = -80f;
                return true;
            }
        }
        return false;
    }


    public bool Dangerous(HoldableCollider holdableCollider)
    {
        if (!this.Hold.IsHeld)
        {
            // A loose heart is dangerous to every holdable collider except the seeker it is
            // already in contact with.
            return hitSeeker != holdableCollider;
        }
        return false;
    }


    public void Swat(HoldableCollider hc, int dir)
    {
        // While the heart is held, the first colliding seeker is recorded and the holder swats
        // once; the heart will not swat again until Update clears hitSeeker.
        if (this.Hold.IsHeld && this.hitSeeker == null)
        {
            this.hitSeeker = hc;
            this.Hold.Holder.Swat(dir);
        }
    }


    public void HitSeeker(Seeker seeker)
    {
        if (!this.Hold.IsHeld)
        {
            this.Speed = Vector2.Zero;
        }
        if (this.player != null)
        {
            // The death direction points from the seeker to the heart, with length 120.
            Heartbreak((base.Center - seeker.Center).SafeNormalize(120f));
        }
    }


    private void OnPickup()
    {
        this.Speed = Vector2.Zero;
        this.AllowPushing = false;
        // Persistent lets the held heart survive room transitions; OnRelease removes the tag
        // again.
        base.AddTag(Tags.Persistent);
    }



    private void OnRelease(Vector2 force)
    {
        base.RemoveTag(Tags.Persistent);
        if (base.CollideCheck(this.player))
        {
            this.playerInReleasedHeart = true;
            this.bounceImmunityDelay = Math.Max(bounceImmunityDelay, 0.1f);
        }
        // A purely horizontal throw gets a slight upward component; a neutral drop is nudged up 2
        // px and cancels the player's upward speed and variable jump through reflection.
        if (force.X != 0f && force.Y == 0f)
        {
            force.Y = -0.4f;
        }
        if (force.X == 0f && force.Y == 0f)
        {
            force.Y = -0.1f;
            base.MoveV(-2f, null);
            if (this.player.Speed.Y < 0)
            {
                this.player.Speed.Y = 0;
                FieldInfo field = ZalrotraHelper.getField(this.player, "varJumpTimer");
                field.SetValue(this.player, 0f);
            }
        }
        this.AllowPushing = true;
        this.bounceImmunityDelay = 0.1f;
        // Throw speed scales with player speed above 180: at player speed 270 and force (1,-0.4),
        // the factor is 1.5 and Speed becomes (210,-84).
        this.Speed = Math.Max(this.player.Speed.Length() / 180f, 1f) * force * 140f;
        // The heart is shifted by the player's width in the throw direction so it starts clear of
        // the player.
        this.MoveH(Math.Sign(this.Speed.X) * this.player.Width, null);

    }


    public void Heartbreak(Vector2 vec)
    {
        player = base.Scene.Tracker.GetEntity<Player>();
        if (player != null)
        {
            player.Die(vec);
        }
        breaking = true;
        Level level = Engine.Scene as Level;
        ZalrotraHelper.SetLevelFlag(level, HeartbreakFlag);
        // Each half gets a random per-frame velocity with both components in [-1,1], and the
        // sprite is rotated to face that direction.
        splitSpeeds.Add(new Vector2(-1 + 2 * Calc.NextFloat(Calc.Random), -1 + 2 * Calc.NextFloat(Calc.Random)));
        splitSpeeds.Add(new Vector2(-1 + 2 * Calc.NextFloat(Calc.Random), -1 + 2 * Calc.NextFloat(Calc.Random)));
        splitSprites[0].Position = new Vector2(Position.X, Position.Y);
        splitSprites[1].Position = new Vector2(Position.X, Position.Y);
        splitSprites[0].Rotation = Calc.Angle(splitSpeeds[0]);
        splitSprites[1].Rotation = Calc.Angle(splitSpeeds[1]);
    }


    public void OnPlayer(Player player)
    {
        // Contact is ignored while the level is frozen, while the heart is held, during immunity,
        // or while the player is still inside a heart they just released.
        if ((base.Scene as Level).Frozen) return;
        if (Hold != null && Hold.IsHeld) return;
        if (this.bounceImmunityDelay > 0f) return;
        if (this.playerInReleasedHeart) return;
        Audio.Play("event:/game/general/crystalheart_bounce", this.Position);
        this.bounceImmunityDelay = 0.1f;
        // Only contact at exactly zero bounces breaks the heart; each earlier contact spends one
        // bounce and bounces the player from the heart's centre.
        if (this.bouncesRemaining > 0)
        {
            this.bouncesRemaining--;
            ZalrotraHelper.AdvancedPlayerPointBounce(player, base.Center, this.bounceForceMultiplier, this.refillOnHit);
        } else if (this.bouncesRemaining == 0)
        {
            Heartbreak(-Vector2.UnitX * (float)player.Facing);
        }

        Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
    }



    protected override void OnSquish(CollisionData data)
    {
        // If wiggling up to 3 px cannot free the heart and the player is not invincible, the
        // player dies and the heart removes itself.
        if (!base.TrySquishWiggle(data, 3, 3) && !SaveData.Instance.Assists.Invincible)
        {
            Player entity = base.Scene?.Tracker.GetEntity<Player>();
            entity?.Die(-Vector2.UnitX * (float)entity.Facing);
            Audio.Play("event:/char/madeline/death", Position);
            base.Add(new DeathEffect(Color.ForestGreen, base.Center - Position));
            base.Depth = -1000000;
            this.AllowPushing = false;
            RemoveWithGui();
        }
    }

    public void UpdateHeartImage() {
        int index = 0;
        if (bouncesRemaining == maxBouncesBeforeShatter)
        {
            index = 2;
        }
        else if (bouncesRemaining == 0)
        {
            index = 0;
        }
        else
        {
            index = 1;
        }
        // heartImage points into a static array, so the same Image object is shared by all hearts
        // of that size.
        if (small)
        {
            heartImage = smallImages[index];
        }
        else
        {
            heartImage = bigImages[index];
        }
    }

    public override void Render()
    {
        base.Render();
        if (!this.breaking)
        {
            UpdateHeartImage();
            // Because the Image is shared, its colour and position are reset on every render. A
            // held big heart is drawn at 0.5 opacity, or 0.8 while the restore sound is playing.
            if (!small && player != null && Hold != null && player?.Holding == Hold)
            {
                if (restoringSFX != null)
                {
                    FMOD.Studio.PLAYBACK_STATE state;
                    FMOD.RESULT result = restoringSFX.getPlaybackState(out state);
                    if (result == FMOD.RESULT.OK && state == FMOD.Studio.PLAYBACK_STATE.PLAYING)
                    {
                        heartImage.SetColor(Color.White * 0.8f);
                    }
                    else
                    {
                        heartImage.SetColor(Color.White * 0.5f);
                    }
                } else
                {
                    heartImage.SetColor(Color.White * 0.5f);
                }
            } else
            {
                heartImage.SetColor(Color.White);
            }
            heartImage.CenterOrigin();
            heartImage.Position = Position;
            heartImage.Render();
        }
        else
        {
            // Split halves move by their per-frame velocity in Render, so their drift follows the
            // frame rate.
            splitSprites[0].Position += splitSpeeds[0];
            splitSprites[0].CenterOrigin();
            splitSprites[0].Render();
            splitSprites[1].Position += splitSpeeds[1];
            splitSprites[1].CenterOrigin();
            splitSprites[1].Render();
        }
    }
}
}
