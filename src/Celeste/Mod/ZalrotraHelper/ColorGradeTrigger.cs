/*
 * Changes the level's color grade when the player enters the trigger, either at once or as a fade
 * over a set time.
 */
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;

namespace Celeste.Mod.ZalrotraHelper {
    [CustomEntity("ZalrotraHelper/ColorGradeTrigger")]
    public class ColorGradeTrigger : Trigger {
        private string colorGrade;
        private float fadeTime;
        public ColorGradeTrigger(EntityData data, Vector2 offset)
            : base(data, offset) {
            colorGrade = data.Attr("colorGrade", "");
            fadeTime = data.Float("fadeTime", 0f);
        }

        public override void OnEnter(Player player) {
            base.OnEnter(player);
            Level level = Scene as Level;
            // "none" becomes null before being passed on, and the field keeps null for later
            // entries.
            if (colorGrade == "none")
            {
                colorGrade = null;
            }
            if (fadeTime == 0f)
            {
                level?.SnapColorGrade(colorGrade);
            }
            else
            {
                // Passes a rate of 1/fadeTime, so a fadeTime of 2 gives 0.5.
                level?.NextColorGrade(colorGrade, 1f / fadeTime);
            }
        }
    }
}
