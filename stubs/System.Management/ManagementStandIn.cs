// Stand-in for the WMI client (System.Management) and for the site server's WMI provider.
// Mono's System.Management throws NotImplementedException and there is no site server here, so
// this assembly keeps what is put into each namespace path (host included, case-insensitive) for
// the life of the process and answers "SELECT * FROM Class [WHERE Property = value]" over it.
// Only the members that the library calls are here.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum AuthenticationLevel
    {
        PacketPrivacy
    }

    public enum ImpersonationLevel
    {
        Impersonate
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public SecureString SecurePassword { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class ManagementPath
    {
        internal readonly string m_path;

        public ManagementPath(string path)
        {
            m_path = path;
        }
    }

    public class ObjectQuery
    {
        internal readonly string m_query;

        public ObjectQuery(string query)
        {
            m_query = query;
        }
    }

    public class ManagementScope
    {
        // Everything put, by namespace path (\\host\namespace, lower case).
        private static readonly Dictionary<string, List<ManagementObject>> S_Namespaces = new Dictionary<string, List<ManagementObject>>();

        private readonly string m_path;
        private List<ManagementObject> m_objects;

        /// <summary>
        /// The options are ignored in this stub, whereas the real class uses them for logon and
        /// authentication when it connects.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            m_path = path;
        }

        public void Connect()
        {
            // This stub only checks the shape of the path and opens an in-process list. The real
            // Connect reaches WMI on that host, so a name such as \\siteserver fails there but
            // succeeds here.
            if (m_path == null || !Regex.IsMatch(m_path, @"^\\\\[^\\]+\\[^\\]+"))
                throw new ArgumentException("Not a namespace path: " + m_path);

            lock (S_Namespaces)
            {
                string key = m_path.ToLowerInvariant();
                if (!S_Namespaces.TryGetValue(key, out m_objects))
                    S_Namespaces[key] = m_objects = new List<ManagementObject>();
            }
        }

        internal void Put(ManagementObject instance)
        {
            if (m_objects == null)
                Connect();
            lock (S_Namespaces)
            {
                if (!m_objects.Contains(instance))
                    m_objects.Add(instance);
            }
        }

        internal List<ManagementObject> Select(Func<ManagementObject, bool> match)
        {
            if (m_objects == null)
                Connect();
            lock (S_Namespaces)
            {
                return m_objects.FindAll(o => match(o));
            }
        }
    }

    public class ManagementClass
    {
        private readonly ManagementScope m_scope;
        private readonly string m_className;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            m_scope = scope;
            m_className = path.m_path;
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(m_scope, m_className);
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly ManagementScope m_scope;
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal readonly string m_className;

        internal ManagementObject(ManagementScope scope, string className)
        {
            m_scope = scope;
            m_className = className;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                m_properties.TryGetValue(propertyName, out value);
                return value;
            }
            // Any property name is accepted here, and an unknown one reads as null, whereas the
            // real class throws ManagementException for a property its class lacks.
            set { m_properties[propertyName] = value; }
        }

        public void Put()
        {
            // Put stores this very instance, so later changes to it show up in queries; the real
            // Put writes to WMI.
            m_scope.Put(this);
        }

        // Nothing is held outside the process, so there is nothing to release.
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : ReadOnlyCollection<ManagementObject>, IDisposable
    {
        internal ManagementObjectCollection(IList<ManagementObject> objects) : base(objects)
        {
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex S_Query = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(?:'([^']*)'|([^\s']+)))?\s*$", RegexOptions.IgnoreCase);

        private readonly ManagementScope m_scope;
        private readonly ObjectQuery m_query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            m_scope = scope;
            m_query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match query = S_Query.Match(m_query.m_query);
            if (!query.Success)
                throw new ArgumentException("Query not supported: " + m_query.m_query);

            string className = query.Groups[1].Value;
            string property = query.Groups[2].Success ? query.Groups[2].Value : null;
            string value = query.Groups[3].Success ? query.Groups[3].Value : query.Groups[4].Value;

            return new ManagementObjectCollection(m_scope.Select(o =>
                string.Equals(o.m_className, className, StringComparison.OrdinalIgnoreCase)
                && (property == null || string.Equals(Convert.ToString(o[property]), value, StringComparison.OrdinalIgnoreCase))));
        }

        public void Dispose()
        {
        }
    }
}
