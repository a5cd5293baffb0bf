/*
 * Runs the program with no arguments or with bad ones and checks its exit code and messages, with
 * no server involved.
 */
using System.Linq;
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
            // The output must end with a four-part version line.
            Assert.Matches(@"SendPdbs version \d+\.\d+\.\d+\.\d+\s*$", output);
        }

        [Theory]
        [InlineData("The /b (database) argument must be specified", "/a", "App", "/v", "1.0")]
        [InlineData("are mutually exclusive", "/b", "db", "/a", "App", "/v", "1.0", "/l", "App.exe")]
        [InlineData("Error parsing RETRIES (x)", "/c", "x")]
        [InlineData("unable to obtain version info for LIBRARY", "/b", "db", "/a", "App", "/l", "missing.dll")]
        public void BadArgumentsAreRefused(string message, params string[] args)
        {
            // Login arguments are prepended so each case's failure comes from its own arguments.
            var (code, output) = Exe.Run(null, null, new[] { "/u", "me@example.com", "/p", "secret" }.Concat(args).ToArray());
            // 255 is the exit code the program gives for refused arguments.
            Assert.Equal(255, code);
            Assert.Contains(message, output);
        }
    }
}
