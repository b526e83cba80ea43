/*
 * Wraps one IC Imaging Control camera for a NeuroCheck device driver. The constructor reads the
 * opened device's serial number and collects its supported VCD property interfaces into a
 * dictionary with generated keys. It also picks an 8-bit grey or 24-bit RGB snap sink from the
 * camera type and hooks device loss. DigitizeSynchronous starts live mode and snaps one frame into
 * a shared buffer, which TransferImage then copies into the caller's array under a static mutex,
 * so the calls must come in that order. While the device is lost, a timer looks for a device with
 * the same serial and reconnects to it; after RecoveryTicks ticks without success it stops and
 * raises LostConnection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using TIS.Imaging;
using NeuroCheck.BaseTypes.DeviceDriver;
using CameraInfo;
using System.Timers;
using System.Windows.Forms;

namespace NeuroCheckPlugin
{
    public class Device
    {
        private bool _lost;

        /// <summary>
        /// Last snapped frame, written by DigitizeSynchronous and read by TransferImage; null until
        /// the first successful snap.
        /// </summary>
        private IFrameQueueBuffer? _buffer;
        private readonly System.Timers.Timer _lostTimer;
        /// <summary>
        /// Timer ticks counted since the loss without a reconnect; reset on reconnect and when
        /// recovery gives up.
        /// </summary>
        private int _ticks;

        public event EventHandler<LostConnectionEventArgs?>? LostConnection;

        /// <summary>
        /// Keeps its initial value when the device reports no serial number, and is the only key
        /// used to find the camera again after a loss.
        /// </summary>
        public string? Serial { get; private set; } = "";

        /// <summary>
        /// Milliseconds DigitizeSynchronous waits for a frame before reporting a timeout.
        /// </summary>
        public int SnapTimeout { get; set; } = 1000;

        public ICImagingControl ImagingControl { get; private set; }

        /// <summary>
        /// Keys are the item name plus a counter that runs across all interfaces, such as "Gain 3",
        /// so items with the same name still get distinct keys.
        /// </summary>
        public Dictionary<string, VCDPropertyInterface> Properties { get; private set; }

        private readonly FrameSnapSink _sink;

        private int _recoveryInterval = 1000;

        public NcCameraDeviceColorTypeInfo ColorTypeInfo { get; private set; }
        
        public bool SupportsPartialScan { get; private set; }

        public string? Name { get; set; } = "";

        /// <summary>
        /// Setting this also changes the running timer's interval; with the defaults of 1000 ms and
        /// 60 ticks, recovery gives up after about a minute.
        /// </summary>
        public int RecoveryInterval
        {
            get => _recoveryInterval;

            set
            {
                _lostTimer.Interval = value;

                _recoveryInterval = value;
            }
        }

        /// <summary>
        /// Setting true starts the recovery timer and false stops it; the DeviceLost handler sets
        /// it, and a successful reconnect clears it.
        /// </summary>
        public bool Lost
        {
            get => _lost;

            set
            {
                _lost = value;
                
                if (value)
                {
                    _lostTimer.Start();
                }
                else
                {
                    _lostTimer.Stop();
                }
            }
        }

        public int RecoveryTicks { get; set; } = 60;

        /// <summary>
        /// These three are null when the camera lacks the matching interface, because of the "as"
        /// casts in the constructor.
        /// </summary>
        public VCDSwitchProperty PartialScanAutoCenter { get; private set; }

        public VCDRangeProperty PartialScanOffsetX { get; private set; }

        public VCDRangeProperty PartialScanOffsetY { get; private set; }

        /// <summary>
        /// Expects ic to have a device open already: Single throws unless exactly one entry in
        /// Devices has that name.
        /// </summary>
        public Device(ICImagingControl ic)
        {
            ImagingControl = ic;

            Properties = new Dictionary<string, VCDPropertyInterface>();

            ImagingControl.LiveDisplay = false;

            ImagingControl.ImageAvailableExecutionMode = EventExecutionMode.WinformsBeginInvoke;

            if (ImagingControl.Devices.Single(chk => chk.Name == ImagingControl.Device).GetSerialNumber(out var serial))
            {
                Serial = serial;
            }

            Name = ImagingControl.Device;

            PartialScanAutoCenter = ImagingControl.VCDPropertyItems.FindInterface(VCDGUIDs.VCDID_PartialScanOffset, VCDGUIDs.VCDElement_PartialScanAutoCenter, VCDGUIDs.VCDInterface_Switch) as VCDSwitchProperty;
            PartialScanOffsetX = ImagingControl.VCDPropertyItems.FindInterface(VCDGUIDs.VCDID_PartialScanOffset, VCDGUIDs.VCDElement_PartialScanOffsetX, VCDGUIDs.VCDInterface_Range) as VCDRangeProperty;
            PartialScanOffsetY = ImagingControl.VCDPropertyItems.FindInterface(VCDGUIDs.VCDID_PartialScanOffset, VCDGUIDs.VCDElement_PartialScanOffsetY, VCDGUIDs.VCDInterface_Range) as VCDRangeProperty;

            // Partial scan support is judged only by the auto-center switch; the offset properties
            // may still be null.
            SupportsPartialScan = PartialScanAutoCenter != null;

            var c = 0;

            foreach (VCDPropertyItem item in ImagingControl.VCDPropertyItems)
            {
                foreach (VCDPropertyElement element in item.Elements)
                {
                    foreach (var inter in GetInterfacesFromItem(element))
                    {
                        Properties.Add($"{item.Name} {c}", inter);

                        c++;
                    }
                }
            }

            // The colour type must be known before the sink is created, because it decides the
            // sink's pixel format.
            ColorTypeInfo = GetDeviceColorType();

            // Y800 gives one grey byte per pixel; every other result, including the -1 value for
            // unknown types, gets a three-byte RGB24 sink.
            if (ColorTypeInfo == NcCameraDeviceColorTypeInfo.NcCameraMono)
            {
                _sink = new FrameSnapSink(MediaSubtypes.Y800);
            }
            else
            {
                _sink = new FrameSnapSink(MediaSubtypes.RGB24);
            }

            ImagingControl.Sink = _sink;

            // Device loss only flags the device; the timer then does the reconnecting.
            ImagingControl.DeviceLost += delegate
            {
                Lost = true;
            };

            _lostTimer = new System.Timers.Timer { Interval = RecoveryInterval };

            _lostTimer.Elapsed += LostTimer_Elapsed;
        }

        /// <summary>
        /// Static, so image transfers from all Device instances run one at a time.
        /// </summary>
        private static readonly Mutex _transfer = new();

        /// <summary>
        /// Runs on each timer tick while the device is lost, trying to reopen it by serial number.
        /// </summary>
        private void LostTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // A tick may still arrive after Lost has been cleared, for example once a reconnect
            // has stopped the timer.
            if (!Lost)
            {
                return;
            }

            _ticks++;

            // Assigning Device reopens the camera; if that throws, the exception is swallowed and
            // the tick counts toward giving up.
            foreach (var device in ImagingControl.Devices)
            {
                if (device.GetSerialNumber(out var serial) && serial == Serial)
                {
                    try
                    {
                        ImagingControl.Device = device;

                        Lost = false;

                        _ticks = 0;
                    }
                    catch
                    {

                    }
                }
            }

            // With RecoveryTicks at 60, the 60th tick without a reconnect stops the timer and
            // raises the event; Lost stays true, so later snaps and transfers keep failing.
            if (_ticks >= RecoveryTicks)
            {
                _lostTimer.Stop();

                _ticks = 0;

                LostConnection?.Invoke(this, new LostConnectionEventArgs(Name ?? ""));
            }
        }

        #region Methods

        /// <summary>
        /// Maps the device type from CameraInformation to a NeuroCheck colour type; GigE devices
        /// are treated as colour, and other types give -1, which TransferImage rejects.
        /// </summary>
        private NcCameraDeviceColorTypeInfo GetDeviceColorType()
        {
            var devType = CameraInformation.Get(ImagingControl.DeviceCurrent.GetInternalInterface<object>()).DeviceType;

            switch (devType)
            {
                case DeviceType.GIGE:
                    return NcCameraDeviceColorTypeInfo.NcCameraColor;
                case DeviceType.COLOR:
                    return NcCameraDeviceColorTypeInfo.NcCameraColor;
                case DeviceType.MONO:
                    return NcCameraDeviceColorTypeInfo.NcCameraMono;
                default:
                    return (NcCameraDeviceColorTypeInfo)(-1);
            }
        }

        /// <summary>
        /// Any exception from the save is reported only as false, with no detail.
        /// </summary>
        public bool SaveSettingsFile(string path)
        {
            try
            {
                ImagingControl.SaveDeviceStateToFile(path);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Live mode is stopped before loading and not restarted here; DigitizeSynchronous starts
        /// it again on the next snap.
        /// </summary>
        public bool LoadSettingsFile(string path)
        {
            try
            {
                ImagingControl.LiveStop();

                ImagingControl.LoadDeviceStateFromFile(path, false);

                return true;
            }
            catch
            {
                return false;
            }
        }

        public void StopLive()
        {
            ImagingControl.LiveStop();
        }

        public void StartLive()
        {
            ImagingControl.LiveStart();
        }

        /// <summary>
        /// A LiveStart exception only records the error and the snap is still tried, so the snap's
        /// outcome decides the return value.
        /// </summary>
        public bool DigitizeSynchronous(ref NcDeviceDriverError errorCode, ref string errorMessage)
        {
            if (!ImagingControl.DeviceValid || Lost)
            {
                errorCode = NcDeviceDriverError.NcHardwareNotPresent;

                errorMessage = "Device Invalid." + Environment.NewLine;

                return false;
            }

            try
            {
                ImagingControl.LiveStart();
            }
            catch (Exception e)
            {
                errorCode = NcDeviceDriverError.NcHardwareNotPresent;

                errorMessage = "LiveStart failed." + Environment.NewLine + "Exception:" + Environment.NewLine + e.Message;
            }

            try
            {
                // Live mode is left running after the snap, and the frame stays in _buffer until
                // TransferImage reads it.
                _buffer = _sink.SnapSingle(TimeSpan.FromMilliseconds(SnapTimeout));
            }
            catch (Exception e)
            {
                errorCode = NcDeviceDriverError.NcMemoryError;

                errorMessage = $"SnapImage timeout ({SnapTimeout}ms) reached." + Environment.NewLine + "Exception:" + Environment.NewLine + e.Message;

                return false;
            }

            return true;
        }

        /// <summary>
        /// data must hold ActualDataSize bytes for mono, or 3 × width × height for colour. Every
        /// return path, and a copy that throws, releases the mutex.
        /// </summary>
        public unsafe bool TransferImage(byte[] data, ref NcDeviceDriverError errorCode, ref string errorMessage)
        {
            // Blocks until no other transfer holds the mutex; Mutex is thread-affine, so each
            // release below runs on this same thread.
            _transfer.WaitOne();

            if (Lost)
            {
                errorCode = NcDeviceDriverError.NcHardwareNotPresent;

                errorMessage = "Device not available (lost).";

                _transfer.ReleaseMutex();

                return false;
            }

            if (_buffer == null)
            {
                errorCode = NcDeviceDriverError.NcHardwareNotPresent;

                errorMessage = "Frame buffer is null.";

                _transfer.ReleaseMutex();

                return false;
            }

            try
            {
                switch (ColorTypeInfo)
                {
                    case NcCameraDeviceColorTypeInfo.NcCameraMono:
                        {
                            // Mono frames are copied byte for byte, ActualDataSize bytes in all.
                            Marshal.Copy(_buffer.GetIntPtr(), data, 0, _buffer.ActualDataSize);
                            break;
                        }
                    case NcCameraDeviceColorTypeInfo.NcCameraColor:
                        {
                            // Colour output is planar, one plane per channel: red, green, blue. For
                            // 640×480, size is 307200 and the planes start at 0, 307200 and 614400.
                            var width = _buffer.FrameType.Width;
                            var size = width * _buffer.FrameType.Height;

                            var red = 0;
                            var green = size;
                            var blue = 2 * size;

                            // The source holds B, G, R triples with the bottom row first, so each row
                            // is taken from the end of the buffer: the top row lands first in each
                            // plane.
                            while (red < size)
                            {
                                // For 640×480, red 0 (row 0, column 0) reads offset 3 × (307200 −
                                // 640 + 0) = 919680, and red 641 (row 1, column 1) reads 3 ×
                                // (307200 − 1280 + 1) = 917763.
                                var source = 3 * (size - width * (red / width + 1) + red % width);

                                data[blue++] = _buffer.Ptr[source];

                                data[red++] = _buffer.Ptr[source + 2];
                            
                                data[green++] = _buffer.Ptr[source + 1];
                            }
                            break;
                        }
                    default:
                        {
                            errorCode = NcDeviceDriverError.NcHardwareNotPresent;

                            errorMessage = "Failed to transfer the image." + Environment.NewLine + "The pixel format of " + ImagingControl.Device + " is not supported.";

                            _transfer.ReleaseMutex();

                            return false;
                        }
                }
            }
            catch
            {
                _transfer.ReleaseMutex();

                throw;
            }

            _transfer.ReleaseMutex();

            return true;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown key, and returns the value boxed as the type
        /// that matches its interface; a button always reads as false.
        /// </summary>
        public object? GetPropertyValue(string name)
        {
            var prop = Properties[name];

            if (prop is VCDAbsoluteValueProperty vcdAbsolute)
            {
                return vcdAbsolute.Value;
            }
            else if (prop is VCDMapStringsProperty vcdString)
            {
                return vcdString.Value;
            }
            else if (prop is VCDSwitchProperty vcdSwitch)
            {
                return vcdSwitch.Switch;
            }
            else if (prop is VCDRangeProperty vcdRange)
            {
                return vcdRange.Value;
            }
            else if (prop is VCDButtonProperty)
            {
                return false;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Expects a non-null IConvertible value, converted with a null format provider, so a
        /// string such as "5" or "true" also works; a button is pushed only when the value converts
        /// to true.
        /// </summary>
        public void SetPropertyValue(string name, object? value)
        {
            var prop = Properties[name];

            var cvt = value as IConvertible;

            if (prop is VCDAbsoluteValueProperty vcdAbsolute)
            {
                vcdAbsolute.Value = cvt.ToDouble(null);
            }
            if (prop is VCDMapStringsProperty vcdString)
            {
                vcdString.Value = cvt.ToInt32(null);
            }
            if (prop is VCDSwitchProperty vcdSwitch)
            {
                vcdSwitch.Switch = cvt.ToBoolean(null);
            }
            if (prop is VCDRangeProperty vcdRange)
            {
                vcdRange.Value = cvt.ToInt32(null);
            }
            if (prop is VCDButtonProperty vcdButton)
            {
                if (cvt.ToBoolean(null))
                {
                    vcdButton.Push();
                }
            }
        }

        /// <summary>
        /// Switches and buttons both map to read-write, matching the boolean values that
        /// GetPropertyValue and SetPropertyValue use for them.
        /// </summary>
        public NcDevicePropertyTypeInfo GetNCPropTypeInfo(string name)
        {
            var prop = Properties[name];

            if (prop is VCDAbsoluteValueProperty)
            {
                return NcDevicePropertyTypeInfo.NcPropertyReadWriteDouble;
            }
            else if (prop is VCDMapStringsProperty)
            {
                return NcDevicePropertyTypeInfo.NcPropertyEnum;
            }
            else if (prop is VCDSwitchProperty)
            {
                return NcDevicePropertyTypeInfo.NcPropertyReadWrite;
            }
            else if (prop is VCDRangeProperty)
            {
                return NcDevicePropertyTypeInfo.NcPropertyInt;
            }
            else if (prop is VCDButtonProperty)
            {
                return NcDevicePropertyTypeInfo.NcPropertyReadWrite;
            }
            else
            {
                return NcDevicePropertyTypeInfo.NcPropertyUnknown;
            }
        }

        /// <summary>
        /// Passes on only the five interface types that the property methods handle, so every
        /// Properties entry has a matching branch in them.
        /// </summary>
        private IEnumerable<VCDPropertyInterface> GetInterfacesFromItem(VCDPropertyElement element)
        {
            foreach (var inter in element)
            {
                if (inter is VCDAbsoluteValueProperty vcdAbsolute)
                {
                    yield return vcdAbsolute;
                    continue;
                }
                if (inter is VCDMapStringsProperty vcdString)
                {
                    yield return vcdString;
                    continue;
                }
                if (inter is VCDSwitchProperty vcdSwitch)
                {
                    yield return vcdSwitch;
                    continue;
                }
                if (inter is VCDRangeProperty vcdRange)
                {
                    yield return vcdRange;
                    continue;
                }
                if (inter is VCDButtonProperty vcdButton)
                {
                    yield return vcdButton;
                    continue;
                }
            }
        }

        #endregion
    }
}
