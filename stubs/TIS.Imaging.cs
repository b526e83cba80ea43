// Stand-in for the camera library (namespace TIS.Imaging): only the members the plug-in calls. No
// camera can be had here, so the cameras are the lines of the list file that the environment
// variable TIS_CAMERAS names, read afresh at every enumeration, one camera a line:
// name;serial;type;image. An empty serial is a camera that reports none. The image, an ASCII PGM (P2)
// or PPM (P3) file relative to the list file, is the picture the camera sees.
namespace TIS.Imaging
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Xml.Linq;

    public enum EventExecutionMode
    {
        ThreadedExecution,
        WinformsBeginInvoke
    }

    public enum MediaSubtypes
    {
        Y800,
        RGB24
    }

    public static class VCDGUIDs
    {
        public const string VCDID_PartialScanOffset = "PartialScanOffset";
        public const string VCDElement_PartialScanAutoCenter = "PartialScanAutoCenter";
        public const string VCDElement_PartialScanOffsetX = "PartialScanOffsetX";
        public const string VCDElement_PartialScanOffsetY = "PartialScanOffsetY";
        public const string VCDInterface_Switch = "Switch";
        public const string VCDInterface_Range = "Range";
    }

    /// <summary>
    /// One camera of the list.
    /// </summary>
    public class Device
    {
        internal string Serial;
        internal string Type;
        internal string ImagePath;

        public string Name { get; private set; }

        public static implicit operator string(Device device) => device.Name;

        public bool GetSerialNumber(out string serial)
        {
            serial = Serial;
            return serial != "";
        }

        /// <summary>
        /// The camera's own record, which CameraInfo reads.
        /// </summary>
        public T GetInternalInterface<T>() => (T)(object)this;

        internal static Device[] List()
        {
            var file = Environment.GetEnvironmentVariable("TIS_CAMERAS");

            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return new Device[0];
            }

            var folder = Path.GetDirectoryName(Path.GetFullPath(file));

            return File.ReadAllLines(file).Select(line => line.Split(';')).Where(fields => fields.Length >= 4)
                .Select(fields => new Device { Name = fields[0], Serial = fields[1], Type = fields[2], ImagePath = Path.Combine(folder, fields[3]) })
                .ToArray();
        }

        /// <summary>
        /// Reads the camera's image in the given format: Y800 one byte a pixel, top row first; RGB24
        /// B, G, R bytes a pixel, bottom row first.
        /// </summary>
        internal byte[] Snap(MediaSubtypes subtype, out int width, out int height)
        {
            var tokens = string.Join(" ", File.ReadAllLines(ImagePath).Select(line => line.Split('#')[0]))
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var channels = tokens[0] == "P2" ? 1 : tokens[0] == "P3" ? 3 : throw new InvalidDataException(ImagePath + " is no P2 or P3 image.");
            width = int.Parse(tokens[1]);
            height = int.Parse(tokens[2]);
            var maxValue = int.Parse(tokens[3]);
            var pixels = tokens.Skip(4).Take(width * height * channels).Select(token => int.Parse(token) * 255 / maxValue).ToArray();

            if (pixels.Length < width * height * channels)
            {
                throw new InvalidDataException(ImagePath + " holds too few pixels.");
            }

            // c: 0 red, 1 green, 2 blue; a grey image has the same value in all three.
            int Channel(int pixel, int c) => channels == 1 ? pixels[pixel] : pixels[3 * pixel + c];

            var data = new List<byte>();

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    if (subtype == MediaSubtypes.Y800)
                    {
                        var pixel = y * width + x;
                        data.Add((byte)((Channel(pixel, 0) + Channel(pixel, 1) + Channel(pixel, 2)) / 3));
                    }
                    else
                    {
                        var pixel = (height - 1 - y) * width + x;
                        data.Add((byte)Channel(pixel, 2));
                        data.Add((byte)Channel(pixel, 1));
                        data.Add((byte)Channel(pixel, 0));
                    }
                }
            }

            return data.ToArray();
        }
    }

    public class FrameType
    {
        public int Width { get; internal set; }

        public int Height { get; internal set; }
    }

    public unsafe interface IFrameQueueBuffer
    {
        byte* Ptr { get; }

        int ActualDataSize { get; }

        FrameType FrameType { get; }

        IntPtr GetIntPtr();
    }

    internal unsafe class FrameQueueBuffer : IFrameQueueBuffer
    {
        private readonly IntPtr _memory;

        public FrameQueueBuffer(byte[] data, int width, int height)
        {
            _memory = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, _memory, data.Length);
            ActualDataSize = data.Length;
            FrameType = new FrameType { Width = width, Height = height };
        }

        ~FrameQueueBuffer()
        {
            Marshal.FreeHGlobal(_memory);
        }

        public byte* Ptr => (byte*)_memory;

        public int ActualDataSize { get; }

        public FrameType FrameType { get; }

        public IntPtr GetIntPtr() => _memory;
    }

    public class FrameSnapSink
    {
        private readonly MediaSubtypes _subtype;

        internal ICImagingControl Control;

        public FrameSnapSink(MediaSubtypes subtype)
        {
            _subtype = subtype;
        }

        /// <summary>
        /// A frame of the open camera's image; with live stopped, or an image that can't be read, no
        /// frame comes and this throws once the timeout has passed.
        /// </summary>
        public IFrameQueueBuffer SnapSingle(TimeSpan timeout)
        {
            if (Control != null && Control.Live)
            {
                try
                {
                    return new FrameQueueBuffer(Control.DeviceCurrent.Snap(_subtype, out var width, out var height), width, height);
                }
                catch (Exception)
                {
                    // No frame: wait out the timeout below.
                }
            }

            Thread.Sleep(timeout);

            throw new TimeoutException("No frame arrived within " + timeout.TotalMilliseconds + " ms.");
        }
    }

    public class VCDPropertyInterface
    {
        internal string Id;

        /// <summary>
        /// The value as text in a device state; null for an interface that has none.
        /// </summary>
        internal virtual string State
        {
            get => null;
            set { }
        }
    }

    /// <summary>
    /// A value kept between its minimum and maximum: values outside are clamped.
    /// </summary>
    public class VCDValueProperty<T> : VCDPropertyInterface where T : IComparable<T>
    {
        private T _value;

        internal VCDValueProperty(string id, T min, T max, T value)
        {
            Id = id;
            RangeMin = min;
            RangeMax = max;
            Value = value;
        }

        public T RangeMin { get; }

        public T RangeMax { get; }

        public T Value
        {
            get => _value;
            set => _value = value.CompareTo(RangeMin) < 0 ? RangeMin : value.CompareTo(RangeMax) > 0 ? RangeMax : value;
        }

        internal override string State
        {
            get => Convert.ToString(Value, CultureInfo.InvariantCulture);
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class VCDRangeProperty : VCDValueProperty<int>
    {
        internal VCDRangeProperty(int min, int max, int value) : base(VCDGUIDs.VCDInterface_Range, min, max, value)
        {
        }
    }

    /// <summary>
    /// A range whose values stand for the strings of a list.
    /// </summary>
    public class VCDMapStringsProperty : VCDRangeProperty
    {
        internal VCDMapStringsProperty(int stringCount) : base(0, stringCount - 1, 0)
        {
            Id = "MapStrings";
        }
    }

    public class VCDAbsoluteValueProperty : VCDValueProperty<double>
    {
        internal VCDAbsoluteValueProperty(double min, double max, double value) : base("AbsoluteValue", min, max, value)
        {
        }
    }

    public class VCDSwitchProperty : VCDPropertyInterface
    {
        internal VCDSwitchProperty()
        {
            Id = VCDGUIDs.VCDInterface_Switch;
        }

        public bool Switch { get; set; }

        internal override string State
        {
            get => Switch.ToString();
            set => Switch = bool.Parse(value);
        }
    }

    public class VCDButtonProperty : VCDPropertyInterface
    {
        private readonly Action _push;

        internal VCDButtonProperty(Action push)
        {
            Id = "Button";
            _push = push;
        }

        public void Push()
        {
            _push();
        }
    }

    public class VCDPropertyElement : List<VCDPropertyInterface>
    {
        internal readonly string Id;

        internal VCDPropertyElement(string id, params VCDPropertyInterface[] interfaces) : base(interfaces)
        {
            Id = id;
        }
    }

    public class VCDPropertyItem
    {
        internal readonly string Id;

        internal VCDPropertyItem(string id, string name, params VCDPropertyElement[] elements)
        {
            Id = id;
            Name = name;
            Elements = elements;
        }

        public string Name { get; }

        public VCDPropertyElement[] Elements { get; }
    }

    public class VCDPropertyItems : List<VCDPropertyItem>
    {
        public VCDPropertyInterface FindInterface(string itemId, string elementId, string interfaceId)
        {
            return this.Where(item => item.Id == itemId).SelectMany(item => item.Elements).Where(element => element.Id == elementId)
                .SelectMany(element => element).FirstOrDefault(inter => inter.Id == interfaceId);
        }
    }

    /// <summary>
    /// Opens one camera of the list at a time. While one is open, the list is checked a few times a
    /// second, and DeviceLost is raised once, from that worker thread, when the camera's line has left
    /// it.
    /// </summary>
    public class ICImagingControl : IDisposable
    {
        private Device _device;
        private Timer _watch;
        private FrameSnapSink _sink;

        internal bool Live;

        /// <summary>
        /// The library's ICImagingControl is a Windows Forms control whose property items are those
        /// the open camera reports. Here it is a plain class, and every camera gets the same fixed
        /// items built below.
        /// </summary>
        public ICImagingControl()
        {
            var brightness = new VCDRangeProperty(0, 255, 128);

            VCDPropertyItems = new VCDPropertyItems
            {
                // The one-push sets Brightness to the image's mean grey.
                new VCDPropertyItem("Brightness", "Brightness",
                    new VCDPropertyElement("Value", brightness),
                    new VCDPropertyElement("OnePush", new VCDButtonProperty(() => brightness.Value = (int)DeviceCurrent.Snap(MediaSubtypes.Y800, out _, out _).Average(b => b)))),
                new VCDPropertyItem("Gain", "Gain",
                    new VCDPropertyElement("Value", new VCDAbsoluteValueProperty(0, 48, 0))),
                new VCDPropertyItem("Trigger", "Trigger",
                    new VCDPropertyElement("Enable", new VCDSwitchProperty()),
                    new VCDPropertyElement("Polarity", new VCDMapStringsProperty(2))),
                new VCDPropertyItem(VCDGUIDs.VCDID_PartialScanOffset, "Partial scan offset",
                    new VCDPropertyElement(VCDGUIDs.VCDElement_PartialScanAutoCenter, new VCDSwitchProperty()),
                    new VCDPropertyElement(VCDGUIDs.VCDElement_PartialScanOffsetX, new VCDRangeProperty(0, 1000, 0)),
                    new VCDPropertyElement(VCDGUIDs.VCDElement_PartialScanOffsetY, new VCDRangeProperty(0, 1000, 0)))
            };
        }

        public event EventHandler DeviceLost;

        public EventExecutionMode DeviceListChangedExecutionMode { get; set; }

        /// <summary>
        /// This is only stored: DeviceLost is always raised on the watch timer's worker thread. In
        /// the library, WinformsBeginInvoke has it raised on the control's own thread instead.
        /// </summary>
        public EventExecutionMode DeviceLostExecutionMode { get; set; }

        public EventExecutionMode ImageAvailableExecutionMode { get; set; }

        /// <summary>
        /// This is only stored and nothing is displayed, while in the library it decides whether
        /// live video is shown in the control.
        /// </summary>
        public bool LiveDisplay { get; set; }

        public VCDPropertyItems VCDPropertyItems { get; }

        public Device[] Devices => TIS.Imaging.Device.List();

        public Device DeviceCurrent => _device;

        public bool DeviceValid { get; private set; }

        /// <summary>
        /// The open camera's name; assigning a name opens the camera listed by it.
        /// </summary>
        public string Device
        {
            get => _device?.Name;

            set
            {
                _device = Devices.FirstOrDefault(device => device.Name == value) ?? throw new ArgumentException("No camera named " + value + " is listed.");
                Live = false;
                DeviceValid = true;

                if (_watch == null)
                {
                    _watch = new Timer(CheckDevice, null, 250, 250);
                }
            }
        }

        public FrameType VideoFormatCurrent
        {
            get
            {
                try
                {
                    _device.Snap(MediaSubtypes.Y800, out var width, out var height);

                    return new FrameType { Width = width, Height = height };
                }
                catch (Exception)
                {
                    return new FrameType();
                }
            }
        }

        public FrameSnapSink Sink
        {
            get => _sink;

            set
            {
                _sink = value;
                _sink.Control = this;
            }
        }

        public void LiveStart()
        {
            if (!DeviceValid)
            {
                throw new InvalidOperationException("No valid device is open.");
            }

            Live = true;
        }

        public void LiveStop()
        {
            Live = false;
        }

        /// <summary>
        /// The camera's name and every property value, as XML.
        /// </summary>
        public string SaveDeviceState()
        {
            return new XElement("device_state", new XAttribute("device", Device),
                from item in VCDPropertyItems
                from element in item.Elements
                from inter in element
                where inter.State != null
                select new XElement("property", new XAttribute("item", item.Id), new XAttribute("element", element.Id), new XAttribute("interface", inter.Id), inter.State)).ToString();
        }

        public void LoadDeviceState(string state, bool openDevice)
        {
            var root = XElement.Parse(state);

            if (root.Name != "device_state")
            {
                throw new FormatException("The text is no device state.");
            }

            if (openDevice && (string)root.Attribute("device") != Device)
            {
                Device = (string)root.Attribute("device");
            }

            foreach (var property in root.Elements("property"))
            {
                VCDPropertyItems.FindInterface((string)property.Attribute("item"), (string)property.Attribute("element"), (string)property.Attribute("interface")).State = property.Value;
            }
        }

        public void SaveDeviceStateToFile(string path)
        {
            File.WriteAllText(path, SaveDeviceState());
        }

        public void LoadDeviceStateFromFile(string path, bool openDevice)
        {
            LoadDeviceState(File.ReadAllText(path), openDevice);
        }

        public void Dispose()
        {
            _watch?.Dispose();
        }

        private void CheckDevice(object state)
        {
            if (DeviceValid && !Devices.Any(device => device.Name == _device.Name && device.Serial == _device.Serial))
            {
                DeviceValid = false;
                Live = false;
                DeviceLost?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
