/*
 * Checks the Win/Fn, Tile, GPU, USB and QC commands by their effect on the EC registers in EC.ram
 * and on the bytes of the MsiDCVarData file, each command run as its own broker process. A plain
 * "WinFn" prints the start-up flags, which shows what the broker read from those same files.
 */
using Xunit;

namespace OmApSvcBroker.Tests
{
    public class WinAndFnChangeTests
    {
        /// <summary>
        /// 0xBF and 0xBE equal PlugIn's Customization_Win_Fn_Setting and USB_Charge_Change_Setting
        /// codes, which are their EC registers.
        /// </summary>
        const int WinFnRegister = 0xBF, UsbRegister = 0xBE, QcRegister = 0x2C;

        [Fact]
        public void StartOnNewEcReadsWinFnFromTheEcAndPublishesUsbPower()
        {
            using (var device = new Device())
            {
                device.Set(Device.GeneralSetting, "SupportNewEC", "1");
                device.SetEc(WinFnRegister, 0x10);
                // 0x10 sets bit 4 of the Win/Fn register, which is read as the change being off;
                // 0x28 sets bits 3 and 5 of the USB register, which is expected to publish both
                // USBsup and USBstatus as "1".
                device.SetEc(UsbRegister, 0x28);

                var run = device.Run("WinFn");

                Assert.Equal(0, run.Item1);
                Assert.Contains("WinAndFnKeyChange=False\n", run.Item2);
                Assert.Contains("isSupport_USB_Power_Change=True\n", run.Item2);
                Assert.Equal("1", device.Get(Device.GeneralSetting, "USBsup"));
                Assert.Equal("1", device.Get(Device.GeneralSetting, "USBstatus"));
            }
        }

        [Fact]
        public void StartReadsTheFlagsOfMsiDCVarData()
        {
            using (var device = new Device())
            {
                // Byte 4 is 2, with bit 1 set and bit 0 clear, and is expected to read as Tile
                // supported but off; the next test's 3 turns status_Tile on.
                device.Write(Device.Variable, new byte[] { 1, 0, 1, 0, 2, 0x34 });

                var run = device.Run("WinFn");

                Assert.Equal("WinAndFnKeyChange=False\nbios_ChangeKey=True\nisSupport_QC3=True\nisSupport_Tile=True\nstatus_Tile=False\n"
                    + "isSupport_New_GPU_Switch=True\nisSupport_UMA_Switch=True\nisSupport_Discrete_Switch=True\ncurrentGPU_Switch_Status=1\n"
                    + "isSupport_USB_Power_Change=False\n", run.Item2);
                // The start writes byte 1 from 0 to 1 and leaves the other five bytes as they
                // were.
                Assert.Equal(new byte[] { 1, 1, 1, 0, 2, 0x34 }, device.Bytes(Device.Variable, 6));
            }
        }

        [Fact]
        public void MsiDCVarDataWithTheOtherBitsGivesTheOtherFlags()
        {
            using (var device = new Device())
            {
                device.Write(Device.Variable, new byte[] { 0, 1, 0, 0, 3, 0x48 });

                var run = device.Run("WinFn");

                Assert.Equal("WinAndFnKeyChange=True\nbios_ChangeKey=False\nisSupport_QC3=False\nisSupport_Tile=True\nstatus_Tile=True\n"
                    + "isSupport_New_GPU_Switch=False\nisSupport_UMA_Switch=False\nisSupport_Discrete_Switch=False\ncurrentGPU_Switch_Status=2\n"
                    + "isSupport_USB_Power_Change=False\n", run.Item2);
            }
        }

        [Fact]
        public void WithoutMsiDCVarDataWinFnIsReadAndSetInTheEc()
        {
            using (var device = new Device())
            {
                device.SetEc(WinFnRegister, 0x13);
                Assert.Contains("WinAndFnKeyChange=False\n", device.Run("WinFn").Item2);

                device.Run("WinFn", "1");
                // 0x13 has bit 4 set, which is read as the change being off; WinFn 1 clears it to
                // give 0x03, and WinFn 0 sets it again, keeping bits 0 and 1.
                Assert.Equal(0x03, device.Bytes("EC.ram", 256)[WinFnRegister]);
                Assert.Contains("WinAndFnKeyChange=True\n", device.Run("WinFn").Item2);

                device.Run("WinFn", "0");
                Assert.Equal(0x13, device.Bytes("EC.ram", 256)[WinFnRegister]);
            }
        }

