using System.IO;
using PdbLibrary;
using Xunit;

namespace SendPdbsDotNet.Tests
{
    [Collection("server")]
    public class ServerTests
    {
        DorteRoServer server;
        string work = Exe.TempDir();
        string pdb = Path.Combine(Exe.Bin, "data", "test.pdb");
        string dll = Path.Combine(Exe.Bin, "SendPdbsDotNet.Tests.dll");

        public ServerTests(DorteRoServer server)
        {
            this.server = server;
            Directory.CreateDirectory(Path.Combine(work, "build", "sub"));
            File.Copy(pdb, Path.Combine(work, "build", "app.pdb"));
            File.Copy(dll, Path.Combine(work, "build", "sub", "lib.dll"));
        }

        (int code, string output) Run(params string[] args)
        {
            return Exe.Run(work, server.Env, args);
        }

        [Fact]
        public void EmailLoginUploadsEachFileOfTheTree()
        {
            var (code, output) = Run("/u", "me@example.com", "/p", "s3cr+t", "/b", "db", "/a", "Tree", "/v", "1.0", "/d", "build", "/s");
            Assert.True(code == 0, output);
            var uploads = server.Uploads("db", "Tree", "1.0");
            Assert.Equal(2, uploads.Count);
            Assert.Equal("123456789ABCDEF0112233445566778" + "87", uploads["app.pdb"].dbgId);
            Assert.Equal(File.ReadAllBytes(pdb), uploads["app.pdb"].bytes);
            Assert.Equal(new PEFile(dll).guid(), uploads["lib.dll"].dbgId);
            Assert.Equal(File.ReadAllBytes(dll), uploads["lib.dll"].bytes);
        }

        [Fact]
        public void ClientLoginTakesVersionFromLibrary()
        {
            var (code, output) = Run("/u", "client-id", "/p", "client-secret", "/b", "db", "/a", "Lib", "/l", "sub/lib.dll", "/d", "build", "/f", "*.dll", "/s");
            Assert.True(code == 0, output);
            Assert.True(server.Uploads("db", "Lib", "2.3.4.5").ContainsKey("lib.dll"));
        }

        [Fact]
        public void RemoveDeletesTheVersion()
        {
            Assert.Equal(0, Run("/u", "client-id", "/p", "client-secret", "/b", "db", "/a", "Gone", "/v", "3.0", "/d", "build").code);
            Assert.NotEmpty(server.Uploads("db", "Gone", "3.0"));
            var (code, output) = Run("/u", "client-id", "/p", "client-secret", "/b", "db", "/a", "Gone", "/v", "3.0", "/r");
            Assert.Equal(0, code);
            Assert.Contains("Symbols removed", output);
            Assert.Empty(server.Uploads("db", "Gone", "3.0"));
        }

        [Theory]
        [InlineData("me@example.com", "wrong")]
        [InlineData("client-id", "wrong")]
        public void WrongPasswordIsRefused(string user, string password)
        {
            var (code, output) = Run("/u", user, "/p", password, "/b", "db", "/a", "App", "/v", "1.0", "/d", "build");
            Assert.Equal(255, code);
            Assert.Contains("Error logging into server", output);
        }

        [Fact]
        public void FilespecMatchingNothingFails()
        {
            var (code, output) = Run("/u", "me@example.com", "/p", "s3cr+t", "/b", "db", "/a", "App", "/v", "1.0", "/d", "build", "/f", "*.xyz");
            Assert.Equal(255, code);
            Assert.Contains("No files match filespec", output);
        }
    }
}
