using System.Reflection;
using Monocle;
using MonoMod.Cil;
using MonoMod.Utils;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;

namespace Celeste.Mod.ZalrotraHelper {
    [CustomEntity("ZalrotraHelper/CassetteMusicTrigger")]
    public class CassetteMusicTrigger : Trigger {
        public string music;
        public bool resetBeatIndex = true;
        public bool onlyOnce = true;
        bool activated = false;

        public CassetteMusicTrigger(EntityData data, Vector2 offset) : base(data, offset) {
            music = data.Attr("musicEvent", "");
            // The data defaults of false replace the initializers of true.
            resetBeatIndex = data.Bool("resetBeatIndex", false);
            onlyOnce = data.Bool("onlyOnce", false);
        }

        public override void OnEnter(Player player) {
            if (!onlyOnce || !activated)
            {
                var manager = SceneAs<Level>().Tracker.GetEntity<CassetteBlockManager>();
                if (manager != null && music != null)
                {
                    ChangeCassetteMusic(manager, music, resetBeatIndex);
                }
                // Marked activated even without a manager, so an onlyOnce trigger never retries.
                activated = true;

            }

        }

        /// <summary>
        /// The manager's sfx event is replaced with a new instance of the given event, and that
        /// instance is started at once.
        /// </summary>
        public static void ChangeCassetteMusic(CassetteBlockManager manager, string music, bool resetBeatIndex=true)
        {
            //modding the FMOD event instance "sfx" field to use our own music

            //hopefully using FieldInfo won't slow us down too much

            FieldInfo fieldSFX = ZalrotraHelper.getField(manager, "sfx");
            // Nothing happens, not even the switch sound, when the sfx field can't be found.
            if (fieldSFX != null)
            {
                //get our music event instance
                FMOD.Studio.EventInstance musicEvent = Celeste.Audio.CreateInstance(music);
                //stop and free the one playing, then replace the field value with it
                Audio.Stop((FMOD.Studio.EventInstance)fieldSFX.GetValue(manager));
                fieldSFX?.SetValue(manager, musicEvent);
                //start up our event
                ((FMOD.Studio.EventInstance)fieldSFX.GetValue(manager))?.start();
                //we manually reset the cassette state to correspond with when the sfx was created:
                if (resetBeatIndex)
                {
                    // Zeroing the timer and indices restarts the block beat together with the
                    // music that just started.
                    ZalrotraHelper.setObjectField(manager, "beatTimer", 0.0f);
                    ZalrotraHelper.setObjectField(manager, "beatIndex", 0);
                    ZalrotraHelper.setObjectField(manager, "currentIndex", 0);
                }
                Audio.Play("event:/game/general/cassette_block_switch_2");
            }
        }
    }
}
