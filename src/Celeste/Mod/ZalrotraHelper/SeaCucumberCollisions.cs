/*
 * Walls reverse X speed at 40%; a positive Y speed stops, and a negative one reverses at 40%.
 */
namespace Celeste.Mod.ZalrotraHelper
{
    public partial class SeaCucumber
    {
        private void OnCollideH(CollisionData data)
        {
            Speed.X *= -0.4f;
        }

        private void OnCollideV(CollisionData data)
        {
            Speed.Y = Speed.Y > 0f ? 0f : Speed.Y * -0.4f;
        }
    }
}
