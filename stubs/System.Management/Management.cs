// Stand-in for System.Management (WMI) where the build is not on Windows; Mono's own throws
// NotImplementedException. The instances come from the plain text file that the environment
// variable WMI_INSTANCES_FILE names: a block per instance, "[ClassName]" then "Property=Value"
// lines. Queries of the form "SELECT * FROM Class [WHERE Prop LIKE '...' | WHERE Prop = value]"
// are evaluated over them. The event watcher starts and stops and raises nothing.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class PropertyData
    {
        internal PropertyData(object value) { Value = value; }

        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, string> _values;

        internal PropertyDataCollection(Dictionary<string, string> values) { _values = values; }

        public PropertyData this[string propertyName] =>
            _values.TryGetValue(propertyName, out var value) ? new PropertyData(value) : throw new ManagementException("Not found");
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(string className, Dictionary<string, string> values)
        {
            ClassName = className;
            Properties = new PropertyDataCollection(values);
        }

        internal string ClassName { get; }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName) => Properties[propertyName].Value;

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, Dictionary<string, string> values) : base(className, values) { }

        /// <summary>Every instance of the file that WMI_INSTANCES_FILE names, in file order.</summary>
        internal static IEnumerable<ManagementObject> ReadInstances()
        {
            var path = Environment.GetEnvironmentVariable("WMI_INSTANCES_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) yield break;
            string className = null;
            Dictionary<string, string> values = null;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    if (className != null) yield return new ManagementObject(className, values);
                    className = line.Substring(1, line.Length - 2).Trim();
                    values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (className != null && line.IndexOf('=') > 0)
                {
                    values[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            if (className != null) yield return new ManagementObject(className, values);
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> objects) { _objects = objects.ToList(); }

        public int Count => _objects.Count;

        public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string _className;

        public ManagementClass(string path) { _className = path; }

        public ManagementObjectCollection GetInstances() =>
            new ManagementObjectCollection(ManagementObject.ReadInstances().Where(o => string.Equals(o.ClassName, _className, StringComparison.OrdinalIgnoreCase)));

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*(LIKE|=)\s*(.+?))?\s*$", RegexOptions.IgnoreCase);
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString) { _queryString = queryString; }

        public ManagementObjectCollection Get()
        {
            var match = Query.Match(_queryString);
            if (!match.Success) throw new ManagementException("Invalid query");
            var instances = new ManagementClass(match.Groups[1].Value).GetInstances();
            if (!match.Groups[2].Success) return instances;
            var property = match.Groups[2].Value;
            var operand = match.Groups[4].Value.Trim('\'', '"');
            Func<string, bool> test = match.Groups[3].Value == "="
                ? (Func<string, bool>)(value => string.Equals(value, operand, StringComparison.OrdinalIgnoreCase))
                : new Regex("^" + string.Concat(operand.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline).IsMatch;
            return new ManagementObjectCollection(instances.Where(o =>
            {
                try { return test(o.GetPropertyValue(property)?.ToString() ?? ""); }
                catch (ManagementException) { return false; }
            }));
        }

        public void Dispose() { }
    }

    public class ManagementScope { }

    public class EventWatcherOptions { }

    public class EventQuery
    {
        public EventQuery(string query) { QueryString = query; }

        public string QueryString { get; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }

        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : Component
    {
        public ManagementEventWatcher() { }

        public ManagementEventWatcher(ManagementScope scope, EventQuery query) { }

        public ManagementEventWatcher(string scope, string query, EventWatcherOptions options) { }

        public ManagementEventWatcher(ManagementScope scope, EventQuery query, EventWatcherOptions options) { }

        public event EventArrivedEventHandler EventArrived;

        /// <summary>This machine has no device events: the watcher listens to nothing.</summary>
        public void Start() { }

        public void Stop() { }
    }
}
