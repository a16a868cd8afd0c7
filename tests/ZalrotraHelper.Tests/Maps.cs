/*
 * Builds map JSON from nested elements written with single quotes, switches them to double quotes
 * and passes the text to Host.Map. ModuleTest loads the helper module for each test and unloads it
 * afterwards unless the test already did.
 */
using System;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalrotraHelper.Tests
{
    public static class Maps
    {
        public const string Player = "{'name':'player','attributes':{'x':40,'y':160}}";
        /// <summary>
        /// Tile text: 20 rows of forty '0' above 3 rows of forty '1', joined by an escaped \n so it
        /// stays one JSON string. That is 23 rows and 40 columns of 8-pixel tiles, matching the
        /// 320x184 room.
        /// </summary>
        private static readonly string Solids = string.Join("\\n", Enumerable.Repeat(new string('0', 40), 20).Concat(Enumerable.Repeat(new string('1', 40), 3)));

        /// <summary>
        /// Attribute text is pasted in as written, so the caller supplies quotes around string
        /// values.
        /// </summary>
        public static string E(string name, string attributes = "", params string[] children) =>
            "{'name':'" + name + "','attributes':{" + attributes + "},'children':[" + string.Join(",", children) + "]}";

        public static string Room(string name, int x, params string[] entities) =>
            E("level", $"'name':'{name}','x':{x},'y':0,'width':320,'height':184", E("solids", "'innerText':'" + Solids + "'"), E("entities", "", entities));

        /// <summary>
        /// Every single quote becomes a double quote, so attribute values cannot contain a literal
        /// single quote.
        /// </summary>
        public static MapData Map(string meta, string[] foregrounds, params string[] rooms) =>
            Host.Map(E("Map", meta, E("levels", "", rooms), E("Style", "", E("Foregrounds", "", foregrounds))).Replace('\'', '"'));

        /// <summary>
        /// Room b sits at x 320, to the right of a, so walking right crosses into it. Neither room
        /// gets a player automatically.
        /// </summary>
        public static MapData TwoRooms(string[] a, params string[] b) => Map("", new string[0], Room("a", 0, a), Room("b", 320, b));

        /// <summary>
        /// Puts the player at (40,160) first, ahead of the given entities.
        /// </summary>
        public static MapData OneRoom(params string[] entities) => Map("", new string[0], Room("a", 0, entities.Prepend(Player).ToArray()));
    }

    public abstract class ModuleTest : IDisposable
    {
        protected EverestModule Module = Host.LoadModule();

        protected ModuleTest()
        {
            Monocle.Engine.Commands.Output.Clear();
        }

        /// <summary>
        /// Unloading is skipped when the test already unloaded the module, as ModuleTests does.
        /// </summary>
        public void Dispose()
        {
            Host.Exit();
            if (Everest.Loader.Modules.Contains(Module))
                Everest.Loader.Unload(Module);
        }
    }
}
