/*
 * Exercises ExpressG2 against the process started by Device on COM7. Most tests send a command and
 * then compare the line that process prints for the frame it received, with code and data bytes in
 * two-digit hex, and check values read back through ExpressG2. The download tests write S-record
 * files and wait on the download events. The last test uses a port with no process behind it to
 * check the failure results. Each Device is disposed at the end of its using block, which kills
 * its process.
 */
namespace BRADEDEX.Download.Tests
{
    public class ExpressG2Tests
    {
        /// <summary>
        /// Device and the ExpressG2 instances connected to it both use this number, so both ends of
        /// the link have the same port name.
        /// </summary>
        private const int Port = 7;

        private static ExpressG2 NewExpressG2()
        {
            return new ExpressG2("COM" + Port, "firmware.s19");
        }

        [Fact]
        public void SetDeviceDataIsReadBackByGetDeviceInfo()
        {
            using (Device device = new Device(Port))
            {
                ExpressG2 g2 = NewExpressG2();
                Assert.True(g2.SetDeviceData("123", 0x1A));
                // Expects the serial number padded with zeros to six characters, one byte each,
                // followed by the hardware byte 0x1A. GetDeviceInfo below reads these back as
                // "000123" and "1A".
                Assert.Equal("code 14 data 30 30 30 31 32 33 1A", device.NextLine());

                Assert.True(g2.GetDeviceInfo());
                Assert.Equal(ExpressG2.DeviceType.Express_G2, g2.G2DeviceType);
                Assert.Equal("000123", g2.Serialnumber);
                Assert.Equal("1A", g2.HardwareVersion);
                Assert.Equal("0100", g2.SoftwareVersion);
                Assert.Equal("1", g2.TestVersion);
                Assert.Equal("DE", g2.CurrentCountry);
                Assert.False(g2.RaceActive);
                Assert.False(g2.ActiceRace);
            }
        }

        /// <summary>
        /// Each case starts the process with that type byte and race flag 1. Type 0x03 is expected
        /// to map to NoDevice, and both race properties are expected to be true.
        /// </summary>
        [Theory]
        [InlineData(0x00, ExpressG2.DeviceType.Express_G2)]
        [InlineData(0x02, ExpressG2.DeviceType.Express_G2_Test)]
        [InlineData(0x05, ExpressG2.DeviceType.FUN_G2)]
        [InlineData(0x03, ExpressG2.DeviceType.NoDevice)]
        public void GetDeviceInfoMapsTypeAndRace(int type, ExpressG2.DeviceType expected)
        {
            using (Device device = new Device(Port, type, 1))
            {
                ExpressG2 g2 = NewExpressG2();
                Assert.True(g2.GetDeviceInfo());
                Assert.Equal(expected, g2.G2DeviceType);
                Assert.True(g2.RaceActive);
                Assert.True(g2.ActiceRace);
            }
        }

        [Fact]
        public void SetUpdateDateIsReadBackByGetUpdateDate()
        {
            using (Device device = new Device(Port))
            {
                ExpressG2 g2 = NewExpressG2();
                Assert.True(g2.SetUpdateDate(false));
                // Only the prefix is compared: the flag byte 00 or 01, then today's two-digit
                // year, month and day. Later bytes are not checked.
                Assert.StartsWith($"code 02 data 00 {DateTime.Now:yy MM dd}", device.NextLine());
                Assert.True(g2.SetUpdateDate(true));
                Assert.StartsWith($"code 02 data 01 {DateTime.Now:yy MM dd}", device.NextLine());

                Assert.Equal(DateTime.Today, g2.GetUpdateDate().Date);

                // Suspending the process leaves frames unanswered, so the setter is expected to
                // report false and GetUpdateDate to fall back to DateTime.MinValue.
                device.Stop();
                Assert.False(g2.SetUpdateDate(false));
                Assert.Equal(DateTime.MinValue, g2.GetUpdateDate());
            }
        }

        [Fact]
        public void SetSeviceDateSendsTheYearPlusTen()
        {
            using (Device device = new Device(Port))
            {
                Assert.True(NewExpressG2().SetSeviceDate());
                // The year byte is (year + 10) % 100, so a year ending in 95 is sent as 05. Month
                // and day are today's.
                Assert.StartsWith($"code 06 data {(DateTime.Now.Year + 10) % 100:D2} {DateTime.Now:MM dd}", device.NextLine());
            }
        }

        [Fact]
        public void SetRTCTimeSendsNow()
        {
            using (Device device = new Device(Port))
            {
                Assert.True(NewExpressG2().SetRTCTime());
                Assert.StartsWith($"code 0D data {DateTime.Now:yy MM dd}", device.NextLine());
            }
        }

        [Fact]
        public void RTCCalibrationSendsStartAndStop()
        {
            using (Device device = new Device(Port))
            {
                ExpressG2 g2 = NewExpressG2();
                Assert.True(g2.RTCCalibration(true));
                Assert.Equal("code 0A data 01 00", device.NextLine());
                Assert.True(g2.RTCCalibration(false));
                Assert.Equal("code 0A data 00 00", device.NextLine());
            }
        }

