// Stand-in for the workflow management web service of the host document system (WFManageService, the
// SOAP service whose client is 003's WFManageService/WFManageServiceProxy.Designer.cs), which can't be had
// here: a small SOAP 1.1 server (document/literal, namespace http://tempuri.org/) on HttpListener that works
// on the document system stand-in's data through its API (the file named by DeloWF.DataFile): services
// (WF_SERVICE), workflow libraries and their process types (WF_LIBRARY, WF_PROCESS_TYPE), process
// configurations (WF_PROCESS_CONFIG) and the object map (BRIRARIA_OBJECTS); ExecuteUpgrade hands on to
// the engine's WorkflowManager. Start: mono WFManageService.exe (stop with Ctrl+C or kill).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Workflow.Activities;
using System.Xml.Linq;
using System.Xml.Serialization;
using Briraria.Delo.App;
using Briraria.Delo.Common;
using Briraria.Delo.Common.Config;
using Briraria.Delo96.Api.Entities;

namespace WFManageService
{
    /// <summary>
    /// Serves SOAP calls over HttpListener. Main listens on the first argument, or else on the
    /// WFManage.Prefix setting, and hands each request to a thread-pool worker. Handle then picks
    /// the Service method named by the local name of the body's first element. Each parameter is
    /// deserialized with XmlSerializer from the child element of the same name in the tempuri
    /// namespace, and a missing child passes null. The call runs under a lock on the Service type,
    /// so operations never overlap. A result is serialized as &lt;name&gt;Result inside
    /// &lt;name&gt;Response, and any exception becomes a Fault with status 500. Every Service
    /// operation opens the configured alias through Db and drops the work context afterwards.
    /// Assemblies that fail to resolve are looked up as &lt;name&gt;.dll in DeloWF.LibraryDir.
    /// </summary>
    public static class Program
    {
        public const string Ns = "http://tempuri.org/";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        public static string Setting(string name, string def)
        {
            var s = ConfigurationManager.GetSection("CustomAppSettings") as CustomAppSettings;
            return s == null ? def : s.GetConfigValue(name, def);
        }

        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : Setting("WFManage.Prefix", "http://localhost:8090/"));
            listener.Start();
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => FindLibrary(new AssemblyName(e.Name).Name);
            Console.WriteLine("WFManageService: {0}", string.Join(" ", listener.Prefixes));
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private static Assembly FindLibrary(string name)
        {
            var dir = Setting("DeloWF.LibraryDir", "");
            var path = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, name + ".dll");
            return path != null && File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }

        /// <summary>One SOAP call: the body's element names the method, its children the parameters.</summary>
        private static void Handle(HttpListenerContext context)
        {
            XElement answer;
            try
            {
                var call = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                var method = typeof(Service).GetMethod(call.Name.LocalName);
                if (method == null) throw new InvalidOperationException("Нет операции " + call.Name.LocalName);
                var args = method.GetParameters().Select(p =>
                {
                    var e = call.Element(XName.Get(p.Name, Ns));
                    return e == null ? null : new XmlSerializer(p.ParameterType, new XmlRootAttribute(p.Name) { Namespace = Ns }).Deserialize(System.Xml.XmlReader.Create(new StringReader(e.ToString())));
                }).ToArray();
                object result;
                lock (typeof(Service))
                    try { result = method.Invoke(new Service(), args); }
                    catch (TargetInvocationException e) { throw e.InnerException; }
                answer = new XElement(XName.Get(method.Name + "Response", Ns));
                if (method.ReturnType != typeof(void))
                {
                    var doc = new XDocument();
                    using (var w = doc.CreateWriter())
                        new XmlSerializer(method.ReturnType, new XmlRootAttribute(method.Name + "Result") { Namespace = Ns }).Serialize(w, result);
                    answer.Add(doc.Root);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                context.Response.StatusCode = 500;
                answer = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", e.Message));
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            using (var output = context.Response.OutputStream)
                new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", answer))).Save(output);
        }
    }

    public enum WF_SERVICE_STATE { Stopped, Starting, Started, Stopping }

    public enum EntityStateEnum { Unchanged, Added, Modified, Deleted }

    [XmlType(Namespace = Program.Ns)]
    public class WF_SERVICE
    {
        public int ISN_SERVICE; public string DISPLAY_NAME; public string SERVICE_HOST; public int? SERVICE_PORT; public bool ENABLED; public WF_SERVICE_STATE STATE;
    }

    [XmlType(Namespace = Program.Ns)]
    public class BRIRARIA_OBJECTS { public int ISN_BRIRARIA_OBJECTS; public string OBJECT_NAME; public string KEY_NAME; }

    [XmlType(Namespace = Program.Ns)]
    public class WF_LIBRARY { public int ISN_LIBRARY; public string STRONG_NAME; public WF_PROCESS_TYPE[] PROCESS_TYPES; }

    [XmlType(Namespace = Program.Ns)]
    public class WF_PROCESS_TYPE { public int ISN_PROCESS_TYPE; public string PROCESS_TYPE_NAME; public string PROCESS_TYPE_DESCRIPTION; public bool DELETED; }

    [XmlType(Namespace = Program.Ns)]
    public class WF_PROCESS_CONFIG
    {
        public int ISN_PROCESS_CONFIG; public int ISN_SERVICE; public int ISN_PROCESS_TYPE; public int? KIND_OBJECT; public string CONTENTS; public EntityStateEnum EntityState;
    }

    /// <summary>The operations; each works in a work context of its own on the alias's data.</summary>
    public class Service
    {
        private static T Db<T>(Func<T> work)
        {
            Facade.Open(Program.Setting("DeloWF.Alias", "DELO"));
            try { return work(); }
            finally { WorkContext.DropCurrent(); }
        }

        private static List<T> All<T>(string table) where T : EntityBase { return EntityHelper.Search<T>(new SearchArguments(table)); }

        private static void Save(params EntityBase[] entities)
        {
            var changes = new Changes();
            foreach (var e in entities) changes.Put(e);
            changes.Save();
        }

        public WF_SERVICE[] GetServiceList()
        {
            return Db(() => All<WF_SERVICE_Entity>("WF_SERVICE").Select(s => new WF_SERVICE
            {
                ISN_SERVICE = s.ISN_SERVICE, DISPLAY_NAME = s.DISPLAY_NAME, SERVICE_HOST = s.SERVICE_HOST,
                SERVICE_PORT = s.SERVICE_PORT, ENABLED = s.ENABLED != 0, STATE = (WF_SERVICE_STATE)(int)s.STATE
            }).ToArray());
        }

        /// <summary>Enables the service (its engine starts it); the service's state is returned.</summary>
        public WF_SERVICE_STATE ServiceRun(int isnService) { return Enable(isnService, 1); }

        /// <summary>Disables the service (its engine stops it).</summary>
        public WF_SERVICE_STATE ServiceStop(int isnService) { return Enable(isnService, 0); }

        private static WF_SERVICE_STATE Enable(int isnService, int enabled)
        {
            return Db(() =>
            {
                var service = EntityHelper.Load<WF_SERVICE_Entity>(new WF_SERVICE_Ref(isnService));
                if (service == null) throw new ArgumentException("Нет сервиса с ISN_SERVICE=" + isnService);
                service.ENABLED = enabled;
                Save(service);
                return (WF_SERVICE_STATE)(int)service.STATE;
            });
        }

        public BRIRARIA_OBJECTS[] GetBrirariaObjectList()
        {
            var table = new DataTable();
            Db(() => { WorkContext.Current.Head.Fill("wf_briraria_objects_map", table.Merge); return 0; });
            return table.Rows.Cast<DataRow>().Select(r => new BRIRARIA_OBJECTS
            {
                ISN_BRIRARIA_OBJECTS = Convert.ToInt32(r["isn_briraria_objects"]), OBJECT_NAME = (string)r["object_name"], KEY_NAME = Convert.ToString(r["key_name"])
            }).ToArray();
        }

        public WF_LIBRARY[] GetLibraryList()
        {
            return Db(() => All<WF_LIBRARY_Entity>("WF_LIBRARY").Select(l => new WF_LIBRARY
            {
                ISN_LIBRARY = l.ISN_LIBRARY, STRONG_NAME = l.STRONG_NAME,
                PROCESS_TYPES = l.WF_PROCESS_TYPE_List.Select(t => new WF_PROCESS_TYPE
                {
                    ISN_PROCESS_TYPE = t.ISN_PROCESS_TYPE, PROCESS_TYPE_NAME = t.PROCESS_TYPE_NAME,
                    PROCESS_TYPE_DESCRIPTION = t.PROCESS_TYPE_DESCRIPTION, DELETED = t.DELETED != 0
                }).ToArray()
            }).ToArray());
        }

        /// <summary>
        /// Registers a library (the assembly's bytes): its row under the assembly's full name (the row of an
        /// earlier version of the same assembly is reused), a process type for each workflow class (types the
        /// assembly no longer has are marked deleted); the assembly is written to DeloWF.LibraryDir when set.
        /// </summary>
        public void LibraryLoad(byte[] library)
        {
            var assembly = Assembly.Load(library);
            var name = assembly.GetName();
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var workflows = types.Where(t => t.IsPublic && !t.IsAbstract && IsWorkflow(t)).ToList();
            var dir = Program.Setting("DeloWF.LibraryDir", "");
            if (!string.IsNullOrEmpty(dir))
                File.WriteAllBytes(Path.Combine(dir, name.Name + ".dll"), library);
            Db(() =>
            {
                var lib = All<WF_LIBRARY_Entity>("WF_LIBRARY").FirstOrDefault(l => new AssemblyName(l.STRONG_NAME).Name == name.Name);
                if (lib == null)
                    lib = new WF_LIBRARY_Entity { _State = Briraria.Delo.Common.EntityStateEnum.New };
                lib.STRONG_NAME = name.FullName;
                foreach (var type in lib.WF_PROCESS_TYPE_List)
                    type.DELETED = workflows.Any(w => w.FullName == type.PROCESS_TYPE_NAME) ? 0 : 1;
                foreach (var w in workflows.Where(w => lib.WF_PROCESS_TYPE_List.All(t => t.PROCESS_TYPE_NAME != w.FullName)))
                {
                    var description = (DescriptionAttribute)Attribute.GetCustomAttribute(w, typeof(DescriptionAttribute));
                    var type = EntityUpdateHelper.AppendChild<WF_PROCESS_TYPE_Entity>(lib);
                    type._State = Briraria.Delo.Common.EntityStateEnum.New;
                    type.PROCESS_TYPE_NAME = w.FullName;
                    type.PROCESS_TYPE_DESCRIPTION = description != null && description.Description != "" ? description.Description : w.Name;
                }
                Save(lib);
                return 0;
            });
        }

        /// <summary>A workflow class, found by its base classes only (its fields' types need not load here).</summary>
        private static bool IsWorkflow(Type type)
        {
            for (var b = type.BaseType; b != null; b = b.BaseType)
                if (b == typeof(SequentialWorkflowActivity)) return true;
            return false;
        }

        /// <summary>Deletes a library with its process types and their configurations.</summary>
        public void LibraryDelete(int isnLibrary)
        {
            Db(() =>
            {
                var lib = EntityHelper.Load<WF_LIBRARY_Entity>(new WF_LIBRARY_Ref(isnLibrary));
                if (lib == null) throw new ArgumentException("Нет библиотеки с ISN_LIBRARY=" + isnLibrary);
                var configs = All<WF_PROCESS_CONFIG_Entity>("WF_PROCESS_CONFIG").Where(c => lib.WF_PROCESS_TYPE_List.Any(t => t.ISN_PROCESS_TYPE == c.ISN_PROCESS_TYPE)).ToList();
                foreach (var c in configs) c._State = Briraria.Delo.Common.EntityStateEnum.Deleted;
                lib._State = Briraria.Delo.Common.EntityStateEnum.Deleted;
                Save(configs.Cast<EntityBase>().Concat(new[] { lib }).ToArray());
                return 0;
            });
        }

        public WF_PROCESS_CONFIG[] GetConfigList(int isnService)
        {
            return Db(() => All<WF_PROCESS_CONFIG_Entity>("WF_PROCESS_CONFIG").Where(c => c.ISN_SERVICE == isnService).Select(ToConfig).ToArray());
        }

        private static WF_PROCESS_CONFIG ToConfig(WF_PROCESS_CONFIG_Entity c)
        {
            return new WF_PROCESS_CONFIG { ISN_PROCESS_CONFIG = c.ISN_PROCESS_CONFIG, ISN_SERVICE = c.ISN_SERVICE, ISN_PROCESS_TYPE = c.ISN_PROCESS_TYPE, KIND_OBJECT = c.KIND_OBJECT, CONTENTS = c.CONTENTS };
        }

        /// <summary>Applies the configurations as their EntityState says, in one transaction; returns those kept, with their ISNs.</summary>
        public WF_PROCESS_CONFIG[] ConfigUpdate(WF_PROCESS_CONFIG[] configs)
        {
            return Db(() =>
            {
                var entities = new List<WF_PROCESS_CONFIG_Entity>();
                foreach (var c in configs ?? new WF_PROCESS_CONFIG[0])
                {
                    var e = c.EntityState == EntityStateEnum.Added
                        ? new WF_PROCESS_CONFIG_Entity { _State = Briraria.Delo.Common.EntityStateEnum.New }
                        : EntityHelper.Load<WF_PROCESS_CONFIG_Entity>(new WF_PROCESS_CONFIG_Ref(c.ISN_PROCESS_CONFIG));
                    if (e == null) throw new ArgumentException("Нет конфигурации с ISN_PROCESS_CONFIG=" + c.ISN_PROCESS_CONFIG);
                    if (c.EntityState == EntityStateEnum.Deleted)
                        e._State = Briraria.Delo.Common.EntityStateEnum.Deleted;
                    else if (c.EntityState != EntityStateEnum.Unchanged)
                    {
                        e.ISN_SERVICE = c.ISN_SERVICE;
                        e.ISN_PROCESS_TYPE = c.ISN_PROCESS_TYPE;
                        e.KIND_OBJECT = c.KIND_OBJECT;
                        e.CONTENTS = c.CONTENTS;
                    }
                    entities.Add(e);
                }
                WorkContext.Current.Head.BeginDbTran();
                try
                {
                    WorkContext.Current.Head.GetDBLock("WF_CONFIG_UPDATE_LOCK");
                    Save(entities.ToArray());
                    WorkContext.Current.Head.Commit();
                }
                catch { WorkContext.Current.Head.Rollback(); throw; }
                return entities.Where(e => !e.IsState(Briraria.Delo.Common.EntityStateEnum.Deleted)).Select(ToConfig).ToArray();
            });
        }

        /// <summary>Runs methodName of typeName on the engine's upgrade runtime (the engine must not be running here).</summary>
        public void ExecuteUpgrade(string typeName, string methodName)
        {
            new Briraria.Delo96.WF.Services.WorkflowManager().ExecuteUpgrade(typeName, methodName);
        }
    }
}
