/*
 * Bridges a native whisper-mode library to the registry and to WMI registry-change events.
 * Construction calls Release to unregister any callback and unload the library, then
 * RegisterCallback registers again, waits about a second and reads the WM2Data status into the
 * shared wm2DataInfo field. When the platform flag is set, it mirrors WM2splenable into the
 * WhisperModeEnable registry value and starts a watcher on the WhisperMode value; each event
 * re-reads the status through the IsWhisperMode getter. On matching board products it also watches
 * the user scenario Mode value, mapping each mode to a SetWhisperModeStatus call.
 */
using Microsoft.Win32;
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace OmApSvcBroker.CS
{
    class WhisperMode
    {
        /// <summary>
        /// Filled by reference by GetWhisperModeStatus. Sequential layout with Pack = 1 puts the
        /// fields one after another with no padding, so the native side must use the same field
        /// order and packing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WM2Data
        {
            public bool WM2splenable;
            public uint WM2splLimit;
            public uint WM2MiniFPS;

            public bool WM2jppEnable;
            public uint WM2jppLimit;

            /// <summary>
            /// RegisterCallback checks this flag. When it is false, no registry value is written
            /// and no watcher is started.
            /// </summary>
            public bool splEnablePlatform;
        };

        /// <summary>
        /// Shared status buffer. Every GetWhisperModeStatus call overwrites it, whether from the
        /// constructor path or from the IsWhisperMode getter run by watcher events.
        /// </summary>
        WM2Data wm2DataInfo;

        [DllImport("GInf2.dll")]
        static extern bool Unload2();
        [DllImport("GInf2.dll")]
        static extern bool SetWhisperModeStatus(bool onoff, int mode, int fps);
        [DllImport("GInf2.dll")]
        static extern bool RegistrWhisperModeCallback(bool status);
        /// <summary>
        /// Only this import declares Cdecl; the other three use the default calling convention.
        /// </summary>
        [DllImport("GInf2.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool GetWhisperModeStatus([MarshalAs(UnmanagedType.Struct)] ref WM2Data wm2Info);


        /// <summary>
        /// Only the setter changes isWhisperMode. The getter refreshes the native status but
        /// returns this field as it stands.
        /// </summary>
        bool isWhisperMode = default;
        /// <summary>
        /// Holds the last WM2splenable value written to the registry. Each getter call compares
        /// against it, so the registry is written only when the native flag changes.
        /// </summary>
        bool WhisperModeEnable = default;
        int WhisperModeStatus = -1;
        public bool IsWhisperMode
        {
            get
            {
                // Reading the property refreshes wm2DataInfo. If WM2splenable differs from the
                // cached value, the new value is stored as "1" or "0". Example: cached false and
                // native true writes "1" and caches true; a second read with no change writes
                // nothing.
                GetWhisperModeStatus(ref wm2DataInfo);
                if (wm2DataInfo.WM2splenable != WhisperModeEnable)
                {
                    WhisperModeEnable = wm2DataInfo.WM2splenable;
                    Cfunction.SetRegister(MainWindow.str__GeneralSetting_registry, "WhisperModeEnable", WhisperModeEnable ? "1" : "0");
                }
                return isWhisperMode;
            }
            set
            {
                isWhisperMode = value;
            }
        }

        public WhisperMode()
        {
            // Release runs first, so any callback still registered is dropped and the library
            // unloaded before registering again. Exceptions in either step are swallowed.
            Release();
            RegisterCallback();
        }

        private void RegisterCallback()
        {

            try
            {
                RegistrWhisperModeCallback(true);
                // SpinUntil with a condition that is never true simply blocks this thread for 1000
                // ms. This gives the native side time after registration before the first status
                // read.
                SpinWait.SpinUntil(() => false, 1000);
                GetWhisperModeStatus(ref wm2DataInfo);
                // Everything below depends on the platform flag from this read: the registry
                // mirror and both watchers.
                if (wm2DataInfo.splEnablePlatform)
                {
                    GetWhisperModeStatus(ref wm2DataInfo);
                    WhisperModeEnable = wm2DataInfo.WM2splenable;
                    Cfunction.SetRegister(MainWindow.str__GeneralSetting_registry, "WhisperModeEnable", WhisperModeEnable ? "1" : "0");

                    // The WhisperMode watcher starts only when the value already exists. Otherwise
                    // the absence is logged and nothing watches it.
                    if (Microsoft.Win32.Registry.GetValue(MainWindow.str__GeneralSetting_registry, "WhisperMode", null) != null)
                    {
                        ManagementEventWatcher WatcherWhisperMode;
                        // The WQL query watches the HKEY_LOCAL_MACHINE key path built from
                        // MainWindow.str_Series for changes to the WhisperMode value. Each event
                        // runs WatcherWhisperMode_EventArrived on a WMI delivery thread, not the
                        // constructor's thread.
                        WqlEventQuery QueryWhisperMode = new WqlEventQuery(@"SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE'AND KeyPath = 'SOFTWARE\\Wow6432Node\\MSI\\" + MainWindow.str_Series + @"\\Component\\Base Module\\GeneralSetting' AND ValueName='WhisperMode'");
                        WatcherWhisperMode = new ManagementEventWatcher(QueryWhisperMode);
                        WatcherWhisperMode.EventArrived += new EventArrivedEventHandler(WatcherWhisperMode_EventArrived);
                        // The watcher lives only in this local variable; Start begins asynchronous
                        // event delivery.
                        WatcherWhisperMode.Start();
                    }
                    else
                    {
                        Cfunction.Log("Not found register key: " + MainWindow.str__GeneralSetting_registry + ", WhisperMode");
                    }

                    // The "" default makes ToString yield an empty string when the value is
                    // absent. If the key itself is missing, GetValue returns null, and the
                    // resulting exception ends RegisterCallback through the empty catch.
                    string baseBoardProduct = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\HARDWARE\\DESCRIPTION\\System\\BIOS", "BaseBoardProduct", "").ToString();

                    if (!string.IsNullOrEmpty(baseBoardProduct))
                    {
                        // The scenario watcher is set up only when one of these substrings
                        // matches. Products containing "1571" are then excluded, so "1571" passes
                        // the "157" test here but is still skipped.
                        if (baseBoardProduct.Contains("15G") || baseBoardProduct.Contains("17N") || baseBoardProduct.Contains("157") || baseBoardProduct.Contains("15F2") || baseBoardProduct.Contains("15F3") || baseBoardProduct.Contains("15F4"))
                        {
                            if (!baseBoardProduct.Contains("1571"))
                            {
                                // The Mode value must already exist before it is watched;
                                // otherwise the absence is only logged.
                                if (Microsoft.Win32.Registry.GetValue(MainWindow.str__UserScenario_registry, "Mode", null) != null)
                                {
                                    ManagementEventWatcher WatcherUserScenarioMode;
                                    WqlEventQuery QueryUserScenarioMode = new WqlEventQuery(@"SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE'AND KeyPath = 'SOFTWARE\\Wow6432Node\\MSI\\" + MainWindow.str_Series + @"\\Component\\Base Module\\User Scenario' AND ValueName='Mode'");
                                    WatcherUserScenarioMode = new ManagementEventWatcher(QueryUserScenarioMode);
                                    // The lambda drops the event arguments and calls the
                                    // parameterless handler. The same method therefore serves both
                                    // events and the direct first call below.
                                    WatcherUserScenarioMode.EventArrived += (object o_sender, EventArrivedEventArgs args) => WatcherUserScenarioMode_EventArrived();
                                    WatcherUserScenarioMode.Start();
                                    // run first time when MSI App Service startund
                                    WatcherUserScenarioMode_EventArrived();
                                }
                                else
                                {
                                    Cfunction.Log("Not found register key: " + MainWindow.str__UserScenario_registry + ", Mode");
                                }
                            }
                        }
                    }
                }

            }
            catch
            {

            }

        }

        /// <summary>
        /// Maps the Mode string to SetWhisperModeStatus(on, level, fps). "1" gives off, Level2, 30.
        /// "2" gives Level2, 60: on, or off when the board product contains "14K1". "3" gives on,
        /// Level1, 40, and "4" gives on, Level0, 30. Any other value changes nothing, including the
        /// "0" default for a missing value.
        /// </summary>
        private void WatcherUserScenarioMode_EventArrived()
        {
            string value = Microsoft.Win32.Registry.GetValue(MainWindow.str__UserScenario_registry, "Mode", "0").ToString();
            switch (value)
            {
                case "1":
                {
                    SetWhisperModeStatus(false, (int)WM2.Level2, 30);
                    break;
                }
                case "2":
                {
                    // The board product is read again on every event rather than cached.
                    string baseBoardProduct = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\HARDWARE\\DESCRIPTION\\System\\BIOS", "BaseBoardProduct", "").ToString();

                    if (!string.IsNullOrEmpty(baseBoardProduct) && baseBoardProduct.Contains("14K1"))
                    {
                        SetWhisperModeStatus(false, (int)WM2.Level2, 60);
                    }
                    else
                    {
                        SetWhisperModeStatus(true, (int)WM2.Level2, 60);
                    }
                    break;
                }
                case "3":
                {
                    SetWhisperModeStatus(true, (int)WM2.Level1, 40);
                    break;
                }
                case "4":
                {
                    SetWhisperModeStatus(true, (int)WM2.Level0, 30);
                    break;
                }
                default:
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The discard reads IsWhisperMode only for the getter's side effect of refreshing the
        /// status and the registry mirror.
        /// </summary>
        private void WatcherWhisperMode_EventArrived(object sender, EventArrivedEventArgs e)
        {
            _ = IsWhisperMode;
        }

        /// <summary>
        /// Unregisters the callback before unloading the library. Exceptions, including a missing
        /// native library, are swallowed, so the constructor continues.
        /// </summary>
        public void Release()
        {
            try
            {
                RegistrWhisperModeCallback(false);
                Unload2();
            }
            catch
            {

            }
        }

    }
}
