// Stand-in for NamedPipeClientLib, the client of the MSI service that reaches the notebook's EC.
// The EC is the file EC.ram (256 bytes, one a register) in $MSI_DEVICE_DIR, else the current directory;
// a missing file reads as zeros. An EC address names its register by its low byte; a WMI 2.0 code is its register.
using System;
using System.IO;

namespace NamedPipeClientLib
{
    public static class NativeNamedPipeClient
    {
        static string RamPath => Path.Combine(Environment.GetEnvironmentVariable("MSI_DEVICE_DIR") ?? "", "EC.ram");

        static byte[] Ram()
        {
            byte[] ram = new byte[256];
            if (File.Exists(RamPath))
                File.ReadAllBytes(RamPath).CopyTo(ram, 0);
            return ram;
        }

        static void Store(byte register, byte value)
        {
            byte[] ram = Ram();
            ram[register] = value;
            File.WriteAllBytes(RamPath, ram);
        }

        public static bool ConnectNamedPipeServer(IntPtr handle) => true;

        public static uint ReadMemory(ulong address, out bool connected)
        {
            connected = true;
            return Ram()[(byte)address];
        }

        public static bool WriteMemory(ulong address, uint value)
        {
            Store((byte)address, (byte)value);
            return true;
        }

        public static class WMI2
        {
            public static byte[] Get_Data(byte code, out bool ret)
            {
                ret = true;
                return new[] { Ram()[code] };
            }

            public static void Set_Data(byte code, byte[] buffer) => Store(code, buffer[0]);
        }
    }
}
