/*
 * Checks WhisperMode against GInf2.txt, a line of six numbers, and against the GeneralSetting
 * registry values. Most cases start the broker as its own process and poll with Device.Eventually
 * for up to 20 seconds, since the broker applies settings some time after it starts and after each
 * registry change.
 */
using Xunit;

namespace OmApSvcBroker.Tests
{
    public class WhisperModeTests
    {
        [Fact]
        public void StartSyncsWhisperModeEnableAndAppliesTheUserScenario()
        {
            using (var device = new Device())
            {
                device.Write("GInf2.txt", "1 0 0 0 0 1");
                device.Set(Device.Bios, "BaseBoardProduct", "MS-15G1");
                device.Set(Device.UserScenario, "Mode", "3");

                device.Start();

                // From "1 0 0 0 0 1", Mode 3 on MS-15G1 is expected to change only the second and
                // third numbers.
                Assert.True(Device.Eventually(() => device.Read("GInf2.txt") == "1 1 40 0 0 1"));
                Assert.Equal("1", device.Get(Device.GeneralSetting, "WhisperModeEnable"));
            }
        }

        [Fact]
        public void RunningBrokerFollowsTheRegistry()
        {
            using (var device = new Device())
            {
                device.Write("GInf2.txt", "0 0 0 0 0 1");
                device.Set(Device.Bios, "BaseBoardProduct", "MS-17N1");
                device.Set(Device.UserScenario, "Mode", "1");
                device.Set(Device.GeneralSetting, "WhisperMode", "0");
                device.Start();
                Assert.True(Device.Eventually(() => device.Read("GInf2.txt") == "0 2 30 0 0 1"));

                // The broker keeps running, so each later registry write must reach it while it
                // runs: Mode 4 rewrites the GPU line and sets WhisperModeEnable to "0", and
                // WhisperMode "1" then turns it back to "1".
                device.Set(Device.UserScenario, "Mode", "4");
                Assert.True(Device.Eventually(() => device.Read("GInf2.txt") == "1 0 30 0 0 1"));
                Assert.Equal("0", device.Get(Device.GeneralSetting, "WhisperModeEnable"));

                device.Set(Device.GeneralSetting, "WhisperMode", "1");
                Assert.True(Device.Eventually(() => device.Get(Device.GeneralSetting, "WhisperModeEnable") == "1"));
            }
        }

        /// <summary>
        /// Each row pairs a board and a Mode with the line the broker is expected to write over "1
        /// 0 0 0 0 1"; the same Mode 2 gives a different first number on MS-15F2 and on MS-17N14K1.
        /// </summary>
        [Theory]
        [InlineData("MS-1572", "1", "0 2 30 0 0 1")]
        [InlineData("MS-15F2", "2", "1 2 60 0 0 1")]
        [InlineData("MS-17N14K1", "2", "0 2 60 0 0 1")]
        [InlineData("MS-15F4", "4", "1 0 30 0 0 1")]
        public void UserScenarioModeSetsTheGpu(string board, string mode, string gpu)
        {
            using (var device = new Device())
            {
                device.Write("GInf2.txt", "1 0 0 0 0 1");
                device.Set(Device.Bios, "BaseBoardProduct", board);
                device.Set(Device.UserScenario, "Mode", mode);

                device.Start();

                Assert.True(Device.Eventually(() => device.Read("GInf2.txt") == gpu));
            }
        }

        // In this process: the window's start is done when Show returns, and these cases start no watcher
        [Theory]
        [InlineData("MS-1571", "0 0 0 0 0 1", "0")]
        [InlineData("MS-16Q4", "0 0 0 0 0 1", "0")]
        [InlineData("MS-15G1", "1 0 0 0 0 0", null)]
        public void BoardLeftOutOrGpuWithoutThePlatformKeepsTheGpu(string board, string gpu, string whisperModeEnable)
        {
            using (var device = new Device())
            using (var window = new MainWindow())
            {
                device.Write("GInf2.txt", gpu);
                device.Set(Device.Bios, "BaseBoardProduct", board);
                device.Set(Device.UserScenario, "Mode", "4");

                window.Show();
                window.Close();

                // Nothing reaches the GPU line here; the MS-15G1 row, whose last number is 0,
                // expects WhisperModeEnable never to be written, so Get returns null.
                Assert.Equal(gpu, device.Read("GInf2.txt"));
                Assert.Equal(whisperModeEnable, device.Get(Device.GeneralSetting, "WhisperModeEnable"));
            }
        }
    }
}