        [Fact]
        public void WinFnSetOnOldEcWritesMsiDCVarDataAndTheEc()
        {
            using (var device = new Device())
            {
                device.Write(Device.Variable, new byte[] { 1, 1 });
                device.SetEc(WinFnRegister, 0x13);

                device.Run("WinFn", "1");
                // With the file present, WinFn 1 also writes byte 0 as 0, and WinFn 0 writes it
                // back to 1; byte 1 stays 1.
                Assert.Equal(new byte[] { 0, 1 }, device.Bytes(Device.Variable, 2));
                Assert.Equal(0x03, device.Bytes("EC.ram", 256)[WinFnRegister]);
                Assert.Contains("WinAndFnKeyChange=True\n", device.Run("WinFn").Item2);

                device.Run("WinFn", "0");
                Assert.Equal(new byte[] { 1, 1 }, device.Bytes(Device.Variable, 2));
                Assert.Equal(0x13, device.Bytes("EC.ram", 256)[WinFnRegister]);
            }
        }

        [Fact]
        public void TileSetWritesByte4()
        {
            using (var device = new Device())
            {
                device.Write(Device.Variable, new byte[] { 0, 1, 0, 0, 2 });

                device.Run("Tile", "1");
                // Tile toggles bit 0 of byte 4: 2 becomes 3, then goes back to 2.
                Assert.Equal(3, device.Bytes(Device.Variable, 5)[4]);

                device.Run("Tile", "0");
                Assert.Equal(2, device.Bytes(Device.Variable, 5)[4]);
            }
        }

        [Theory]
        [InlineData("0", 0xF0)]
        [InlineData("1", 0xF1)]
        [InlineData("2", 0xF2)]
        public void GpuSwitchSetWritesTheLowBitsOfByte5(string mode, int byte5)
        {
            using (var device = new Device())
            {
                device.Write(Device.Variable, new byte[] { 0, 1, 0, 0, 0, 0xF3 });

                device.Run("GPU", mode);

                // The mode replaces the two low bits of 0xF3 and keeps the rest: mode 2 gives 0xF0
                // | 2 = 0xF2.
                Assert.Equal(byte5, device.Bytes(Device.Variable, 6)[5]);
            }
        }

        [Fact]
        public void UsbPowerShareSetWritesTheEcAndMsiDCVarData()
        {
            using (var device = new Device())
            {
                device.Write(Device.Variable, new byte[] { 0, 1, 0, 0x80 });
                device.SetEc(UsbRegister, 0x08);

                // USB 1 sets bit 5 of the EC register (0x08 to 0x28) and bit 0 of byte 3 (0x80 to
                // 0x81); USB 0 clears both.
                device.Run("USB", "1");
                Assert.Equal(0x28, device.Bytes("EC.ram", 256)[UsbRegister]);
                Assert.Equal(0x81, device.Bytes(Device.Variable, 4)[3]);

                device.Run("USB", "0");
                Assert.Equal(0x08, device.Bytes("EC.ram", 256)[UsbRegister]);
                Assert.Equal(0x80, device.Bytes(Device.Variable, 4)[3]);
            }
        }

        [Fact]
        public void QcSetsAndClearsBit0OfItsEcRegister()
        {
            using (var device = new Device())
            {
                device.SetEc(QcRegister, 0x26);

                // QC works on bit 0 of register 0x2C alone: 0x26 becomes 0x27, then goes back to
                // 0x26.
                device.Run("QC", "1");
                Assert.Equal(0x27, device.Bytes("EC.ram", 256)[QcRegister]);

                device.Run("QC", "0");
                Assert.Equal(0x26, device.Bytes("EC.ram", 256)[QcRegister]);
            }
        }
    }
}
