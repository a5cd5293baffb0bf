using Xunit;

namespace SendPdbsDotNet.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            var (code, output) = Exe.Run(null, null);
            Assert.Equal(0, code);
            Assert.Contains("USAGE:", output);
            Assert.Matches(@"SendPdbs version \d+\.\d+\.\d+\.\d+\s*$", output);
        }

        [Fact]
        public void MissingDatabaseIsRefused()
        {
            var (code, output) = Exe.Run(null, null, "/u", "me@example.com", "/p", "secret", "/a", "App", "/v", "1.0");
            Assert.Equal(255, code);
            Assert.Contains("The /b (database) argument must be specified", output);
        }
    }
}
