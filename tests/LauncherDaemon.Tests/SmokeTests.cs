using Xunit;
namespace Chaos.LauncherDaemon.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Parses()
        {
            Assert.True(DaemonOptions.TryParse(new[] { "--env=qa", "--settingDir=/tmp" }, out var o, out var e));
        }
    }
}
