using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    // FF2WaveService.exe run by mono-service against Firebird and the Wave stand-in that stubs/setup.sh starts.
    // Tests that read the stand-in's log share one collection, so they run one at a time.
    [Collection("Wave stand-in")]
    public class ServiceTests
    {
        public const string WaveLog = "/tmp/wave_stub.log";

        private class Service : IDisposable
        {
            /// <summary>
            /// Stop reads the process id kept in this file to signal the service.
            /// </summary>
            private readonly string lockFile = Path.GetTempFileName();
            private readonly Process process;
            public readonly BlockingCollection<string> Log = new BlockingCollection<string>();
            public readonly string DatabaseTest;

            // asNobody: run by the user nobody, who may read NumberOk.ini (root's, 644) but not write it.
            public Service(bool asNobody = false)
            {
                File.Delete(this.lockFile);
                string arguments = "--debug -l:" + this.lockFile + " FF2WaveService.exe";
                // setpriv sets real and effective user and group to nobody and nogroup and drops
                // supplementary groups before mono-service starts.
                ProcessStartInfo start = asNobody ? new ProcessStartInfo("setpriv", "--reuid=nobody --regid=nogroup --clear-groups mono-service " + arguments) : new ProcessStartInfo("mono-service", arguments);
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                this.process = new Process { StartInfo = start };
                // A null Data marks the end of the output stream and is not queued.
                this.process.OutputDataReceived += (sender, line) => { if (line.Data != null) this.Log.Add(line.Data); };
                this.process.Start();
                this.process.BeginOutputReadLine();
                // If the database line never comes, the child is killed before the exception
                // leaves the constructor, since a using block gets no object to dispose.
                try
                {
                    this.DatabaseTest = this.WaitForLog("Connection to database");
                }
                catch
                {
                    this.Dispose();
                    throw;
                }
            }

            public string WaitForLog(string text)
            {
                string line;
                // Each wait is up to 20 s for the next line, so steady unrelated output keeps the
                // loop going; lines taken here are consumed and later calls no longer see them.
                while (this.Log.TryTake(out line, 20000))
                {
                    if (line.Contains(text))
                        return line;
                }
                throw new Exception("The service did not log: " + text);
            }

            public void Stop()
            {
                // kill with no signal option sends TERM to the stored pid, so the service can shut
                // down and log; the wait after it is bounded at 20 s.
                Process.Start("kill", File.ReadAllText(this.lockFile).Trim()).WaitForExit();
                this.process.WaitForExit(20000);
            }

            public void Dispose()
            {
                // A process already ended by Stop is left alone.
                if (!this.process.HasExited)
                    this.process.Kill();
            }
        }

        // Posts a plate to the service and returns where the Wave stand-in's log stood before it.
        private static long PostPlate(string plate, string channel, string sensorProviderID = "localhost:admin:secret1")
        {
            // The log's length before the post is the offset from which WaveLogFrom later reads.
            long waveLogStart = new FileInfo(WaveLog).Length;
            HttpServerTests.Post(51234, "{\"plateText\":\"" + plate + "\",\"datetime\":\"20261218T101010\",\"sensorProviderID\":\"" + sensorProviderID + "\",\"channel\":\"" + channel + "\"}");
            return waveLogStart;
        }

        private static string WaveLogFrom(long start)
        {
            // FileShare.ReadWrite lets the log be opened while another process still has it open
            // for writing.
            using (FileStream stream = new FileStream(WaveLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(start, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public static string WaitForWave(long start, string text)
        {
            for (int i = 0; i < 100; i++)
            {
                string lines = WaveLogFrom(start);
                if (lines.Contains(text))
                    return lines;
                Thread.Sleep(200);
            }
            throw new Exception("The Wave stand-in did not get: " + text);
        }

        [Fact]
        public void StartListensAndFindsTheDatabaseAndStopEndsListening()
        {
            using (Service service = new Service())
            {
                Assert.Contains("Connection to database works", service.DatabaseTest);
                // A body that is not JSON gets 400, which shows the service's listener is up.
                Assert.Equal(HttpStatusCode.BadRequest, HttpServerTests.Post(51234, "no plate"));
                service.Stop();
                service.WaitForLog("Shutting down incoming connection");
                // After shutdown nothing accepts on the port, so the connect is refused.
                Assert.Throws<SocketException>(() => new TcpClient("localhost", 51234));
            }
        }

        [Fact]
        public void StartByAUserWhoMayOnlyReadTheSettingsFindsTheDatabase()
        {
            using (Service service = new Service(true))
            {
                Assert.Contains("Connection to database works", service.DatabaseTest);
            }
        }

        // A plate's bookmark on the camera with logicalId 2 in stubs/cameras.json, from 20261218T101010 less the bookmark's 10 s.
        private static string Gate2Bookmark(string plate, string tag)
        {
            return "\"cameraId\": \"{b7d2f0a4-5c6e-4e8f-8a1b-2c3d4e5f6a72}\", \"name\": \"" + plate + "\", \"description\": \"" + plate + "\", \"startTime\": \"1797588600000\", \"duration\": \"10000\", \"tag\": \"" + tag + "\"}";
        }

        [Fact]
        public void BlacklistedPlateGetsAnEventAndATaggedBookmarkOnItsChannel()
        {
            using (Service service = new Service())
            {
                string wave = WaitForWave(PostPlate("AB123CD", "2"), "bookmark");
                Assert.Contains("event {\"source\": \"Blacklisted car AB123CD\", \"caption\": \"Blacklist\", \"description\": \"AB123CD\", \"metadata\": \"{\\\"cameraRefs\\\":[\\\"{b7d2f0a4-5c6e-4e8f-8a1b-2c3d4e5f6a72}\\\"]}\"}", wave);
                Assert.Contains(Gate2Bookmark("AB123CD", "AB123CD is on blacklist"), wave);
            }
        }

        [Fact]
        public void PlateInAnotherGroupGetsABookmarkAndNoEvent()
        {
            using (Service service = new Service())
            {
                string wave = WaitForWave(PostPlate("EF456GH", "2"), "bookmark");
                Assert.Contains(Gate2Bookmark("EF456GH", "EF456GH"), wave);
                // The log from the offset holds this plate's bookmark but no event call.
                Assert.DoesNotContain("event", wave);
            }
        }

        [Fact]
        public void ProviderIdWithoutUserKeepsTheWaveServerAlreadyConnected()
        {
            using (Service service = new Service())
            {
                WaitForWave(PostPlate("EF456GH", "2"), "bookmark");
                string wave = WaitForWave(PostPlate("AB123CD", "2", "localhost"), "bookmark");
                Assert.Contains(Gate2Bookmark("AB123CD", "AB123CD is on blacklist"), wave);
            }
        }

        [Fact]
        public void ChannelOfNoCameraStoresNoBookmarkAndIsLogged()
        {
            using (Service service = new Service())
            {
                long waveLogStart = PostPlate("EF456GH", "9");
                // The service's own log line comes first, so the empty read shows no Wave call
                // followed the post.
                service.WaitForLog("Problem to create bookmark in Wave");
                Assert.Equal(string.Empty, WaveLogFrom(waveLogStart));
            }
        }
    }
}
