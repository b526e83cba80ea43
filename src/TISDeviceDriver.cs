namespace NeuroCheckPlugin
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using NeuroCheck.BaseTypes.DeviceDriver;
    using NeuroCheckPlugin.Properties;
    using TIS.Imaging;

    public class TISDeviceDriver : INcDeviceDriver, IDisposable
    {
        #region private member

        /// <summary>
        /// Keys are the consecutive indices assigned in the constructor, and the host uses them as
        /// temp device id. Entries are removed on connection loss, from a worker thread, and never
        /// re-added, so after a loss the keys may have gaps: a device index is a position.
        /// </summary>
        private readonly ConcurrentDictionary<int, Device> _devices = new ConcurrentDictionary<int, Device>();
        /// <summary>
        /// Built once by the static constructor; every CreateInstance call hands out this same
        /// object, so devices and host callbacks are shared by all callers.
        /// </summary>
        private static readonly TISDeviceDriver     _driverInstance;

        private INcDeviceEventLogAccess             _ncLogAccess;
        private INcDevicePnPNotifications           _ncPnPNotifications;
        private readonly ICImagingControl           _iciCtrl;

        #endregion private member

        /// <summary>
        /// Static, so the error state is shared by every caller of the single driver instance; each
        /// public entry point resets it first and GetLastError reads it back.
        /// </summary>
        public static NcDeviceDriverError LastErrorCode;
        public static string LastErrorMessage;

        /// <summary>
        /// Enumerates the cameras once, at type initialization. Cameras connected later are not
        /// added to _devices.
        /// </summary>
        private TISDeviceDriver()
        {
            // This control is only used for enumeration; each camera gets its own control below.
            _iciCtrl = new ICImagingControl
            {
                DeviceListChangedExecutionMode = EventExecutionMode.ThreadedExecution,
                DeviceLostExecutionMode = EventExecutionMode.ThreadedExecution
            };

            // Counts only devices that opened successfully, so keys stay dense even when some
            // cameras fail. They can then drift from the positions in _iciCtrl.Devices.
            var cnt = 0;
            foreach (TIS.Imaging.Device dev in _iciCtrl.Devices)
            {
                // A separate control per camera lets several cameras be open at the same time.
                // Lost events run on a worker thread, so Dev_LostConnection is not on the UI
                // thread.
                var ctrl = new ICImagingControl
                {
                    DeviceListChangedExecutionMode = EventExecutionMode.ThreadedExecution,
                    DeviceLostExecutionMode = EventExecutionMode.ThreadedExecution
                };
                // A camera that cannot be opened, for example one in use by another process, is
                // skipped silently and never reported to the host.
                try
                {
                    // Assigning the device opens it; if this throws, the camera is not counted and
                    // no Device wrapper is created.
                    ctrl.Device = dev;

                    var eachDev = new Device(ctrl);
                    eachDev.LostConnection += Dev_LostConnection;
                    _devices.TryAdd(cnt, eachDev);
                    cnt++;
                }
                catch (Exception) { ctrl.Dispose(); }
            }
        }

        /// <summary>
        /// Runs on a library worker thread. It drops the device so later ControlDevice calls for
        /// its id report "Device is lost.", then tells the host.
        /// </summary>
        private void Dev_LostConnection(object sender, LostConnectionEventArgs e)
        {
            if (_devices.Count > 0)
            {
                // Single throws if the sender is not in the dictionary, for example when a second
                // lost event arrives for a device that was already removed.
                _devices.TryRemove(_devices.Single(chk => chk.Value == sender).Key, out _);
            }

            // Both host interfaces must have been supplied through ControlDriver
            // (cmdSetPnPNotifications, cmdSetLogObject) before any device is lost, otherwise these
            // calls hit null fields.
            _ncPnPNotifications.PnPEventInProgress(this, $"Lost connection to {e.DeviceName}", new[] { e.DeviceName });
            _ncPnPNotifications.PnPEventProcessed(this, NcDeviceDriverPnPEventIdentifier.DeviceRemoved, e.DeviceName);
            _ncLogAccess.AddError(this, "Lost device " + e.DeviceName);
        }

        /// <summary>
        /// Type initialization opens all cameras; an exception escaping here surfaces to callers as
        /// a TypeInitializationException.
        /// </summary>
        static TISDeviceDriver()
        {
            _driverInstance = new TISDeviceDriver();
        }

        /// <summary>
        /// Create the TIS NeuroCheck driver instance.
        /// </summary>
        /// <returns>the TIS NeuroCheck driver</returns>
        public static TISDeviceDriver CreateInstance()
        {
            LastErrorCode = NcDeviceDriverError.NoError;
            LastErrorMessage = string.Empty;
            // Clears the shared error state and returns the singleton, so a factory call never
            // creates a new driver.
            return _driverInstance;
        }

        /// <summary>
        /// Close the current device.
        /// </summary>
        /// <param name="tempDeviceId">ID of device to close.</param>
        /// <returns>true if succeeded; otherwise false</returns>
        public bool CloseDevice(int tempDeviceId)
        {
            // Devices stay open for the driver's lifetime; closing only resets the error state.
            LastErrorCode = NcDeviceDriverError.NoError;
            LastErrorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Handles all selection codes of devices.
        /// </summary>
        /// <param name="tempDeviceId">device identifier opened before</param>
        /// <param name="selCode">code of function to be executed</param>
        /// <param name="data"> parameters and results related to selection code</param>
        /// <param name="dataEx">optional parameters and results related to selection code</param>
        /// <returns>true if succeeded; otherwise false</returns>
        public bool ControlDevice(int tempDeviceId, NcDeviceControlSelectionCodeInfo selCode, ref object data, ref object dataEx)
        {
            LastErrorCode = NcDeviceDriverError.NoError;
            LastErrorMessage = string.Empty;

            // Ids of lost devices fail here, before any selection code runs.
            if (!_devices.ContainsKey(tempDeviceId))
            {
                LastErrorCode = NcDeviceDriverError.DeviceCouldNotBeOpend;
                LastErrorMessage = "Device is lost.";
                return false;
            }
            switch (selCode)
            {
                case NcDeviceControlSelectionCodeInfo.cmdDeviceReset:
                    data = "";
                    return true;
                case NcDeviceControlSelectionCodeInfo.cmdGetParameter:
                    // Returns the whole device state as a string; cmdSetParameter accepts the same
                    // string back.
                    data = _devices[tempDeviceId].ImagingControl.SaveDeviceState();
                    return true;
                case NcDeviceControlSelectionCodeInfo.cmdExportSettingsFile:
                    // data must hold the file path; a null data throws here instead of returning
                    // false.
                    if (!_devices[tempDeviceId].SaveSettingsFile(data.ToString()))
                    {
                        // Vendor-range error codes with no named enum member; -10006 is used for
                        // import and -10007 for export.
                        LastErrorCode = (NcDeviceDriverError)(-10007);
                        LastErrorMessage = "Failed to export settings.";
                        return false;
                    }
                    return true;
                case NcDeviceControlSelectionCodeInfo.cmdImportSettingsFile:
                    if (!_devices[tempDeviceId].LoadSettingsFile(data.ToString()))
                    {
                        LastErrorCode = (NcDeviceDriverError)(-10006);
                        LastErrorMessage = "Failed to import settings.";
                        return false;
                    }
                    return true;
                case NcDeviceControlSelectionCodeInfo.cmdSetParameter:
                    // An empty or blank state string is accepted as success without changing the
                    // device.
                    if (!string.IsNullOrEmpty(data.ToString()))
                    {
                        _devices[tempDeviceId].ImagingControl.LoadDeviceState(data.ToString(), true);
                    }
                    return true;
                case NcDeviceControlSelectionCodeInfo.cmdDisconnect:
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraGetStream:
                case NcDeviceControlSelectionCodeInfo.cmdCameraGetFrame:
                case NcDeviceControlSelectionCodeInfo.cmdCameraRestartStream:
                case NcDeviceControlSelectionCodeInfo.cmdCameraStopStream:
                case NcDeviceControlSelectionCodeInfo.cmdCameraSetupStream:
                    return false; // not supported (currently)

                case NcDeviceControlSelectionCodeInfo.cmdCameraGetPropertyNames:
                    // Returns the live key collection of the device's property map, not a copy.
                    data = _devices[tempDeviceId].Properties.Keys;
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraGetPropertyType:
                    dataEx = _devices[tempDeviceId].GetNCPropTypeInfo(data.ToString());
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraGetPropertyMinimumValue:
                    // Absolute-value properties are preferred; any other property is assumed to be
                    // a range property, and the cast yields null for other kinds, so RangeMin then
                    // throws.
                    var minAbs = _devices[tempDeviceId].Properties[data.ToString()] as VCDAbsoluteValueProperty;
                    if (minAbs != null)
                    {
                        dataEx = minAbs.RangeMin;
                    }
                    else
                    {
                        dataEx = (_devices[tempDeviceId].Properties[data.ToString()] as VCDRangeProperty).RangeMin;
                    }
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraGetPropertyMaximumValue:
                    var maxAbs = _devices[tempDeviceId].Properties[data.ToString()] as VCDAbsoluteValueProperty;
                    if (maxAbs != null)
                    {
                        dataEx = maxAbs.RangeMax;
                    }
                    else
                    {
                        dataEx = (_devices[tempDeviceId].Properties[data.ToString()] as VCDRangeProperty).RangeMax;
                    }
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraGetPropertyStepwidthValue:
                    return true; // not supported as inconsistent in TIS plugin

                case NcDeviceControlSelectionCodeInfo.cmdCameraGetPropertyValue:
                    dataEx = _devices[tempDeviceId].GetPropertyValue(data.ToString());
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraSetPropertyValue:
                    _devices[tempDeviceId].SetPropertyValue(data.ToString(), dataEx);
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraGetState:
                    return false; // not supported

                case NcDeviceControlSelectionCodeInfo.cmdCameraSetup:
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraDigDigitizeSynchronous:
                    // The device writes its error code and message straight into the shared error
                    // state.
                    return _devices[tempDeviceId].DigitizeSynchronous(ref LastErrorCode, ref LastErrorMessage);

                case NcDeviceControlSelectionCodeInfo.cmdCameraDigTransferImage:
                    // data must be a byte array supplied by the host as the destination buffer.
                    return _devices[tempDeviceId].TransferImage((Byte[])data, ref LastErrorCode, ref LastErrorMessage);

                case NcDeviceControlSelectionCodeInfo.cmdCameraDeviceBusType:
                    data = NcCameraDeviceBusTypeInfo.VendorSpecificBusType;
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraDeviceURL:
                    data = "";
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraDigitizingStrategy:
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraDevicePixelDataType:
                    // Pixel type is always reported as 8-bit gray, whatever color type
                    // cmdCameraDeviceColorType returns.
                    data = NcCameraDevicePixelDataTypeInfo.Gray8bit;
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraDeviceColorType:
                    data = _devices[tempDeviceId].ColorTypeInfo;
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraDeviceFramesPerTrigger:
                    data = 1; // only one frame per Acqusition in Snapmode
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraDeviceWidth:
                    data = _devices[tempDeviceId].ImagingControl.VideoFormatCurrent.Width;
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraDeviceHeight:
                    data = _devices[tempDeviceId].ImagingControl.VideoFormatCurrent.Height;
                    return true;

                case NcDeviceControlSelectionCodeInfo.cmdCameraDeviceIsInterlaced:
                    data = false;   // currently not supported
                    // Returns false even though data is set, so the host sees this code as
                    // unsupported.
                    return false;

                case NcDeviceControlSelectionCodeInfo.cmdCameraDigIsMappingSupported:
                    return true;

                default:
                    LastErrorCode = NcDeviceDriverError.UnknownParameter;
                    LastErrorMessage = $"The {GetType().Name} does not support the requesterd function {selCode}.";
                    return false;
            }
        }

        /// <summary>
        /// Handles all selection codes of sub device.
        /// </summary>
        /// <param name="tempDeviceId">device identifier opened before</param>
        /// <param name="subDeviceIndex">index of sub device to query count of properties</param>
        /// <param name="selCode">code of function to be executed</param>
        /// <param name="data">parameters and results related to selection code</param>
        /// <param name="dataEx">optional parameters and results related to selection code</param>
        /// <returns>true if succeeded; otherwise false</returns>
        public bool ControlSubDevice(int tempDeviceId, int subDeviceIndex, NcDeviceControlSelectionCodeInfo selCode, ref object data, ref object dataEx)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Handles all selection codes of this driver.
        /// </summary>
        /// <param name="selCode">code of "driver" function to be executed</param>
        /// <param name="data">parameters and results related to selection code</param>
        /// <param name="dataEx">optional parameters and results related to selection code</param>
        /// <returns>true if succeeded; otherwise false</returns>
        public bool ControlDriver(NcDeviceDriverControlSelectionCodeInfo selCode, ref object data, ref object dataEx)
        {
            LastErrorCode = NcDeviceDriverError.NoError;
            LastErrorMessage = string.Empty;

            switch (selCode)
            {
                case NcDeviceDriverControlSelectionCodeInfo.cmdGetDriverVersion:
                    data = Assembly.GetExecutingAssembly().GetName().Version;
                    return true;

                case NcDeviceDriverControlSelectionCodeInfo.cmdShowCompanyLogo:
                    data = Resources.Logo;
                    return true;

                case NcDeviceDriverControlSelectionCodeInfo.cmdReleaseUnmanagedResources:
                    return false;

                case NcDeviceDriverControlSelectionCodeInfo.cmdShowRessourceFile:
                    data = "tisneurocheck.chm";
                    return true;

                case NcDeviceDriverControlSelectionCodeInfo.cmdSetLogObject:
                    _ncLogAccess = data as INcDeviceEventLogAccess;
                    return true;

                case NcDeviceDriverControlSelectionCodeInfo.cmdSetPnPNotifications:
                    _ncPnPNotifications = data as INcDevicePnPNotifications;
                    return true;

                case NcDeviceDriverControlSelectionCodeInfo.cmdShowDriverAboutBox:
                case NcDeviceDriverControlSelectionCodeInfo.cmdGetBillboardInformation:
                    return false;

                case NcDeviceDriverControlSelectionCodeInfo.cmdGetBillboardImage:
                    data = null;
                    return true;

                case NcDeviceDriverControlSelectionCodeInfo.cmdGetInstanceHandling:
                    // The host reads this value as the instance-handling mode; it matches the
                    // single shared driver instance.
                    data = 1;
                    return true;

                case NcDeviceDriverControlSelectionCodeInfo.cmdGetSupportedParameterSelCodesList:
                    data = new[] { "camera settings file" };
                    return true;

                case NcDeviceDriverControlSelectionCodeInfo.cmdGetSupportedParameterSelCodesListFileFormat:
                    data = new[] { "xml" };
                    return true;

                default:
                    // Codes 9001 to 9005 return false without setting an error, so GetLastError
                    // still reports no error for them.
                    if ((int)selCode >= 9001 && (int)selCode <= 9005)
                    {
                        return false;
                    }
                    LastErrorCode = NcDeviceDriverError.UnknownParameter;
                    LastErrorMessage = $"The {GetType().Name} does not support the requesterd function {selCode}.";
                    return false;
            }
        }

        /// <summary>
        /// Get count of available devices.
        /// </summary>
        /// <param name="deviceCount">out device count value</param>
        /// <returns>true if succeeded; otherwise false</returns>
        public bool GetDeviceCount(out int deviceCount)
        {
            LastErrorCode = NcDeviceDriverError.NoError;
            LastErrorMessage = string.Empty;

            try
            {
                // Includes only cameras opened at startup and still connected.
                deviceCount = _devices.Count;
                return true;
            }
            catch (Exception exc)
            {
                deviceCount = 0;
                LastErrorCode = (NcDeviceDriverError)(-10002);
                LastErrorMessage = "Fatal Error! " +
                                   "Could not get device count." + Environment.NewLine +
                                   "Error Message:" + Environment.NewLine + exc.Message;
                return false;
            }
        }

        /// <summary>
        /// Get information about the device with the given index.
        /// </summary>
        /// <param name="index">device index</param>
        /// <param name="alias">out alias</param>
        /// <param name="deviceName">out product name</param>
        /// <param name="serialNumber">out serial number</param>
        /// <returns>true if succeeded; otherwise false</returns>
        public bool GetDeviceInfo(int index, out string alias, out string deviceName, out string serialNumber)
        {
            LastErrorCode = NcDeviceDriverError.NoError;
            LastErrorMessage = string.Empty;

            // Alias and product name are both the device name, so OpenDevice's alias lookup
            // matches this name.
            var device = _devices.Values.ElementAt(index);
            alias = device.ImagingControl.Device;
            deviceName = device.ImagingControl.Device;
            // The serial of the camera this device has open, so it stays right when the
            // enumeration list drifts from _devices.
            var res = device.ImagingControl.DeviceCurrent.GetSerialNumber(out serialNumber);

            if (res)
            {
                LastErrorCode = NcDeviceDriverError.NoError;
                return res;
            }
            LastErrorCode = (NcDeviceDriverError)(-10000);
            LastErrorMessage = $"Could not get serial number from device {device.ImagingControl.Device}.";

            return res;
        }

        /// <summary>
        /// Gets the detail information of the last occured error.
        /// </summary>
        /// <param name="err">out the error code</param>
        /// <param name="errMsg">out the message of the error</param>
        /// <returns>true if error occurred; otherwise false</returns>
        public bool GetLastError(out NcDeviceDriverError err, out string errMsg)
        {
            // Returns true only when the last call left a code other than NoError.
            err = LastErrorCode;
            errMsg = LastErrorMessage;
            return LastErrorCode != NcDeviceDriverError.NoError;
        }

        /// <summary>
        /// Open the device with the given index.
        /// </summary>
        /// <param name="alias">alias of the selected device</param>
        /// <param name="tempDeviceId">temporary device id</param>
        /// <returns>true if succeeded; otherwise false</returns>
        public bool OpenDevice(string alias, out int tempDeviceId)
        {
            LastErrorCode = NcDeviceDriverError.NoError;
            LastErrorMessage = string.Empty;

            try
            {
                // The alias must match exactly one open device name. Two cameras with the same
                // name, or none, end up in the catch and return -1.
                tempDeviceId = _devices.Single(chk => chk.Value.ImagingControl.Device == alias).Key;
                LastErrorCode = NcDeviceDriverError.NoError;
                return true;
            }
            catch
            {
                LastErrorCode = NcDeviceDriverError.DeviceCouldNotBeOpend;
                LastErrorMessage = "Device " + alias + " is not available.";
                tempDeviceId = -1;
                return false;
            }
        }

        /// <summary>
        /// Show the settings dialog of the device driver.
        /// </summary>
        /// <param name="tempDeviceId">tempDeviceId device identifier received by OpenDevice</param>
        /// <param name="subDeviceIndex">subDeviceIndex index of sub device</param>
        /// <param name="isDialogCancelled">>True, if the used clicked the cancel button</param>
        /// <returns>true if succeeded; otherwise false</returns>
        public bool ShowDevicePropertyDialog(int tempDeviceId, int subDeviceIndex, out bool isDialogCancelled)
        {
            LastErrorCode = NcDeviceDriverError.NoError;
            LastErrorMessage = string.Empty;

            // Live mode is stopped while the settings dialog is open and restarted afterwards,
            // even if it was not running before.
            _devices[tempDeviceId].ImagingControl.LiveStop();
            using var dlg = new Settings(_devices[tempDeviceId]);
            dlg.ShowDialog();

            // The dialog result is ignored, so cancelling is never reported to the host.
            isDialogCancelled = false;

            try
            {
                _devices[tempDeviceId].ImagingControl.LiveStart();
                LastErrorCode = NcDeviceDriverError.NoError;
            }
            catch (Exception exc)
            {
                LastErrorCode = NcDeviceDriverError.FailedToStartDevice;
                LastErrorMessage = exc.Message;
            }

            // A restart failure is only recorded in LastErrorCode; the method still returns true.
            return true;
        }

        /// <summary>
        /// Show the test dialog of the device driver.
        /// </summary>
        /// <param name="tempDeviceId">device identifier received by OpenDevice</param>
        /// <param name="subDeviceIndex">index of sub device</param>
        /// <returns>true if succeeded; otherwise false</returns>
        public bool ShowDeviceTestDialog(int tempDeviceId, int subDeviceIndex)
        {
            LastErrorCode = NcDeviceDriverError.NoError;
            LastErrorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Show the about dialog of the device driver.
        /// </summary>
        public void ShowDriverAboutDialog()
        {
            LastErrorCode = NcDeviceDriverError.NoError;
            LastErrorMessage = string.Empty;
            using About about = new About();
            about.ShowDialog();
        }

        public void Dispose()
        {
            
        }
    }
}
