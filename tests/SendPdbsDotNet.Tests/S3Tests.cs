/*
 * Tests S3.UploadSymbolZipFile against a local moto S3 server. xUnit builds a new instance for
 * each test, so each test starts its own server and Dispose kills it. The endpoint and dummy keys
 * are set as process-wide environment variables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Amazon;
using Amazon.S3;
using Xunit;

namespace SendPdbsDotNet.Tests
{
    public class S3Tests : IDisposable
    {
        Process moto;

        /// <summary>Starts moto's S3 server on a free port and points the AWS SDK at it.</summary>
        public S3Tests()
        {
            int port = Exe.FreePort();
            moto = Process.Start(new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}") { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart (about 10 seconds), until a TCP connect
            // succeeds, and if none does, the constructor continues anyway.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "test");
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "test");
        }

        [Fact]
        public void UploadSymbolZipFilePutsTheFileUnderDatabaseAndVersion()
        {
            string zip = Path.Combine(Exe.TempDir(), "symbols.zip");
            File.WriteAllBytes(zip, new byte[] { 0x50, 0x4B, 5, 6, 1, 2, 3 });
            // Before the bucket exists, the upload must report false rather than throw.
            Assert.False(S3.UploadSymbolZipFile("prod", "MyApp", "1.2", zip));

            using (var client = new AmazonS3Client(RegionEndpoint.USEast1))
            {
                client.PutBucket("dortero-symbols");
                Assert.True(S3.UploadSymbolZipFile("prod", "MyApp", "1.2", zip));
                // The key is database/app-version/ plus the zip's file name.
                using (var stored = client.GetObject("dortero-symbols", "prod/MyApp-1.2/symbols.zip"))
                using (var content = new MemoryStream())
                {
                    stored.ResponseStream.CopyTo(content);
                    // The stored object must match the local file byte for byte.
                    Assert.Equal(File.ReadAllBytes(zip), content.ToArray());
                }
            }
        }

        public void Dispose()
        {
            moto.Kill();
        }
    }
}
