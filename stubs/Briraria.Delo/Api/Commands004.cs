// Stand-in for the host document system's API (Briraria.Delo.*), which can't be had here:
// the stored procedures that the briefcase workflows (004) run, each doing its work on the data file's rows.
// File contents (attachments and signatures) are kept in the folder beside the data file (<data file>.files).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Common
{
    internal static partial class Commands
    {
        /// <summary>A date given as DateTime or as text ("yyyyMMdd", "yyyyMMdd HH:mm:ss").</summary>
        private static object D(object value)
        {
            var text = value as string;
            if (string.IsNullOrEmpty(text)) return value is DateTime ? value : null;
            DateTime date;
            return DateTime.TryParseExact(text, new[] { "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyMMdd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                ? date : DateTime.Parse(text, CultureInfo.InvariantCulture);
        }

        private static string Content(Head head, string name)
        {
            Directory.CreateDirectory(head.FilesDir);
            return Path.Combine(head.FilesDir, name);
        }

        /// <summary>Executors of a resolution (REPLY rows) for departments given by ISN_NODE ("1|2"), the responsible ones marked.</summary>
        private static void Replies(XDocument doc, XElement resolution, object repIsns, object responsibleIsns)
        {
            var responsible = (S(responsibleIsns) ?? "").Split('|');
            var persons = Persons(doc, repIsns).ToList();
            var isn = resolution.Get("ISN_RESOLUTION");
            foreach (var old in T(doc, "REPLY").Where(r => r.Is("ISN_RESOLUTION", isn) && r.Get("REPLY_DATE") == null
                && persons.All(p => !r.Is("DUE", p.Get("DUE")))).ToList())
                Rows.Delete(doc, old);
            foreach (var p in persons)
            {
                var reply = T(doc, "REPLY").FirstOrDefault(r => r.Is("ISN_RESOLUTION", isn) && r.Is("DUE", p.Get("DUE")))
                    ?? Rows.Insert(doc, "REPLY", "ISN_REPLY", Rows.NextIsn(doc, "REPLY", "ISN_REPLY"), "ISN_RESOLUTION", isn, "DUE", p.Get("DUE"));
                Rows.Update(doc, reply, "RESPONSIBLE", responsible.Contains(p.Get("ISN_NODE")) ? 1 : 0);
            }
        }

        static partial void Register004()
        {
            Write("RESERVE_NUM", (doc, a, h) =>
            {
                // The next order number of the document group in the year; the free number is that number.
                var year = Convert.ToInt32(a["aYear"]);
                var next = T(doc, "DOC_RC").Where(r => r.Is("DUE_DOCGROUP", a["aDueDocgroup"])
                    && r.Get("DOC_DATE") != null && ((DateTime)Store.FromText(r.Get("DOC_DATE"), typeof(DateTime))).Year == year)
                    .Select(r => r.Int("ORDERNUM") ?? 0).DefaultIfEmpty(0).Max() + 1;
                a["aOrderNum"] = next;
                a["aFreeNum"] = next.ToString(CultureInfo.InvariantCulture);
                return 1;
            });
            Write("ADD_RC", (doc, a, h) =>
            {
                var group = T(doc, "DOCGROUP_CL").FirstOrDefault(g => g.Is("DUE", a["aDueDocgroup"]));
                var isn = Rows.NextIsn(doc, "DOC_RC", "ISN_DOC");
                Rows.Insert(doc, "DOC_RC", "ISN_DOC", isn, "DUE_DOCGROUP", a["aDueDocgroup"], "KIND_DOC", group == null ? null : group.Get("RC_TYPE") ?? "1",
                    "ORDERNUM", a["aOrderNum"], "FREE_NUM", a["aFreeNum"], "DOC_DATE", D(a["aDocDate"]), "SECURLEVEL", a["aSecurlevel"],
                    "CONSISTS", a["aConsists"], "PLAN_DATE", D(a["aPlanDate"]), "FACT_DATE", D(a["aFactDate"]), "CONTROL_STATE", a["aControlState"],
                    "ANNOTAT", a["aAnnotat"], "NOTE", a["aNote"], "DUE_PERSON_EXE", a["aDuePersonExe"], "DUE_CARD", a["aDueCard"], "ISN_CAB", a["aIsnCab"],
                    "ISCOLLECTIVE", a["aIsCollective"], "INS_WHO", h.Context.UserIsn, "INS_DATE", DateTime.Now);
                foreach (var due in (S(a["aSigns"]) ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                    Rows.Insert(doc, "DOC_SIGN", "ISN_DOC", isn, "DUE_PERSON", due);
                a["aIsn"] = isn;
                return 1;
            });
            Write("ADD_RESOLUTION", (doc, a, h) =>
            {
                // an_is_project 1 makes a project of a resolution (IS_PROJECT 1, beside its kind).
                var isn = Rows.NextIsn(doc, "RESOLUTION", "ISN_RESOLUTION");
                var row = Rows.Insert(doc, "RESOLUTION", "ISN_RESOLUTION", isn, "ISN_REF_DOC", a["an_isn_ref_doc"],
                    "KIND_RESOLUTION", a["an_kind_resolution"], "IS_PROJECT", a["an_is_project"],
                    "ISN_PARENT_RESOLUTION", a["an_isn_parent_resolution"], "DUE", a["an_isn_author"], "ITEM_NUMBER", a["as_item_number"],
                    "RESOLUTION_TEXT", a["as_resolution_text"], "ISN_CATEGORY", a["an_isn_category"], "CONFIDENTIONAL", a["an_conf"],
                    "RESOLUTION_DATE", D(a["ad_resolution_date"]), "SEND_DATE", D(a["ad_send_date"]), "PLAN_DATE", D(a["ad_plan_date"]),
                    "INTERIM_DATE", D(a["ad_interim_date"]), "FACT_DATE", D(a["ad_fact_date"]), "DUE_CONTROLLER", a["as_due_controller"],
                    "CONTROL_STATE", a["an_control_state"], "SUMMARY", a["as_summary"], "CONTROL_DUTY_FLAG", a["an_control_duty"],
                    "RESUME", a["as_resume"], "NOTE", a["as_note"], "INS_WHO", h.Context.UserIsn, "INS_DATE", DateTime.Now);
                Replies(doc, row, a["as_rep_isns"], a["as_rep_responsible_isns"]);
                a["an_isn_resolution"] = isn;
                return 1;
            });
            Write("EDIT_RESOLUTION", (doc, a, h) =>
            {
                var row = Row(doc, "RESOLUTION", "ISN_RESOLUTION", a["a_isn_resolution"]);
                Rows.Update(doc, row, "RESOLUTION_TEXT", a["a_resolution_text"], "NOTE", a["a_note"], "DUE", a["a_due_author"],
                    "FACT_DATE", D(a["a_fact_date"]), "INTERIM_DATE", D(a["a_interim_date"]), "SUMMARY", a["a_summary"], "RESUME", a["a_resume"],
                    "ISN_STATUS_EXEC", a["a_isn_status_exec"], "CONTROL_DUTY_FLAG", a["a_control_duty"], "ISN_CATEGORY", a["a_isn_category"],
                    "CONTROL_STATE", a["a_control_state"], "SEND_DATE", D(a["a_send_date"]), "PLAN_DATE", D(a["a_plan_date"]),
                    "DUE_CONTROLLER", a["a_due_controller"]);
                Replies(doc, row, a["a_rep_isns"], a["a_rep_responsible_isns"]);
                return 1;
            });
            // A project of a resolution goes back to its author: it is no longer sent.
            Write("RETURN_RES_PROJ", (doc, a, h) =>
            {
                Rows.Update(doc, Row(doc, "RESOLUTION", "ISN_RESOLUTION", a["a_isn_resolution"]), "SEND_DATE", null);
                return 1;
            });
            Write("set_reply", (doc, a, h) =>
            {
                Rows.Update(doc, Row(doc, "REPLY", "ISN_REPLY", a["an_isn_reply"]), "RESULT_TEXT", a["as_reply_text"],
                    "REPLY_DATE", D(a["ad_reply_date"]), "STATUS_REPLY", a["an_status_reply"]);
                return 1;
            });
            Write("MarkingDocFolderItemRead", (doc, a, h) => Count(T(doc, "DOC_FOLDER_ITEM").Where(r => r.Is("ISN_FOLDER_ITEM", a["FolderItemIsn"])),
                r => Rows.Update(doc, r, "GREEN_FLAG", 1)));
            Write("MarkingPrjFolderItemRead", (doc, a, h) => Count(T(doc, "PRJ_FOLDER_ITEM").Where(r => r.Is("ISN_PRJ_FOLDER_ITEM", a["FolderItemIsn"])),
                r => Rows.Update(doc, r, "GREEN_FLAG", 1)));
            Write("delete_fi", (doc, a, h) => DeleteAll(doc, T(doc, "DOC_FOLDER_ITEM").Where(r => r.Is("ISN_FOLDER_ITEM", a["an_isn_folder_item"]))));
            Write("add_journal", (doc, a, h) =>
            {
                Rows.Insert(doc, "JOURNAL", "ISN_JOURNAL", Rows.NextIsn(doc, "JOURNAL", "ISN_JOURNAL"), "ISN_DOC", a["aIsnDoc"], "DUE_CARD", a["aCard"],
                    "ISN_CAB", a["aCab"], "DUE_PERSON", a["aCodes"], "SEND_DATE", D(a["aDates"]), "ORIGINAL_FLAG", a["aFlagsOriginal"], "ISN_USER", h.Context.UserIsn);
                return 1;
            });
            Write("SAVE_FILE_WF", (doc, a, h) =>
            {
                // action 1 adds a file to the card, 2 replaces the content and description of aISN_REF_FILE.
                XElement row;
                if (Convert.ToInt32(a["action"]) == 2 && a["aISN_REF_FILE"] != null)
                    row = Row(doc, "REF_FILE", "ISN_REF_FILE", a["aISN_REF_FILE"]);
                else
                    row = Rows.Insert(doc, "REF_FILE", "ISN_REF_FILE", Rows.NextIsn(doc, "REF_FILE", "ISN_REF_FILE"), "ISN_REF_DOC", a["aISN_RC"], "KIND_DOC", a["aKind_Doc"]);
                var file = new FileInfo(S(a["aFilename"]));
                Rows.Update(doc, row, "NAME", file.Name, "DESCRIPTION", a["aDescription"] ?? file.Name, "CATEGORY", a["aCategory"],
                    "SECURLEVEL", a["aSecur"], "ISN_USER_LOCK", Convert.ToInt32(a["aLockFlag"] ?? 0) == 1 ? (object)h.Context.UserIsn : null,
                    "FILESIZE", file.Length);
                File.Copy(file.FullName, Content(h, "file-" + row.Get("ISN_REF_FILE")), true);
                foreach (var due in (S(a["aFileAccessDues"]) ?? "").Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    Rows.Insert(doc, "REF_FILE_ACCESS", "ISN_REF_FILE", row.Get("ISN_REF_FILE"), "DUE_DEP", due);
                a["aISN_REF_FILE"] = row.Int("ISN_REF_FILE");
                return 1;
            });
            Write("ADD_FILE_EDS", (doc, a, h) =>
            {
                var file = Row(doc, "REF_FILE", "ISN_REF_FILE", a["a_isn_ref_file"]);
                var isn = Rows.NextIsn(doc, "REF_FILE_EDS", "ISN_REF_FILE_EDS");
                Rows.Insert(doc, "REF_FILE_EDS", "ISN_REF_FILE_EDS", isn, "ISN_REF_FILE", file.Get("ISN_REF_FILE"), "ISN_SIGN_KIND", a["a_isn_sign_kind"],
                    "DUE_PERSON", a["a_due_person"], "FLAG", a["a_flag"], "ID_CERTIFICATE", a["a_certificate_owner"], "SIGNING_DATE", D(a["a_signing_date"]),
                    "SIGN_TEXT", a["a_note"]);
                var body = a["a_eds_body_blob"] as byte[] ?? (a["a_eds_body"] == null ? new byte[0] : System.Text.Encoding.UTF8.GetBytes(S(a["a_eds_body"])));
                File.WriteAllBytes(Content(h, "eds-" + isn), body);
                return 1;
            });
            // Copy a stored content out to aFilename.
            All["GET_FILE_WF"] = (h, a) =>
            {
                Row(h.Doc, "REF_FILE", "ISN_REF_FILE", a["aISN_REF_FILE"]);
                File.Copy(Content(h, "file-" + S(a["aISN_REF_FILE"])), S(a["aFilename"]), true);
                return 1;
            };
            All["GET_FILE_EDS_WF"] = (h, a) =>
            {
                Row(h.Doc, "REF_FILE_EDS", "ISN_REF_FILE_EDS", a["aISN_REF_FILE_EDS"]);
                File.Copy(Content(h, "eds-" + S(a["aISN_REF_FILE_EDS"])), S(a["aFilename"]), true);
                return 1;
            };
            Read("FILE_RIGHTS", (doc, a) =>
            {
                // Reading a file needs a user who is not deleted and, for a file above the open level, that level in USERSECUR.
                var user = T(doc, "USER_CL").FirstOrDefault(u => u.Is("ISN_LCLASSIF", a["a_USER_ISN"]) && (u.Int("DELETED") ?? 0) == 0);
                var level = Convert.ToInt32(a["a_securlevel"] ?? 0);
                var granted = user != null && (level <= 1 || T(doc, "USERSECUR").Any(s => s.Is("ISN_LCLASSIF", a["a_USER_ISN"]) && s.Is("SECURLEVEL", level)));
                a["a_Rights"] = granted ? "," + S(a["a_Rights"]) : "";
                return 1;
            });
            Read("RES_RIGHTS", (doc, a) =>
            {
                var user = T(doc, "USER_CL").FirstOrDefault(u => u.Is("ISN_LCLASSIF", a["aUisn"]) && (u.Int("DELETED") ?? 0) == 0);
                var resolution = T(doc, "RESOLUTION").FirstOrDefault(r => r.Is("ISN_RESOLUTION", a["aIsn"]));
                a["aRights"] = user != null && resolution != null && (resolution.Int("CONFIDENTIONAL") ?? 0) == 0 ? "," + S(a["aRights"]) : "";
                return 1;
            });
        }
    }
}
