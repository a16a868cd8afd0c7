/*
 * Runs helper console commands inside a played one-room map and checks their output or effect:
 * listing collectibles, zooming over a duration, and storing and restoring room tiles.
 */
using Celeste;
using Celeste.Mod;
using Monocle;
using Xunit;

namespace ZalrotraHelper.Tests
{
    public class CommandTests : ModuleTest
    {
        [Fact]
        public void ListCollectiblesListsHelperCollectibles()
        {
            Host.Play(Maps.OneRoom(Maps.E("ZalrotraHelper/Collectible", "'x':260,'y':150,'groupName':'shells','identifier':'blue'")));
            Host.Run("list_collectibles");
            // Each line gives group, identifier, room and position.
            Assert.Equal(new[] { "shells blue room: a {X:260 Y:150}" }, Engine.Commands.Output);
        }

        [Fact]
        public void ZoomToWithADurationZoomsOverIt()
        {
            Level level = Host.Play(Maps.OneRoom());
            // Zooms to 2 toward (100,50) over 0.5 s: the zoom is part way after 15 frames and
            // exactly 2 after 45.
            Host.Run("quavolin_zoom_to 2 100 50 0.5");
            Host.Step(15);
            Assert.InRange(level.Zoom, 1.2f, 1.8f);
            Host.Step(30);
            Assert.Equal(2f, level.Zoom);
        }

        [Fact]
        public void PumRefreshMakesTheCurrentTilesTheOnesResetRestores()
        {
            Level level = Host.Play(Maps.OneRoom(Maps.E("Zalrotra/ParallelUniverseManager", "'x':8,'y':8")));
            Host.Run("pum_room_set x");
            // pum_refresh stores the current tiles, so the reset below restores 'x' and not the
            // tiles first loaded; none of the commands writes output.
            Host.Run("pum_refresh");
            Host.Run("pum_room_set y");
            Host.Run("pum_reset_room");
            Assert.Equal('x', level.SolidsData[5, 21]);
            Assert.Empty(Engine.Commands.Output);
        }
    }
}
