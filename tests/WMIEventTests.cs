/*
 * Checks the WMI command: with SupportNewEC set, it flips a bit in EC register 0x2A; otherwise, it
 * rewrites the value in MSI_Device.txt. Values that cannot be read are left unchanged.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace OmApSvcBroker.Tests
{
    public class WMIEventTests
    {
        [Fact]
        public void DeviceSwitchOnNewEcSetsAndClearsItsBit()
        {
            using (var device = new Device())
            {
                const int KeyWmiTurnOnOff = 0x2A;
                device.Set(Device.GeneralSetting, "SupportNewEC", "1");
                device.SetEc(KeyWmiTurnOnOff, 0x01);

                device.Run("WMI", "WLAN", "1");
                // WLAN sets bit 3: 0x01 | 0x08 = 0x09; clearing it gives back 0x01, so the other
                // bits survive.
                Assert.Equal(0x09, device.Bytes("EC.ram", 256)[KeyWmiTurnOnOff]);

                device.Run("WMI", "WLAN", "0");
                Assert.Equal(0x01, device.Bytes("EC.ram", 256)[KeyWmiTurnOnOff]);
            }
        }

        [Fact]
        public void DeviceSwitchOnNewEcThatKeepsFailingGivesUp()
        {
            using (var device = new Device())
            {
                device.Set(Device.GeneralSetting, "SupportNewEC", "1");
                // A directory named EC.ram makes every EC read and write fail; the test only
                // requires the command to finish within 20 seconds.
                Directory.CreateDirectory(Path.Combine(device.Dir, "EC.ram"));

                Assert.True(Task.Run(() => device.Run("WMI", "WLAN", "1")).Wait(20000));
            }
        }

        [Fact]
        public void DeviceSwitchOnOldEcGoesThroughTheWmi10Pipe()
        {
            using (var device = new Device())
            {
                device.Write("MSI_Device.txt", "1\n");

                device.Run("WMI", "WLAN", "1");
                // The old-EC value follows the same bit: 1 becomes 9, and LoadWMI at index 0 reads
                // it back.
                Assert.Equal("9", device.Read("MSI_Device.txt"));
                Assert.Equal("9\n", device.Run("LoadWMI", "MSI_Device", "0").Item2);

                device.Run("WMI", "WLAN", "0");
                Assert.Equal("1", device.Read("MSI_Device.txt"));
            }
        }

        [Fact]
        public void Wmi10ValueThatCannotBeReadIsLeftAlone()
        {
            using (var device = new Device())
            {
                device.Write("MSI_Device.txt", "x\n");

                // "x" is not a number, and MSI_Unknown is not a known class; both are expected to
                // load as -1.
                Assert.Equal("-1\n", device.Run("LoadWMI", "MSI_Device", "0").Item2);
                Assert.Equal("-1\n", device.Run("LoadWMI", "MSI_Unknown", "0").Item2);
                device.Run("WMI", "WLAN", "1");
                Assert.Equal("x", device.Read("MSI_Device.txt"));
            }
        }
    }
}
