using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NeuroCheck.BaseTypes.DeviceDriver;
using NeuroCheckPlugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The driver as the host gets it. The driver reads the camera list once, when it is first used,
    /// so the list is written before that: two cameras under one name (both skipped), then ids 0 to 7.
    /// </summary>
    internal static class Plugin
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid());

        public static readonly string[] Cameras =
        {
            "Twin;T1;MONO;mono.pgm", "Twin;T2;MONO;mono.pgm",
            "Mono;M1;MONO;mono.pgm", "Color;C1;COLOR;color.ppm", "GigE;G1;GIGE;color.ppm", "Odd;O1;XYZ;color.ppm",
            "NoSerial;;MONO;mono.pgm", "Blind;B1;MONO;missing.pgm", "Gone;L1;MONO;mono.pgm", "Back;R1;MONO;mono.pgm"
        };

        public static readonly INcDeviceDriver Driver;

        static Plugin()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "mono.pgm"), "P2 3 2 255 10 20 30 40 50 60");
            File.WriteAllText(Path.Combine(Folder, "color.ppm"), "P3 2 2 255 1 2 3 4 5 6 7 8 9 10 11 12");
            WriteCameras(Cameras);
            Environment.SetEnvironmentVariable("TIS_CAMERAS", Path.Combine(Folder, "cameras.txt"));
            Driver = CreateDriver();
        }

        /// <summary>
        /// Finds the factory by its attribute and calls its CreateInstance, as the host does.
        /// </summary>
        public static INcDeviceDriver CreateDriver()
        {
            var factoryType = typeof(TISDeviceDriver).Assembly.GetTypes().Single(type => type.GetCustomAttribute<NcDeviceDriverFactoryAttribute>() != null);

            return (INcDeviceDriver)factoryType.GetMethod("CreateInstance").Invoke(Activator.CreateInstance(factoryType, true), null);
        }

        /// <summary>
        /// Replaces the list at once, so that no camera watch reads it half written.
        /// </summary>
        public static void WriteCameras(IEnumerable<string> lines)
        {
            var list = Path.Combine(Folder, "cameras.txt");
            File.WriteAllLines(list + ".new", lines);

            if (File.Exists(list))
            {
                File.Replace(list + ".new", list, null);
            }
            else
            {
                File.Move(list + ".new", list);
            }
        }

        public static Device DeviceOf(int id)
        {
            return ((IDictionary<int, Device>)typeof(TISDeviceDriver).GetField("_devices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Driver))[id];
        }

        /// <summary>
        /// ControlDevice with its arguments by value: a buffer it fills is the caller's own array.
        /// </summary>
        public static bool Control(int id, NcDeviceControlSelectionCodeInfo code, object data = null, object dataEx = null)
        {
            return Driver.ControlDevice(id, code, ref data, ref dataEx);
        }

        public static object Get(int id, NcDeviceControlSelectionCodeInfo code, object data = null)
        {
            object dataEx = null;
            Assert.True(Driver.ControlDevice(id, code, ref data, ref dataEx));
            return dataEx ?? data;
        }

        public static NcDeviceDriverError Error(out string message)
        {
            Driver.GetLastError(out var code, out message);
            return code;
        }
    }
}
