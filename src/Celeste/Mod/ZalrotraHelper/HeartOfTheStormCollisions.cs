/*
 * Collision callbacks: a wall reverses X speed at 40% with a hit sound; a positive Y speed stops,
 * with a ground sound at most every 0.5 seconds, and a negative Y speed bounces back at 40%.
 */
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ZalrotraHelper
{
public partial class HeartOfTheStorm
{
    private void OnCollideH(CollisionData data)
    {
        Audio.Play("event:/game/05_mirror_temple/crystaltheo_hit_side", this.Position);
        this.Speed.X *= -0.4f;
    }

    private void OnCollideV(CollisionData data)
    {
        if (this.Speed.Y > 0f && this.hardVerticalHitSoundCooldown <= 0f)
        {
            Audio.Play("event:/game/05_mirror_temple/crystaltheo_hit_ground", this.Position);
            this.hardVerticalHitSoundCooldown = 0.5f;
        }
        this.Speed.Y = this.Speed.Y > 0f ? 0f : this.Speed.Y * -0.4f;
    }
}
}
