/*
 * Manages IIS web sites, virtual directories, directory settings and application pools through WMI
 * in the root\MicrosoftIISv2 namespace. Each public method builds a WQL query keyed by a site's
 * ServerComment or by a "site/name" path, escapes values with EscapeWql, and then either reports
 * whether a match exists or acts on the first match. Creation first calls ConnectClass, which
 * binds managementClass to a provider class. It then invokes that class's static CreateNewSite or
 * Create method with parameters from GetMethodParameters. The fields scope, managementClass,
 * results and inParams are overwritten by each call, so an instance holds no lasting state between
 * calls. Every public method except Query catches all exceptions and returns false, so false means
 * "not found", "already present" or "failed" alike.
 */
using System;
using System.Management;

namespace WebHostTools
{
    class WmiAccountManager
    {
        /// <summary>
        /// Every scope in this class is built from this path, so all work targets the local
        /// machine's IIS provider.
        /// </summary>
        private string namespacePath = "root\\MicrosoftIISv2";
        private ManagementScope scope;
        /// <summary>
        /// Holds the last query's collection; each method reads it only right after filling it.
        /// </summary>
        private ManagementObjectCollection results;
        private ManagementClass managementClass;
        /// <summary>
        /// Reused by each method that calls a WMI method; it is refilled before every InvokeMethod.
        /// </summary>
        private ManagementBaseObject inParams = null;
        public WmiAccountManager()
        {
        }
        /// <summary>
        /// Replaces scope with a fresh connected one and binds managementClass to className. It
        /// returns false if connecting throws, but every caller ignores the result and relies on
        /// its own try/catch around the later WMI calls.
        /// </summary>
        private bool ConnectClass(string className)
        {
            try
            {
                scope = new ManagementScope(namespacePath);
                if (!scope.IsConnected) scope.Connect();
                ManagementPath classPath = new ManagementPath(className);
                managementClass = new ManagementClass(scope, classPath, null);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added in front of a
        /// quote is not itself doubled. For example, a'b\c becomes a\'b\\c. A null value passes
        /// through, and string concatenation turns it into an empty match value.
        /// </summary>
        private static string EscapeWql(string value)
        {
            if (value == null) return null;
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
        /// <summary>
        /// Creates one ServerBinding instance in the current scope, so scope must already be set by
        /// a query or ConnectClass. The port is stored as decimal text, e.g. 8080 becomes "8080",
        /// and no IP or host name is set. The binding is wrapped in a one-element array.
        /// </summary>
        private ManagementBaseObject[] ServerBindings(uint port)
        {
            ManagementObject binding = new ManagementClass(scope, new ManagementPath("ServerBinding"), null).CreateInstance();
            binding["Port"] = port.ToString();
            return new ManagementBaseObject[] { binding };
        }
        /// <summary>
        /// ConnectClass runs only for its side effect of rebinding managementClass. The search
        /// itself uses only scope, so className never filters the results; the Remove methods pass
        /// "Delete" here.
        /// </summary>
        public ManagementObjectCollection Query(string query, string className)
        {
            ConnectClass(className);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            searcher.Scope = scope;
            return searcher.Get();
        }
        /// <summary>
        /// Unlike the other overload, this leaves managementClass untouched. Exists, IsMember and
        /// the "already there" checks use it so that the class a caller bound beforehand survives
        /// the lookup.
        /// </summary>
        public ManagementObjectCollection Query(string query)
        {
            scope = new ManagementScope(namespacePath);
            if (!scope.IsConnected) scope.Connect();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            searcher.Scope = scope;
            return searcher.Get();
        }
        /// <summary>
        /// Returns true on the first row whose ServerComment equals siteName. Any exception,
        /// including a row without a Name property, yields false.
        /// </summary>
        public bool Exists(string siteName)
        {
            try
            {
                results = Query("SELECT * FROM IIsWebServerSetting WHERE ServerComment = \'" + EscapeWql(siteName) + "\'");
                string name;
                foreach (ManagementObject site in results)
                {
                    name = site["Name"].ToString();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// ConnectClass must come before Exists: Exists replaces scope but keeps managementClass
        /// bound to IIsWebService for CreateNewSite. A duplicate ServerComment returns false
        /// without creating anything. ServerAutoStart 0 asks for the site not to start
        /// automatically, and no bindings are given.
        /// </summary>
        public bool Create(string siteName)
        {
            try
            {
                ConnectClass("IIsWebService");
                if (Exists(siteName)) return false;
                inParams = managementClass.GetMethodParameters("CreateNewSite");
                inParams["ServerComment"] = siteName;
                inParams["ServerAutoStart"] = 0;
                managementClass.InvokeMethod("CreateNewSite", inParams, null);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// The binding array comes from ServerBindings, which uses the scope that Exists just set.
        /// Unlike the single-argument overload, this one leaves ServerAutoStart unset.
        /// </summary>
        public bool Create(string siteName, uint port, string defaultDoc, string[] footerUrls, string defaultFooter)
        {
            try
            {
                ConnectClass("IIsWebService");
                if (Exists(siteName)) return false;
                inParams = managementClass.GetMethodParameters("CreateNewSite");
                inParams["ServerComment"] = siteName;
                inParams["ServerBindings"] = ServerBindings(port);
                inParams["DefaultDoc"] = defaultDoc;
                inParams["DocFooterURL"] = footerUrls;
                inParams["DefaultDocFooter"] = defaultFooter;
                managementClass.InvokeMethod("CreateNewSite", inParams, null);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Only the first site with this ServerComment is changed. Its binding list is replaced
        /// with the single port binding, and the document and footer settings are overwritten with
        /// the given values.
        /// </summary>
        public bool Update(string siteName, uint port, string defaultDoc, string[] footerUrls, string defaultFooter)
        {
            try
            {
                results = Query("SELECT * FROM IIsWebServerSetting WHERE ServerComment = \'" + EscapeWql(siteName) + "\'", "IIsWebServer");
                foreach (ManagementObject site in results)
                {
                    inParams = site.GetMethodParameters("Set");
                    inParams["ServerBindings"] = ServerBindings(port);
                    inParams["DefaultDoc"] = defaultDoc;
                    inParams["DocFooterURL"] = footerUrls;
                    inParams["DefaultDocFooter"] = defaultFooter;
                    site.InvokeMethod("Set", inParams, null);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes only the first IIsWebServerSetting row with this ServerComment and returns false
        /// when there is none.
        /// </summary>
        public bool Remove(string siteName)
        {
            try
            {
                results = Query("SELECT * FROM IIsWebServerSetting WHERE ServerComment = \'" + EscapeWql(siteName) + "\'", "Delete");
                foreach (ManagementObject site in results)
                {
                    site.Delete();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Directory names are matched as "site/dir", with each part escaped separately and a
        /// literal slash between them. For example, site Shop and dir img query Name = 'Shop/img'.
        /// </summary>
        public bool IsMember(string siteName, string dirName)
        {
            try
            {
                results = Query("SELECT Path FROM IIsWebVirtualDirSetting WHERE Name = \'" + EscapeWql(siteName) + "/" + EscapeWql(dirName) + "\'");
                string path;
                foreach (ManagementObject dir in results)
                {
                    path = dir["Path"].ToString();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// IIsWebVirtualDir is bound first, and the Exists and IsMember lookups keep that binding.
        /// The call fails with false if the site is missing or the directory already exists. The
        /// new directory gets the given path and a fixed AccessFlags of 3600.
        /// </summary>
        public bool AddMember(string siteName, string dirName, string path)
        {
            try
            {
                ConnectClass("IIsWebVirtualDir");
                if (!Exists(siteName)) return false;
                if (IsMember(siteName, dirName)) return false;
                inParams = managementClass.GetMethodParameters("Create");
                inParams["Type"] = "IIsWebVirtualDirSetting";
                inParams["Container"] = siteName;
                inParams["Name"] = dirName;
                inParams["Path"] = path;
                inParams["AccessFlags"] = 3600;
                managementClass.InvokeMethod("Create", inParams, null);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Only Path is changed, and only on the first matching virtual directory.
        /// </summary>
        public bool UpdateMember(string siteName, string dirName, string path)
        {
            try
            {
                results = Query("SELECT * FROM IIsWebVirtualDirSetting WHERE Name = \'" + EscapeWql(siteName) + "/" + EscapeWql(dirName) + "\'", "IIsWebVirtualDir");
                foreach (ManagementObject dir in results)
                {
                    inParams = dir.GetMethodParameters("Set");
                    inParams["Path"] = path;
                    dir.InvokeMethod("Set", inParams, null);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes the first matching virtual-directory setting; no match gives false.
        /// </summary>
        public bool RemoveMember(string siteName, string dirName)
        {
            try
            {
                results = Query("SELECT * FROM IIsWebVirtualDirSetting WHERE Name = \'" + EscapeWql(siteName) + "/" + EscapeWql(dirName) + "\'", "Delete");
                foreach (ManagementObject dir in results)
                {
                    dir.Delete();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Creates an IIsWebDirectorySetting through the IIsWebVirtualDir class's Create method,
        /// with an empty Path and the caller's AccessFlags text. The foreach acts as an "any" test:
        /// a single existing row returns false.
        /// </summary>
        public bool AddMemberLabel(string siteName, string dirName, string accessFlags)
        {
            try
            {
                ConnectClass("IIsWebVirtualDir");
                if (!Exists(siteName)) return false;
                results = Query("SELECT * FROM IIsWebDirectorySetting WHERE Name = \'" + EscapeWql(siteName) + "/" + EscapeWql(dirName) + "\'");
                foreach (ManagementObject dir in results) return false;
                inParams = managementClass.GetMethodParameters("Create");
                inParams["Type"] = "IIsWebDirectorySetting";
                inParams["Container"] = siteName;
                inParams["Name"] = dirName;
                inParams["Path"] = "";
                inParams["AccessFlags"] = accessFlags;
                managementClass.InvokeMethod("Create", inParams, null);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Only AccessFlags is rewritten, on the first matching directory setting.
        /// </summary>
        public bool UpdateMemberLabel(string siteName, string dirName, string accessFlags)
        {
            try
            {
                results = Query("SELECT * FROM IIsWebDirectorySetting WHERE Name = \'" + EscapeWql(siteName) + "/" + EscapeWql(dirName) + "\'", "IIsWebDirectory");
                foreach (ManagementObject dir in results)
                {
                    inParams = dir.GetMethodParameters("Set");
                    inParams["AccessFlags"] = accessFlags;
                    dir.InvokeMethod("Set", inParams, null);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes the first matching IIsWebDirectorySetting row, or returns false if none matches.
        /// </summary>
        public bool RemoveMemberLabel(string siteName, string dirName)
        {
            try
            {
                results = Query("SELECT * FROM IIsWebDirectorySetting WHERE Name = \'" + EscapeWql(siteName) + "/" + EscapeWql(dirName) + "\'", "Delete");
                foreach (ManagementObject dir in results)
                {
                    dir.Delete();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Creates an IIsApplicationPoolSetting named "site/pool" with the given identity type. It
        /// returns false if the site is missing or a pool with that name already exists, using the
        /// same "any row" test as AddMemberLabel.
        /// </summary>
        public bool AddMemberFlag(string siteName, string poolName, string identityType)
        {
            try
            {
                ConnectClass("IIsWebVirtualDir");
                if (!Exists(siteName)) return false;
                results = Query("SELECT * FROM IIsApplicationPoolSetting WHERE Name = \'" + EscapeWql(siteName) + "/" + EscapeWql(poolName) + "\'");
                foreach (ManagementObject pool in results) return false;
                inParams = managementClass.GetMethodParameters("Create");
                inParams["Type"] = "IIsApplicationPoolSetting";
                inParams["Container"] = siteName;
                inParams["Name"] = poolName;
                inParams["AppPoolIdentityType"] = identityType;
                managementClass.InvokeMethod("Create", inParams, null);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Only AppPoolIdentityType is changed, on the first matching pool.
        /// </summary>
        public bool UpdateMemberFlag(string siteName, string poolName, string identityType)
        {
            try
            {
                results = Query("SELECT * FROM IIsApplicationPoolSetting WHERE Name = \'" + EscapeWql(siteName) + "/" + EscapeWql(poolName) + "\'", "IIsApplicationPool");
                foreach (ManagementObject pool in results)
                {
                    inParams = pool.GetMethodParameters("Set");
                    inParams["AppPoolIdentityType"] = identityType;
                    pool.InvokeMethod("Set", inParams, null);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes the first matching pool setting; no match gives false.
        /// </summary>
        public bool RemoveMemberFlag(string siteName, string poolName)
        {
            try
            {
                results = Query("SELECT * FROM IIsApplicationPoolSetting WHERE Name = \'" + EscapeWql(siteName) + "/" + EscapeWql(poolName) + "\'", "Delete");
                foreach (ManagementObject pool in results)
                {
                    pool.Delete();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
