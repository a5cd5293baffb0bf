/*
 * Hosts a Python stub server as an xUnit collection fixture, so one instance serves every test
 * class in the "server" collection. The constructor starts the script on a free port with its own
 * storage folder. Env carries the server's address to the program under test, Uploads reads back
 * what the server stored, and Dispose stops the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SendPdbsDotNet.Tests
{
    /// <summary>Runs stubs/dortero_server.py on a free port for the tests of the "server" collection.</summary>
    public class DorteRoServer : IDisposable
    {
        public string Folder = Exe.TempDir();
        public Dictionary<string, string> Env;
        Process process;

        public DorteRoServer()
        {
            int port = Exe.FreePort();
            string script = Path.Combine(Exe.Repo, "stubs", "dortero_server.py");
            // Registers one user login and two client logins, and ServerTests logs in with these
            // same values.
            process = Process.Start(new ProcessStartInfo("python3",
                $"\"{script}\" --port {port} --folder \"{Folder}\" --user me@example.com:s3cr+t --client client-id:client-secret --client \"other-id:a&b=c\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Reading the script's first output line makes the constructor wait until the script
            // has written something before any test uses the port.
            process.StandardOutput.ReadLine();
            Env = new Dictionary<string, string> { { "DorteRoServer", "localhost:" + port } };
        }

        /// <summary>What the server holds for a version: each module's dbgId and zipped bytes.</summary>
        public Dictionary<string, (string dbgId, byte[] bytes)> Uploads(string db, string app, string version)
        {
            // The stored layout is Folder/db/app-version, so db, Tree and 1.0 give
            // Folder/db/Tree-1.0, and a version never uploaded yields an empty map.
            string folder = Path.Combine(Folder, db, app + "-" + version);
            if (!Directory.Exists(folder))
                return new Dictionary<string, (string, byte[])>();
            return Directory.GetFiles(folder, "*.zip").ToDictionary(
                zip => Regex.Match(File.ReadAllText(zip + ".json"), "\"moduleName\": \"([^\"]*)\"").Groups[1].Value,
                zip =>
                {
                    string dbgId = Regex.Match(File.ReadAllText(zip + ".json"), "\"dbgId\": \"([^\"]*)\"").Groups[1].Value;
                    using (var archive = new ZipArchive(File.OpenRead(zip)))
                    using (var content = new MemoryStream())
                    {
                        // Single throws unless the zip holds exactly one entry.
                        archive.Entries.Single().Open().CopyTo(content);
                        return (dbgId, content.ToArray());
                    }
                });
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<DorteRoServer>
    {
    }
}
