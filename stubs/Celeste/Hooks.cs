// Stand-in for the On.Celeste hooks of MonoMod's HookGen: each hook an event whose handlers wrap the stand-in's own method, last added outermost.
using System;
using System.Collections;
using Microsoft.Xna.Framework;
using C = Celeste;

namespace On.Celeste {
    internal static class Chain {
        internal static O Of<H, O>(H hooks, O orig, Func<H, O, O> wrap) where H : Delegate {
            if (hooks != null) foreach (H h in hooks.GetInvocationList()) orig = wrap(h, orig);
            return orig;
        }
    }

    public static class Player {
        public delegate C.PlayerDeadBody orig_Die(C.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate C.PlayerDeadBody hook_Die(orig_Die orig, C.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate void orig_OnSquish(C.Player self, C.CollisionData data);
        public delegate void hook_OnSquish(orig_OnSquish orig, C.Player self, C.CollisionData data);
        /// <summary>
        /// HiccupJump has an orig delegate here but no hook delegate or event, unlike HookGen,
        /// which pairs every orig type with a hook type and an event.
        /// </summary>
        public delegate void orig_HiccupJump(C.Player self);
        public static event hook_Die Die;
        public static event hook_OnSquish OnSquish;
        internal static C.PlayerDeadBody Run(C.Player s, Vector2 d, bool i, bool r) => Chain.Of(Die, (orig_Die)((a, b, c, e) => a.DieOrig(b, c, e)), (h, o) => (a, b, c, e) => h(o, a, b, c, e))(s, d, i, r);
        internal static void Run(C.Player s, C.CollisionData d) => Chain.Of(OnSquish, (orig_OnSquish)((a, b) => a.OnSquishOrig(b)), (h, o) => (a, b) => h(o, a, b))(s, d);
    }

    public static class Actor {
        public delegate bool orig_TrySquishWiggle_CollisionData(C.Actor self, C.CollisionData data);
        public delegate bool hook_TrySquishWiggle_CollisionData(orig_TrySquishWiggle_CollisionData orig, C.Actor self, C.CollisionData data);
        public delegate bool orig_TrySquishWiggle_CollisionData_int_int(C.Actor self, C.CollisionData data, int wiggleX, int wiggleY);
        public delegate bool hook_TrySquishWiggle_CollisionData_int_int(orig_TrySquishWiggle_CollisionData_int_int orig, C.Actor self, C.CollisionData data, int wiggleX, int wiggleY);
        public static event hook_TrySquishWiggle_CollisionData TrySquishWiggle_CollisionData;
        public static event hook_TrySquishWiggle_CollisionData_int_int TrySquishWiggle_CollisionData_int_int;
        internal static bool Run(C.Actor s, C.CollisionData d) => Chain.Of(TrySquishWiggle_CollisionData, (orig_TrySquishWiggle_CollisionData)((a, b) => a.Wiggle(b, 3, 3)), (h, o) => (a, b) => h(o, a, b))(s, d);
        internal static bool Run(C.Actor s, C.CollisionData d, int x, int y) => Chain.Of(TrySquishWiggle_CollisionData_int_int, (orig_TrySquishWiggle_CollisionData_int_int)((a, b, c, e) => a.Wiggle(b, c, e)), (h, o) => (a, b, c, e) => h(o, a, b, c, e))(s, d, x, y);
    }

    public static class Refill {
        public delegate IEnumerator orig_RefillRoutine(C.Refill self, C.Player player);
        public delegate IEnumerator hook_RefillRoutine(orig_RefillRoutine orig, C.Refill self, C.Player player);
        public static event hook_RefillRoutine RefillRoutine;
        internal static IEnumerator Run(C.Refill s, C.Player p) => Chain.Of(RefillRoutine, (orig_RefillRoutine)((a, b) => a.Routine(b)), (h, o) => (a, b) => h(o, a, b))(s, p);
    }

    public static class Strawberry {
        public delegate void orig_OnPlayer(C.Strawberry self, C.Player player);
        public delegate void hook_OnPlayer(orig_OnPlayer orig, C.Strawberry self, C.Player player);
        public static event hook_OnPlayer OnPlayer;
        internal static void Run(C.Strawberry s, C.Player p) => Chain.Of(OnPlayer, (orig_OnPlayer)((a, b) => a.OnPlayerOrig(b)), (h, o) => (a, b) => h(o, a, b))(s, p);
    }

    public static class DisplacementRenderer {
        public delegate void orig_BeforeRender(C.DisplacementRenderer self, Monocle.Scene scene);
        public delegate void hook_BeforeRender(orig_BeforeRender orig, C.DisplacementRenderer self, Monocle.Scene scene);
        public static event hook_BeforeRender BeforeRender;
        /// <summary>
        /// The innermost call is empty in this stub, whereas Celeste's own
        /// DisplacementRenderer.BeforeRender draws the displacement buffer.
        /// </summary>
        internal static void Run(C.DisplacementRenderer s, Monocle.Scene scene) => Chain.Of(BeforeRender, (orig_BeforeRender)((a, b) => { }), (h, o) => (a, b) => h(o, a, b))(s, scene);
    }

    /// <summary>
    /// Level has only its orig delegate types here; HookGen's On.Celeste.Level also offers
    /// BeforeRender and Render hook events.
    /// </summary>
    public static class Level {
        public delegate void orig_BeforeRender(C.Level self);
        public delegate void orig_Render(C.Level self);
    }
}
