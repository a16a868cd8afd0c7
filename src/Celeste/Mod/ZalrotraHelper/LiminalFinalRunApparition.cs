/*
 * Shows a HUD countdown driven by the playback position of a music event this entity starts
 * itself. When added, it stops the level's current music and any instance it started before, then
 * plays its own event and keeps it in a static field. OnExit stops that event when the level is
 * left. Each Render reads the event's position, subtracts it from defeat_time and draws the
 * remainder as fixed-width outlined characters, drawn over a full-screen color flash when that is
 * active. The tags keep it updating through pauses, transitions and freezes, drawn on the HUD and
 * kept across rooms.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using FMOD.Studio;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Celeste.Mod.ZalrotraHelper
{
    ///<summary>Entity that spawns a timer that tracks a music cue</summary>
    [CustomEntity("Zalrotra/LiminalFinalRunApparition")]
    public class LiminalFinalRunApparition : Entity
    {
        /// <summary>
        /// Static, so the static OnExit can reach it and a newly added apparition can stop the
        /// previous one before starting its own.
        /// </summary>
        private static EventInstance music;
        private static int[] section_times = new int[1];

        /// <summary>
        /// Times are in milliseconds, matching TimeSpan.FromMilliseconds in Render.
        /// </summary>
        const int second_duration = 1000;
        const int minute_duration = 60 * 1000;
        const int section1_start = second_duration * 36 + 700;

        const int section2_start = 55 * second_duration;
        const int synths_start = (1 * minute_duration) + 31 * second_duration + 700;
        const int synth_backers = (2 * minute_duration) + 31 * second_duration + 100;
        const int synth_end = (3 * minute_duration) + 3 * second_duration + 300;

        const int transition_1 = (3 * minute_duration) + 21 * second_duration + 500;
        const int section3_start = (3 * minute_duration) + 39 * second_duration + 700;
        const int section3_main = (3 * minute_duration) + 58 * second_duration;

        const int calm_start = (6 * minute_duration) + 6 * second_duration;

        const int section4_start = (7 * minute_duration) + 9 * second_duration;
        const int section4_fadein = (7 * minute_duration) + 28 * second_duration + 600;
        const int section4_vocals = (7 * minute_duration) + 55 * second_duration + 700;
        const int section4_stop_crying = (8 * minute_duration) + 32 * second_duration + 200;

        const int section4_hype = (9 * minute_duration) + (9 * second_duration);
        const int section4_turn_up_pressure = (10 * minute_duration) + (40 * second_duration);

        const int section5_world_crumbling = (10 * minute_duration) + 59 * second_duration;
        const int section5_buildup_of_eternity = (11 * minute_duration) + 16 * second_duration + 700;
        const int section5_whistling = (12 * minute_duration) + 11 * second_duration + 700;
        const int section5_vocals = (12 * minute_duration) + 30 * second_duration;

        const int section5_final_run = (13 * minute_duration) + 43 * second_duration + 200;
        const int section5_acceptance = (14 * minute_duration) + (10 * second_duration);
        /// <summary>
        /// 14·60000 + 19·1000 + 700 = 859700 ms, the value the countdown starts from.
        /// </summary>
        const int defeat_time = (14 * minute_duration) + 19 * second_duration + 700;

        /// <summary>
        /// Widest digit glyph and the '.' glyph width, measured once at construction.
        /// </summary>
        float numberWidth, spacerWidth;

        /// <summary>
        /// Stops the shared event immediately on level exit, if one was started.
        /// </summary>
        public static void OnExit(Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow)
        {
            if (music != null)
            {
                music.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            }
        }

        Color flash_color = Color.White;
        /// <summary>
        /// The flash is drawn only while this is above zero.
        /// </summary>
        float flash_strength = 0f;

        public LiminalFinalRunApparition()
        {
            base.Tag = Tags.Global | Tags.HUD | Tags.PauseUpdate | Tags.TransitionUpdate | Tags.Persistent | Tags.FrozenUpdate;
            CalcBaseSizes();
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            if (Audio.CurrentMusicEventInstance != null)
            {
                // The level's music is stopped so only this event plays.
                Audio.CurrentMusicEventInstance.stop(STOP_MODE.IMMEDIATE);
            }
            if (music != null)
            {
                music.stop(STOP_MODE.IMMEDIATE);
            }
            music = Audio.Play("event:/zalrotras_toy_box/kiss");
        }

        /// <summary>
        /// Returns 0 when there is no event, the state query fails or the event is not playing, so
        /// paused or finished music reads as the start. Otherwise it returns
        /// ZalrotraHelper.GetMusicTime, which the countdown uses as milliseconds.
        /// </summary>
        public int CurrentTime()
        {
            if (music == null) return 0;
            FMOD.Studio.PLAYBACK_STATE state;
            FMOD.RESULT result = music.getPlaybackState(out state);
            if (result != FMOD.RESULT.OK || state != FMOD.Studio.PLAYBACK_STATE.PLAYING) return 0;
            return ZalrotraHelper.GetMusicTime(music);
        }

        /// <summary>
        /// Because CurrentTime falls back to 0, the full 859700 ms shows whenever the music is not
        /// playing. The value goes negative after defeat_time.
        /// </summary>
        public int TimeRemaining()
        {
            return defeat_time - CurrentTime();
        }

        public override void Update()
        {
            base.Update();
        }

        /// <summary>
        /// Takes the widest glyph of the digits 0–9, with 1 as a floor, so every digit gets the
        /// same slot and the timer does not shift as digits change. It always measures the English
        /// font.
        /// </summary>
        public void CalcBaseSizes()
        {
            PixelFont font = Dialog.Languages["english"].Font;
            float fontFaceSize = Dialog.Languages["english"].FontFaceSize;
            PixelFontSize pixelFontSize = font.Get(fontFaceSize);
            numberWidth = 1f;
            for (int i = 0; i < 10; i++)
            {
                float x = pixelFontSize.Measure(i.ToString()).X;
                if (x > numberWidth)
                {
                    numberWidth = x;
                }
            }
            spacerWidth = pixelFontSize.Measure('.').X;
        }

        public override void Render()
        {
            if (flash_strength > 0f)
            {
                // Covers the whole 1920x1080 HUD with the flash color scaled by its strength.
                Monocle.Draw.Rect(0f, 0f, 1920f, 1080f, flash_color * flash_strength);
            }
            long remaining = this.TimeRemaining();
            // Nothing is drawn once defeat_time has passed.
            if (remaining < 0) return;
            string text = Calc.ShortGameplayFormat(TimeSpan.FromMilliseconds(remaining));
            PixelFont font = Dialog.Languages["english"].Font;
            float fontFaceSize = Dialog.Languages["english"].FontFaceSize;
            float x = 32f;
            float y = 100f;
            Color digitColor = Color.White;
            Color separatorColor = Color.LightGray;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '.')
                {
                    // y is not reset, so the '.' and every character after it sit 5 px higher.
                    y -= 5f;
                }
                Color charColor = ((c == ':' || c == '.') ? separatorColor : digitColor);
                // Digits get the widest-digit slot and both ':' and '.' get the '.' width, each
                // plus 4 px. Each character is centered in its slot and anchored at its bottom.
                float slotWidth = ((c == ':' || c == '.') ? spacerWidth : numberWidth) + 4f;
                font.DrawOutline(fontFaceSize, c.ToString(), new Vector2(x + slotWidth / 2f, y), new Vector2(0.5f, 1f), Vector2.One, charColor, 2f, Color.Black);
                x += slotWidth;
            }
        }
    }
}
