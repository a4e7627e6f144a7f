using Xunit;

namespace Copyless.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ParseModifiersReadsNone()
        {
            Assert.Null(Settings.ParseModifiers("None"));
        }
    }
}
