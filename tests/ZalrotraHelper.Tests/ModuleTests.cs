/*
 * Checks that the loaded helper module has twelve hook handlers whose effects show up in play, and
 * that unloading removes every handler and every effect with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.ZalrotraHelper;
using Microsoft.Xna.Framework;
using Xunit;

namespace ZalrotraHelper.Tests
{
    public class ModuleTests : ModuleTest
    {
        /// <summary>
        /// Reads every delegate in the non-public static fields of On.Celeste types and of
        /// Everest.Events.Level. It splits multicast delegates into single handlers and keeps those
        /// whose method is declared in the helper's assembly.
        /// </summary>
        private static List<Delegate> ModuleHandlers() => typeof(Level).Assembly.GetTypes()
            .Where(t => t.Namespace == "On.Celeste" || t == typeof(Everest.Events.Level))
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            .Select(f => f.GetValue(null) as Delegate).Where(d => d != null).SelectMany(d => d.GetInvocationList())
            .Where(d => d.Method.DeclaringType.Assembly == typeof(HeartOfTheStorm).Assembly).ToList();

        /// <summary>
        /// Returns three observed effects. First, a refill restores the heart to its maximum
        /// bounces. Second, a universe manager, placed in room b, is tracked, and initial_tile_data
        /// is null after Host.Exit. Third, the squish callback kills the player.
        /// </summary>
        private static bool[] Probe(MapData map)
        {
            Level level = Host.Play(map);
            Host.Step();
            HeartOfTheStorm heart = level.Tracker.GetEntity<HeartOfTheStorm>();
            Player player = level.Tracker.GetEntity<Player>();
            heart.bouncesRemaining = 0;
            // The refill is placed 6 pixels above the player, so the next step collects it.
            level.Add(new Refill(player.Position - Vector2.UnitY * 6f, true, false));
            Host.Step();
            bool repaired = heart.bouncesRemaining == heart.maxBouncesBeforeShatter;
            bool manager = level.Tracker.GetEntity<ParallelUniverseManager>() != null;
            player.SquishCallback(new CollisionData());
            Host.Exit();
            return new[] { repaired, manager && ParallelUniverseManager.initial_tile_data == null, player.Dead };
        }

        [Fact]
        public void LoadHooksActUntilUnloadRemovesAllTwelve()
        {
            MapData map = Maps.Map("", new string[0],
                Maps.Room("a", 0, Maps.Player, Maps.E("ZalrotraHelper/HeartOfTheStorm", "'x':200,'y':120,'alwaysSpawn':true")),
                Maps.Room("b", 320, Maps.E("Zalrotra/ParallelUniverseManager", "'x':8,'y':8")));
            Assert.Equal(12, ModuleHandlers().Count);
            // With the module loaded, all three effects hold; after unloading none does, so each
            // depends on a hook.
            Assert.Equal(new[] { true, true, true }, Probe(map));

            Everest.Loader.Unload(Module);
            Assert.Empty(ModuleHandlers());
            Assert.Equal(new[] { false, false, false }, Probe(map));
        }
    }
}
