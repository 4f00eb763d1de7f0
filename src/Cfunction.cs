using Microsoft.Win32;
using System;
using System.IO;

namespace OmApSvcBroker.CS
{
    class Cfunction
    {
        // The broker writes under HKEY_LOCAL_MACHINE only. The key is closed after the write, since Mono keeps
        // an open key's values and would not show this process another process's writes to it.
        internal static void SetRegister(string key, string name, string value)
        {
            // The hive name before the first backslash is dropped, e.g.
            // "HKEY_LOCAL_MACHINE\SOFTWARE\X" opens "SOFTWARE\X"; a key with no backslash is used
            // whole.
            using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(key.Substring(key.IndexOf('\\') + 1)))
            {
                subKey.SetValue(name, value);
            }
        }

        internal static void Log(string text)
        {
            // One line a call, appended to OmApSvcBroker.log beside the executable and stamped to
            // the millisecond.
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OmApSvcBroker.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
        }
    }
}
