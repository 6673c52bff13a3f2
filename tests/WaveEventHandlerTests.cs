/*
 * Calls WaveEventHandler directly against a Wave server on localhost, with each test connecting
 * afresh and checking either the returned values or what the server logged.
 */
using System.IO;
using System.Threading;
using WaveCommunicator;
using Xunit;

namespace Tests
{
    // WaveEventHandler's calls that the service does not make, against the Wave stand-in.
    [Collection("Wave stand-in")]
    public class WaveEventHandlerTests
    {
        /// <summary>
        /// Every test starts here, so each call below goes to localhost with these credentials.
        /// </summary>
        private static WaveEventHandler Connect()
        {
            WaveEventHandler waveHandler = new WaveEventHandler();
            waveHandler.InitializeHandler("localhost", "admin", "secret1");
            return waveHandler;
        }

        [Fact]
        public void DeviceNameFetchesTheCamerasAndNamesAKnownId()
        {
            WaveEventHandler waveHandler = Connect();
            Assert.Equal("Gate entry", waveHandler.deviceName("{6a3c1e52-0d4b-4f2a-9c1e-1b2f3a4d5e61}"));
            // The first deviceName call has left two cameras in deviceList.
            Assert.Equal(2, waveHandler.deviceList.Count);
            // An unknown id yields an empty string, not an exception.
            Assert.Equal(string.Empty, waveHandler.deviceName("{00000000-0000-0000-0000-000000000000}"));
        }

        [Fact]
        public void GetVersionReadsTheServersVersion()
        {
            Assert.Equal("5.1.0.37133", Connect().GetVersion(CancellationToken.None).Result);
        }

        [Fact]
        public void SetRuleActiveSendsTheRuleAsNotDisabled()
        {
            // The log length is recorded first so only lines written after SetRule are searched.
            long waveLogStart = new FileInfo(ServiceTests.WaveLog).Length;
            Assert.True(Connect().SetRule(true).Result);
            Assert.Contains("rule {\"id\": \"{4b7ad699-bd19-4ef0-8e64-220d07b20bf3}\", \"disabled\": false}", ServiceTests.WaitForWave(waveLogStart, "rule"));
        }
    }
}
