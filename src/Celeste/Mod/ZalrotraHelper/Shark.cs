/*
 * A hazard that patrols horizontally around its spawn point and kills the player on contact,
 * driven by a four-state machine. Moving patrols at 80 px/s and switches to Turning when it hits a
 * wall or is more than 20 px from spawn while heading away. Seeing the player switches it to
 * Charging at 200 px/s until a wall stops it. It is then Stunned for one second, then Turning,
 * which flips direction after another second. A ProximityRenderer hides it and disables its
 * collision beyond 240 px from the player.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Linq;
using Celeste.Mod.Entities;
using Celeste;

namespace Celeste.Mod.ZalrotraHelper
{
    [CustomEntity("ZalrotraHelper/Shark")]
    public class Shark : Actor
    {
        private Vector2 SpawnPosition;

        public int MovingMultiplier;

        public StateMachine State;
        public const int StateMoving = 0;
        public const int StateCharging = 1;
        public const int StateStunned = 2;
        public const int StateTurning = 3;

        public float TimeInState { get; private set; }

        public Shark(EntityData data, Vector2 offset)
            : base(data.Position + offset)
        {
            Add(new ProximityRenderer(240f));

            // The 64x24 box reaches 20 pixels left and 44 pixels right of Position and is
            // vertically centred, so Center lies 12 pixels right of Position.
            Collider = new Hitbox(64, 24, -20, -12);
            // The spawn point is stored as the hitbox centre, because every distance check below
            // uses Center.
            SpawnPosition = new Vector2(Center.X, Center.Y);
            Add(new PlayerCollider(OnPlayerCollide));
            MovingMultiplier = 1;

            
            Add(State = new StateMachine(4)); // Create the state machine with one more from the ID of the last state.
            State.SetCallbacks(StateMoving, MovingUpdate);
            State.SetCallbacks(StateCharging, ChargingUpdate);
            State.SetCallbacks(StateStunned, StunnedUpdate, begin: StunnedBegin);
            State.SetCallbacks(StateTurning, TurningUpdate, begin: TurningBegin);
        }

        private void OnPlayerCollide(Player player)
        {
            player.Die(Vector2.Zero);
        }

        private int MovingUpdate()
        {
            Player player = Scene.Tracker.GetEntity<Player>();
            if (player != null && this.CanSeePlayer(player))
            {

                return StateCharging;
            }
            // The sign is +1 when spawn is to the right. For example, with spawn at x=100 and
            // Center.X at 130 while moving right, the sign is -1, which differs from +1, so the
            // shark is heading away. The 30 px distance exceeds 20, so it turns.
            int spawnMultiplier = Math.Sign(SpawnPosition.X - Center.X);
            bool movingAwayFromSpawn = !(spawnMultiplier == MovingMultiplier);
            bool farFromSpawn = (SpawnPosition - Center).LengthSquared() > 20f * 20f;
            if (movingAwayFromSpawn && farFromSpawn)
            {
                return StateTurning;
            }
            // MoveH returns true when a solid stops the movement.
            bool hitWall = MoveH(80*MovingMultiplier * Engine.DeltaTime);
            if (hitWall)
            {
                return StateTurning;
            }
            return StateMoving;
        }
        private int ChargingUpdate()
        {
            // A charge keeps the current facing and ends only when a wall stops it.
            bool hitWall = MoveH(200*MovingMultiplier * Engine.DeltaTime);
            if (hitWall)
            {
                return StateStunned;
            }
            return StateCharging;
        }
        private int StunnedUpdate()
        {

            // Stunned and Turning both count up from the zero set by their begin callbacks. A wall
            // hit during a charge therefore costs about 2 s before the shark moves the other way.
            TimeInState += Engine.DeltaTime;
            if (TimeInState > 1f)
            {
                return StateTurning;
            }
            return StateStunned;
        }
        private void StunnedBegin()
        {

            TimeInState = 0;
        }

        private int TurningUpdate()
        {
            TimeInState += Engine.DeltaTime;
            if (TimeInState > 1f)
            {
                // Flipping the sign reverses both the patrol direction and the side the shark
                // looks toward.
                MovingMultiplier *= -1;
                return StateMoving;
            }
            return StateTurning;
        }
        private void TurningBegin()
        {

            TimeInState = 0;
        }

        private bool CanSeePlayer(Player player)
        {
            if (player == null)
            {
                return false;
            }
            // The shark can only spot the player while its own centre is on screen.
            if (!SceneAs<Level>().InsideCamera(Center, 0f))
            {
                return false;
            }
            if (!this.PlayerInVerticalRange(player))
            {
                return false;
            }
            if (!this.PlayerInHorizontalRange(player))
            {
                return false;
            }
            return true;
        }

        private bool PlayerInVerticalRange(Player player)
        {
            // The player counts as in range vertically when the centres are less than the hitbox
            // height (24) apart.
            return Math.Abs(Center.Y - player.Center.Y) < Height;
        }

        private bool PlayerInHorizontalRange(Player player)
        {
            // The view is a 120-pixel window centred 120 pixels ahead in the facing direction. For
            // example, facing right with Center.X 200, the player's centre X must lie strictly
            // between 260 and 380.
            return Math.Abs(Center.X + (120 * MovingMultiplier) - player.Center.X) < 60f;
        }

        public override void Render()
        {
            base.Render();
            // Draws the hitbox as a light pink rectangle over the base render.
            Draw.Rect(Collider, Color.LightPink);
        }
    }
}
