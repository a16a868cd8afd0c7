/*
 * A hazard driven by its trigger's settings. It spawns 10 units past the camera's right edge at
 * the player's centre height and flies left at trigger.speed while bobbing 4 units on a sine wave.
 * It kills the player on touch, and once it is 20 units past the left edge it hides for
 * reset_time, then spawns again.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ZalrotraHelper
{
    public class KillerSnowball : Entity
    {
        private KillerSnowballTrigger trigger;
        private Sprite sprite;
        private float baseY;
        private float sineTime;
        private float resetTimer;

        public KillerSnowball(KillerSnowballTrigger trigger)
        {
            this.trigger = trigger;
            Depth = -12500;
            Collider = new Hitbox(12f, 9f, -5f, -2f);
            Add(new PlayerCollider(OnPlayer));
            // A sprite is built only for a non-empty spritePath; otherwise the sprite field stays
            // null.
            if (trigger.spritePath != "")
            {
                Add(sprite = new Sprite(GFX.Game, trigger.spritePath));
                sprite.AddLoop("idle", "", 0.1f);
                sprite.Play("idle");
                sprite.CenterOrigin();
            }
        }

        public override void Added(Scene scene)
        {
            // base.Added must run first so that SceneAs finds the level inside ResetPosition.
            base.Added(scene);
            ResetPosition();
        }

        private void ResetPosition()
        {
            Level level = SceneAs<Level>();
            Player player = level.Tracker.GetEntity<Player>();
            // baseY is fixed at spawn, so the snowball keeps the player's height from that moment;
            // with no player it uses 90 units below the camera top.
            baseY = player != null ? player.CenterY : level.Camera.Top + 90f;
            Position = new Vector2(level.Camera.Right + 10f, baseY);
            sineTime = 0f;
            Visible = Collidable = true;
        }

        private void OnPlayer(Player player)
        {
            player.Die(new Vector2(-1f, 0f));
        }

        public override void Update()
        {
            base.Update();
            Level level = SceneAs<Level>();
            if (resetTimer > 0f)
            {
                resetTimer -= Engine.DeltaTime;
                if (resetTimer <= 0f)
                {
                    ResetPosition();
                }
                return;
            }
            sineTime += Engine.DeltaTime;
            X -= trigger.speed * Engine.DeltaTime;
            Y = baseY + (float)Math.Sin(sineTime * trigger.sineFrequency) * 4f;
            if (X < level.Camera.Left - 20f)
            {
                // Clamping to at least one frame keeps resetTimer positive, so the countdown
                // branch above runs; a zero reset_time would otherwise leave it hidden and never
                // respawned.
                resetTimer = Math.Max(trigger.reset_time, Engine.DeltaTime);
                Visible = Collidable = false;
            }
        }
    }
}
