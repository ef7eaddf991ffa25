/*
 * Reads the identity of the device on the port named by the first argument and prints it, then
 * downloads the S-record file named by the second argument and prints progress until the download
 * finishes or fails. Both arguments are required.
 */
using System;
using System.Threading;

namespace BRADEDEX.Download.Example
{
    /// <summary>
    /// Reads the device's identity on the given port, then flashes the given S-record file:
    /// example COM7 firmware.s19
    /// </summary>
    class Program
    {
        static void Main(String[] args)
        {
            ExpressG2 g2 = new ExpressG2(args[0], args[1]);
            if (g2.GetDeviceInfo())
            {
                Console.WriteLine("Device {0}, serial {1}, software {2}, test {3}, hardware {4}, country {5}, race active {6}",
                    g2.G2DeviceType, g2.Serialnumber, g2.SoftwareVersion, g2.TestVersion, g2.HardwareVersion, g2.CurrentCountry, g2.RaceActive);
            }
            else
            {
                Console.WriteLine("No device answered on {0}", args[0]);
            }

            // Main blocks on this event so the process stays alive until either the finished
            // handler or the error handler sets it.
            ManualResetEvent done = new ManualResetEvent(false);
            g2.DownloadStateChanged += (sender, e) => Console.WriteLine("{0} %", g2.PercentDone);
            g2.DownloadFinished += (sender, e) => { Console.WriteLine("Download finished"); done.Set(); };
            g2.DownloadError += (sender, e) => { Console.WriteLine("Download failed"); done.Set(); };
            g2.DownloadAsync();
            done.WaitOne();
        }
    }
}
