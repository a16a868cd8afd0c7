/*
 * A backdrop of rising circles: the constructor scatters bubbleCount bubbles over a 320 by 180
 * field with random speed and size, Update fades alpha and moves each bubble up, and Render shifts
 * every bubble by the camera position scaled by scrollX and scrollY before drawing it. Positions
 * pass through ZalrotraHelper.Mod with the field's width or height on every move and draw.
 */
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ZalrotraHelper
{
    public class BubbleEffect : Backdrop
    {
        public class Bubble
        {
            public Vector2 Position;
            public float Speed;
            public float Size;
        }

        public Bubble[] bubbles;
        public Color color;
        public float scrollX;
        public float scrollY;
        public bool fadein;
        public float speedMultiplier;
        public float alpha;

        public BubbleEffect(int bubbleCount, string color, float scrollX, float scrollY, bool fadein, float speedMultiplier)
        {
            this.color = Calc.HexToColor(color);
            this.scrollX = scrollX;
            this.scrollY = scrollY;
            this.fadein = fadein;
            this.speedMultiplier = speedMultiplier;
            bubbles = new Bubble[bubbleCount];
            for (int i = 0; i < bubbleCount; i++)
            {
                // Speed lies in 10 to 30 and Size in 1 to 3; a speed of 20 with speedMultiplier
                // 1.5 rises 30 units a second.
                bubbles[i] = new Bubble
                {
                    Position = new Vector2(Calc.Random.NextFloat(320f), Calc.Random.NextFloat(180f)),
                    Speed = 10f + Calc.Random.NextFloat(20f),
                    Size = 1f + Calc.Random.NextFloat(2f)
                };
            }
        }

        public override void Update(Scene scene)
        {
            base.Update(scene);
            // Hidden bubbles snap to alpha 0; with fadein, alpha climbs by DeltaTime each frame,
            // so from 0 it reaches 1 in about one second.
            alpha = !Visible ? 0f : fadein ? Calc.Approach(alpha, 1f, Engine.DeltaTime) : 1f;
            foreach (Bubble bubble in bubbles)
            {
                bubble.Position.Y = ZalrotraHelper.Mod(bubble.Position.Y - bubble.Speed * speedMultiplier * Engine.DeltaTime, 180f);
            }
        }

        public override void Render(Scene scene)
        {
            Camera camera = (scene as Level).Camera;
            foreach (Bubble bubble in bubbles)
            {
                // With scrollX 0.5 and the camera at X 100, a bubble at X 30 is placed at 30 − 50
                // = −20 before the Mod call.
                Vector2 position = new Vector2(ZalrotraHelper.Mod(bubble.Position.X - camera.X * scrollX, 320f), ZalrotraHelper.Mod(bubble.Position.Y - camera.Y * scrollY, 180f));
                Draw.Circle(position, bubble.Size, color * alpha, 8);
            }
        }
    }
}
