/*
 * Plays a one-room map whose foreground holds a single helper backdrop and checks what that
 * backdrop does over a number of frames. The ripple test checks ripples centred on the player that
 * are gone once their inner radius passes 320. The bubble test checks six bubbles that move and
 * fade in. The heat-wave test checks that the map's own colour grade is kept.
 */
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.ZalrotraHelper;
using MonoMod.Utils;
using Xunit;

namespace ZalrotraHelper.Tests
{
    public class BackdropTests : ModuleTest
    {
        /// <summary>
        /// meta becomes the Map element's attributes, for example "'colorGrade':'feelingdown'"; the
        /// room holds only the player.
        /// </summary>
        private static Level Play(string backdrop, string meta = "") =>
            Host.Play(Maps.Map(meta, new[] { backdrop }, Maps.Room("a", 0, Maps.Player)));

        [Fact]
        public void RipplesStartAtThePlayerAndDropPastRadius320()
        {
            Level level = Play(Maps.E("ZalrotraHelper/RippleEffect", "'wavelength':30,'speed':160,'rippleWidth':2"));
            RippleEffect effect = Assert.IsType<RippleEffect>(Assert.Single(level.Foreground.Backdrops));
            Host.Step(180);
            // The ripple list is private, so it is read through DynData.
            var ripples = (List<RippleEffect.Ripple>)new DynData<RippleEffect>(effect)["ripples"];
            // After 180 frames, between 9 and 11 ripples are alive, each started at the player's
            // position and each still inside radius 320.
            Assert.InRange(ripples.Count, 9, 11);
            Assert.All(ripples, r => Assert.Equal(level.Tracker.GetEntity<Player>().Position, r.start));
            Assert.All(ripples, r => Assert.True(r.InnerRadius() < 320f));
        }

        [Fact]
        public void BubblesRiseAndFadeIn()
        {
            Level level = Play(Maps.E("ZalrotraHelper/BubbleEffect", "'bubbleCount':6,'color':'88ccff','speedMultiplier':2,'fadein':true"));
            BubbleEffect effect = Assert.IsType<BubbleEffect>(Assert.Single(level.Foreground.Backdrops));
            float[] before = effect.bubbles.Select(b => b.Position.Y).ToArray();
            Host.Step(12);
            Assert.Equal(6, effect.bubbles.Length);
            // Every bubble's Y differs from its Y 12 frames earlier.
            Assert.All(effect.bubbles.Zip(before), p => Assert.NotEqual(p.Second, p.First.Position.Y));
            // With fadein set, alpha is still between 0.1 and 0.3 after 12 frames.
            Assert.InRange(effect.alpha, 0.1f, 0.3f);
        }

        [Fact]
        public void HeatWaveLeavesTheGradeTheMapSet()
        {
            Level level = Play(Maps.E("ZalrotraHelper/HeatWaveGradeFix"), "'colorGrade':'feelingdown'");
            Assert.IsType<HeatWaveGradeFix>(Assert.Single(level.Foreground.Backdrops));
            Host.Step(60);
            Assert.Equal("feelingdown", level.Session.ColorGrade);
        }
    }
}
