/*
 * Tests the versioning calls against a local update server: ServerFixture starts it on a free
 * loopback port, waits for it to answer, sets VERSIONING_URL, and kills it after the class's
 * tests. Expected values come from the first entry of the apps.json the server also reads, so they
 * follow that file.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using CaldeBex.lib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CaldeBex.tests
{
    // Starts the stand-in update server (stubs/UpdateServer, built beside the tests) and points Versioning at it.
    public class ServerFixture : IDisposable
    {
        private readonly Process server;

        public ServerFixture()
        {
            // Port 0 makes the OS pick a free port; the listener is stopped at once so the server
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            server = Process.Start(new ProcessStartInfo("dotnet", "UpdateServer.dll --urls " + url) { WorkingDirectory = AppContext.BaseDirectory });
            using (var client = new HttpClient())
            {
                // Retries up to 100 times, 200 ms apart; any HTTP reply ends the wait, even the
                // server's 401 for a request without credentials, and at i = 100 the filter stops
                // catching so the fixture fails.
                for (int i = 0; ; i++)
                {
                    try { client.GetAsync(url).Wait(); break; }
                    catch (AggregateException) when (i < 100) { Thread.Sleep(200); }
                }
            }
            Environment.SetEnvironmentVariable("VERSIONING_URL", url);
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    public class VersioningTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// The first apps.json entry is used as app 1, so it must keep AppId 1 for these tests to
        /// match.
        /// </summary>
        private static readonly JToken App1 = JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "apps.json")))[0];

        [Fact]
        public void SetCurrentVersion_KnownApp_ServerAnswersSuccess()
        {
            Assert.True(Versioning.SetCurrentVersion(1, "alice", "PC-01", "1.0.0"));
        }

        [Fact]
        public void UsingLatestVersion_OldVersionIsNotLatest_LatestIs()
        {
            // The server reports UsingLatest when the sent version is at least the listed one, so
            // this needs the listed version to be above 1.0.0.
            Assert.False(Versioning.UsingLatestVersion(1, "1.0.0").UsingLatest);
            Assert.True(Versioning.UsingLatestVersion(1, (string)App1["Version"]).UsingLatest);
        }

        [Fact]
        public void UsingLatestVersion_WithReturnVals_GivesServerDetails()
        {
            var culture = CultureInfo.CurrentCulture;
            // Running the call under de-DE checks that reading DateReleased does not depend on the
            // current culture's date format.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var latest = Versioning.UsingLatestVersion(1, "1.0.0", 1);
            CultureInfo.CurrentCulture = culture;

            Assert.Equal(1, latest.AppId);
            Assert.False(latest.UsingLatest);
            Assert.Equal((bool)App1["Mandatory"], latest.Mandatory);
            Assert.Equal((DateTime)App1["DateReleased"], latest.DateReleased);
            Assert.Equal((string)App1["AppName"], latest.AppName);
            Assert.Equal((string)App1["Notes"], latest.Notes);
        }

        [Fact]
        public void DownloadNewVersionFile_WritesServerFile()
        {
            // GetTempPath ends with a separator, so path + name is a full path, and the GUID keeps
            // the name unique.
            string path = Path.GetTempPath(), name = Guid.NewGuid() + ".txt";

            Assert.True(Versioning.DownloadNewVersionFile(1, path, name));
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, (string)App1["File"])), File.ReadAllBytes(path + name));
            File.Delete(path + name);
        }

        [Fact]
        public void UnknownApp_FailsOrFallsBackToUsingLatest()
        {
            string path = Path.GetTempPath(), name = Guid.NewGuid() + ".txt";

            // App 99 must be absent from apps.json; set and download then report false and write
            // no file, while both latest checks still report UsingLatest with AppId 99.
            Assert.False(Versioning.SetCurrentVersion(99, "alice", "PC-01", "1.0.0"));
            Assert.False(Versioning.DownloadNewVersionFile(99, path, name));
            Assert.False(File.Exists(path + name));
            var min = Versioning.UsingLatestVersion(99, "1.0.0");
            Assert.True(min.UsingLatest);
            Assert.Equal(99, min.AppId);
            var latest = Versioning.UsingLatestVersion(99, "1.0.0", 1);
            Assert.True(latest.UsingLatest);
            Assert.Equal(99, latest.AppId);
        }

        [Fact]
        public void LatestVersion_NoAppNameOrNotes_GivesEmpty()
        {
            // Built from a JSON string with no server call; keys that are left out must give empty
            // strings, not null.
            var latest = new Versioning.LatestVersion("{\"AppId\": 3, \"UsingLatest\": false}");

            Assert.Equal("", latest.AppName);
            Assert.Equal("", latest.Notes);
        }
    }
}
