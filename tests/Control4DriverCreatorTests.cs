/*
 * Tests two input checks of Control4DriverCreator. A run with no IP, domain or serial returns an
 * error before any output folder is made. The path cleaner strips characters, and an empty path is
 * reported through the static Info text. Parallel runs are disabled for the assembly because Info
 * is shared static state.
 */
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoxoneC4AutoConfig.Tests
{
    public class Control4DriverCreatorTests
    {
        public Control4DriverCreatorTests()
        {
            // xUnit makes a new instance per test, so this resets Info before each test; the exact
            // Info comparisons below need it.
            Control4DriverCreator.Info = "";
        }

        [Fact]
        public void NoIpDomainOrSerialIsAnError()
        {
            Assert.Equal("Error, ip/domain/srn is not set", Control4DriverCreator.CreateC4Drivers("443", "80", "admin", "secret", outPath: "./unused"));
            Assert.False(Directory.Exists("./unused"));
        }

        [Fact]
        public void ValidatePathStripsInvalidCharacters()
        {
            // Worked example: the ASCII letters, spaces, underscores and dots survive, while the
            // punctuation, ß, ´ and / are dropped, leaving Light_Room 1_a.c4z.
            Assert.Equal("Light_Room 1_a.c4z", Control4DriverCreator.ValidatePathAndRemoveInvalidChar("Light();:][}{=?`*'#+´ß!§$%&/_Room 1_a.c4z"));
            Assert.Equal("", Control4DriverCreator.Info);

            Assert.Equal("error", Control4DriverCreator.ValidatePathAndRemoveInvalidChar(""));
            Assert.Equal("Path was empty\n", Control4DriverCreator.Info);
        }
    }
}
