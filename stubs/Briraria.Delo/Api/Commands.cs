// Stand-in for the host document system's API (Briraria.Delo.*), which can't be had here:
// the named commands and stored procedures that the engine and the activities run through
// IHead.Execute/Fill/FetchScalar, each doing its work on the data file's rows.
// Positional arguments arrive as "@0", "@1"...; Fill commands return rows, Execute commands a count.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Workflow.Runtime;
using System.Xml.Linq;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Common
{
    internal static partial class Commands
    {
        private delegate object Command(Head head, CmdArguments a);

        private static readonly Dictionary<string, Command> All = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        private static void Read(string name, Func<XDocument, CmdArguments, object> body)
        {
            All[name] = (head, a) => body(head.Doc, a);
        }

        private static void Write(string name, Func<XDocument, CmdArguments, Head, object> body)
        {
            All[name] = (head, a) => head.Write(doc => body(doc, a, head));
        }

        public static object Run(Head head, string name, CmdArguments args)
        {
            Command command;
            if (!All.TryGetValue(name, out command))
                throw AppTrace.Err("Неизвестная команда БД Дело: {0}", name);
            return command(head, args);
        }

        private static IEnumerable<XElement> T(XDocument doc, string table) { return Rows.Of(doc, table); }

        private static string S(object value) { return Store.ToText(value); }

        private static int Count(IEnumerable<XElement> rows, Action<XElement> each)
        {
            var list = rows.ToList();
            list.ForEach(each);
            return list.Count;
        }

        private static int DeleteAll(XDocument doc, IEnumerable<XElement> rows)
        {
            return Count(rows, r => EntityMeta.DeleteRow(doc, r));
        }

        private static IEnumerable<XElement> ServiceInstances(XDocument doc, object isnService)
        {
            return T(doc, "WF_INSTANCE").Where(r => r.Is("ISN_SERVICE", isnService));
        }

        private static IEnumerable<XElement> ServiceSubscriptions(XDocument doc, object isnService)
        {
            var instances = new HashSet<string>(ServiceInstances(doc, isnService).Select(r => r.Get("ISN_INSTANCE")));
            return T(doc, "WF_SUBSCRIPTION").Where(r => instances.Contains(r.Get("ISN_INSTANCE")));
        }

        private static void Locked(Head head, string what)
        {
            head.GetDBLock(what);
        }

        static Commands()
        {
            // The engine's commands.
            Read("wf_briraria_objects_map", (doc, a) => T(doc, "BRIRARIA_OBJECTS").Select(r => new XElement("ROW",
                new XAttribute("isn_briraria_objects", r.Get("ISN_BRIRARIA_OBJECTS")),
                new XAttribute("object_name", r.Get("OBJECT_NAME")),
                new XAttribute("key_name", r.Get("KEY_NAME") ?? ""))).ToList());
            Read("wf_service_find_by_service_name", (doc, a) => T(doc, "WF_SERVICE").Where(r => r.Is("DISPLAY_NAME", a["@0"])).ToList());
            Read("wf_get_user_isn_by_user_id", (doc, a) => T(doc, "USER_CL").Where(r => r.Is("ORACLE_ID", a["@0"]))
                .Select(r => (object)r.Int("ISN_LCLASSIF")).FirstOrDefault());
            Read("wf_process_config_find_by_wf_instance", (doc, a) =>
            {
                var instance = ServiceInstances(doc, a["@0"]).FirstOrDefault(r => r.Is("INSTANCE_ID", a["@1"]));
                return T(doc, "WF_PROCESS_CONFIG").Where(r => instance != null && r.Is("ISN_SERVICE", a["@0"])
                    && r.Is("ISN_PROCESS_TYPE", instance.Get("ISN_PROCESS_TYPE"))).ToList();
            });
            Read("wf_process_config_find_by_kind_object", (doc, a) =>
                T(doc, "WF_PROCESS_CONFIG").Where(r => r.Is("ISN_SERVICE", a["@0"]) && r.Is("KIND_OBJECT", a["@1"])).ToList());
            Read("evnt_queue_item_find_by_isn_service", (doc, a) =>
            {
                var subscriptions = new HashSet<string>(T(doc, "EVNT_SUBSCRIPTION").Where(r => r.Is("ISN_SERVICE", a["@0"])).Select(r => r.Get("ISN_SUBSCRIPTION")));
                return T(doc, "EVNT_QUEUE_ITEM").Where(r => subscriptions.Contains(r.Get("ISN_SUBSCRIPTION"))).OrderBy(r => r.Int("ISN_EVENT")).ToList();
            });
            Read("wf_subscription_find_by_filter", (doc, a) =>
            {
                // (isn_service, kind_object, object_id, due_docgroup, kind_event, flags): "*" in a subscription means any.
                string objectId = S(a["@2"]), due = S(a["@3"]) ?? "", flags = "," + S(a["@5"]) + ",";
                return ServiceSubscriptions(doc, a["@0"]).Where(r => r.Is("KIND_OBJECT", a["@1"])
                    && (r.Get("OBJECT_ID") == "*" || r.Get("OBJECT_ID") == objectId)
                    && (r.Get("DUE_DOCGROUP") == null || r.Get("DUE_DOCGROUP") == "*" || due.StartsWith(r.Get("DUE_DOCGROUP"), StringComparison.OrdinalIgnoreCase))
                    && (r.Get("KIND_EVENT") == null || r.Is("KIND_EVENT", a["@4"]))
                    && (string.IsNullOrEmpty(r.Get("FLAG")) || flags.IndexOf("," + r.Get("FLAG") + ",", StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            });
            Read("wf_instance_find_by_state", (doc, a) => ServiceInstances(doc, a["@0"]).Where(r => r.Is("STATE", a["@1"])).ToList());
            Read("wf_subscription_find_by_state", (doc, a) => ServiceSubscriptions(doc, a["@0"]).Where(r => r.Is("STATE", a["@1"])).ToList());
            Read("wf_instance_find_with_requested_action", (doc, a) => ServiceInstances(doc, a["@0"])
                .Where(r => (r.Int("REQUESTED_ACTION") ?? 0) != (int)WF_INSTANCE_ACTION.None).ToList());
            Read("wf_instance_find_by_instance_id", (doc, a) => ServiceInstances(doc, a["@0"]).Where(r => r.Is("INSTANCE_ID", a["@1"])).ToList());
            Read("wf_subscription_find_by_instance", (doc, a) => T(doc, "WF_SUBSCRIPTION").Where(r => r.Is("ISN_INSTANCE", a["@0"])).ToList());
            Read("wf_instance_find_unblocked_and_running", (doc, a) => ServiceInstances(doc, a["@0"]).Where(i =>
                T(doc, "WF_INSTANCE_STATE").Any(s => i.Get("INSTANCE_ID") != null && s.Is("STATE_ID", i.Get("INSTANCE_ID"))
                    && s.Is("IS_BLOCKED", 0) && s.Is("STATUS", WorkflowStatus.Running))).ToList());
            Read("wf_instance_find_with_expired_timer", (doc, a) =>
            {
                var now = (DateTime)a["@1"];
                return ServiceInstances(doc, a["@0"]).Where(i => T(doc, "WF_INSTANCE_STATE").Any(s =>
                    i.Get("INSTANCE_ID") != null && s.Is("STATE_ID", i.Get("INSTANCE_ID")) && s.Get("NEXT_TIMER") != null
                    && (DateTime)Store.FromText(s.Get("NEXT_TIMER"), typeof(DateTime)) <= now)).ToList();
            });

            // After a crash, subscriptions whose events were sent but not confirmed are sent again.
            Write("wf_reset_subscription_and_instance_state", (doc, a, h) => Count(
                T(doc, "WF_SUBSCRIPTION").Where(r => r.Is("STATE", WF_SUBSCRIPTION_STATE.Sent)),
                r => Rows.Update(doc, r, "STATE", WF_SUBSCRIPTION_STATE.SentChange)));
            Write("evnt_queue_item_delete", (doc, a, h) => Count(T(doc, "EVNT_QUEUE_ITEM")
                .Where(r => r.Is("ISN_SUBSCRIPTION", a["isn_subscription"]) && r.Is("ISN_EVENT", a["isn_event"])), r => r.Remove()));
            Write("evnt_subscription_update", (doc, a, h) => Count(T(doc, "EVNT_SUBSCRIPTION")
                .Where(r => r.Is("ISN_SERVICE", a["isn_service"])), r => r.Set("MAX_EVENT_COUNT", a["max_event_count"])));
            Write("wf_instance_insert", (doc, a, h) =>
            {
                Rows.Insert(doc, "WF_INSTANCE", "ISN_INSTANCE", Rows.NextIsn(doc, "WF_INSTANCE", "ISN_INSTANCE"),
                    "ISN_SERVICE", a["isn_service"], "INSTANCE_ID", a["instance_id"], "ISN_PROCESS_TYPE", a["isn_process_type"],
                    "KIND_OBJECT", a["kind_object"], "OBJECT_ID", a["object_id"], "STATE", a["state"],
                    "REQUESTED_ACTION", WF_INSTANCE_ACTION.None, "INS_WHO", h.Context.UserIsn == 0 ? null : (object)h.Context.UserIsn, "INS_DATE", DateTime.Now);
                return 1;
            });
            Write("ADD_WF_INSTANCE", (doc, a, h) =>
            {
                var config = T(doc, "WF_PROCESS_CONFIG").FirstOrDefault(r => r.Is("ISN_PROCESS_CONFIG", a["aIsnProcessConfig"]));
                if (config == null) throw AppTrace.Err("ADD_WF_INSTANCE: нет настройки процесса {0}.", a["aIsnProcessConfig"]);
                Rows.Insert(doc, "WF_INSTANCE", "ISN_INSTANCE", Rows.NextIsn(doc, "WF_INSTANCE", "ISN_INSTANCE"),
                    "ISN_SERVICE", config.Get("ISN_SERVICE"), "ISN_PROCESS_TYPE", config.Get("ISN_PROCESS_TYPE"),
                    "KIND_OBJECT", a["aObjectID"] == null ? null : config.Get("KIND_OBJECT"), "OBJECT_ID", a["aObjectID"],
                    "STATE", WF_INSTANCE_STATE.Created, "REQUESTED_ACTION", WF_INSTANCE_ACTION.None, "MESSAGE", a["aMessage"],
                    "PARAMS", a["aParams"], "INS_WHO", h.Context.UserIsn == 0 ? null : (object)h.Context.UserIsn, "INS_DATE", DateTime.Now);
                return 1;
            });
            Write("wf_instance_delete", (doc, a, h) =>
            {
                var instances = ServiceInstances(doc, a["isn_service"]).Where(r => r.Is("ISN_INSTANCE", a["isn_instance"])).ToList();
                foreach (var i in instances)
                {
                    DeleteAll(doc, T(doc, "WF_INSTANCE_STATE").Where(s => s.Is("ISN_INSTANCE", i.Get("ISN_INSTANCE"))));
                    DeleteAll(doc, T(doc, "WF_SUBSCRIPTION").Where(s => s.Is("ISN_INSTANCE", i.Get("ISN_INSTANCE"))));
                }
                return DeleteAll(doc, instances);
            });
            Write("wf_instance_update", (doc, a, h) => Count(T(doc, "WF_INSTANCE").Where(r => r.Is("ISN_INSTANCE", a["isn_instance"])),
                r => Rows.Update(doc, r, "INSTANCE_ID", a["instance_id"], "STATE", a["state"], "MESSAGE", a["message"], "REQUESTED_ACTION", a["requested_action"])));
            Write("wf_instance_delete_completed_update", (doc, a, h) => Count(T(doc, "WF_INSTANCE").Where(r => r.Is("INSTANCE_ID", a["instance_id"])),
                r => Rows.Update(doc, r, "DELETE_COMPLETED", a["delete_completed"])));
            Write("wf_instance_state_delete", (doc, a, h) => DeleteAll(doc, T(doc, "WF_INSTANCE_STATE").Where(r => r.Is("STATE_ID", a["state_id"]))));
            Write("wf_instance_state_insert", (doc, a, h) =>
            {
                Rows.Insert(doc, "WF_INSTANCE_STATE", "STATE_ID", a["state_id"], "ISN_INSTANCE", a["isn_instance"], "IS_SCOPE_STATE", a["is_scope_state"],
                    "STATUS", a["status"], "ERR_MESSAGE", a["err_message"], "IS_BLOCKED", a["is_blocked"], "NEXT_TIMER", a["next_timer"], "STATE_DATA", a["state_data"]);
                return 1;
            });
            Write("wf_service_update", (doc, a, h) => Count(T(doc, "WF_SERVICE").Where(r => r.Is("ISN_SERVICE", a["isn_service"])),
                r => Rows.Update(doc, r, "DISPLAY_NAME", a["display_name"], "STATE", a["state"], "ENABLED", a["enabled"])));
            // Row locks: the transaction's lock on the data file holds them.
            All["wf_process_type_lock"] = (h, a) => { Locked(h, "WF_PROCESS_TYPE#" + S(a["@0"])); return 0; };
            All["wf_subscription_lock"] = (h, a) => { Locked(h, "WF_SUBSCRIPTION#" + S(a["@0"]) + "#" + S(a["@1"])); return 0; };

            // Procedures that the activities call.
            All["ExecuteScript"] = (h, a) => { ((Action)a["$script"])(); return 0; };
            Write("ADD_PRJVISASIGN", (doc, a, h) =>
            {
                // Adds a visa (or signature, by aKind) row for each person (ISN_NODE of DEPARTMENT) not yet on the project.
                var prj = Row(doc, "PRJ_RC", "ISN_PRJ", a["aIsnPrj"]);
                int added = 0;
                foreach (var person in Persons(doc, a["as_rep_isns"]))
                {
                    if (T(doc, "PRJ_VISA_SIGN").Any(v => v.Is("ISN_PRJ", prj.Get("ISN_PRJ")) && v.Is("DUE_PERSON", person.Get("DUE")) && v.Is("KIND", a["aKind"])))
                        continue;
                    Rows.Insert(doc, "PRJ_VISA_SIGN", "ISN_PRJ_VISA_SIGN", Rows.NextIsn(doc, "PRJ_VISA_SIGN", "ISN_PRJ_VISA_SIGN"),
                        "ISN_PRJ", prj.Get("ISN_PRJ"), "KIND", a["aKind"], "DUE_PERSON", person.Get("DUE"),
                        "TERM", a["an_term"], "TERM_FLAG", a["an_term_flag"], "INS_WHO", h.Context.UserIsn, "INS_DATE", DateTime.Now);
                    added++;
                }
                return added;
            });
            Write("SEND_PRJVISASIGN", (doc, a, h) =>
            {
                // Sends the project to the persons' visa/signature rows that were not sent yet.
                var prj = Row(doc, "PRJ_RC", "ISN_PRJ", a["aIsnPrj"]);
                var dues = new HashSet<string>(Persons(doc, a["as_rep_isns"]).Select(p => p.Get("DUE")));
                return Count(T(doc, "PRJ_VISA_SIGN").Where(v => v.Is("ISN_PRJ", prj.Get("ISN_PRJ")) && dues.Contains(v.Get("DUE_PERSON"))
                    && v.Get("RECEIVE_DATE") == null && v.Get("REP_DATE") == null),
                    v => Rows.Update(doc, v, "RECEIVE_DATE", DateTime.Now, "TERM", a["an_term"], "TERM_FLAG", a["an_term_flag"], "PARALLEL", a["an_parallel"]));
            });
            Write("RECALL_PRJVS", (doc, a, h) =>
            {
                // Takes back a sent visa/signature that has no answer yet.
                var v = Row(doc, "PRJ_VISA_SIGN", "ISN_PRJ_VISA_SIGN", a["aIsn"]);
                if (v.Get("REP_DATE") != null) throw AppTrace.Err("RECALL_PRJVS: на визу/подпись {0} уже получен ответ.", a["aIsn"]);
                Rows.Update(doc, v, "RECEIVE_DATE", null);
                return 1;
            });
            Write("SET_PRJ_VISA_SIGN", (doc, a, h) =>
            {
                // The person's answer: date, text (kept as the row's note too), and the visa type (KIND 2) or signature type (KIND 1).
                var v = Row(doc, "PRJ_VISA_SIGN", "ISN_PRJ_VISA_SIGN", a["an_isn_prj_visa_sign"]);
                Rows.Update(doc, v, "REP_DATE", D(a["ad_rep_date"]) ?? DateTime.Now, "REP_TEXT", a["as_rep_text"], "NOTE", a["as_rep_text"],
                    v.Is("KIND", 2) ? "ISN_VISA_TYPE" : "SIGN_TYPE", a["an_sign_visa_type"]);
                return 1;
            });
            Write("SEND_PRJ_REG", (doc, a, h) =>
            {
                // Sends the project to registration (stage 7).
                Rows.Update(doc, Row(doc, "PRJ_RC", "ISN_PRJ", a["aIsn"]), "PRJ_STAGE", 7);
                return 1;
            });
            Write("EDIT_PRJ", (doc, a, h) =>
            {
                Rows.Update(doc, Row(doc, "PRJ_RC", "ISN_PRJ", a["aIsn"]), "PRJ_DATE", a["aPrjDate"], "SECURLEVEL", a["aSecurlevel"],
                    "CONSISTS", a["aConsists"], "PLAN_DATE", a["aPlanDate"], "ANNOTAT", a["aAnnotat"], "NOTE", a["aNote"], "DUE_PERSON_EXE", a["aDuePersonExe"]);
                return 1;
            });
            Write("DEL_PRJ", (doc, a, h) => DeleteAll(doc, T(doc, "PRJ_RC").Where(r => r.Is("ISN_PRJ_BATCH", a["aIsnBatch"]))));
            Write("WRITE_PROT", (doc, a, h) =>
            {
                Rows.Insert(doc, "PROT", "ISN_PROT", Rows.NextIsn(doc, "PROT", "ISN_PROT"), "TABLE_ID", a["aTable_Id"], "OPER_ID", a["aOper_Id"],
                    "SUBOPER_ID", a["aSuboper_Id"], "OPER_DESCRIBE", a["aOper_Describe"], "REF_ISN", a["aRef_Isn"], "OPER_COMMENT", a["aOper_Comment"],
                    "ISN_USER", h.Context.UserIsn, "TIME_STAMP", DateTime.Now);
                return 1;
            });
            Write("NTFY_ADD_EVENT", (doc, a, h) =>
            {
                Rows.Insert(doc, "NTFY_EVENT", "ISN_EVENT", Rows.NextIsn(doc, "NTFY_EVENT", "ISN_EVENT"), "CODE_OPERATION", a["aCodeOperation"],
                    "TYPE_OBJECT", a["aTypeObject"], "ISN_OBJECT", a["aIsnObject"], "DUE_ADRESAT", a["aDueAdresat"],
                    "MAIN_SYS_PARM", a["aMainSysParm"], "ISN_USER", h.Context.UserIsn, "EVENT_DATE", DateTime.Now);
                return 1;
            });
            Register004();
        }

        static partial void Register004();

        /// <summary>The one row of a table with the key value; none is an error.</summary>
        private static XElement Row(XDocument doc, string table, string column, object value)
        {
            var row = T(doc, table).FirstOrDefault(r => r.Is(column, value));
            if (row == null) throw AppTrace.Err("В таблице {0} нет записи {1} = {2}.", table, column, S(value));
            return row;
        }

        /// <summary>Departments by ISN_NODE, given as "1|2|3".</summary>
        private static IEnumerable<XElement> Persons(XDocument doc, object isns)
        {
            return (S(isns) ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(isn => Row(doc, "DEPARTMENT", "ISN_NODE", isn.Trim())).ToList();
        }
    }
}
