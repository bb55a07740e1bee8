// Stand-in for WMI (System.Management; Mono's throws NotImplementedException). It answers
// "SELECT p1, p2 FROM Class [WHERE Prop = value]" from the machine description, machine.xml
// beside this assembly, whose elements are the instances of each class.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex QueryPattern = new Regex(
            @"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*=\s*'?(?<value>[^']*?)'?)?\s*$",
            RegexOptions.IgnoreCase);
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) : this("root\\cimv2", queryString) { }

        /// <summary>
        /// The scope is ignored, so every namespace answers from the same machine description,
        /// where WMI would query the namespace named.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match query = QueryPattern.Match(_query);
            // An unparsable query, or a property the instance lacks, raises
            // InvalidOperationException here, where System.Management raises ManagementException.
            if (!query.Success) throw new InvalidOperationException("Invalid query");
            string[] properties = query.Groups["properties"].Value.Split(',').Select(p => p.Trim()).ToArray();
            string machine = Path.Combine(Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location), "machine.xml");
            ManagementObjectCollection result = new ManagementObjectCollection();
            foreach (XElement instance in XDocument.Load(machine).Root.Elements(query.Groups["class"].Value))
            {
                if (query.Groups["property"].Success && (string)instance.Attribute(query.Groups["property"].Value) != query.Groups["value"].Value)
                    continue;
                ManagementObject managementObject = new ManagementObject();
                foreach (string property in properties)
                {
                    XAttribute attribute = instance.Attribute(property);
                    if (attribute == null) throw new InvalidOperationException("Invalid query");
                    managementObject.Properties[property] = attribute.Value;
                }
                result.Add(managementObject);
            }
            return result;
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return Properties[propertyName]; }
        }

        public void Dispose() { }
    }
}
