/*
 * On player entry, leaves the current level through a LevelExit scene, as completed or as given up
 * depending on the completeLevel attribute. Before that it resets the time rate and stops the
 * music and gameplay sounds. It then calls OnEnd on each tracked LevelEndingHook component that
 * has one set.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;
using Celeste;

namespace Celeste.Mod.ZalrotraHelper
{
    [CustomEntity("ZalrotraHelper/ReturnToMapTrigger")]
    public class ReturnToMapTrigger : Trigger
    {
        private bool complete_level;

        public ReturnToMapTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            complete_level = data.Bool("completeLevel", false);
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            Level level = SceneAs<Level>();
            if (level != null)
            {
                // Resets any slowdown that was active so the exit scene runs at normal speed.
                Engine.TimeRate = 1f;
                Audio.SetMusic(null, true, true);
                Audio.BusStopAll("bus:/gameplay_sfx", true);
                LevelExit.Mode mode = complete_level ? LevelExit.Mode.Completed : LevelExit.Mode.GiveUp;
                // The hooks below are still read from the tracker of the level held in the local
                // variable, not from the new scene.
                Engine.Scene = new LevelExit(mode, level.Session, level.HiresSnow);
                foreach (LevelEndingHook component in level.Tracker.GetComponents<LevelEndingHook>())
                {
                    if (component.OnEnd != null)
                    {
                        component.OnEnd();
                    }
                }
            }
        }
    }
}
