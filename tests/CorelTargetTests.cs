/*
 * Checks that a CorelTarget's text is its display name, two spaces, then its Programs64 folder in
 * brackets, with empty brackets when no folder is set.
 */
using Ixbetra3DInstaller;
using Xunit;

namespace Yerel3D.Tests
{
    public class CorelTargetTests
    {
        [Fact]
        public void DisplayLineShowsNameAndFolder()
        {
            var target = new CorelTarget { DisplayName = "CorelDRAW 2024", Programs64Dir = @"C:\Corel\Programs64", VersionTag = "25" };
            Assert.Equal(@"CorelDRAW 2024  [C:\Corel\Programs64]", target.ToString());
            Assert.Equal("CorelDRAW 2024  []", new CorelTarget { DisplayName = "CorelDRAW 2024" }.ToString());
        }
    }
}
