// The example host: does the host program's part and no more. It loads the plug-in assembly by path,
// creates the class marked [NcDeviceDriverFactory], gets the driver from its CreateInstance, hands over
// its log and plug-and-play objects, then runs the commands typed on standard input, one a line.
namespace Host
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Threading;
    using NeuroCheck.BaseTypes.DeviceDriver;

    /// <summary>
    /// Prints each log entry and plug-and-play notice as a line on standard output. One instance is
    /// handed to the driver twice, as its log and as its notification target, so both kinds of call
    /// land here.
    /// </summary>
    internal class Log : INcDeviceEventLogAccess, INcDevicePnPNotifications
    {
        public void AddError(object sender, string message)
        {
            Console.WriteLine("log: error: " + message);
        }

        public void PnPEventInProgress(object sender, string message, string[] deviceNames)
        {
            Console.WriteLine("pnp: in progress: " + message + " (" + string.Join(", ", deviceNames) + ")");
        }

        public void PnPEventProcessed(object sender, NcDeviceDriverPnPEventIdentifier eventId, string deviceName)
        {
            Console.WriteLine("pnp: processed: " + eventId + " " + deviceName);
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Exit code 2 means a wrong argument count. Exit code 0 means standard input was read
            // to its end.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Host.exe PLUGIN.dll");
                return 2;
            }

            // The plug-in's own dependencies are found in its folder.
            var folder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            // Runs only when the runtime can't find an assembly by itself. The requested full name
            // is cut to its simple name, so a request for "Foo, Culture=neutral" looks for Foo.dll
            // beside the plug-in. Returning null leaves the load to fail as it otherwise would.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                var file = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };

            // Single throws unless exactly one class in the plug-in carries the attribute, and
            // GetTypes throws if any type of the assembly can't be loaded, so a plug-in with no
            // factory or with two stops the host here.
            var factoryType = Assembly.LoadFrom(args[0]).GetTypes().Single(type => type.GetCustomAttribute<NcDeviceDriverFactoryAttribute>() != null);
            // Passing true lets a non-public parameterless constructor be used.
            var factory = Activator.CreateInstance(factoryType, true);
            // CreateInstance is found by name and invoked without arguments, and its result must
            // implement INcDeviceDriver or the cast throws.
            var driver = (INcDeviceDriver)factoryType.GetMethod("CreateInstance").Invoke(factory, null);
            object log = new Log();
            // ControlDriver takes both arguments by ref, so even the unused second one needs a
            // variable.
            object none = null;
            driver.ControlDriver(NcDeviceDriverControlSelectionCodeInfo.cmdSetLogObject, ref log, ref none);
            driver.ControlDriver(NcDeviceDriverControlSelectionCodeInfo.cmdSetPnPNotifications, ref log, ref none);

            string line;

            while ((line = Console.ReadLine()) != null)
            {
                // Splits the line into words, with a quoted stretch counting as one word without
                // its quotes. For example, device 0 cmdCameraSetPropertyValue "Gain 2" 2.5 gives
                // five words, the fourth being Gain 2. Every word stays a string.
                var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();

                if (words.Length == 0)
                {
                    continue;
                }

                // Any exception, such as one from a missing word, a number that won't parse or the
                // driver itself, is printed, and the loop goes on with the next line.
                try
                {
                    Run(driver, words);
                }
                catch (Exception exc)
                {
                    Console.WriteLine("exception: " + (exc is TargetInvocationException ? exc.InnerException : exc));
                }

                // Printed after every non-empty line, also after unknown commands and exceptions,
                // so it shows whatever error the driver holds at that moment.
                driver.GetLastError(out var err, out var errMsg);
                Console.WriteLine("last error: " + err + " " + errMsg);
            }

            return 0;
        }

        /// <summary>
        /// Maps the first word to one driver call and uses the following words as id, selection
        /// code or value. It then prints the call's result and any data or dataEx the call left
        /// set.
        /// </summary>
        private static void Run(INcDeviceDriver driver, string[] words)
        {
            object data = null, dataEx = null;
            bool result;

            switch (words[0])
            {
                case "count":
                    result = driver.GetDeviceCount(out var count);
                    data = count;
                    break;
                case "info":
                    result = driver.GetDeviceInfo(int.Parse(words[1]), out var alias, out var name, out var serial);
                    data = new[] { alias, name, serial };
                    break;
                case "open":
                    result = driver.OpenDevice(words[1], out var id);
                    data = id;
                    break;
                case "close":
                    result = driver.CloseDevice(int.Parse(words[1]));
                    break;
                // The form is driver CODE [VALUE]. The value, if given, goes in as a string, and
                // data is printed after the call, so a getter's answer shows there.
                case "driver":
                    data = words.Length > 2 ? words[2] : null;
                    result = driver.ControlDriver(Code<NcDeviceDriverControlSelectionCodeInfo>(words[1]), ref data, ref dataEx);
                    break;
                case "device":
                    // The form is device ID CODE [DATA [DATAEX]]. Both values reach the driver as
                    // strings, so a property value such as 300 is sent as text.
                    data = words.Length > 3 ? words[3] : null;
                    dataEx = words.Length > 4 ? words[4] : null;
                    result = driver.ControlDevice(int.Parse(words[1]), Code<NcDeviceControlSelectionCodeInfo>(words[2]), ref data, ref dataEx);
                    break;
                // The form is sub ID INDEX CODE, and it sends no values: data and dataEx both stay
                // null.
                case "sub":
                    result = driver.ControlSubDevice(int.Parse(words[1]), int.Parse(words[2]), Code<NcDeviceControlSelectionCodeInfo>(words[3]), ref data, ref dataEx);
                    break;
                case "snap":
                    result = Snap(driver, int.Parse(words[1]), words[2]);
                    break;
                case "settings":
                    // The property and test dialogs are opened for sub-device 0 only.
                    result = driver.ShowDevicePropertyDialog(int.Parse(words[1]), 0, out var cancelled);
                    data = cancelled;
                    break;
                case "test":
                    result = driver.ShowDeviceTestDialog(int.Parse(words[1]), 0);
                    break;
                // These three commands return before the result lines, since they have no driver
                // result to print.
                case "about":
                    driver.ShowDriverAboutDialog();
                    Console.WriteLine("about: closed");
                    return;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1])));
                    return;
                default:
                    Console.WriteLine("unknown command: " + words[0]);
                    return;
            }

            Console.WriteLine("result: " + result);
            Print("data", data);
            Print("dataEx", dataEx);
        }

        /// <summary>
        /// Digitizes and transfers one picture into a buffer of the size the driver gives, and writes
        /// it as P2 for mono or as P3 from the three planes for colour.
        /// </summary>
        private static bool Snap(INcDeviceDriver driver, int id, string file)
        {
            // The results of the three reads are ignored. The casts below assume the driver left
            // an int in width and height and an NcCameraDeviceColorTypeInfo in colorType, and they
            // throw otherwise.
            object width = null, height = null, colorType = null, none = null;
            driver.ControlDevice(id, NcDeviceControlSelectionCodeInfo.cmdCameraDeviceWidth, ref width, ref none);
            driver.ControlDevice(id, NcDeviceControlSelectionCodeInfo.cmdCameraDeviceHeight, ref height, ref none);
            driver.ControlDevice(id, NcDeviceControlSelectionCodeInfo.cmdCameraDeviceColorType, ref colorType, ref none);
            var size = (int)width * (int)height;
            var mono = (NcCameraDeviceColorTypeInfo)colorType == NcCameraDeviceColorTypeInfo.NcCameraMono;
            // A 2 by 2 picture gives size 4, so the buffer is 4 bytes for mono and 12 for colour.
            object buffer = new byte[mono ? size : 3 * size];

            // Digitizing comes first, and the transfer runs only if it succeeded. A failure of
            // either returns false without writing the file.
            if (!driver.ControlDevice(id, NcDeviceControlSelectionCodeInfo.cmdCameraDigDigitizeSynchronous, ref none, ref none)
                || !driver.ControlDevice(id, NcDeviceControlSelectionCodeInfo.cmdCameraDigTransferImage, ref buffer, ref none))
            {
                return false;
            }

            var bytes = (byte[])buffer;
            // Colour is read as three planes: pixel i's red is at i, green at size + i and blue at
            // 2 * size + i. With size 4, pixel 1 is bytes 1, 5 and 9.
            var pixels = Enumerable.Range(0, size).Select(i => mono ? bytes[i].ToString() : bytes[i] + " " + bytes[size + i] + " " + bytes[2 * size + i]);
            // The 255 in the header is the maximum value. Each pixel goes on its own line, which
            // the format allows since any whitespace separates values.
            File.WriteAllText(file, (mono ? "P2" : "P3") + "\n" + width + " " + height + "\n255\n" + string.Join("\n", pixels) + "\n");
            Console.WriteLine("snap: " + width + "x" + height + " written to " + file);
            return true;
        }

        /// <summary>
        /// Enum.Parse matches names case-sensitively and throws ArgumentException for an unknown
        /// name. A numeric word such as 999 is accepted as that value even when no member has it.
        /// </summary>
        private static T Code<T>(string code)
        {
            return (T)Enum.Parse(typeof(T), code);
        }

        /// <summary>
        /// Arrays and other collections print as items joined by commas. A string prints whole even
        /// though it is enumerable, and null prints nothing.
        /// </summary>
        private static void Print(string name, object value)
        {
            if (value is IEnumerable items && !(value is string))
            {
                Console.WriteLine(name + ": " + string.Join(", ", items.Cast<object>()));
            }
            else if (value != null)
            {
                Console.WriteLine(name + ": " + value);
            }
        }
    }
}
