// Stand-in for the host document system's API (Briraria.Delo96.Api.*), which can't be had here:
// entity types by name, stored procedures, the custom storage and the licence (always refused).
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Common;

namespace Briraria.Delo96.Api
{
    public static class EntitiesFactory
    {
        private const string Ns = "Briraria.Delo96.Api.Entities.";

        internal static Type FindEntityType(string name) { return typeof(EntitiesFactory).Assembly.GetType(Ns + name + "_Entity"); }

        public static Type GetEntityType(string name) { return Get(name + "_Entity"); }

        public static Type GetRefType(string name) { return Get(name + "_Ref"); }

        public static Type GetListType(string name) { return typeof(List<>).MakeGenericType(GetEntityType(name)); }

        private static Type Get(string typeName)
        {
            var type = typeof(EntitiesFactory).Assembly.GetType(Ns + typeName);
            if (type == null) throw AppTrace.Err("Неизвестный тип сущности {0}.", typeName);
            return type;
        }
    }

    /// <summary>Runs a stored procedure of the document system (see Api/Commands.cs) in the current context.</summary>
    public static class ProcHelper
    {
        public static void Execute(string procName, CmdArguments args)
        {
            WorkContext.Current.Head.Execute(procName, args);
        }
    }
}

namespace Briraria.Delo96.Api.Entities.Helpers
{
    /// <summary>Lists of strings kept under an id, with the object that owns them (table CUSTOM_STORAGE).</summary>
    public static class CUSTOM_STORAGE_Helper
    {
        public static List<string> Load(string id)
        {
            return Rows.Of(WorkContext.Current.Db.Doc, "CUSTOM_STORAGE").Where(r => r.Get("ID") == id)
                .OrderBy(r => r.Int("ORDERNUM")).Select(r => r.Get("VALUE")).ToList();
        }

        /// <summary>Replaces the values kept under the id; returns them.</summary>
        public static List<string> Save(string id, IEnumerable<string> values, int kindObject, string objectId)
        {
            var list = values.ToList();
            return WorkContext.Current.Db.Write(doc =>
            {
                foreach (var r in Rows.Of(doc, "CUSTOM_STORAGE").Where(r => r.Get("ID") == id).ToList())
                    Rows.Delete(doc, r);
                for (int i = 0; i < list.Count; i++)
                    Rows.Insert(doc, "CUSTOM_STORAGE", "ID", id, "ORDERNUM", i, "VALUE", list[i], "KIND_OBJECT", kindObject, "OBJECT_ID", objectId);
                return list;
            });
        }
    }
}

namespace Briraria.Delo96.Api.License
{
    public enum DeloSubSystem { Workflow }

    public class SysContext
    {
        public static SysContext Current { get { return new SysContext(); } }

        public SYS_PARMS SYS_PARMS { get { return new SYS_PARMS(); } }
    }

    /// <summary>System parameters. The licence is never granted by this stand-in.</summary>
    public class SYS_PARMS
    {
        public string LicenseError { get { return "Лицензия документной системы отсутствует (заменитель её не выдаёт)."; } }

        public bool Licensed(DeloSubSystem subSystem) { return false; }

        public SystemParms SystemParms
        {
            get
            {
                var row = Rows.Of(WorkContext.Current.Db.Doc, "SYS_PARMS").FirstOrDefault();
                return new SystemParms { DB_CLOSED = row == null ? 0 : row.Int("DB_CLOSED") ?? 0 };
            }
        }
    }

    public class SystemParms
    {
        public int DB_CLOSED { get; set; }
    }
}
