// Stand-in for the host document system's API (Briraria.Delo.*), which can't be had here:
// entities and references, and the one generic mechanism that keeps them as rows of the data file.
// An entity X_Entity is a row of table X: its simple properties are columns (an enum is stored as its
// number), a List<Y_Entity> property named Y_List holds the rows of table Y that carry X's key columns.
// [Keys] names the key columns; X_Ref holds the key values in that order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Briraria.Delo96.Api;

namespace Briraria.Delo.Common
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class KeysAttribute : Attribute
    {
        public KeysAttribute(params string[] names) { Names = names; }
        public string[] Names { get; private set; }
    }

    /// <summary>
    /// How a list's rows are bound to the owner when not by the owner's key columns:
    /// "CHILD_COLUMN=OWNER_COLUMN" or "CHILD_COLUMN='constant'".
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class LinkAttribute : Attribute
    {
        public LinkAttribute(params string[] pairs) { Pairs = pairs; }
        public string[] Pairs { get; private set; }
    }

    public enum EntityStateEnum { Unchanged, New, Updated, Deleted }

    public enum LoadOptions { None, ForEdit }

    [Serializable]
    public abstract class EntityBase
    {
        internal Dictionary<string, string> _loaded = new Dictionary<string, string>();
        internal Dictionary<string, string> _extra = new Dictionary<string, string>();

        /// <summary>A column of the row that no property holds (additional fields), or null.</summary>
        protected string Extra(string column)
        {
            string v;
            return _extra.TryGetValue(column, out v) ? v : null;
        }

        protected EntityBase()
        {
            foreach (var p in EntityMeta.Of(GetType()).Lists)
                p.SetValue(this, Activator.CreateInstance(p.PropertyType));
            _loaded = EntityMeta.Of(GetType()).Texts(this);
        }

        public EntityStateEnum _State { get; set; }

        public bool IsState(EntityStateEnum state) { return _State == state; }

        public EntityBaseRef Ref { get { return EntityMeta.Of(GetType()).MakeRef(this); } }

        /// <summary>True when the other entity holds the same values, its rows included.</summary>
        public bool SameAs(EntityBase other)
        {
            return other != null && other.GetType() == GetType() &&
                EntityMeta.ToRow(this).ToString() == EntityMeta.ToRow(other).ToString();
        }

        /// <summary>Sets a column by name.</summary>
        public void SetVal(string column, object value)
        {
            var p = EntityMeta.Of(GetType()).Column(column);
            p.SetValue(this, Store.FromText(Store.ToText(value), p.PropertyType));
        }

        public override string ToString() { return GetType().Name + " " + Ref; }
    }

    [Serializable]
    public abstract class EntityBaseRef
    {
        private readonly object[] _keys;

        protected EntityBaseRef(params object[] keys) { _keys = keys; }

        internal object[] Keys { get { return _keys; } }

        public string GetEntityName() { return GetType().Name.Substring(0, GetType().Name.Length - "_Ref".Length); }

        /// <summary>The value of a key column.</summary>
        public object this[string column]
        {
            get
            {
                var i = Array.IndexOf(EntityMeta.Of(EntitiesFactory.GetEntityType(GetEntityName())).Keys, column);
                if (i < 0) throw AppTrace.Err("У ссылки {0} нет ключевого поля {1}.", GetEntityName(), column);
                return _keys[i];
            }
        }

        public override bool Equals(object obj) { return obj != null && obj.GetType() == GetType() && obj.ToString() == ToString(); }

        public bool SameAs(EntityBaseRef other) { return Equals(other); }

        protected T Key<T>(int i) { return (T)_keys[i]; }

        public override int GetHashCode() { return ToString().GetHashCode(); }

        public override string ToString() { return GetEntityName() + "(" + string.Join(",", _keys.Select(Store.ToText)) + ")"; }
    }

    public static class EntityExtensions
    {
        /// <summary>The entity loaded again from the database.</summary>
        public static T Reload<T>(this T entity, LoadOptions options) where T : EntityBase
        {
            return (T)EntityHelper.Load<EntityBase>(entity.Ref);
        }

        /// <summary>A callback that adds the rows of a named command or search to the list.</summary>
        public static FillCallback TakeResult<T>(this List<T> list) where T : EntityBase
        {
            return new EntityFillHelper(list, typeof(T)).TakeResult;
        }
    }

    /// <summary>How an entity type maps to its table.</summary>
    internal sealed class EntityMeta
    {
        private static readonly Dictionary<Type, EntityMeta> Cache = new Dictionary<Type, EntityMeta>();
        public readonly Type Type;
        public readonly string Table;
        public readonly string[] Keys;
        public readonly PropertyInfo[] Columns;
        public readonly PropertyInfo[] Lists;

        private EntityMeta(Type type)
        {
            Type = type;
            Table = type.Name.EndsWith("_Entity") ? type.Name.Substring(0, type.Name.Length - 7) : type.Name;
            var keys = type.GetCustomAttributes(typeof(KeysAttribute), true).Cast<KeysAttribute>().FirstOrDefault();
            Keys = keys == null ? new string[0] : keys.Names;
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.Name != "_State").ToArray();
            Lists = props.Where(p => ChildType(p.PropertyType) != null).ToArray();
            Columns = props.Where(p => IsSimple(p.PropertyType)).ToArray();
        }

        public static EntityMeta Of(Type type)
        {
            lock (Cache)
            {
                EntityMeta meta;
                if (!Cache.TryGetValue(type, out meta))
                    Cache[type] = meta = new EntityMeta(type);
                return meta;
            }
        }

        private static bool IsSimple(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(byte[]);
        }

        public static Type ChildType(Type t)
        {
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) &&
                typeof(EntityBase).IsAssignableFrom(t.GetGenericArguments()[0]) ? t.GetGenericArguments()[0] : null;
        }

        public PropertyInfo Column(string name)
        {
            var p = Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (p == null) throw AppTrace.Err("У сущности {0} нет поля {1}.", Table, name);
            return p;
        }

        public Dictionary<string, string> Texts(EntityBase e)
        {
            return Columns.ToDictionary(c => c.Name, c => Store.ToText(c.GetValue(e, null)));
        }

        public EntityBaseRef MakeRef(EntityBase e)
        {
            var refType = EntitiesFactory.GetRefType(Table);
            var ctor = refType.GetConstructors().First(c => c.GetParameters().Length == Keys.Length);
            var ps = ctor.GetParameters();
            return (EntityBaseRef)ctor.Invoke(Keys.Select((k, i) =>
                Store.FromText(Store.ToText(Column(k).GetValue(e, null)), ps[i].ParameterType)).ToArray());
        }

        /// <summary>The row that a reference points at, or null.</summary>
        public XElement Find(XDocument doc, object[] keys)
        {
            return Rows.Of(doc, Table).FirstOrDefault(r => Keys.Select((k, i) => r.Is(k, keys[i])).All(b => b));
        }

        public XElement Find(XDocument doc, EntityBase e)
        {
            return Find(doc, Keys.Select(k => Column(k).GetValue(e, null)).ToArray());
        }

        /// <summary>Rows of another table bound to this row: rows holding this row's key, or the row whose key this row holds.</summary>
        public static IEnumerable<XElement> Related(XDocument doc, XElement row, string table)
        {
            var owner = EntitiesFactory.FindEntityType(row.Name.LocalName);
            var list = owner == null ? null : Of(owner).Lists.FirstOrDefault(l => Of(ChildType(l.PropertyType)).Table == table);
            if (list != null)
                return Of(owner).ChildRows(doc, row, list);
            var other = EntitiesFactory.FindEntityType(table);
            var keys = other != null ? Of(other).Keys : new string[0];
            if (keys.Length > 0 && keys.All(k => row.Get(k) != null))
                return Rows.Of(doc, table).Where(r => keys.All(k => r.Is(k, row.Get(k))));
            var own = EntitiesFactory.FindEntityType(row.Name.LocalName);
            var ownKeys = own != null ? Of(own).Keys : new string[0];
            return Rows.Of(doc, table).Where(r => ownKeys.Length > 0 && ownKeys.All(k => r.Is(k, row.Get(k))));
        }

        /// <summary>The (child column, value) pairs that bind a list's rows to the owner row.</summary>
        public IEnumerable<KeyValuePair<string, string>> Link(PropertyInfo list, XElement owner)
        {
            var link = (LinkAttribute)Attribute.GetCustomAttribute(list, typeof(LinkAttribute));
            if (link == null)
                return Keys.Select(k => new KeyValuePair<string, string>(k, owner.Get(k)));
            return link.Pairs.Select(p => p.Split('=')).Select(p => new KeyValuePair<string, string>(p[0],
                p[1].StartsWith("'") ? p[1].Trim('\'') : owner.Get(p[1])));
        }

        public IEnumerable<XElement> ChildRows(XDocument doc, XElement owner, PropertyInfo list)
        {
            var pairs = Link(list, owner).ToList();
            return Rows.Of(doc, Of(ChildType(list.PropertyType)).Table).Where(r => pairs.All(p => r.Is(p.Key, p.Value)));
        }

        public EntityBase Materialize(XDocument doc, XElement row)
        {
            var e = (EntityBase)Activator.CreateInstance(Type, true);
            foreach (var c in Columns)
                c.SetValue(e, Store.FromText(row.Get(c.Name), c.PropertyType));
            foreach (var a in row.Attributes().Where(a => Columns.All(c => c.Name != a.Name.LocalName)))
                e._extra[a.Name.LocalName] = a.Value;
            foreach (var l in Lists)
            {
                var childMeta = Of(ChildType(l.PropertyType));
                var list = (IList)l.GetValue(e, null);
                foreach (var child in ChildRows(doc, row, l))
                    list.Add(childMeta.Materialize(doc, child));
            }
            e._loaded = Texts(e);
            e._State = EntityStateEnum.Unchanged;
            return e;
        }

        /// <summary>The entity as a row, its child rows inside (for comparing).</summary>
        public static XElement ToRow(EntityBase e)
        {
            var meta = Of(e.GetType());
            var row = new XElement(meta.Table);
            foreach (var c in meta.Columns) row.Set(c.Name, c.GetValue(e, null));
            foreach (var l in meta.Lists)
                foreach (EntityBase child in (IList)l.GetValue(e, null)) row.Add(ToRow(child));
            return row;
        }

        /// <summary>Writes the entity (and its child entities) as its state says.</summary>
        public static void Save(XDocument doc, EntityBase e, XElement parentRow, PropertyInfo parentList)
        {
            var meta = Of(e.GetType());
            if (parentRow != null)
                foreach (var p in Of(EntitiesFactory.FindEntityType(parentRow.Name.LocalName)).Link(parentList, parentRow))
                    if (meta.Columns.Any(c => c.Name == p.Key))
                        e.SetVal(p.Key, p.Value);
            var row = e._State == EntityStateEnum.New ? null : meta.Find(doc, e);
            if (e._State == EntityStateEnum.Deleted)
            {
                if (row != null) DeleteRow(doc, row);
                return;
            }
            if (e._State == EntityStateEnum.New)
            {
                if (meta.Keys.Length == 1 && meta.Column(meta.Keys[0]).PropertyType == typeof(int) && (int)meta.Column(meta.Keys[0]).GetValue(e, null) == 0)
                    meta.Column(meta.Keys[0]).SetValue(e, Rows.NextIsn(doc, meta.Table, meta.Keys[0]));
                var values = new List<object>();
                foreach (var c in meta.Columns) { values.Add(c.Name); values.Add(c.GetValue(e, null)); }
                row = Rows.Insert(doc, meta.Table, values.ToArray());
            }
            else if (row != null)
            {
                var now = meta.Texts(e);
                var changed = new List<object>();
                foreach (var c in now.Where(c => { string old; return !e._loaded.TryGetValue(c.Key, out old) || old != c.Value; }))
                { changed.Add(c.Key); changed.Add(c.Value); }
                if (changed.Count > 0) Rows.Update(doc, row, changed.ToArray());
            }
            if (row == null) return;
            foreach (var l in meta.Lists)
                foreach (EntityBase child in ((IList)l.GetValue(e, null)).Cast<EntityBase>().ToList())
                    Save(doc, child, row, l);
            e._loaded = meta.Texts(e);
            e._State = EntityStateEnum.Unchanged;
        }

        /// <summary>Deletes a row and the rows of its entity's lists.</summary>
        public static void DeleteRow(XDocument doc, XElement row)
        {
            var type = EntitiesFactory.FindEntityType(row.Name.LocalName);
            if (type != null)
                foreach (var l in Of(type).Lists)
                    foreach (var child in Of(type).ChildRows(doc, row, l).ToList())
                        DeleteRow(doc, child);
            Rows.Delete(doc, row);
        }

        /// <summary>Rows as a table: a column per attribute, typed int where every value is a number.</summary>
        public static DataTable ToTable(IEnumerable<XElement> rows)
        {
            var list = rows.ToList();
            var table = new DataTable();
            var names = list.SelectMany(r => r.Attributes().Select(a => a.Name.LocalName)).Distinct().ToList();
            foreach (var n in names)
            {
                var values = list.Select(r => r.Get(n)).Where(v => v != null).ToList();
                int i;
                var isInt = values.Count > 0 && values.All(v => int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i));
                table.Columns.Add(n, isInt ? typeof(int) : typeof(string));
            }
            table.ExtendedProperties["rows"] = list;
            foreach (var r in list)
                table.Rows.Add(names.Select(n => r.Get(n) == null ? (object)DBNull.Value :
                    table.Columns[n].DataType == typeof(int) ? (object)int.Parse(r.Get(n), CultureInfo.InvariantCulture) : r.Get(n)).ToArray());
            return table;
        }
    }

    /// <summary>Turns the rows a command or search returns into entities of a type, added to a list.</summary>
    public class EntityFillHelper
    {
        private readonly IList _list;
        private readonly Type _type;

        public EntityFillHelper(IList list, Type entityType) { _list = list; _type = entityType; }

        public static EntityFillHelper Create<T>(List<T> list) where T : EntityBase { return new EntityFillHelper(list, typeof(T)); }

        public void TakeResult(DataTable result)
        {
            var rows = (List<XElement>)result.ExtendedProperties["rows"];
            var meta = EntityMeta.Of(_type);
            var doc = WorkContext.Current.Db.Doc;
            foreach (var row in rows)
                _list.Add(meta.Materialize(doc, new XElement(meta.Table, row.Attributes())));
        }
    }

    public class DataTableFillHelper
    {
        private readonly DataTable _table;

        public DataTableFillHelper(DataTable table) { _table = table; }

        public void TakeResult(DataTable result) { _table.Merge(result); }
    }

    /// <summary>Arguments of a named command, by name (in order of adding).</summary>
    [Serializable]
    public class CmdArguments : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();

        public CmdArguments() { }

        /// <summary>Name, value, name, value...</summary>
        public CmdArguments(params object[] nameValuePairs)
        {
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
                Add((string)nameValuePairs[i], nameValuePairs[i + 1]);
        }

        /// <summary>An object's properties (e.g. an anonymous object): a value per property name.</summary>
        public CmdArguments(object values)
        {
            foreach (var p in values.GetType().GetProperties()) Add(p.Name, p.GetValue(values, null));
        }

        internal static CmdArguments Positional(object[] args)
        {
            var result = new CmdArguments();
            for (int i = 0; args != null && i < args.Length; i++) result.Add("@" + i, args[i]);
            return result;
        }

        public void Add(string name, object value) { this[name] = value; }

        public object this[string name]
        {
            get
            {
                var i = _items.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
                return i < 0 ? null : _items[i].Value;
            }
            set
            {
                var i = _items.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
                if (i < 0) _items.Add(new KeyValuePair<string, object>(name, value));
                else _items[i] = new KeyValuePair<string, object>(name, value);
            }
        }

        public bool Contains(string name) { return _items.Any(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)); }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return _items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public override string ToString() { return string.Join(", ", _items.Select(p => p.Key + "=" + Store.ToText(p.Value))); }
    }

    /// <summary>
    /// Search criteria: "ENTITY.TABLE.COLUMN" (TABLE may be a table bound to the entity) or "ENTITY.COLUMN",
    /// each with a value: "a|b|" (any of), "" (no value), "=isnotnull", or the value itself.
    /// </summary>
    [Serializable]
    public class SearchArguments
    {
        public SearchArguments() { Criteria = new Dictionary<string, string>(); }

        public SearchArguments(string result) : this() { Result = result; }

        /// <summary>Name, value pairs; "$Result" names the entity.</summary>
        public SearchArguments(params object[] nameValuePairs) : this()
        {
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
            {
                if ((string)nameValuePairs[i] == "$Result") Result = (string)nameValuePairs[i + 1];
                else AppendCriterion((string)nameValuePairs[i], Store.ToText(nameValuePairs[i + 1]));
            }
        }

        public string Result { get; set; }

        public bool UseBindParams { get; set; }

        public Dictionary<string, string> Criteria { get; private set; }

        public void AppendCriterion(string name, string value) { Criteria[name] = value; }

        internal IEnumerable<XElement> Find(XDocument doc, string entity)
        {
            var rows = Rows.Of(doc, entity);
            foreach (var c in Criteria)
            {
                var parts = c.Key.Split('.');
                var table = parts.Length > 2 ? parts[1] : entity;
                var column = parts[parts.Length - 1];
                var value = c.Value;
                if (column == "ISN")
                {
                    var type = EntitiesFactory.FindEntityType(table);
                    column = type != null && EntityMeta.Of(type).Columns.Any(p => p.Name == "ISN_NODE") ? "ISN_NODE" : "ISN_LCLASSIF";
                }
                rows = table == entity
                    ? rows.Where(r => Matches(r.Get(column), value))
                    : rows.Where(r => EntityMeta.Related(doc, r, table).Any(t => Matches(t.Get(column), value)));
            }
            return rows.ToList();
        }

        private static bool Matches(string actual, string criterion)
        {
            if (criterion == "=isnotnull") return !string.IsNullOrEmpty(actual);
            if (string.IsNullOrEmpty(criterion) || criterion == "=isnull") return string.IsNullOrEmpty(actual);
            return criterion.Split('|').Where(v => v.Length > 0)
                .Any(v => string.Equals(v, actual, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Typed search criteria: a path of properties gives "ENTITY.TABLE.COLUMN".</summary>
    public class Query<T> where T : EntityBase
    {
        internal readonly SearchArguments Args = new SearchArguments(EntityMeta.Of(typeof(T)).Table);

        public void SetCriterion<TValue>(Expression<Func<T, TValue>> path, object value)
        {
            Args.AppendCriterion(Name(path.Body), Store.ToText(value));
        }

        /// <summary>A text criterion; the text is matched whole, without regard to case.</summary>
        public void TextCriterion(Expression<Func<T, string>> path, string text, bool exact)
        {
            Args.AppendCriterion(Name(path.Body), text ?? "");
        }

        private static string Name(Expression body)
        {
            var entity = EntityMeta.Of(typeof(T)).Table;
            var column = ((MemberExpression)body).Member.Name;
            var table = entity;
            for (var e = ((MemberExpression)body).Expression; e != null && e.NodeType != ExpressionType.Parameter;)
            {
                var call = e as MethodCallExpression; // list[0]
                var member = (MemberExpression)(call != null ? call.Object : e);
                table = Regex.Replace(member.Member.Name, "_List$", "");
                e = member.Expression;
            }
            return entity + "." + table + "." + column;
        }
    }

    public static class EntityHelper
    {
        /// <summary>The entity a reference points at, or null.</summary>
        public static T Load<T>(EntityBaseRef entityRef) where T : EntityBase
        {
            if (entityRef == null) return null;
            var meta = EntityMeta.Of(EntitiesFactory.GetEntityType(entityRef.GetEntityName()));
            var doc = WorkContext.Current.Db.Doc;
            var row = meta.Find(doc, entityRef.Keys);
            return row == null ? null : (T)meta.Materialize(doc, row);
        }

        public static T LoadForEdit<T>(EntityBaseRef entityRef) where T : EntityBase
        {
            return Load<T>(entityRef);
        }

        public static List<T> Search<T>(SearchArguments args) where T : EntityBase
        {
            var meta = EntityMeta.Of(typeof(T));
            var doc = WorkContext.Current.Db.Doc;
            return args.Find(doc, meta.Table).Select(r => (T)meta.Materialize(doc, r)).ToList();
        }

        public static List<T> Search<T>(Query<T> query) where T : EntityBase
        {
            return Search<T>(query.Args);
        }
    }

    /// <summary>Entities to write together, in one transaction.</summary>
    public class Changes
    {
        private readonly List<EntityBase> _entities = new List<EntityBase>();

        public void Put(EntityBase entity) { _entities.Add(entity); }

        public void Save()
        {
            WorkContext.Current.Db.Write(doc =>
            {
                foreach (var e in _entities) EntityMeta.Save(doc, e, null, null);
                return 0;
            });
        }
    }

    public static class EntityUpdateHelper
    {
        public static T CreateEmpty<T>() where T : EntityBase, new()
        {
            return new T();
        }

        /// <summary>A new entity added to the parent's list of that type, with the parent's key.</summary>
        public static T AppendChild<T>(EntityBase parent) where T : EntityBase, new()
        {
            var child = new T();
            var pm = EntityMeta.Of(parent.GetType());
            var list = pm.Lists.First(l => EntityMeta.ChildType(l.PropertyType) == typeof(T));
            foreach (var p in pm.Link(list, EntityMeta.ToRow(parent)).Where(p => EntityMeta.Of(typeof(T)).Columns.Any(c => c.Name == p.Key)))
                child.SetVal(p.Key, p.Value);
            ((IList)list.GetValue(parent, null)).Add(child);
            return child;
        }
    }
}
