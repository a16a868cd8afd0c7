// Stand-in for Celeste's Audio and FMOD Studio: event instances that know their event, whether they play or were released, and their timeline position; no sound.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FMOD.Studio;

namespace FMOD {
    public enum RESULT { OK }
}

namespace FMOD.Studio {
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }
    public enum PLAYBACK_STATE { PLAYING, STOPPED }

    public class EventInstance {
        public string Path;
        public bool Playing, Released;
        public double Seconds;
        public EventInstance(string path) { Path = path; }
        public RESULT start() { Playing = true; Celeste.Audio.Active.Remove(this); Celeste.Audio.Active.Add(this); return RESULT.OK; }
        /// <summary>
        /// Both stop modes end playback at once here; in FMOD, ALLOWFADEOUT lets the event fade out
        /// and report STOPPING until it ends.
        /// </summary>
        public RESULT stop(STOP_MODE mode) { Playing = false; Celeste.Audio.Active.Remove(this); return RESULT.OK; }
        public RESULT release() { Released = true; return RESULT.OK; }
        public RESULT getTimelinePosition(out int position) { position = (int)(Seconds * 1000); return RESULT.OK; }
        public RESULT getPlaybackState(out PLAYBACK_STATE state) { state = Playing ? PLAYBACK_STATE.PLAYING : PLAYBACK_STATE.STOPPED; return RESULT.OK; }
    }
}

namespace Celeste {
    public static class Audio {
        public static List<EventInstance> Active = new List<EventInstance>();
        public static EventInstance CurrentMusicEventInstance;
        public static EventInstance CreateInstance(string path) => string.IsNullOrEmpty(path) ? null : new EventInstance(path);
        public static EventInstance Play(string path) { EventInstance e = CreateInstance(path); e?.start(); return e; }
        /// <summary>
        /// The position is ignored; Celeste's overload places the sound in the world.
        /// </summary>
        public static EventInstance Play(string path, Vector2 position) => Play(path);
        public static bool SetMusic(string path, bool startPlaying = true, bool allowFadeOut = true) {
            CurrentMusicEventInstance?.stop(STOP_MODE.ALLOWFADEOUT);
            CurrentMusicEventInstance = startPlaying ? Play(path) : CreateInstance(path);
            return true;
        }
        public static void Stop(EventInstance instance, bool allowFadeOut = true) { instance?.stop(allowFadeOut ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE); instance?.release(); }
        public static void BusStopAll(string path, bool immediate = false) { foreach (EventInstance e in Active.ToArray()) if (e != CurrentMusicEventInstance) e.stop(STOP_MODE.IMMEDIATE); }
        public static void Update(float seconds) { foreach (EventInstance e in Active) e.Seconds += seconds; }
    }
}
