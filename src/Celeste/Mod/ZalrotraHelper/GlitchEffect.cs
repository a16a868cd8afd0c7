using Monocle;

namespace Celeste.Mod.ZalrotraHelper
{
    public class GlitchEffect : Entity
    {
        public enum Duration
        {
            Short,
            Medium,
            Long,
        }

        private static float[] seconds = new float[] { 0.3f, 0.6f, 1.2f };
        private Duration duration;
        private bool stays;
        private float timer;
        private bool running = false;

        public GlitchEffect(Duration duration, bool stays)
        {
            this.duration = duration;
            this.stays = stays;
            Tag = Tags.Persistent;
        }

        public void Invoke()
        {
            timer = seconds[(int)duration];
            running = true;
        }

        public override void Update()
        {
            base.Update();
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
