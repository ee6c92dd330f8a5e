/*
 * A console host that drives the response-device interfaces. It counts and lists every device with
 * its button and axis names, acquires device 0 and polls it for a number of seconds, 10 by
 * default. During polling it prints each button response and prints the axis positions whenever
 * they change. last_error always points at the getLastError of the object used most recently, so
 * the catch can print that object's error text with the exception. The program returns 1 when
 * there is no device or on any exception, and 0 after polling.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace BrabevexResponseExtension.Examples
{
    /// <summary>
    /// The host's part: counts and lists the boards through the plug-in's interfaces, acquires the
    /// first one and polls its buttons and axes. Usage: ResponseHost.exe [seconds]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // A non-numeric argument throws here, before the try, so it ends the program without
            // the error text.
            int seconds = args.Length > 0 ? int.Parse(args[0]) : 10;
            IResponseDeviceEnumerator enumerator = new BrabevexResponseDeviceEnumerator();
            // A method group: the reassignments below move it to each device or session as it is
            // reached.
            Func<string> last_error = enumerator.getLastError;
            try
            {
                uint count = enumerator.getDeviceCount();
                Console.WriteLine("Devices: {0}", count);
                if (count == 0) return 1;

                string[] button_names = null;
                for (uint i = 0; i < count; i++)
                {
                    IResponseDevice device = enumerator.getDevice(i);
                    last_error = device.getLastError;
                    Console.WriteLine("Device {0}: {1}", i, device.getName());

                    uint buttons = device.getButtonCount();
                    string[] names = new string[buttons];
                    // buttons goes in as the array size, and the count it holds afterwards decides
                    // how many names are printed.
                    device.getButtonNames(names, ref buttons);
                    Console.WriteLine("  Buttons ({0}): {1}", buttons, string.Join(", ", names.Take((int)buttons)));
                    // Device 0's names are kept for the lookups during polling, because device 0
                    // is the one acquired.
                    if (i == 0) button_names = names;

                    uint axes;
                    AxisType type;
                    device.getAxisCount(out axes, out type);
                    string[] axis_names = new string[axes];
                    device.getAxisNames(axis_names, ref axes);
                    Console.WriteLine("  Axes ({0}, {1}): {2}", axes, type, string.Join(", ", axis_names.Take((int)axes)));
                }

                IResponseDevice first = enumerator.getDevice(0);
                last_error = first.getLastError;
                IActiveResponseDevice active = first.acquire(1, 1);
                last_error = active.getLastError;
                Console.WriteLine("Acquired {0}, polling for {1} s", active.getName(), seconds);

                string axes_text = null;
                Stopwatch watch = Stopwatch.StartNew();
                while (watch.Elapsed.TotalSeconds < seconds)
                {
                    uint responses = active.getResponseCount();
                    if (responses > 0)
                    {
                        ResponseInfo[] data = new ResponseInfo[responses];
                        // The returned count bounds the loop. A button index outside device 0's
                        // name array throws and ends the program through the catch.
                        active.getResponseData(data, ref responses);
                        for (int i = 0; i < responses; i++)
                        {
                            Console.WriteLine("Button {0}: {1}", data[i].buttonIndex, button_names[data[i].buttonIndex]);
                        }
                    }

                    // Room for two positions. axes goes in as 2 and afterwards limits how many
                    // values are printed.
                    double[] positions = new double[2];
                    uint axes = (uint)positions.Length;
                    active.pollAxisPositions(positions, ref axes);
                    // Three decimals, so 0.5 gives "0.500"; the decimal separator follows the
                    // current culture.
                    string text = string.Join(" ", positions.Take((int)axes).Select(p => p.ToString("0.000")));
                    if (text != axes_text) Console.WriteLine("Axes: {0}", text);
                    axes_text = text;

                    // About 50 polls a second at most, plus the time the calls themselves take.
                    Thread.Sleep(20);
                }
                return 0;
            }
            catch (Exception e)
            {
                // The error text comes from whichever object was set last, which may not be the
                // one that threw.
                Console.WriteLine("Error: {0}", last_error());
                Console.WriteLine(e);
                return 1;
            }
        }
    }
}