        [Fact]
        public void SetRTCCalibrationSendsTheValue()
        {
            using (Device device = new Device(Port))
            {
                Assert.True(NewExpressG2().SetRTCCalibration(0x7F));
                Assert.Equal("code 0B data 7F 00", device.NextLine());
            }
        }

        [Fact]
        public void SetTestReadySendsItsCommand()
        {
            using (Device device = new Device(Port))
            {
                Assert.True(NewExpressG2().SetTestReady());
                Assert.Equal("code 15 data 00 00", device.NextLine());
            }
        }

        [Fact]
        public void TestMemorySendsItsCommand()
        {
            using (Device device = new Device(Port))
            {
                Assert.True(NewExpressG2().TestMemory());
                Assert.Equal("code 10 data 00 00", device.NextLine());
            }
        }

        [Fact]
        public void ResetDeviceSendsFlagAndRebootTime()
        {
            using (Device device = new Device(Port))
            {
                Assert.True(NewExpressG2().ResetDevice(true, 5));
                // Expects 00 as the first byte for the true flag and the reboot time 5 as the
                // second byte.
                Assert.Equal("code 08 data 00 05", device.NextLine());
            }
        }

        /// <summary>
        /// Writes an S-record file of 64 S1 records of 16 bytes, then an S9 record; a damaged file
        /// has a wrong checksum in its last S1 record.
        /// </summary>
        private static String WriteFirmware(String name, Boolean damaged)
        {
            List<String> lines = new List<String>();
            for (int address = 0; address < 1024; address += 16)
            {
                // The record holds byte count 19 (two address bytes, 16 data bytes, one checksum),
                // then the high and low address bytes. The data bytes are the low byte of address
                // + index.
                byte[] record = new byte[20];
                record[0] = 19;
                record[1] = (byte)(address >> 8);
                record[2] = (byte)address;
                for (int i = 3; i < 19; i++)
                {
                    record[i] = (byte)(address + i);
                }
                // The checksum is the low byte of the one's complement of the sum of bytes 0 to
                // 18. At address 0 the sum is 19 + 168 = 187 (0xBB), so the checksum is 0x44.
                record[19] = (byte)~record.Take(19).Sum(b => b);
                lines.Add("S1" + Convert.ToHexString(record));
            }
            if (damaged)
            {
                // Overwrites the last two hex digits of the final S1 record, its checksum, with
                // 00. That record's correct checksum is 0x51, so the stored value no longer
                // matches its bytes.
                lines[lines.Count - 1] = lines[lines.Count - 1].Remove(lines[lines.Count - 1].Length - 2) + "00";
            }
            // End record with count 03, address 0000 and checksum FC, the complement of 03.
            lines.Add("S9030000FC");
            File.WriteAllLines(name, lines);
            return name;
        }

        [Fact]
        public void DownloadAsyncReportsProgressThenFinished()
        {
            using (Device device = new Device(Port))
            {
                // Uses the parameterless constructor and sets the port and the file through
                // properties instead.
                ExpressG2 g2 = new ExpressG2();
                g2.COMPort = "COM" + Port;
                g2.FirmwareFile = WriteFirmware("valid.s19", false);
                int changes = 0;
                Boolean error = false;
                ManualResetEventSlim finished = new ManualResetEventSlim();
                g2.DownloadStateChanged += (sender, e) => changes++;
                g2.DownloadFinished += (sender, e) => finished.Set();
                g2.DownloadError += (sender, e) => error = true;

                Assert.True(g2.DownloadAsync());
                Assert.True(finished.Wait(TimeSpan.FromSeconds(5)));
                Assert.True(changes > 0);
                Assert.False(error);
                // The test accepts 99 as well as 100 for the final percentage.
                Assert.True(g2.PercentDone >= 99);
            }
        }

        [Fact]
        public void DownloadAsyncOfDamagedFileRaisesError()
        {
            using (Device device = new Device(Port))
            {
                ExpressG2 g2 = new ExpressG2("COM" + Port, WriteFirmware("damaged.s19", true));
                ManualResetEventSlim error = new ManualResetEventSlim();
                Boolean finished = false;
                g2.DownloadError += (sender, e) => error.Set();
                g2.DownloadFinished += (sender, e) => finished = true;

                g2.DownloadAsync();
                Assert.True(error.Wait(TimeSpan.FromSeconds(5)));

                // A later download must not reach the failed one's events.
                ExpressG2 next = new ExpressG2("COM" + Port, WriteFirmware("valid.s19", false));
                ManualResetEventSlim nextFinished = new ManualResetEventSlim();
                next.DownloadFinished += (sender, e) => nextFinished.Set();
                next.DownloadAsync();
                Assert.True(nextFinished.Wait(TimeSpan.FromSeconds(5)));
                // Gives any late event from the failed instance a second to arrive before its flag
                // is checked.
                Thread.Sleep(1000);
                Assert.False(finished);
            }
        }

        [Fact]
        public void CommandsFailWithoutDevice()
        {
            // No Device process is started and COM9 differs from the shared port. Every call is
            // expected to fail: commands return false and the date returns DateTime.MinValue.
            ExpressG2 g2 = new ExpressG2("COM9", "firmware.s19");
            Assert.False(g2.GetDeviceInfo());
            Assert.False(g2.SetRTCTime());
            Assert.Equal(DateTime.MinValue, g2.GetUpdateDate());
        }
    }
}
