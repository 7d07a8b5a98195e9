// Stand-in for WMI (System.Management): the host's device inventory and event service. Instances
// come from JSON files in a folder (one file <Class>.json per WMI class, an array of objects);
// WQL SELECT queries filter them. Only the members the suite calls.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery()
        {
        }

        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery()
        {
        }

        public SelectQuery(string query) : base(query)
        {
        }
    }

    public class WqlEventQuery : ObjectQuery
    {
        public WqlEventQuery()
        {
        }

        public WqlEventQuery(string query) : base(query)
        {
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            this.properties = properties;
        }

        public PropertyData this[string name]
        {
            get
            {
                PropertyData found = properties.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    throw new ManagementException("Not found");
                }
                return found;
            }
        }

        public int Count
        {
            get { return properties.Count; }
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One WMI object: a JSON object whose nested objects are objects again.
    /// </summary>
    public class ManagementBaseObject
    {
        private readonly List<PropertyData> properties = new List<PropertyData>();

        internal ManagementBaseObject(JObject json)
        {
            foreach (JProperty property in json.Properties())
            {
                properties.Add(new PropertyData(property.Name, Convert(property.Value)));
            }
        }

        private static object Convert(JToken token)
        {
            if (token is JObject)
            {
                return new ManagementBaseObject((JObject)token);
            }
            if (token is JArray)
            {
                List<object> items = new List<object>();
                foreach (JToken item in (JArray)token)
                {
                    items.Add(Convert(item));
                }
                return items.ToArray();
            }
            return ((JValue)token).Value;
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(properties); }
        }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(JObject json) : base(json)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// The instances of the queried class whose properties satisfy the WHERE clause, with the
        /// selected properties.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Wql wql = Wql.Parse(query.QueryString);
            List<ManagementObject> result = new List<ManagementObject>();
            string file = Path.Combine(Wql.DataFolder, wql.ClassName + ".json");
            if (File.Exists(file))
            {
                foreach (JObject instance in JArray.Parse(File.ReadAllText(file)))
                {
                    if (wql.Matches(instance))
                    {
                        result.Add(new ManagementObject(wql.Select(instance)));
                    }
                }
            }
            return new ManagementObjectCollection(result);
        }

        public void Dispose()
        {
        }
    }
}
