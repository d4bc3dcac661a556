// Stand-in for WMI and IIS: Mono's System.Management throws NotImplementedException and there is no IIS here.
// It keeps the IIS objects (root\MicrosoftIISv2) in memory for as long as the process runs, with only the
// members that WmiAccountManager calls.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored and Connect only sets IsConnected; the real class connects to the
        /// WMI namespace and can fail.
        /// </summary>
        public ManagementScope(string path) { }
        public bool IsConnected { get; private set; }
        public void Connect() { IsConnected = true; }
    }

    public class ManagementPath
    {
        internal readonly string Path;
        public ManagementPath(string path) { Path = path; }
    }

    public class ObjectQuery
    {
        internal readonly string Text;
        public ObjectQuery(string query) { Text = query; }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();
        public object this[string propertyName]
        {
            get { return Properties[propertyName]; }
            set { Properties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        // every stored IIS object, oldest first
        internal static readonly List<ManagementObject> Store = new List<ManagementObject>();
        private static int siteCount;
        internal string ClassName;

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Gives an empty object for any method name, where System.Management gives one holding
            // the method's declared in-parameters.
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (methodName == "Set")
            {
                CopyFrom(inParameters);
                return null;
            }
            ManagementObject created = new ManagementObject();
            created.CopyFrom(inParameters);
            if (methodName == "CreateNewSite" && ClassName == "IIsWebService")
            {
                created.ClassName = "IIsWebServerSetting";
                created["Name"] = "W3SVC/" + ++siteCount;
            }
            else if (methodName == "Create")
            {
                created.ClassName = (string)inParameters["Type"];
                created["Name"] = inParameters["Container"] + "/" + inParameters["Name"];
            }
            else throw new ArgumentException("No such method: " + methodName);
            Store.Add(created);
            // Returns null, where the real InvokeMethod returns the out-parameters object.
            return null;
        }

        public void Delete()
        {
            Store.Remove(this);
        }

        private void CopyFrom(ManagementBaseObject inParameters)
        {
            foreach (KeyValuePair<string, object> property in inParameters.Properties) Properties[property.Key] = property.Value;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) { ClassName = path.Path; }
        public ManagementObject CreateInstance() { return new ManagementObject { ClassName = ClassName }; }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> found;
        internal ManagementObjectCollection(List<ManagementObject> found) { this.found = found; }
        public IEnumerator GetEnumerator() { return found.GetEnumerator(); }
    }

    public class ManagementObjectSearcher
    {
        /// <summary>
        /// Understands only one FROM class with at most one WHERE equality; other WQL throws
        /// ArgumentException here, while real WMI accepts far more.
        /// </summary>
        private static readonly Regex Wql = new Regex(@"^SELECT .+? FROM (\w+)(?: WHERE (\w+) = '((?:[^'\\]|\\.)*)')?$", RegexOptions.IgnoreCase);
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Scope = scope;
            this.query = query;
        }

        public ManagementScope Scope { get; set; }

        public ManagementObjectCollection Get()
        {
            Match match = Wql.Match(query.Text);
            if (!match.Success) throw new ArgumentException("Invalid query: " + query.Text);
            string property = match.Groups[2].Value;
            string value = Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1");
            List<ManagementObject> found = ManagementObject.Store.FindAll(stored =>
                stored.ClassName == match.Groups[1].Value
                && (property == "" || (stored.Properties.ContainsKey(property) && Convert.ToString(stored[property]) == value)));
            return new ManagementObjectCollection(found);
        }
    }
}
