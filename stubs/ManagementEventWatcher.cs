// Stand-in for System.Management's WMI registry events (RegistryValueChangeEvent), used in place of Mono's
// System.Management, which throws NotImplementedException. The watcher polls the watched value about every
// 500 ms and raises EventArrived on each change; it opens and closes the key at each look, since Mono keeps
// an open key's values and shows another process's write only after a close.
using Microsoft.Win32;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public class WqlEventQuery
    {
        internal readonly Dictionary<string, string> Conditions = new Dictionary<string, string>();

        // SELECT * FROM RegistryValueChangeEvent WHERE Hive = '...' AND KeyPath = '...' AND ValueName = '...'
        public WqlEventQuery(string query)
        {
            foreach (Match condition in Regex.Matches(query, @"(\w+)\s*=\s*'([^']*)'"))
                Conditions[condition.Groups[1].Value] = condition.Groups[2].Value.Replace(@"\\", @"\");
        }
    }

    public class ManagementEventWatcher
    {
        readonly WqlEventQuery query;
        readonly RegistryHive hive;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            this.query = query;
            hive = (RegistryHive)Enum.Parse(typeof(RegistryHive), query.Conditions["Hive"].Replace("HKEY_", "").Replace("_", ""), true);
        }

        object Read()
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey(query.Conditions["KeyPath"]))
                return key?.GetValue(query.Conditions["ValueName"]);
        }

        /// <summary>
        /// Unlike System.Management, this watcher has no Stop: its polling thread runs until the
        /// process ends.
        /// </summary>
        public void Start()
        {
            object last = Read();
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(500);
                    object now = Read();
                    if (!Equals(now, last))
                    {
                        last = now;
                        EventArrived?.Invoke(this, new EventArrivedEventArgs());
                    }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
