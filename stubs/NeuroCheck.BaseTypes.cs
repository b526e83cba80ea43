// Stand-in for the host program's driver types (namespace NeuroCheck.BaseTypes.DeviceDriver):
// only what the plug-in uses. The host itself can't be had here; examples/Host does its part.
namespace NeuroCheck.BaseTypes.DeviceDriver
{
    using System;

    /// <summary>
    /// Marks the class the host creates to get the driver.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NcDeviceDriverFactoryAttribute : Attribute
    {
    }

    public interface INcDeviceDriver
    {
        bool CloseDevice(int tempDeviceId);

        bool ControlDevice(int tempDeviceId, NcDeviceControlSelectionCodeInfo selCode, ref object data, ref object dataEx);

        bool ControlSubDevice(int tempDeviceId, int subDeviceIndex, NcDeviceControlSelectionCodeInfo selCode, ref object data, ref object dataEx);

        bool ControlDriver(NcDeviceDriverControlSelectionCodeInfo selCode, ref object data, ref object dataEx);

        bool GetDeviceCount(out int deviceCount);

        bool GetDeviceInfo(int index, out string alias, out string deviceName, out string serialNumber);

        bool GetLastError(out NcDeviceDriverError err, out string errMsg);

        bool OpenDevice(string alias, out int tempDeviceId);

        bool ShowDevicePropertyDialog(int tempDeviceId, int subDeviceIndex, out bool isDialogCancelled);

        bool ShowDeviceTestDialog(int tempDeviceId, int subDeviceIndex);

        void ShowDriverAboutDialog();
    }

    /// <summary>
    /// The host's event log, handed to the driver with cmdSetLogObject.
    /// </summary>
    public interface INcDeviceEventLogAccess
    {
        void AddError(object sender, string message);
    }

    /// <summary>
    /// The host's plug-and-play notifications, handed to the driver with cmdSetPnPNotifications.
    /// </summary>
    public interface INcDevicePnPNotifications
    {
        void PnPEventInProgress(object sender, string message, string[] deviceNames);

        void PnPEventProcessed(object sender, NcDeviceDriverPnPEventIdentifier eventId, string deviceName);
    }

    public enum NcDeviceDriverError
    {
        NoError = 0,
        UnknownParameter,
        DeviceCouldNotBeOpend,
        FailedToStartDevice,
        NcHardwareNotPresent,
        NcMemoryError
    }

    public enum NcDeviceControlSelectionCodeInfo
    {
        cmdDeviceReset,
        cmdDisconnect,
        cmdGetParameter,
        cmdSetParameter,
        cmdExportSettingsFile,
        cmdImportSettingsFile,
        cmdCameraSetup,
        cmdCameraGetState,
        cmdCameraGetStream,
        cmdCameraGetFrame,
        cmdCameraRestartStream,
        cmdCameraStopStream,
        cmdCameraSetupStream,
        cmdCameraGetPropertyNames,
        cmdCameraGetPropertyType,
        cmdCameraGetPropertyMinimumValue,
        cmdCameraGetPropertyMaximumValue,
        cmdCameraGetPropertyStepwidthValue,
        cmdCameraGetPropertyValue,
        cmdCameraSetPropertyValue,
        cmdCameraDigDigitizeSynchronous,
        cmdCameraDigTransferImage,
        cmdCameraDigitizingStrategy,
        cmdCameraDigIsMappingSupported,
        cmdCameraDeviceBusType,
        cmdCameraDeviceURL,
        cmdCameraDevicePixelDataType,
        cmdCameraDeviceColorType,
        cmdCameraDeviceFramesPerTrigger,
        cmdCameraDeviceWidth,
        cmdCameraDeviceHeight,
        cmdCameraDeviceIsInterlaced
    }

    public enum NcDeviceDriverControlSelectionCodeInfo
    {
        cmdGetDriverVersion,
        cmdShowCompanyLogo,
        cmdShowRessourceFile,
        cmdShowDriverAboutBox,
        cmdGetBillboardInformation,
        cmdGetBillboardImage,
        cmdGetInstanceHandling,
        cmdGetSupportedParameterSelCodesList,
        cmdGetSupportedParameterSelCodesListFileFormat,
        cmdSetLogObject,
        cmdSetPnPNotifications,
        cmdReleaseUnmanagedResources
    }

    public enum NcDeviceDriverPnPEventIdentifier
    {
        DeviceRemoved
    }

    public enum NcCameraDeviceColorTypeInfo
    {
        NcCameraMono,
        NcCameraColor
    }

    public enum NcDevicePropertyTypeInfo
    {
        NcPropertyUnknown,
        NcPropertyReadWrite,
        NcPropertyInt,
        NcPropertyReadWriteDouble,
        NcPropertyEnum
    }

    public enum NcCameraDeviceBusTypeInfo
    {
        VendorSpecificBusType
    }

    public enum NcCameraDevicePixelDataTypeInfo
    {
        Gray8bit
    }
}
