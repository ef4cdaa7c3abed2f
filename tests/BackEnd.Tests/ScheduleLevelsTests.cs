/*
 * Checks that ScheduleLevels' packed values survive a round trip. They are set on one object and
 * packed by faitArgument into paramSL and paramSL1. A fresh object given only those two fields
 * then unpacks them with putArgument.
 */
using QuaviZo.sources;
using Xunit;

namespace BackEnd.Tests
{
    public class ScheduleLevelsTests
    {
        [Fact]
        public void PackedParametersComeBackAfterFaitArgumentThenPutArgument()
        {
            var level = new ScheduleLevels();
            level.putArgument();
            level.heritage = 3;
            level.publishMode = 512;
            level.masterMode = 5;
            level._TVSlideDir = "slides/hall";
            level.slRightL.Add(new SElementRights { _userID = 12, _right = 3 });
            level.slRightL.Add(new SElementRights { _userID = 15, _right = 1 });
            level.clientName = "Durand";
            level.jobStats = 4;
            level.databaseLevelForEverwhereSite = 9;
            level.InstallateurId = 2;
            level.faitArgument();

            // The copy receives nothing but the two packed fields, so every value asserted below
            // must have travelled through them.
            var copy = new ScheduleLevels { paramSL = level.paramSL, paramSL1 = level.paramSL1 };
            copy.putArgument();

            Assert.Equal(3, copy.heritage);
            Assert.Equal(512, copy.publishMode);
            Assert.Equal(5, copy.masterMode);
            Assert.Equal("slides/hall", copy._TVSlideDir);
            // Both rights come back in the order they were added, each with its user id and right.
            Assert.Equal(new[] { "12:3", "15:1" }, copy.slRightL.Select(r => r._userID + ":" + r._right));
            Assert.Equal("Durand", copy.clientName);
            Assert.Equal((4, 9, 2), (copy.jobStats, copy.databaseLevelForEverwhereSite, copy.InstallateurId));
            // numLevel was never set on the original and comes back 0.
            Assert.Equal(0, copy.numLevel);
        }
    }
}
