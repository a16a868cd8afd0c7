/*
 * A foreground backdrop that starts a ripple at the player's position every wavelength/speed
 * seconds and draws each ripple as a band of expanding rings into the displacement buffer. Update
 * advances a shared spawn timer and every ripple's age. The static hook runs after
 * DisplacementRenderer.BeforeRender and opens a sprite batch with the camera matrix. It then calls
 * RenderDisplacement on each visible RippleEffect in the level foreground, which draws the rings
 * and drops ripples whose inner radius has reached 320. Nothing is drawn or pruned while the
 * player is absent or in the dummy state.
 */
using MonoMod.Utils;
using MonoMod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Celeste.Mod;
using Celeste;
using System.Collections.Generic;
using Celeste.Mod.Entities;

namespace Celeste.Mod.ZalrotraHelper
{
    public class RippleEffect : Backdrop
    {
        public class Ripple
        {
            public RippleEffect parent;
            public Vector2 start;
            public float time = 0;
            public Ripple(RippleEffect parent, Vector2 start)
            {
                this.parent = parent;
                this.start = start;
            }

            /// <summary>
            /// The radius grows linearly with age; for example, speed 40 and an age of 2 s give 80.
            /// </summary>
            public float InnerRadius()
            {
                return time * parent.speed;
            }

            public void RenderDisplacement()
            {

                // Draws rippleWidth one-pixel circles outward from the inner radius. The blend
                // toward outerStrength peaks at the middle of the band and falls back to
                // innerStrength at the edges. With width 6 the lerp amounts for i = 0..5 are 0,
                // 1/6, 1/3, 1/2, 1/3, 1/6, so the colour gets at most halfway to outerStrength.
                for (float i = 0; i < parent.rippleWidth; i++)
                {
                    float iRatio = i / parent.rippleWidth;
                    float iRatioMid = iRatio < 0.5f ? iRatio : 1 - iRatio;
                    Draw.Circle(start, InnerRadius() + i, Color.Lerp(Color.White * parent.innerStrength, Color.White * parent.outerStrength, iRatioMid), parent.resolution);
                }
            }
        }

        float innerStrength;
        float outerStrength;
        List<Ripple> ripples;
        float wavelength = 30;
        float speed = 40;
        float rippleWidth = 6;
        int resolution = 32;
        float time = 0;

        public RippleEffect(float innerStrength, float outerStrength, float wavelength, float speed, float rippleWidth, int resolution)
        {
            this.wavelength = wavelength;
            this.speed = speed;
            this.rippleWidth = rippleWidth;
            this.resolution = resolution;
            this.innerStrength = innerStrength;
            this.outerStrength = outerStrength;
            this.ripples = new List<Ripple>();
        }


        public override void Update(Scene scene)
        {
            base.Update(scene);
            time += Engine.DeltaTime;
            foreach (Ripple ripple in ripples)
            {
                ripple.time += Engine.DeltaTime;
            }
            // With wavelength 30 and speed 40, a ripple spawns every 0.75 s, so consecutive rings
            // are 30 pixels apart. Subtracting the period instead of zeroing the timer keeps the
            // leftover time, so the spacing does not drift.
            if (time > wavelength / speed)
            {
                time -= wavelength / speed;
                Level level = scene as Level;
                Player player = level.Tracker.GetEntity<Player>();
                if (player != null)
                {
                    ripples.Add(new Ripple(this, player.Position));
                }
            }
        }

        public void RenderDisplacement()
        {
            foreach (Ripple ripple in ripples)
            {
                ripple.RenderDisplacement();
            }
            // Ripples are removed only here, during rendering, while Update keeps ageing them. For
            // example, at speed 40 a ripple is dropped once it is 8 s old.
            ripples = ripples.FindAll(ripple => ripple.InnerRadius() < 320f);
        }


        public static void OnDisplacementRendererBeforeRender(On.Celeste.DisplacementRenderer.orig_BeforeRender orig, DisplacementRenderer self, Scene scene)
        {
            orig(self, scene);
            Level level = scene as Level;
            Player player = level.Tracker.GetEntity<Player>();
            if (player != null && player.StateMachine.State != Player.StDummy)
            {
                // Uses the camera matrix because ripple centres are stored in world coordinates.
                Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.Default, RasterizerState.CullNone, null, level.Camera.Matrix);
                List<Backdrop> relevantBackdrops = level.Foreground.Backdrops.FindAll(backdrop => backdrop is RippleEffect effect && effect.Visible);
                foreach (RippleEffect backdrop in relevantBackdrops)
                {
                    backdrop.RenderDisplacement();
                }
                Draw.SpriteBatch.End();
            }
        }
    }
}
