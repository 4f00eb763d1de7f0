/*
 * Checks the two ways the broker starts: its window, shown inside this test process, and a typed
 * command run as a separate process.
 */
using Xunit;

namespace OmApSvcBroker.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowStartsWhisperModeAndClosesCleanly()
        {
            using (var device = new Device())
            using (var window = new MainWindow())
            {
                device.Write("GInf2.txt", "1 0 0 0 0 1");

                window.Show();
                Assert.Equal("OmApSvcBroker", window.Text);
                // Checked right after Show, so the value must already be written by the time Show
                // returns.
                Assert.Equal("1", device.Get(Device.GeneralSetting, "WhisperModeEnable"));

                window.Close();
                Assert.True(window.IsDisposed);
            }
        }

        [Fact]
        public void UnknownCommandPrintsTheUsageAndFails()
        {
            using (var device = new Device())
            {
                // "Fan 1" builds the key "Fan 1", which no case matches, so the usage path runs.
                var run = device.Run("Fan", "1");

                Assert.Equal(1, run.Item1);
                Assert.StartsWith("usage: ", run.Item3);
            }
        }
    }
}
