/*
 * A persistent entity that, once Invoke starts it, sets Glitch.Value to a random 0.1 to 0.5 every
 * frame for 0.3 seconds, then clears it (or, when stays is true, leaves the last value) and
 * removes itself.
 */
using Monocle;

namespace Celeste.Mod.ZalrotraHelper
{
    public class GlitchEffect : Entity
    {
        public enum Duration
        {
            Short,
        }

        private bool stays;
        private float timer;
        private bool running = false;

        public GlitchEffect(Duration duration, bool stays)
        {
            this.stays = stays;
            Tag = Tags.Persistent;
        }

        public void Invoke()
        {
            timer = 0.3f;
            running = true;
        }

        public override void Update()
        {
            base.Update();
            // Until Invoke is called, Update does nothing.
            if (!running)
            {
                return;
            }
            timer -= Engine.DeltaTime;
            if (timer > 0f)
            {
                Glitch.Value = 0.1f + Calc.Random.NextFloat(0.4f);
            }
            else
            {
                if (!stays)
                {
                    Glitch.Value = 0f;
                }
                RemoveSelf();
            }
        }
    }
}
