// Stand-in for WMI (System.Management), which Mono lacks: only the types and members that
// Driver.Utility calls, with the real ones' signatures. It answers from the stand-in USB bus,
// the folder USB_BUS, with a sub-folder usb#VID_xxxx&PID_xxxx#SERIAL#{guid} a device.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    static class UsbBus
    {
        // The IDs of the devices on the bus, such as USB\VID_2D37&PID_0001\SERIAL
        internal static List<string> DeviceIDs()
        {
            return Directory.GetDirectories(Environment.GetEnvironmentVariable("USB_BUS") ?? ".")
                .Select(Path.GetFileName)
                .Where(name => name.StartsWith("usb#", StringComparison.OrdinalIgnoreCase))
                .Select(name => name.Split('#'))
                .Select(parts => @"USB\" + parts[1] + @"\" + parts[2])
                .ToList();
        }
    }

    public class ManagementPath
    {
        public string ClassName { get; internal set; }
    }

    public class ManagementBaseObject
    {
        readonly string property;
        readonly object value;

        internal ManagementBaseObject(string className, string property, object value)
        {
            ClassPath = new ManagementPath { ClassName = className };
            this.property = property;
            this.value = value;
        }

        public ManagementPath ClassPath { get; private set; }

        public object this[string propertyName]
        {
            // A property the object does not hold gives null in this stub, where WMI throws a
            // ManagementException.
            get { return propertyName == property ? value : null; }
        }

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }
    }

    public class ManagementObjectCollection
    {
        internal List<ManagementBaseObject> objects;

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator { inner = objects.GetEnumerator() };
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            internal List<ManagementBaseObject>.Enumerator inner;

            public ManagementBaseObject Current
            {
                get { return inner.Current; }
            }

            public bool MoveNext()
            {
                return inner.MoveNext();
            }

            public void Dispose()
            {
            }
        }
    }

    // Answers "Select * From Win32_USBHub Where (DeviceID like "...") OR ..." from the bus.
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var patterns = Regex.Matches(query, @"DeviceID\s+like\s+""((?:[^""\\]|\\.)*)""", RegexOptions.IgnoreCase)
                .Cast<Match>()
                .Select(m => Like(m.Groups[1].Value))
                .ToList();
            // Only the DeviceID like clauses count here, and the class after From and any other
            // condition are ignored. A query without such a clause returns every device, whereas
            // WMI evaluates the whole query.
            return new ManagementObjectCollection
            {
                objects = UsbBus.DeviceIDs()
                    .Where(id => patterns.Count == 0 || patterns.Any(p => Regex.IsMatch(id, p, RegexOptions.IgnoreCase)))
                    .Select(id => new ManagementBaseObject("Win32_USBHub", "DeviceID", id))
                    .ToList()
            };
        }

        // In WQL \\ is one backslash, % any run of characters and _ one character.
        static string Like(string pattern)
        {
            return "^" + Regex.Replace(pattern, @"\\(.)|%|_|[^\\%_]+", m =>
                m.Value == "%" ? ".*" : m.Value == "_" ? "." : Regex.Escape(m.Groups[1].Success ? m.Groups[1].Value : m.Value)) + "$";
        }

        public void Dispose()
        {
        }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored here, unlike WMI, which connects to the namespace it names.
        /// </summary>
        public ManagementScope(string path)
        {
        }
    }

    public class EventQuery
    {
    }

    public class WqlEventQuery : EventQuery
    {
        internal readonly string eventClassName;
        internal readonly TimeSpan withinInterval;

        /// <summary>
        /// The condition is dropped, so the watcher reports every device that comes or goes, where
        /// WMI raises only events that meet it.
        /// </summary>
        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            this.eventClassName = eventClassName;
            this.withinInterval = withinInterval;
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; internal set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    // Raises EventArrived for each device that has appeared (__InstanceCreationEvent) or gone
    // (__InstanceDeletionEvent) since the poll before. One background thread polls the bus for
    // all started watchers, every WithinInterval, so that they all see the same changes.
    public class ManagementEventWatcher
    {
        static readonly List<ManagementEventWatcher> started = new List<ManagementEventWatcher>();
        readonly WqlEventQuery query;
        List<string> before;

        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            this.query = (WqlEventQuery)query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            lock (started)
            {
                before = UsbBus.DeviceIDs();
                started.Add(this);
                if (started.Count == 1)
                    new Thread(Poll) { IsBackground = true }.Start();
            }
        }

        static void Poll()
        {
            while (true)
            {
                TimeSpan within;
                lock (started)
                    within = started.Min(w => w.query.withinInterval);
                Thread.Sleep(within);
                lock (started)
                {
                    var now = UsbBus.DeviceIDs();
                    foreach (var watcher in started.ToList())
                        watcher.Raise(now);
                }
            }
        }

        void Raise(List<string> now)
        {
            var changed = query.eventClassName == "__InstanceCreationEvent" ? now.Except(before) : before.Except(now);
            foreach (var id in changed.ToList())
            {
                var dependent = string.Format(@"\\{0}\root\cimv2:Win32_PnPEntity.DeviceID=""{1}""",
                    Environment.MachineName, id.Replace(@"\", @"\\"));
                var target = new ManagementBaseObject("Win32_USBControllerDevice", "Dependent", dependent);
                if (EventArrived != null)
                    EventArrived(this, new EventArrivedEventArgs { NewEvent = new ManagementBaseObject(query.eventClassName, "TargetInstance", target) });
            }
            before = now;
        }
    }
}
