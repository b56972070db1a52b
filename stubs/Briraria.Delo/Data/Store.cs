// Stand-in for the host document system's API (Briraria.Delo.*), which can't be had here:
// the document system's database. All tables live in one XML file, <Delo><TABLE COLUMN="value" .../>...</Delo>,
// one element per row (a missing attribute is NULL). Its path is the CustomAppSettings value DeloWF.DataFile
// (relative to the program's folder); a missing file is created from the seed built into this assembly.
// Readers see the last committed file; a transaction works on its own copy under a lock file
// (<data file>.lock, shared by threads, application domains and processes) and writes the file on commit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Briraria.Delo.Common.Config;

namespace Briraria.Delo.Common
{
    internal sealed class Store
    {
        public const string DataFileSetting = "DeloWF.DataFile";
        private static readonly Dictionary<string, Store> Stores = new Dictionary<string, Store>();
        private readonly object _sync = new object();
        private readonly string _path;
        private XDocument _committed;
        private DateTime _stamp;
        private long _length;

        private Store(string path) { _path = path; }

        public static Store ForAlias(string alias)
        {
            var settings = CustomAppSettings.Current;
            var file = settings == null ? null : settings.GetConfigValue(DataFileSetting, null);
            if (string.IsNullOrEmpty(file))
                throw AppTrace.Err("Не задан файл данных БД Дело для алиаса '{0}': параметр {1} в секции CustomAppSettings.", alias, DataFileSetting);
            var path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file));
            lock (Stores)
            {
                Store store;
                if (!Stores.TryGetValue(path, out store))
                    Stores[path] = store = new Store(path);
                return store;
            }
        }

        /// <summary>Where file contents (attachments, signatures) are kept: a folder beside the data file.</summary>
        public string FilesDir { get { return _path + ".files"; } }

        /// <summary>The last committed data; read only.</summary>
        public XDocument Committed()
        {
            lock (_sync)
            {
                var info = new FileInfo(_path);
                if (_committed == null || !info.Exists || info.LastWriteTimeUtc != _stamp || info.Length != _length)
                    _committed = Read();
                return _committed;
            }
        }

        /// <summary>Reads the file (made from the seed when missing); retries while another writer replaces it.</summary>
        public XDocument Read()
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    EnsureExists();
                    var info = new FileInfo(_path);
                    var stamp = info.LastWriteTimeUtc;
                    var length = info.Length;
                    XDocument doc;
                    using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        doc = XDocument.Load(stream);
                    lock (_sync) { _stamp = stamp; _length = length; }
                    return doc;
                }
                catch (Exception e) when ((e is IOException || e is XmlException) && attempt < 50)
                {
                    Thread.Sleep(20);
                }
            }
        }

        /// <summary>Makes the data file from the seed when it is missing.</summary>
        public void EnsureExists()
        {
            if (File.Exists(_path)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using (var lk = Lock())
            {
                if (File.Exists(_path)) return;
                using (var seed = typeof(Store).Assembly.GetManifestResourceStream("Briraria.Delo.Seed.Delo.xml"))
                using (var file = new FileStream(_path, FileMode.CreateNew))
                    seed.CopyTo(file);
                AppTrace.Info("Файл данных БД Дело создан из начальных данных: {0}", _path);
            }
        }

        /// <summary>Takes the writers' lock; disposing the result releases it.</summary>
        public IDisposable Lock()
        {
            var lockPath = _path + ".lock";
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try
                {
                    return new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (IOException)
                {
                    // A lock left by a process that died is taken over after ten minutes.
                    var held = new FileInfo(lockPath);
                    if (held.Exists && held.LastWriteTimeUtc < DateTime.UtcNow.AddMinutes(-10))
                        try { File.Delete(lockPath); } catch (IOException) { }
                    if (DateTime.UtcNow > deadline)
                        throw AppTrace.Err("Файл данных БД Дело занят другой транзакцией: {0}", lockPath);
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>Writes the data (the caller holds the lock) and makes it the committed state.</summary>
        public void Write(XDocument doc)
        {
            var temp = _path + ".tmp";
            doc.Save(temp);
            if (File.Exists(_path))
                File.Replace(temp, _path, null);
            else
                File.Move(temp, _path);
            var info = new FileInfo(_path);
            lock (_sync)
            {
                _committed = new XDocument(doc);
                _stamp = info.LastWriteTimeUtc;
                _length = info.Length;
            }
        }

        // Values as the file holds them.

        public static string ToText(object value)
        {
            if (value == null || value is DBNull) return null;
            if (value is string) return (string)value;
            if (value is byte[]) return Convert.ToBase64String((byte[])value);
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            if (value is Enum) return Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? "1" : "0";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object FromText(string text, Type type)
        {
            var u = Nullable.GetUnderlyingType(type) ?? type;
            if (text == null || (text.Length == 0 && u != typeof(string)))
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (u == typeof(string) || u == typeof(object)) return text;
            if (u == typeof(byte[])) return Convert.FromBase64String(text);
            if (u == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None);
            if (u.IsEnum) return Enum.ToObject(u, long.Parse(text, CultureInfo.InvariantCulture));
            if (u == typeof(bool)) return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            return Convert.ChangeType(text, u, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Row helpers over the data document.</summary>
    internal static class Rows
    {
        public static IEnumerable<XElement> Of(XDocument doc, string table)
        {
            return doc.Root.Elements(table);
        }

        public static string Get(this XElement row, string column)
        {
            var a = row.Attribute(column);
            return a == null ? null : a.Value;
        }

        public static int? Int(this XElement row, string column)
        {
            var v = row.Get(column);
            return string.IsNullOrEmpty(v) ? (int?)null : int.Parse(v, CultureInfo.InvariantCulture);
        }

        public static void Set(this XElement row, string column, object value)
        {
            row.SetAttributeValue(column, Store.ToText(value));
        }

        public static bool Is(this XElement row, string column, object value)
        {
            return string.Equals(row.Get(column), Store.ToText(value), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Next number for an ISN column of a table; a number once given is never given again.</summary>
        public static int NextIsn(XDocument doc, string table, string column)
        {
            var name = table + "." + column;
            var seq = Of(doc, "SEQUENCE").FirstOrDefault(r => r.Get("NAME") == name);
            if (seq == null)
                doc.Root.AddFirst(seq = new XElement("SEQUENCE", new XAttribute("NAME", name)));
            var next = Math.Max(seq.Int("VALUE") ?? 0, Of(doc, table).Select(r => r.Int(column) ?? 0).DefaultIfEmpty(0).Max()) + 1;
            seq.Set("VALUE", next);
            return next;
        }

        public static XElement Insert(XDocument doc, string table, params object[] columnValues)
        {
            var row = new XElement(table);
            for (int i = 0; i + 1 < columnValues.Length; i += 2)
                row.Set((string)columnValues[i], columnValues[i + 1]);
            doc.Root.Add(row);
            Triggers.Changed(doc, row, EVNT_QUEUE_KIND_Values.Create);
            return row;
        }

        public static void Update(XDocument doc, XElement row, params object[] columnValues)
        {
            for (int i = 0; i + 1 < columnValues.Length; i += 2)
                row.Set((string)columnValues[i], columnValues[i + 1]);
            Triggers.Changed(doc, row, EVNT_QUEUE_KIND_Values.Change);
        }

        public static void Delete(XDocument doc, XElement row)
        {
            Triggers.Changed(doc, row, EVNT_QUEUE_KIND_Values.Delete);
            row.Remove();
        }
    }

    internal static class EVNT_QUEUE_KIND_Values
    {
        public const int Create = 1, Change = 2, Delete = 3;
    }

    /// <summary>
    /// What the document system's triggers do: a change to a row of an object listed in BRIRARIA_OBJECTS
    /// queues an event (EVNT_QUEUE_ITEM) for every event subscriber (EVNT_SUBSCRIPTION); a change to a row
    /// of an object's list (a project's visa rows, say) is also a change of that object. A new card (document or
    /// project) gets its row of additional requisites' values (AR_RC_VALUE, AR_PRJ_VALUE), as every card has one.
    /// </summary>
    internal static class Triggers
    {
        public static void Changed(XDocument doc, XElement row, int kindEvent)
        {
            var table = row.Name.LocalName;
            if (kindEvent == EVNT_QUEUE_KIND_Values.Create && (table == "DOC_RC" || table == "PRJ_RC"))
            {
                var key = table == "DOC_RC" ? "ISN_DOC" : "ISN_PRJ";
                doc.Root.Add(new XElement(table == "DOC_RC" ? "AR_RC_VALUE" : "AR_PRJ_VALUE", new XAttribute(key, row.Get(key))));
            }
            foreach (var obj in Rows.Of(doc, "BRIRARIA_OBJECTS").ToList())
            {
                if (obj.Get("OBJECT_NAME") == table)
                    Queue(doc, obj, row, kindEvent);
                else
                {
                    var owner = Briraria.Delo96.Api.EntitiesFactory.FindEntityType(obj.Get("OBJECT_NAME"));
                    if (owner == null) continue;
                    var meta = EntityMeta.Of(owner);
                    foreach (var list in meta.Lists.Where(l => EntityMeta.Of(EntityMeta.ChildType(l.PropertyType)).Table == table))
                        foreach (var parent in Rows.Of(doc, meta.Table).Where(p => meta.Link(list, p).All(k => row.Is(k.Key, k.Value))).ToList())
                            Queue(doc, obj, parent, EVNT_QUEUE_KIND_Values.Change);
                }
            }
        }

        private static void Queue(XDocument doc, XElement obj, XElement row, int kindEvent)
        {
            var keyValue = row.Get(obj.Get("KEY_NAME"));
            int n;
            var objectId = int.TryParse(keyValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? "ISN#" + n : keyValue;
            foreach (var s in Rows.Of(doc, "EVNT_SUBSCRIPTION").ToList())
            {
                var item = new XElement("EVNT_QUEUE_ITEM");
                item.Set("ISN_SUBSCRIPTION", s.Get("ISN_SUBSCRIPTION"));
                item.Set("ISN_EVENT", Rows.NextIsn(doc, "EVNT_QUEUE_ITEM", "ISN_EVENT"));
                item.Set("KIND_EVENT", kindEvent);
                item.Set("KIND_OBJECT", obj.Get("ISN_BRIRARIA_OBJECTS"));
                item.Set("OBJECT_ID", objectId);
                item.Set("DUE_DOCGROUP", row.Get("DUE_DOCGROUP"));
                item.Set("EVENT_DATE", DateTime.Now);
                doc.Root.Add(item);
            }
        }
    }
}
