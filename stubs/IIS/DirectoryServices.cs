// Stand-in for IIS (see README): the ADSI classes of System.DirectoryServices that IISManager calls,
// over the metabase %WINDIR%\system32\inetsrv\MetaBase.xml (see MetaBase.xml beside this file).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private readonly string machine;
        private readonly string location;
        private readonly Dictionary<string, object> changes = new Dictionary<string, object>();

        /// <summary>
        /// The class of a key that Children.Add made and CommitChanges has not written yet.
        /// </summary>
        internal string newClassName;

        public DirectoryEntry(string path)
        {
            string rest = path.Substring("IIS://".Length);
            int slash = rest.IndexOf('/');
            machine = rest.Substring(0, slash);
            location = rest.Substring(slash);
        }

        public string Name
        {
            get { return location.Substring(location.LastIndexOf('/') + 1); }
        }

        public string Path
        {
            get { return "IIS://" + machine + location; }
        }

        public string SchemaClassName
        {
            get { return newClassName ?? Key(Load()).Name.LocalName; }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(this); }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        private static string MetaBase
        {
            get { return Environment.ExpandEnvironmentVariables(@"%WINDIR%\system32\inetsrv\MetaBase.xml"); }
        }

        private static XDocument Load()
        {
            return XDocument.Load(MetaBase);
        }

        private static bool Under(string location, string parent)
        {
            return location.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase);
        }

        private static XElement Find(XDocument metabase, string location)
        {
            return metabase.Root.Elements().FirstOrDefault(
                key => string.Equals((string)key.Attribute("Location"), location, StringComparison.OrdinalIgnoreCase));
        }

        private XElement Key(XDocument metabase)
        {
            XElement key = Find(metabase, location);
            if (key == null)
            {
                throw new InvalidOperationException("The metabase has no key " + location + ".");
            }
            return key;
        }

        /// <summary>
        /// The child keys as they stand now.
        /// </summary>
        internal List<DirectoryEntry> ChildEntries()
        {
            XDocument metabase = Load();
            Key(metabase);
            return metabase.Root.Elements()
                .Select(key => (string)key.Attribute("Location"))
                .Where(child => Under(child, location) && child.IndexOf('/', location.Length + 1) < 0)
                .Select(child => new DirectoryEntry("IIS://" + machine + child))
                .ToList();
        }

        internal object GetValue(string name)
        {
            object value;
            if (changes.TryGetValue(name, out value) || newClassName != null)
            {
                return value;
            }
            return (string)Key(Load()).Attribute(name);
        }

        internal void SetValue(string name, object value)
        {
            changes[name] = value;
        }

        public void CommitChanges()
        {
            XDocument metabase = Load();
            if (newClassName != null && Find(metabase, location) == null)
            {
                metabase.Root.Add(new XElement(newClassName, new XAttribute("Location", location)));
            }
            XElement key = Key(metabase);
            foreach (KeyValuePair<string, object> change in changes)
            {
                key.SetAttributeValue(change.Key, change.Value);
            }
            metabase.Save(MetaBase);
            changes.Clear();
            newClassName = null;
        }

        /// <summary>
        /// Only Delete, AppCreate and AppCreate3 are handled, each saved straight to the file, and
        /// any other name throws NotSupportedException; the real Invoke calls the named method on
        /// the native ADSI object.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            XDocument metabase = Load();
            XElement key = Key(metabase);
            switch (methodName)
            {
                case "Delete":
                    string child = location + "/" + args[1];
                    metabase.Root.Elements()
                        .Where(k => string.Equals((string)k.Attribute("Location"), child, StringComparison.OrdinalIgnoreCase)
                                    || Under((string)k.Attribute("Location"), child))
                        .Remove();
                    break;
                case "AppCreate":
                    key.SetAttributeValue("AppRoot", location);
                    key.SetAttributeValue("AppIsolated", Convert.ToBoolean(args[0]) ? 0 : 1);
                    break;
                case "AppCreate3":
                    key.SetAttributeValue("AppRoot", location);
                    key.SetAttributeValue("AppIsolated", args[0]);
                    key.SetAttributeValue("AppPoolId", args[1]);
                    string pool = "/W3SVC/AppPools/" + args[1];
                    if (Convert.ToBoolean(args[2]) && Find(metabase, pool) == null)
                    {
                        metabase.Root.Add(new XElement("IIsApplicationPool", new XAttribute("Location", pool)));
                    }
                    break;
                default:
                    throw new NotSupportedException(methodName);
            }
            metabase.Save(MetaBase);
            return null;
        }

        /// <summary>
        /// Empty here; the real DirectoryEntry releases its native ADSI object on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        public IEnumerator GetEnumerator()
        {
            return parent.ChildEntries().GetEnumerator();
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            DirectoryEntry found = parent.ChildEntries().FirstOrDefault(
                child => string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase)
                         && child.SchemaClassName == schemaClassName);
            if (found == null)
            {
                throw new InvalidOperationException("No " + schemaClassName + " " + name + " under " + parent.Path + ".");
            }
            return found;
        }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            return new DirectoryEntry(parent.Path + "/" + name) { newClassName = schemaClassName };
        }
    }

    public class PropertyCollection
    {
        private readonly DirectoryEntry entry;

        internal PropertyCollection(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(entry, propertyName); }
        }
    }

    public class PropertyValueCollection
    {
        private readonly DirectoryEntry entry;
        private readonly string propertyName;

        internal PropertyValueCollection(DirectoryEntry entry, string propertyName)
        {
            this.entry = entry;
            this.propertyName = propertyName;
        }

        public object Value
        {
            get { return entry.GetValue(propertyName); }
        }

        /// <summary>
        /// The index is ignored and the whole property becomes the one value, unlike the real
        /// collection, where the index picks one of several values and the indexer can also be
        /// read.
        /// </summary>
        public object this[int index]
        {
            set { entry.SetValue(propertyName, value); }
        }
    }
}

/// <summary>
/// inetinfo.exe: an empty program, there for its FileVersion.
/// </summary>
static class Inetinfo
{
    static void Main()
    {
    }
}
