/*
 * Exercises the driver's camera commands through the Plugin helper against the cameras of the test
 * list. It covers counting and describing cameras, opening by alias, snapping mono and colour
 * pictures, reading and writing properties, saving state and reporting errors. Each test calls
 * Plugin.Control or Plugin.Get with a camera id and a selection code, then checks the result and,
 * after a failure, the code and message that Plugin.Error reads back. The driver and its open
 * cameras are shared by every test, so a test writes property values only on a camera whose values
 * no other test here reads. The device count also allows for a camera another test class may
 * remove.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NeuroCheck.BaseTypes.DeviceDriver;
using Xunit;
using static NeuroCheck.BaseTypes.DeviceDriver.NcDeviceControlSelectionCodeInfo;

namespace Tests
{
    /// <summary>
    /// Ids, from the list in Plugin: 0 Mono, 1 Color, 2 GigE, 3 Odd (unknown type), 4 NoSerial,
    /// 5 Blind (no image), 6 Gone, 7 Back.
    /// </summary>
    public class CameraTests
    {
        /// <summary>
        /// Digitizes first and then transfers into a buffer of the size the caller gives, asserting
        /// that both calls succeed. That size is width times height for mono and three times that
        /// for colour.
        /// </summary>
        private static byte[] Snap(int id, int size)
        {
            var buffer = new byte[size];
            Assert.True(Plugin.Control(id, cmdCameraDigDigitizeSynchronous));
            Assert.True(Plugin.Control(id, cmdCameraDigTransferImage, buffer));
            return buffer;
        }

        [Fact]
        public void ListsTheCamerasThatOpened()
        {
            Assert.True(Plugin.Driver.GetDeviceCount(out var count));
            // The two cameras under one name are skipped; Gone is dropped once LossTests has run.
            Assert.Contains(count, new[] { 8, 7 });
            // Index 1 is the colour camera, whose alias and name are both its list name.
            Assert.True(Plugin.Driver.GetDeviceInfo(1, out var alias, out var name, out var serial));
            Assert.Equal(new[] { "Color", "Color", "C1" }, new[] { alias, name, serial });
            // The camera at index 4 has no serial, so its info fails and leaves -10000, a code
            // outside the enum's named members.
            Assert.False(Plugin.Driver.GetDeviceInfo(4, out _, out _, out _));
            Assert.Equal((NcDeviceDriverError)(-10000), Plugin.Error(out _));
        }

        [Fact]
        public void InfoGivesTheSerialOfItsOwnCameraWhenOneWasSkipped()
        {
            Assert.True(Plugin.Driver.GetDeviceInfo(0, out _, out _, out var serial));
            Assert.Equal("M1", serial);
        }

        [Fact]
        public void OpensAndClosesByAlias()
        {
            // An opened camera's id is its index in the device list, 2 for GigE. An alias not in
            // the list gives -1 and DeviceCouldNotBeOpend.
            Assert.True(Plugin.Driver.OpenDevice("GigE", out var id));
            Assert.Equal(2, id);
            Assert.True(Plugin.Driver.CloseDevice(id));
            Assert.False(Plugin.Driver.OpenDevice("Twin", out id));
            Assert.Equal(-1, id);
            Assert.Equal(NcDeviceDriverError.DeviceCouldNotBeOpend, Plugin.Error(out _));
        }

        [Fact]
        public void SnapsMonoTopRowFirst()
        {
            Assert.Equal(NcCameraDeviceColorTypeInfo.NcCameraMono, Plugin.Get(0, cmdCameraDeviceColorType));
            // Mono pixels come one byte each, top row first, in the picture's own order.
            Assert.Equal(new byte[] { 10, 20, 30, 40, 50, 60 }, Snap(0, 6));

            // A buffer too small throws, and leaves the transfer free for another thread.
            Assert.ThrowsAny<ArgumentException>(() => Plugin.Control(0, cmdCameraDigTransferImage, new byte[5]));
            // If the throwing call had kept the transfer held, this thread would block and Join
            // would give false after 5000 ms.
            var other = new Thread(() => Plugin.Control(0, cmdCameraDigTransferImage, new byte[6])) { IsBackground = true };
            other.Start();
            Assert.True(other.Join(5000));
        }

        [Fact]
        public void SnapsColourIntoRedGreenAndBluePlanes()
        {
            Assert.Equal(NcCameraDeviceColorTypeInfo.NcCameraColor, Plugin.Get(1, cmdCameraDeviceColorType));
            // A 2 by 2 picture gives 12 bytes as three planes of four: red 1, 4, 7, 10, then green
            // 2, 5, 8, 11, then blue 3, 6, 9, 12. So the first pixel's red, green and blue, 1, 2
            // and 3, sit at offsets 0, 4 and 8.
            Assert.Equal(new byte[] { 1, 4, 7, 10, 2, 5, 8, 11, 3, 6, 9, 12 }, Snap(1, 12));
        }

        [Fact]
        public void SnapFailuresReachGetLastError()
        {
            // Camera 5 has no image, so digitizing waits out its timeout before failing with
            // NcMemoryError.
            Assert.False(Plugin.Control(5, cmdCameraDigDigitizeSynchronous));
            Assert.Equal(NcDeviceDriverError.NcMemoryError, Plugin.Error(out var message));
            Assert.Contains("timeout", message);
            // Transferring from camera 3 before any digitize fails because there is no frame yet.
            // After a digitize succeeds, the transfer fails because the camera's type is not
            // supported.
            Assert.False(Plugin.Control(3, cmdCameraDigTransferImage, new byte[12]));
            Assert.Equal(NcDeviceDriverError.NcHardwareNotPresent, Plugin.Error(out message));
            Assert.Equal("Frame buffer is null.", message);
            Assert.True(Plugin.Control(3, cmdCameraDigDigitizeSynchronous));
            Assert.False(Plugin.Control(3, cmdCameraDigTransferImage, new byte[12]));
            Assert.Equal(NcDeviceDriverError.NcHardwareNotPresent, Plugin.Error(out message));
            Assert.Contains("not supported", message);
        }

        [Fact]
        public void ReadsAndSetsPropertiesOfEachKind()
        {
            var names = ((System.Collections.Generic.IEnumerable<string>)Plugin.Get(2, cmdCameraGetPropertyNames)).ToArray();
            // Each name is an item name plus a running index across all elements, in order:
            // Brightness value, Brightness one-push, Gain value, Trigger enable and Trigger
            // polarity.
            Assert.Equal(new[] { "Brightness 0", "Brightness 1", "Gain 2", "Trigger 3", "Trigger 4" }, names.Take(5));
            // Ranged ints read as NcPropertyInt, the one-push and the switch as
            // NcPropertyReadWrite, Gain as a double, and the two-way polarity as NcPropertyEnum.
            Assert.Equal(new object[] { NcDevicePropertyTypeInfo.NcPropertyInt, NcDevicePropertyTypeInfo.NcPropertyReadWrite, NcDevicePropertyTypeInfo.NcPropertyReadWriteDouble, NcDevicePropertyTypeInfo.NcPropertyReadWrite, NcDevicePropertyTypeInfo.NcPropertyEnum },
                names.Take(5).Select(name => Plugin.Get(2, cmdCameraGetPropertyType, name)));
            Assert.Equal(255, Plugin.Get(2, cmdCameraGetPropertyMaximumValue, "Brightness 0"));
            Assert.Equal(48.0, Plugin.Get(2, cmdCameraGetPropertyMaximumValue, "Gain 2"));
            Assert.Equal(0.0, Plugin.Get(2, cmdCameraGetPropertyMinimumValue, "Gain 2"));

            // 300 lies above Brightness's maximum of 255 and is clamped, as the final check shows.
            // Values may be given as text or as typed values.
            Assert.True(Plugin.Control(2, cmdCameraSetPropertyValue, "Brightness 0", "300"));
            Assert.True(Plugin.Control(2, cmdCameraSetPropertyValue, "Gain 2", 2.5));
            Assert.True(Plugin.Control(2, cmdCameraSetPropertyValue, "Trigger 3", "true"));
            Assert.True(Plugin.Control(2, cmdCameraSetPropertyValue, "Trigger 4", 1));
            Assert.Equal(new object[] { 255, 2.5, true, 1 }, new[] { "Brightness 0", "Gain 2", "Trigger 3", "Trigger 4" }.Select(name => Plugin.Get(2, cmdCameraGetPropertyValue, name)));
        }

        [Fact]
        public void ButtonPushesOnlyOnTrue()
        {
            // Writing false to the one-push leaves Brightness at 1. Writing true sets it to the
            // mean grey of camera 0's picture, (10 + 20 + 30 + 40 + 50 + 60) / 6 = 35, and the
            // button then reads back false.
            Assert.True(Plugin.Control(0, cmdCameraSetPropertyValue, "Brightness 0", 1));
            Assert.True(Plugin.Control(0, cmdCameraSetPropertyValue, "Brightness 1", false));
            Assert.Equal(1, Plugin.Get(0, cmdCameraGetPropertyValue, "Brightness 0"));
            Assert.True(Plugin.Control(0, cmdCameraSetPropertyValue, "Brightness 1", true));
            Assert.Equal(35, Plugin.Get(0, cmdCameraGetPropertyValue, "Brightness 0"));
            Assert.Equal(false, Plugin.Get(0, cmdCameraGetPropertyValue, "Brightness 1"));
        }

        [Fact]
        public void StateStringSetsTheCameraBack()
        {
            Assert.True(Plugin.Control(1, cmdCameraSetPropertyValue, "Gain 2", 7));
            // cmdGetParameter returns the whole state, and cmdSetParameter restores it, turning
            // Gain from 9 back to 7.
            var state = Plugin.Get(1, cmdGetParameter);
            Assert.True(Plugin.Control(1, cmdCameraSetPropertyValue, "Gain 2", 9));
            Assert.True(Plugin.Control(1, cmdSetParameter, state));
            Assert.Equal(7.0, Plugin.Get(1, cmdCameraGetPropertyValue, "Gain 2"));
            Assert.True(Plugin.Control(1, cmdSetParameter, ""));
        }

        [Fact]
        public void ExportsAndImportsASettingsFile()
        {
            var file = Path.Combine(Plugin.Folder, "settings.xml");
            Assert.True(Plugin.Control(3, cmdCameraSetPropertyValue, "Gain 2", 3));
            Assert.True(Plugin.Control(3, cmdExportSettingsFile, file));
            Assert.True(Plugin.Control(3, cmdCameraSetPropertyValue, "Gain 2", 4));
            Assert.True(Plugin.Control(3, cmdImportSettingsFile, file));
            Assert.Equal(3.0, Plugin.Get(3, cmdCameraGetPropertyValue, "Gain 2"));

            // Exporting into a folder that doesn't exist fails with -10007, and importing a
            // missing file fails with -10006.
            Assert.False(Plugin.Control(3, cmdExportSettingsFile, Path.Combine(Plugin.Folder, "none", "settings.xml")));
            Assert.Equal((NcDeviceDriverError)(-10007), Plugin.Error(out _));
            Assert.False(Plugin.Control(3, cmdImportSettingsFile, Path.Combine(Plugin.Folder, "none.xml")));
            Assert.Equal((NcDeviceDriverError)(-10006), Plugin.Error(out _));
        }

        [Fact]
        public void CameraFacts()
        {
            Assert.Equal(NcCameraDeviceBusTypeInfo.VendorSpecificBusType, Plugin.Get(2, cmdCameraDeviceBusType));
            Assert.Equal("", Plugin.Get(2, cmdCameraDeviceURL));
            Assert.Equal(NcCameraDevicePixelDataTypeInfo.Gray8bit, Plugin.Get(2, cmdCameraDevicePixelDataType));
            Assert.Equal(NcCameraDeviceColorTypeInfo.NcCameraColor, Plugin.Get(2, cmdCameraDeviceColorType));
            Assert.Equal(1, Plugin.Get(2, cmdCameraDeviceFramesPerTrigger));
            // Camera 2 is a 2 by 2 colour picture whose pixel type is still reported as Gray8bit.
            Assert.Equal(2, Plugin.Get(2, cmdCameraDeviceWidth));
            Assert.Equal(2, Plugin.Get(2, cmdCameraDeviceHeight));
            Assert.False(Plugin.Control(2, cmdCameraDeviceIsInterlaced));
            Assert.True(Plugin.Control(2, cmdCameraDigIsMappingSupported));
            Assert.True(Plugin.Control(2, cmdCameraDigitizingStrategy));
            Assert.Equal("", Plugin.Get(2, cmdDeviceReset));
            Assert.True(Plugin.Control(2, cmdDisconnect));
            Assert.True(Plugin.Control(2, cmdCameraSetup));
            Assert.False(Plugin.Control(2, cmdCameraGetState));
            // The stream codes return false yet leave NoError, while 999, a code with no named
            // member, sets UnknownParameter.
            Assert.All(new[] { cmdCameraGetStream, cmdCameraGetFrame, cmdCameraRestartStream, cmdCameraStopStream, cmdCameraSetupStream }, code => Assert.False(Plugin.Control(2, code)));
            Assert.Equal(NcDeviceDriverError.NoError, Plugin.Error(out _));
            Assert.False(Plugin.Control(2, (NcDeviceControlSelectionCodeInfo)999));
            Assert.Equal(NcDeviceDriverError.UnknownParameter, Plugin.Error(out _));
        }
    }
}
