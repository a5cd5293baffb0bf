/*
 * Test helpers that run the built program as a child process and supply a free loopback port and a
 * new temporary folder. Run builds a quoted command line, clears and then overrides the
 * environment, and returns the exit code with the combined output.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace SendPdbsDotNet.Tests
{
    /// <summary>Runs SendPdbsDotNet.exe under Mono and gives its exit code and output.</summary>
    static class Exe
    {
        public static string Bin = System.AppDomain.CurrentDomain.BaseDirectory;
        public static string Path = System.IO.Path.Combine(Bin, "SendPdbsDotNet.exe");

        /// <summary>The checkout: Bin is tests/SendPdbsDotNet.Tests/bin/Debug/net48/.</summary>
        public static string Repo = System.IO.Path.GetFullPath(System.IO.Path.Combine(Bin, "../../../../.."));

        public static (int code, string output) Run(string workDir, Dictionary<string, string> env, params string[] args)
        {
            // Each argument is wrapped in double quotes, so a value with spaces stays one
            // argument.
            var start = new ProcessStartInfo("mono", "\"" + Path + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = workDir ?? System.IO.Path.GetTempPath(),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Inherited login variables are dropped so the runner's own environment can't supply
            // credentials, and env entries applied afterwards win.
            start.EnvironmentVariables.Remove("DorteRoUser");
            start.EnvironmentVariables.Remove("DorteRoPassword");
            foreach (var pair in env ?? new Dictionary<string, string>())
                start.EnvironmentVariables[pair.Key] = pair.Value;
            using (var process = Process.Start(start))
            {
                // Stderr is drained asynchronously while stdout is read, so neither pipe can fill
                // and stall the child, and the output is all of stdout followed by all of stderr.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused port, which is read and then released for the
            // caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempDir()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
