/*
 * Runs the program end to end against the shared DorteRoServer fixture and checks what the server
 * stored. xUnit makes a new instance for each test, so each test gets its own work folder holding
 * build/app.pdb and build/sub/lib.dll, copied from the test PDB and this test assembly. Run and
 * RunWithCredentials start the program in that folder with the server's address in its
 * environment. Because the server is shared, successful uploads use distinct app names, and the
 * cases reusing App are all expected to fail.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            // /s makes the search recursive, so sub/lib.dll is found as well as app.pdb.
            var (code, output) = Run("/u", "me@example.com", "/p", "s3cr+t", "/b", "db", "/a", "Tree", "/v", "1.0", "/d", "build", "/s");
            Assert.True(code == 0, output);
            var uploads = server.Uploads("db", "Tree", "1.0");
            Assert.Equal(2, uploads.Count);
            // Modules are keyed by bare file name, the PDB's id is its GUID plus Age, the DLL's id
            // is PEFile's, and the contents are stored unchanged.
            Assert.Equal("123456789ABCDEF011223344556677887", uploads["app.pdb"].dbgId);
            Assert.Equal(File.ReadAllBytes(pdb), uploads["app.pdb"].bytes);
            Assert.Equal(new PEFile(dll).guid(), uploads["lib.dll"].dbgId);
            Assert.Equal(File.ReadAllBytes(dll), uploads["lib.dll"].bytes);
        }

        [Fact]
        public void ClientLoginTakesVersionFromLibrary()
        {
            var (code, output) = Run("/u", "other-id", "/p", "a&b=c", "/b", "db", "/a", "L&b=c", "/l", "sub/lib.dll", "/d", "build", "/f", "*.dll", "/s");
            Assert.True(code == 0, output);
            Assert.True(server.Uploads("db", "L&b=c", "2.3.4.5").ContainsKey("lib.dll"));
        }

        [Fact]
        public void RemoveDeletesTheVersion()
        {
            // Uploads first so that /r has something to delete.
            Assert.Equal(0, Run("/u", "client-id", "/p", "client-secret", "/b", "db", "/a", "Gone", "/v", "3.0", "/d", "build").code);
            Assert.NotEmpty(server.Uploads("db", "Gone", "3.0"));
            var (code, output) = Run("/u", "client-id", "/p", "client-secret", "/b", "db", "/a", "Gone", "/v", "3.0", "/r");
            Assert.Equal(0, code);
            Assert.Contains("Symbols removed", output);
            Assert.Empty(server.Uploads("db", "Gone", "3.0"));
        }

        [Fact]
        public void StoredCredentialsLogIn()
        {
            var (code, output) = RunWithCredentials("dortero", "/b", "db", "/a", "Stored", "/v", "1.0", "/d", "build");
            Assert.True(code == 0, output);
            Assert.True(server.Uploads("db", "Stored", "1.0").ContainsKey("app.pdb"));
        }

        [Fact]
        public void UnknownCredentialTargetIsRefused()
        {
            var (code, output) = RunWithCredentials("unknown", "/b", "db", "/a", "App", "/v", "1.0", "/d", "build");
            Assert.Equal(255, code);
            Assert.Contains("Unable to retrieve Windows Generic credentials for 'unknown'", output);
        }

        /// <summary>Runs /credentials TARGET with stubs/libAdvapi32.so and a store holding "dortero".</summary>
        (int code, string output) RunWithCredentials(string target, params string[] args)
        {
            string store = Path.Combine(work, "credentials.txt");
            // Each line holds a target, user and password separated by tabs, and only the
            // "dortero" line holds the server's user login.
            File.WriteAllText(store, "other\tx@example.com\tx\ndortero\tme@example.com\ts3cr+t\n");
            var env = new Dictionary<string, string>(server.Env)
            {
                { "LD_LIBRARY_PATH", Path.Combine(Exe.Repo, "stubs") },
                { "ADVAPI32_CREDENTIALS", store },
            };
            return Exe.Run(work, env, new[] { "/credentials", target }.Concat(args).ToArray());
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
