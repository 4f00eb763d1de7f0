using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace OmApSvcBroker.Tests
{
    // One notebook a test: the stand-ins' device state in a new folder ($MSI_DEVICE_DIR), and the broker's
    // registry, which this process shares with the brokers it starts ($MONO_REGISTRY_PATH), emptied.
    sealed class Device : IDisposable
    {
        internal const string GeneralSetting = @"SOFTWARE\Wow6432Node\MSI\MSI Center\Component\Base Module\GeneralSetting";
        internal const string UserScenario = @"SOFTWARE\Wow6432Node\MSI\MSI Center\Component\Base Module\User Scenario";
        internal const string Bios = @"HARDWARE\DESCRIPTION\System\BIOS";
        internal const string Variable = "MsiDCVarData{DD96BAAF-145E-4F56-B1CF-193256298E99}";
        /// <summary>
        /// One root per test process, so two test runs at once keep apart.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "OmApSvcBroker.Tests." + Process.GetCurrentProcess().Id);
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OmApSvcBroker.exe");

        internal readonly string Dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Process broker;

        static Device()
        {
            // Set before any registry use in this process; the brokers it starts inherit it, so
            // both sides see one registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        internal Device()
        {
            Directory.CreateDirectory(Dir);
            // Process-wide: every broker started after this sees this device's folder.
            Environment.SetEnvironmentVariable("MSI_DEVICE_DIR", Dir);
            // false: a tree that is not there is no error.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("HARDWARE", false);
        }

        // Keys are closed at once: Mono keeps an open key's values and would not show the broker's writes.
        internal void Set(string key, string name, string value)
        {
            using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(key))
            {
                subKey.SetValue(name, value);
            }
        }

        internal string Get(string key, string name)
        {
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key))
            {
                // null when the key or the value is missing, or the value is not a string.
                return subKey?.GetValue(name) as string;
            }
        }

        /// <summary>
        /// A missing file gives zeros and a shorter one is padded with zeros; a file longer than
        /// size throws.
        /// </summary>
        internal byte[] Bytes(string file, int size)
        {
            byte[] bytes = new byte[size];
            if (File.Exists(Path.Combine(Dir, file)))
                File.ReadAllBytes(Path.Combine(Dir, file)).CopyTo(bytes, 0);
            return bytes;
        }

        internal void SetEc(int register, byte value)
        {
            // Read, change and write back, so the other registers keep what earlier steps set.
            byte[] ram = Bytes("EC.ram", 256);
            ram[register] = value;
            Write("EC.ram", ram);
        }

        internal void Write(string file, byte[] bytes) => File.WriteAllBytes(Path.Combine(Dir, file), bytes);

        internal void Write(string file, string text) => File.WriteAllText(Path.Combine(Dir, file), text);

        /// <summary>
        /// Trimmed, so a trailing newline does not matter in comparisons.
        /// </summary>
        internal string Read(string file) => File.ReadAllText(Path.Combine(Dir, file)).Trim();

        // A typed command of the broker: its exit code, and what it printed on stdout and stderr
        internal Tuple<int, string, string> Run(params string[] args)
        {
            using (Process process = Process.Start(Info(args)))
            {
                string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Carriage returns are removed so outputs compare with "\n" on every platform.
                return Tuple.Create(process.ExitCode, output.Replace("\r", ""), error);
            }
        }

        // The broker with its window, as a user starts it; it is stopped when the test ends
        internal void Start() => broker = Process.Start(Info());

        /// <summary>
        /// Arguments are joined with single spaces and not quoted, so an argument holding a space
        /// arrives as two.
        /// </summary>
        static ProcessStartInfo Info(params string[] args) => new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        internal static bool Eventually(Func<bool> condition)
        {
            // Looks every 100 ms for up to 20 s; false when time runs out.
            return SpinWait.SpinUntil(() => { Thread.Sleep(100); return condition(); }, 20000);
        }

        public void Dispose()
        {
            // Only the broker from Start is killed; commands from Run have already exited.
            if (broker != null && !broker.HasExited)
                broker.Kill();
            broker?.Dispose();
        }
    }
}
