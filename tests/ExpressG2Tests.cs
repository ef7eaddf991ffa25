namespace BRADEDEX.Download.Tests
{
    public class ExpressG2Tests
    {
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

        [Theory]
        [InlineData(0x00, ExpressG2.DeviceType.Express_G2)]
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
                Assert.StartsWith($"code 02 data 00 {DateTime.Now:yy MM dd}", device.NextLine());
                Assert.True(g2.SetUpdateDate(true));
                Assert.StartsWith($"code 02 data 01 {DateTime.Now:yy MM dd}", device.NextLine());

                Assert.Equal(DateTime.Today, g2.GetUpdateDate().Date);
            }
        }

        [Fact]
        public void SetSeviceDateSendsTheYearPlusTen()
        {
            using (Device device = new Device(Port))
            {
                Assert.True(NewExpressG2().SetSeviceDate());
                Assert.StartsWith($"code 06 data {(DateTime.Now.Year + 10) % 100:D2} {DateTime.Now:MM dd}", device.NextLine());
            }
        }

        [Fact]
        public void SetRTCTimeSendsNow()
        {
            using (Device device = new Device(Port))
            {
                Assert.True(NewExpressG2().SetRTCTime());
                Assert.StartsWith($"code 0D data {DateTime.Now:yy MM dd HH}", device.NextLine());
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
                Assert.Equal("code 08 data 00 05", device.NextLine());
            }
        }

        [Fact]
        public void CommandsFailWithoutDevice()
        {
            ExpressG2 g2 = new ExpressG2("COM9", "firmware.s19");
            Assert.False(g2.GetDeviceInfo());
            Assert.False(g2.SetRTCTime());
            Assert.Equal(DateTime.MinValue, g2.GetUpdateDate());
        }
    }
}
