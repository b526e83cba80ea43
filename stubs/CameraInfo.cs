// Stand-in for CameraInfo: reads a camera's type from the camera library's record of it (here the
// stand-in's TIS.Imaging.Device, whose type is the third field of its line in the camera list).
namespace CameraInfo
{
    public enum DeviceType
    {
        MONO,
        COLOR,
        GIGE,
        OTHER
    }

    public class CameraInformation
    {
        public DeviceType DeviceType { get; private set; }

        public static CameraInformation Get(object internalInterface)
        {
            switch (((TIS.Imaging.Device)internalInterface).Type)
            {
                case "MONO":
                    return new CameraInformation { DeviceType = DeviceType.MONO };
                case "COLOR":
                    return new CameraInformation { DeviceType = DeviceType.COLOR };
                case "GIGE":
                    return new CameraInformation { DeviceType = DeviceType.GIGE };
                default:
                    return new CameraInformation { DeviceType = DeviceType.OTHER };
            }
        }
    }
}
