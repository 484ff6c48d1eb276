// Stand-in for Windows' WMI (System.Management), which Mono does not implement. It serves the
// instance creation and deletion events of Win32_PnPEntity that Program.HardwareWatcher watches.
// The plugged-in devices are the files of the folder named by the environment variable
// WMI_PNP_DEVICES, one file per device, with the lines "HardwareID=<id>" (one or more) and
// "Description=<text>". The folder is looked at every WITHIN seconds of the query, and events
// come on a background thread, as WMI's do.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// A property with no value is null.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                properties.TryGetValue(propertyName, out object value);
                return value;
            }
        }
    }

    public class WqlEventQuery
    {
        internal readonly string EventClassName;
        internal readonly TimeSpan WithinInterval;

        public WqlEventQuery(string queryOrEventClassName)
        {
            Match match = Regex.Match(queryOrEventClassName, @"FROM\s+(\w+)\s+WITHIN\s+(\d+)", RegexOptions.IgnoreCase);
            EventClassName = match.Groups[1].Value;
            WithinInterval = TimeSpan.FromSeconds(int.Parse(match.Groups[2].Value));
        }
    }

    public class ManagementEventWatcher : IDisposable
    {
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private Thread poller;

        public event EventArrivedEventHandler EventArrived;

        public WqlEventQuery Query { get; set; }

        /// <summary>
        /// Takes the devices present as they are; each later look raises an event for every
        /// device added (creation query) or taken away (deletion query) since the last look.
        /// </summary>
        public void Start()
        {
            string folder = Environment.GetEnvironmentVariable("WMI_PNP_DEVICES");
            bool creation = Query.EventClassName.Equals("__InstanceCreationEvent", StringComparison.OrdinalIgnoreCase);
            Dictionary<string, ManagementBaseObject> devices = ReadDevices(folder);
            poller = new Thread(() =>
            {
                while (!stopped.WaitOne(Query.WithinInterval))
                {
                    Dictionary<string, ManagementBaseObject> now = ReadDevices(folder);
                    Dictionary<string, ManagementBaseObject> changed = creation ? now : devices;
                    Dictionary<string, ManagementBaseObject> other = creation ? devices : now;
                    foreach (ManagementBaseObject device in changed.Where(d => !other.ContainsKey(d.Key)).Select(d => d.Value))
                    {
                        var newEvent = new Dictionary<string, object> { { "TargetInstance", device } };
                        EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(newEvent)));
                    }
                    devices = now;
                }
            });
            poller.IsBackground = true;
            poller.Start();
        }

        /// <summary>
        /// Returns once an event being handled has been handled, so that no handler runs on after.
        /// </summary>
        public void Dispose()
        {
            stopped.Set();
            if (poller != null && poller != Thread.CurrentThread)
            {
                poller.Join();
            }
        }

        private static Dictionary<string, ManagementBaseObject> ReadDevices(string folder)
        {
            var devices = new Dictionary<string, ManagementBaseObject>();
            if (folder == null || !Directory.Exists(folder))
            {
                return devices;
            }
            foreach (string file in Directory.GetFiles(folder))
            {
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(file);
                }
                catch (IOException)
                {
                    // Taken away while being read.
                    continue;
                }
                string[] hardwareIds = Values(lines, "HardwareID");
                var properties = new Dictionary<string, object>
                {
                    { "HardwareID", hardwareIds.Length > 0 ? hardwareIds : null },
                    { "Description", Values(lines, "Description").FirstOrDefault() }
                };
                devices[file] = new ManagementBaseObject(properties);
            }
            return devices;
        }

        private static string[] Values(string[] lines, string name)
        {
            return lines.Where(l => l.StartsWith(name + "=")).Select(l => l.Substring(name.Length + 1)).ToArray();
        }
    }
}
