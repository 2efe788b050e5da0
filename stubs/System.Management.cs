// WMI stand-in, compiled into CollectingIDentifier in place of the framework's System.Management,
// whose every call throws NotImplementedException under Mono. It holds only the members Manager
// calls. The Win32_PnPEntity instances come from the plain text file that the environment variable
// CID_WMI_DEVICES names, one a line: DeviceId, a tab, Caption. Editing the file plugs and unplugs.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Options = new ConnectionOptions();
        }

        public ConnectionOptions Options { get; private set; }
    }

    public class WqlEventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }

    /// <summary>
    /// WMI property names are not case sensitive, so neither are these.
    /// </summary>
    public class ManagementBaseObject
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; set; }
    }

    public class ManagementObjectSearcher
    {
        private readonly string _Query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _Query = queryString;
        }

        /// <summary>
        /// Honours "WHERE DeviceId = '...'", where WQL escapes a backslash or quote with a backslash.
        /// </summary>
        public List<ManagementObject> Get()
        {
            Match where = Regex.Match(_Query, @"WHERE DeviceId = '(.*)'$", RegexOptions.IgnoreCase);
            string deviceId = where.Success ? Regex.Replace(where.Groups[1].Value, @"\\(.)", "$1") : null;
            List<ManagementObject> entities = new List<ManagementObject>();
            foreach (string line in ReadLines())
            {
                string[] fields = line.Split(new[] { '\t' }, 2);
                if (deviceId != null && !string.Equals(fields[0], deviceId, StringComparison.OrdinalIgnoreCase))
                    continue;
                ManagementObject entity = new ManagementObject();
                entity.Properties["DeviceID"] = new PropertyData { Value = fields[0] };
                entity.Properties["Caption"] = new PropertyData { Value = fields.Length > 1 ? fields[1] : null };
                entities.Add(entity);
            }
            return entities;
        }

        internal static List<string> ReadLines()
        {
            string file = Environment.GetEnvironmentVariable("CID_WMI_DEVICES");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return new List<string>();
            return File.ReadAllLines(file).Where(line => line.Trim().Length > 0).ToList();
        }
    }

    /// <summary>
    /// Re-reads the device file every WithinInterval and raises one event for each line added
    /// (__InstanceCreationEvent) or removed (__InstanceDeletionEvent). TargetInstance is a
    /// Win32_USBControllerDevice whose Dependent is the device's WMI path, as WMI writes it.
    /// </summary>
    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery _Query;

        public event EventHandler<EventArrivedEventArgs> EventArrived;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            _Query = query;
        }

        public void Start()
        {
            List<string> known = ManagementObjectSearcher.ReadLines();
            Thread watchThread = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(_Query.WithinInterval);
                    List<string> now = ManagementObjectSearcher.ReadLines();
                    IEnumerable<string> changed = _Query.EventClassName == "__InstanceCreationEvent" ? now.Except(known) : known.Except(now);
                    foreach (string line in changed.ToList())
                    {
                        string deviceId = line.Split('\t')[0];
                        ManagementBaseObject controllerDevice = new ManagementBaseObject();
                        controllerDevice.Properties["Dependent"] = new PropertyData { Value = string.Format("\\\\{0}\\root\\cimv2:Win32_PnPEntity.DeviceID=\"{1}\"", Environment.MachineName, deviceId.Replace("\\", "\\\\")) };
                        ManagementBaseObject instanceEvent = new ManagementBaseObject();
                        instanceEvent.Properties["TargetInstance"] = new PropertyData { Value = controllerDevice };
                        EventArrived?.Invoke(this, new EventArrivedEventArgs { NewEvent = instanceEvent });
                    }
                    known = now;
                }
            });
            watchThread.IsBackground = true;
            watchThread.Start();
        }
    }
}
