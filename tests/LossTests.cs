/*
 * Tests how the driver handles a camera that disappears from the camera list. The constructor
 * registers the test object as the driver's log and PnP receiver, so every message it reports
 * lands in _told in arrival order. Each test shortens the recovery settings of one device,
 * rewrites the camera list through Plugin.WriteCameras, and then polls with WaitFor until the
 * driver has reacted. One test expects the device to be dropped and reported. The other expects it
 * to be reopened under its old id when a camera with the same serial comes back under a new name.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NeuroCheck.BaseTypes.DeviceDriver;
using Xunit;
using static NeuroCheck.BaseTypes.DeviceDriver.NcDeviceControlSelectionCodeInfo;

namespace Tests
{
    public class LossTests : INcDeviceEventLogAccess, INcDevicePnPNotifications
    {
        /// <summary>
        /// The tests compare this whole list exactly, in order. xUnit builds a new instance for
        /// each test, so it starts empty.
        /// </summary>
        private readonly List<string> _told = new List<string>();

        public LossTests()
        {
            // ControlDriver takes its arguments by ref, so the test object and null must first be
            // held in locals.
            object host = this, none = null;
            Plugin.Driver.ControlDriver(NcDeviceDriverControlSelectionCodeInfo.cmdSetLogObject, ref host, ref none);
            Plugin.Driver.ControlDriver(NcDeviceDriverControlSelectionCodeInfo.cmdSetPnPNotifications, ref host, ref none);
        }

        public void AddError(object sender, string message) => _told.Add(message);

        public void PnPEventInProgress(object sender, string message, string[] deviceNames) => _told.Add(message);

        public void PnPEventProcessed(object sender, NcDeviceDriverPnPEventIdentifier eventId, string deviceName) => _told.Add(eventId + " " + deviceName);

        /// <summary>
        /// Checks the condition every 20 ms and fails the test once 10 seconds have passed.
        /// </summary>
        private static void WaitFor(System.Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();

            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(20);
            }
        }

        private static bool Digitize(int id)
        {
            return Plugin.Control(id, cmdCameraDigDigitizeSynchronous);
        }

        [Fact]
        public void CameraNotBackInTimeIsDroppedAndReported()
        {
            var device = Plugin.DeviceOf(6);
            device.RecoveryInterval = 50;
            device.RecoveryTicks = 40;
            // Only lines starting with "Gone" are removed, and the expected messages show that
            // device 6 is the one named Gone.
            Plugin.WriteCameras(Plugin.Cameras.Where(line => !line.StartsWith("Gone")));

            WaitFor(() => device.Lost);
            Assert.False(Digitize(6));
            // While the device is flagged lost but still being retried, digitizing fails with
            // NcHardwareNotPresent.
            Assert.Equal(NcDeviceDriverError.NcHardwareNotPresent, Plugin.Error(out _));

            // Waits until the reported device count is 7, or until GetDeviceCount fails.
            WaitFor(() => !Plugin.Driver.GetDeviceCount(out var count) || count == 7);
            Assert.False(Digitize(6));
            // Once retries are used up, digitizing fails with DeviceCouldNotBeOpend and the
            // message "Device is lost.".
            Assert.Equal(NcDeviceDriverError.DeviceCouldNotBeOpend, Plugin.Error(out var message));
            Assert.Equal("Device is lost.", message);
            Assert.Equal(new[] { "Lost connection to Gone", "DeviceRemoved Gone", "Lost device Gone" }, _told);
            // Id 6 still answers device queries and keeps its serial R1.
            Assert.True(Plugin.Driver.GetDeviceInfo(6, out _, out _, out var serial));
            Assert.Equal("R1", serial);
        }

        [Fact]
        public void CameraBackInTimeUnderAnotherNameIsReopenedBySerial()
        {
            var device = Plugin.DeviceOf(7);
            device.RecoveryInterval = 50;
            device.RecoveryTicks = 2;
            // The replacement line keeps serial R1 but uses a new name.
            Plugin.WriteCameras(Plugin.Cameras.Where(line => !line.StartsWith("Back") && !line.StartsWith("Gone")).Concat(new[] { "Back again;R1;MONO;mono.pgm" }));

            WaitFor(() => Plugin.Driver.OpenDevice("Back again", out _));
            Assert.True(Plugin.Driver.OpenDevice("Back again", out var id));
            // The camera is opened under the new name, yet keeps its old id of 7, which shows the
            // match was made by serial.
            Assert.Equal(7, id);
            Assert.True(Digitize(7));

            // A later loss gets all its retries again.
            Plugin.WriteCameras(Plugin.Cameras.Where(line => !line.StartsWith("Back") && !line.StartsWith("Gone")).Concat(new[] { "Back once more;R1;MONO;mono.pgm" }));
            WaitFor(() => Plugin.Driver.OpenDevice("Back once more", out _));
            // The pause lets the recovery loop tick past its two allowed ticks, so digitizing
            // still working shows the retry count was restarted.
            Thread.Sleep(200);
            Assert.True(Digitize(7));
            // A camera that comes back in time produces no log or PnP messages at all.
            Assert.Empty(_told);
        }
    }
}
