/*
 * Extension helpers over the Delo API that look up department, user, rubric, folder, resolution,
 * forward and visa records with SearchArguments queries, and map some of them into the workflow's
 * own types. Many methods first resolve a User or Chief to a DEPARTMENT_Entity through
 * GetDepartment and GetDepartmentById, then query by that entity's DUE. Chief-level methods
 * combine the chief's own department with the departments of each worker. Folder and rubric
 * entries whose comment text begins with "{" carry a comma-separated header, which ToUserFolder
 * parses into display settings. DeleteUfoldersRef deletes rows over a direct OLE DB connection,
 * while DeleteForwardFromCabinet runs delete_fi inside a transaction on WorkContext.Current.Head
 * through an impersonated script that is attempted up to ten times.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using Briraria.Delo;
using Briraria.Delo.Common;
using Briraria.Delo.WF;
using Briraria.Delo96.Api.Entities;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.DeloExport;
using log4net;
using Briraria.Delo96.WF.Activities;
using FolderType = SOLDEVO.Briefcase.Common.DAL.FolderType;
using Parcel = SOLDEVO.Briefcase.WF.Parcel;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    /// <summary>
    /// Holds no state except the logger, so every method must be given the IDeloApi or service it
    /// works against.
    /// </summary>
    public static class DeloApiHelper
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof (DeloApiHelper));

        /// <summary>
        /// Builds a RegisteredUser from the user and its resolved Delo department. When no
        /// department is found, LID, FIO and Post become empty strings rather than null. For a
        /// Chief, the email of each worker with SendParcels set is appended to MirrorAddresses,
        /// separated by commas. Example: MirrorEmails "a@x" with workers b@x and c@x gives
        /// "a@x,b@x,c@x"; null MirrorEmails with the same workers gives "b@x,c@x".
        /// </summary>
        public static RegisteredUser ToUser(this User user, IDeloApi _iDeloApi)
        {
            var dep = GetDepartment(user, _iDeloApi);
            var userAdded = new RegisteredUser
            {
                Id = user.Id,
                LID = dep == null ? "" : dep.DUE,
                Value = user.Email,
                FIO = dep == null ? "" : dep.SURNAME,
                Post = dep == null ? "" : dep.DUTY,
                CopyAdresses = user.EmailCopies,
                MirrorAddresses = user.MirrorEmails,
                Changed = user.Changed
            };
            var chief = user as Chief;
            if (chief != null)
            {
                // The query is materialised with ToList, so the null check below is always false;
                // only the count matters. Worker emails are appended to the returned
                // RegisteredUser's MirrorAddresses, which was copied from the source user above.
                var workers = chief.Workers.Where(w => w.SendParcels).ToList();
                if (workers != null && workers.Count > 0)
                {
  	                // Starting from "" instead of null lets the separator test below distinguish
  	                // the first appended email from later ones.
  	                if (userAdded.MirrorAddresses == null)
  	                {
		                   userAdded.MirrorAddresses = "";
		                   
  	                }
	                foreach (var worker in workers)
                    {
                        // A comma is added before each email unless the list is still empty, so
                        // the result never starts with a comma.
                        userAdded.MirrorAddresses += "" == userAdded.MirrorAddresses ? "" : ",";
                        userAdded.MirrorAddresses += worker.Email;
                    }
                }
            }

            return userAdded;
        }

        /// <summary>
        /// Passes user.Id as the ISN_NODE to look up; the result is null when no matching
        /// department exists.
        /// </summary>
        public static DEPARTMENT_Entity GetDepartment(this User user, IDeloApi iDeloApi)
        {
            return GetDepartmentById(iDeloApi, user.Id);
        }

        /// <summary>
        /// Finds the DEPARTMENT row whose ISN_NODE equals id. A missing row yields null, and a row
        /// with IS_NODE == 1 is returned as found. Any other row is replaced by the first row whose
        /// ISN_HIGH_NODE equals its ISN_NODE and whose POST_H is "1", or by null if there is none.
        /// The lookup descends only one level.
        /// </summary>
        public static DEPARTMENT_Entity GetDepartmentById(this IDeloApi iDeloApi, int id)
        {
            var searchArgs = new SearchArguments("DEPARTMENT")
            {
                Result = "DEPARTMENT"
            };
            // Formatting with the invariant culture keeps the criterion text independent of the
            // thread's culture settings.
            searchArgs.AppendCriterion("DEPARTMENT.DEPARTMENT.ISN_NODE", id.ToString(CultureInfo.InvariantCulture));
            var dep = iDeloApi.Search(ref searchArgs).Cast<DEPARTMENT_Entity>().FirstOrDefault();
            
            // Leaving on IS_NODE == 1 avoids the second query. Only rows with another IS_NODE
            // value go on to the child search below.
            if (dep == null || dep.IS_NODE == 1)
                return dep;

            searchArgs = new SearchArguments("DEPARTMENT")
            {
                Result = "DEPARTMENT"
            };
            searchArgs.AppendCriterion("DEPARTMENT.DEPARTMENT.ISN_HIGH_NODE", dep.ISN_NODE.ToString(CultureInfo.InvariantCulture));
            searchArgs.AppendCriterion("DEPARTMENT.DEPARTMENT.POST_H", "1");

            return iDeloApi.Search(ref searchArgs).Cast<DEPARTMENT_Entity>().FirstOrDefault(); ;
        }
        
        /// <summary>
        /// Uses the same two-step lookup as GetDepartmentById, except that the first query matches
        /// on the DUE string instead of a numeric node id.
        /// </summary>
        public static DEPARTMENT_Entity GetDepartmentByDue(this IDeloApi iDeloApi, string due)
        {
            var searchArgs = new SearchArguments("DEPARTMENT")
            {
                Result = "DEPARTMENT"
            };
            searchArgs.AppendCriterion("DEPARTMENT.DEPARTMENT.DUE", due);
            var dep = iDeloApi.Search(ref searchArgs).Cast<DEPARTMENT_Entity>().FirstOrDefault();
            
            if (dep == null || dep.IS_NODE == 1)
                return dep;

            searchArgs = new SearchArguments("DEPARTMENT")
            {
                Result = "DEPARTMENT"
            };
            searchArgs.AppendCriterion("DEPARTMENT.DEPARTMENT.ISN_HIGH_NODE", dep.ISN_NODE.ToString(CultureInfo.InvariantCulture));
            searchArgs.AppendCriterion("DEPARTMENT.DEPARTMENT.POST_H", "1");
            
            return iDeloApi.Search(ref searchArgs).Cast<DEPARTMENT_Entity>().FirstOrDefault(); ;
        }

        /// <summary>
        /// Returns every USER_CL row whose DUE_DEP equals the department's DUE. No DELETED
        /// criterion is set here, unlike the query in GetCollisionUsers. dep must be non-null
        /// because its DUE is read directly.
        /// </summary>
        public static List<USER_CL_Entity> GetUsers(this IDeloApi iDeloApi, DEPARTMENT_Entity dep)
        {
            var searchArgs = new SearchArguments("USER_CL")
            {
                Result = "USER_CL"
            };
            searchArgs.AppendCriterion("USER_CL.USER_CL.DUE_DEP", dep.DUE);

            return iDeloApi.Search(ref searchArgs).Cast<USER_CL_Entity>().ToList();
        }

        /// <summary>
        /// Reads SYS_VERSION from the DELO_OWNER record and hands the comparison to
        /// DeloVersionHelper. Each call performs its own Load, so checking several versions loads
        /// the record once per check.
        /// </summary>
        public static bool CheckSupport811(this IDeloApi iDeloApi)
        {
            var deloOwner = iDeloApi.Load(new DELO_OWNER_Ref()) as DELO_OWNER_Entity;
            var version = deloOwner.SYS_VERSION;

            return DeloVersionHelper.CheckSupport811(version);
        }

        /// <summary>
        /// Same pattern as CheckSupport811, delegating to the 120 check on the freshly loaded
        /// SYS_VERSION.
        /// </summary>
        public static bool CheckSupport120(this IDeloApi iDeloApi)
        {
            var deloOwner = iDeloApi.Load(new DELO_OWNER_Ref()) as DELO_OWNER_Entity;
            var version = deloOwner.SYS_VERSION;

            return DeloVersionHelper.CheckSupport120(version);
        }

        /// <summary>
        /// Same pattern again, delegating to the 130 check.
        /// </summary>
        public static bool CheckSupport130(this IDeloApi iDeloApi)
        {
            var deloOwner = iDeloApi.Load(new DELO_OWNER_Ref()) as DELO_OWNER_Entity;
            var version = deloOwner.SYS_VERSION;

            return DeloVersionHelper.CheckSupport130(version);
        }

        /// <summary>
        /// Fetches the service configuration on every call and passes it, with the schema names, to
        /// SettingsHelper to build a T.
        /// </summary>
        public static T LoadSettings<T>(this IDeloService iDeloService, string[] strSchemas)
        {
            var config = iDeloService.GetConfig();
            return SettingsHelper.LoadSettings<T>(config, strSchemas);
        }

        /// <summary>
        /// The classifier name serves as both table and field prefix. For example, "RUBRIC_CL"
        /// yields the field "RUBRIC_CL.RUBRIC_CL.ISN_LCLASSIF". The method returns true only if at
        /// least one matching row has DELETED == 0. No rows, or only deleted rows, give false.
        /// </summary>
        public static bool IsClassifItemExistInBd(this IDeloApi iDeloApi, string classifName, string classifId)
        {
            var searchArgs = new SearchArguments(classifName)
            {
                Result = classifName
            };
            searchArgs.AppendCriterion(string.Format("{0}.{0}.ISN_LCLASSIF", classifName), classifId);
            return iDeloApi.Search(ref searchArgs).Cast<ClassifEntity>().Any(item => item.DELETED == 0);
        }

        /// <summary>
        /// Keeps only those input users whose resolved department has at least one non-deleted
        /// USER_CL row. Users with no department are skipped, and input order is preserved. Null or
        /// empty input returns a new empty list, never null. Each user costs one department lookup
        /// plus one USER_CL search.
        /// </summary>
        public static List<User> GetCollisionUsers(this IDeloApi iDeloApi, List<User> collisionUsers)
        {
            var result = new List<User>();
            if (collisionUsers == null || !collisionUsers.Any())
                return result;

            foreach (var user in collisionUsers)
            {
                var dep = user.GetDepartment(iDeloApi);
                if (dep == null)
                    continue;

                var searchArgs = new SearchArguments("USER_CL")
                {
                    Result = "USER_CL"
                };
                searchArgs.AppendCriterion("USER_CL.USER_CL.DUE_DEP", dep.DUE);
                searchArgs.AppendCriterion("USER_CL.USER_CL.DELETED", "0");

                var users = iDeloApi.Search(ref searchArgs).Cast<USER_CL_Entity>().ToList();

                if (users.Any())
                    result.Add(user);
            }

            return result;
        }

        /// <summary>
        /// Returns null, not an empty list, when isn or deloApi is null, so callers must check for
        /// null. The criterion uses the two-part field name "REF_UFOLDER.ISN_REF_DOC" rather than
        /// the three-part form used elsewhere in this class.
        /// </summary>
        public static List<REF_UFOLDER_Entity> GetDocumentUfolderRefs(this IDeloApi deloApi, string isn)
        {
            if (isn == null || deloApi == null)
                return null;

            var searchArgs = new SearchArguments("REF_UFOLDER")
            {
                Result = "REF_UFOLDER"
            };
            searchArgs.AppendCriterion("REF_UFOLDER.ISN_REF_DOC", isn);
            return deloApi.Search(ref searchArgs).Cast<REF_UFOLDER_Entity>().ToList();
        }

        /// <summary>
        /// Maps each worker and the chief, by Id, to the USER_CL rows of their department. For each
        /// folder reference, it then collects every user folder whose COMMENTR begins with "{" and
        /// whose ISN_REF_UFOLDER matches the reference. Results are not de-duplicated, so the same
        /// folder can appear once per matching reference and per owner. Dictionary.Add throws if
        /// two workers, or a worker and the chief, share an Id.
        /// </summary>
        public static List<UFOLDER_Entity> GetDocumentUFolders(this IDeloApi deloApi, List<REF_UFOLDER_Entity> uFolders, Chief chief)
        {
            var result = new List<UFOLDER_Entity>();

            if (uFolders == null || uFolders.Count == 0)
                return result;

            var usersWorks = new Dictionary<int, List<USER_CL_Entity>>();

            foreach (var worker in chief.Workers)
            {
                var dep = worker.GetDepartment(deloApi);
                if (dep == null)
                    continue;

                var users = GetUsers(deloApi, dep);
                if (users == null || users.Count == 0)
                    continue;

                // Only people whose department resolved and returned at least one USER_CL row get
                // an entry. The ContainsKey test in the loop below relies on this.
                usersWorks.Add(worker.Id, users);
            }

            var chiefDep = chief.GetDepartment(deloApi);
            if (chiefDep != null)
            {
                var users = GetUsers(deloApi, chiefDep);
                if (users != null && users.Count != 0)
                    usersWorks.Add(chief.Id, users);
            }

            // Walks the workers first and the chief last, so folders found through workers come
            // before the chief's in the result.
            var usersList = new List<User>(chief.Workers.Cast<User>()) {chief};

            foreach (var uFolder in uFolders)
            {
                if (uFolder == null)
                    continue;

                foreach (var user in usersList)
                {
                    if (!usersWorks.ContainsKey(user.Id)) continue;

                    var users = usersWorks[user.Id];
                    if (users == null) continue;

                    foreach (var userClEntity in users)
                    {
                        if (userClEntity == null)
                            continue;

                        if (userClEntity.UFOLDER_List == null)
                        {
                            Logger.Debug("User folders are empty");
                            continue;
                        }

                        foreach (var ufolderEntity in userClEntity.UFOLDER_List)
                        {
                            // Requires the "{" prefix that marks a formatted comment, which
                            // ToUserFolder later parses. Also requires the folder to match the
                            // current reference's ISN_REF_UFOLDER.
                            if (ufolderEntity == null ||
                                ufolderEntity.COMMENTR == null ||
                                !ufolderEntity.COMMENTR.StartsWith("{") ||
                                ufolderEntity.ISN_REF_UFOLDER != uFolder.ISN_REF_UFOLDER)
                            {
                                continue;
                            }

                            result.Add(ufolderEntity);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns an empty list unless the chief has a rubric with a non-empty Id. Each rubric
        /// reference on the document is mapped to the chief's allowed rubric with the same DUE, and
        /// references outside that set are dropped. Order follows the document's references.
        /// Example: references with DUE A, B and C against user rubrics A and C give [A, C].
        /// </summary>
        public static List<RUBRIC_CL_Entity> GetDocumentRubrics(this IDeloApi deloApi, DOC_RC_Entity doc, Chief chief)
        {
            Logger.Debug("Getting document rubrics");
            var result = new List<RUBRIC_CL_Entity>();
            if (chief.Rubric == null || string.IsNullOrEmpty(chief.Rubric.Id))
                return result;

            var userRubrics = GetUserRubrics(deloApi, chief);
            if (userRubrics == null)
                return result;

            if (doc.REF_RUBRIC_List == null)
                return result;

            // The r != null test inside the lookup matters because GetUserRubrics can return a
            // list holding a single null entry.
            result.AddRange(doc.REF_RUBRIC_List
                .Where(r => r != null)
                .Select(refRubricEntity => userRubrics.FirstOrDefault(r => r != null && r.DUE == refRubricEntity.DUE_RUBRIC))
                .Where(userRubric => userRubric != null));

            Logger.Debug("Rubrics count: " + result.Count);
            return result;
        }

        /// <summary>
        /// Same matching as GetDocumentRubrics, but over a project's PRJ_REF_RUBRIC_List, and
        /// without the debug logging.
        /// </summary>
        public static List<RUBRIC_CL_Entity> GetProjectRubrics(this IDeloApi deloApi, PRJ_RC_Entity doc, Chief chief)
        {
            var result = new List<RUBRIC_CL_Entity>();
            if (chief.Rubric == null || string.IsNullOrEmpty(chief.Rubric.Id))
                return result;

            var userRubrics = GetUserRubrics(deloApi, chief);
            if (userRubrics == null || doc.PRJ_REF_RUBRIC_List == null)
                return result;

            result.AddRange(doc.PRJ_REF_RUBRIC_List
                .Where(r => r != null)
                .Select(refRubricEntity => userRubrics.FirstOrDefault(r => r != null && r.DUE == refRubricEntity.DUE_RUBRIC))
                .Where(userRubric => userRubric != null));

            return result;
        }

        /// <summary>
        /// Gathers the USER_CL rows for the department of each non-null worker and of the chief. It
        /// then returns their folders whose COMMENTR begins with "{", keeping only the first folder
        /// seen for each FOLDER_NAME. Workers are read before the chief, so on a name clash the
        /// worker's folder wins. Example: two users each owning a folder named "Urgent" yield one
        /// entry.
        /// </summary>
        public static List<UFOLDER_Entity> GetUserFolders(this IDeloApi deloApi, Chief chief)
        {
            var usersWork = new List<USER_CL_Entity>();
            foreach (var worker in chief.Workers)
            {
                if (worker == null)
                    continue;

                var dep = worker.GetDepartment(deloApi);

                if (dep == null)
                    continue;

                var users = GetUsers(deloApi, dep);
                if (users == null || users.Count == 0)
                    continue;

                usersWork.AddRange(users);
            }
            var chiefDep = chief.GetDepartment(deloApi);

            if (chiefDep != null)
            {
                var users = GetUsers(deloApi, chiefDep);
                if (users != null && users.Count != 0)
                    usersWork.AddRange(users);
            }

            var result = new List<UFOLDER_Entity>();
            var usersList = new List<User>(chief.Workers.Cast<User>().Where(w => w != null)) { chief };
            foreach (var user in usersWork)
            {
                if (user == null) continue;

                Logger.Debug("Getting folsers for user " + user.CLASSIF_NAME);
                if (user.UFOLDER_List == null) continue;

                foreach (var ufolderEntity in user.UFOLDER_List)
                {
                    if (ufolderEntity == null ||
                        ufolderEntity.COMMENTR == null ||
                        ufolderEntity.FOLDER_NAME == null ||
                        !ufolderEntity.COMMENTR.StartsWith("{")) continue;

                    // Names are compared with exact, case-sensitive string equality. The All scan
                    // makes de-duplication cost grow with the square of the folder count.
                    if (result.All(uf => uf.FOLDER_NAME != ufolderEntity.FOLDER_NAME))
                    {
                        result.Add(ufolderEntity);
                    }
                }
            }

            Logger.Debug("Folders found: " + result.Count);
            return result;
        }

        /// <summary>
        /// Returns an empty list when the chief or its Rubric is null. Otherwise it finds the
        /// non-deleted RUBRIC_CL row whose DUE equals chief.Rubric.Id. If that row is missing or
        /// has IS_NODE == 1, the method returns a one-element list holding it, which is null when
        /// missing. Any other row is expanded into its descendants through GetSubRubrics.
        /// </summary>
        public static List<RUBRIC_CL_Entity> GetUserRubrics(this IDeloApi deloApi, Chief chief)
        {
            if (chief == null || chief.Rubric == null)
                return new List<RUBRIC_CL_Entity>();

            Logger.Debug("Getting rubrics for user " + chief.Id + "(" + chief.Rubric.Id + ")");
            var searchArgs = new SearchArguments("RUBRIC_CL")
            {
                Result = "RUBRIC_CL"
            };
            Logger.Debug("User rubric group: " + chief.Rubric.Id);
            searchArgs.AppendCriterion("RUBRIC_CL.RUBRIC_CL.DUE", chief.Rubric.Id);
            searchArgs.AppendCriterion("RUBRIC_CL.RUBRIC_CL.DELETED", "0");

            var rubric = deloApi.Search(ref searchArgs).Cast<RUBRIC_CL_Entity>().FirstOrDefault();

            Logger.Debug("Rubric: " + (rubric == null ? "NONE" : rubric.DUE));
            if (rubric == null || rubric.IS_NODE == 1)
                return new List<RUBRIC_CL_Entity> { rubric };

            return GetSubRubrics(deloApi, rubric);
        }

        /// <summary>
        /// Recursive depth-first walk over the non-deleted children of the rubric. Children with
        /// IS_NODE == 1 are collected, and every other child is descended into; the starting rubric
        /// itself is never included. Example: root R with children A (IS_NODE 1) and B, where B has
        /// child C (IS_NODE 1), gives [A, C]. Each inner node visited costs one search.
        /// </summary>
        private static List<RUBRIC_CL_Entity> GetSubRubrics(IDeloApi deloApi, RUBRIC_CL_Entity rubric)
        {
            var searchArgs = new SearchArguments("RUBRIC_CL")
            {
                Result = "RUBRIC_CL"
            };
            searchArgs.AppendCriterion("RUBRIC_CL.RUBRIC_CL.ISN_HIGH_NODE", rubric.ISN_NODE.ToString(CultureInfo.InvariantCulture));
            searchArgs.AppendCriterion("RUBRIC_CL.RUBRIC_CL.DELETED", "0");
            
            var result = new List<RUBRIC_CL_Entity>();

            var subRubrics = deloApi.Search(ref searchArgs).Cast<RUBRIC_CL_Entity>();
            foreach (var subRubric in subRubrics)
            {
                if (subRubric.IS_NODE == 1)
                    result.Add(subRubric);
                else
                    result.AddRange(GetSubRubrics(deloApi, subRubric));
            }

            Logger.Debug("Subrubrics: " + (result == null ? 0 : result.Count));
            return result;
        }
        

        /// <summary>
        /// COMMENTR is read without a null check, so the entity must carry a comment; the callers
        /// above filter out null comments. A comment shaped "{color,order,initial,style,type}rest"
        /// fills the folder fields by position, and absent trailing fields keep their defaults.
        /// Text after "}" becomes Comment. Example: "{red,2,true,bold,3}Inbox" gives Color "red",
        /// Order "2", Initial true, Style "bold", FolderType Outgoing and Comment "Inbox".
        /// </summary>
        public static UserFolder ToUserFolder(this UFOLDER_Entity entity)
        {
            var folder = new UserFolder
            {
                Name = entity.FOLDER_NAME,
                Id = entity.ISN_REF_UFOLDER,
                UserId = entity.ISN_USER
            };

            var comment = entity.COMMENTR;
            if (comment.StartsWith("{"))
            {
                folder.FormattedComment = true;
                // If no closing brace exists, FormattedComment is still set, but Comment keeps the
                // whole text, including the leading "{".
                var end = comment.IndexOf('}');
                if (end >= 0)
                {
                    // Takes the text between the braces. For "{}", end is 1 and the header is
                    // empty, so Split yields one empty part and Color becomes "".
                    var formatedText = comment.Substring(1, end - 1);
                    comment = comment.Substring(end + 1);
                    var parts = formatedText.Split(',');
                    if (parts.Length > 0)
                    {
                        folder.Color = parts[0].Trim();

                        if (parts.Length > 1)
                            folder.Order = parts[1].Trim();

                        if (parts.Length > 2)
                        {
                            var initial = parts[2].Trim();
                            // Only "true" in any letter case, or "1", counts as true. Every other
                            // value, including "yes", gives false.
                            folder.Initial = !string.IsNullOrEmpty(initial) && (initial.ToLowerInvariant() == "true" || initial == "1");
                        }

                        if (parts.Length > 3)
                            folder.Style = parts[3].Trim();

                        if (parts.Length > 4)
                        {
                            var folderType = parts[4].Trim();
                            try
                            {
                                // Values 1 to 3 set the folder type, and other integers leave
                                // FolderType at its default. A non-numeric value throws
                                // FormatException, which is logged below, and the folder is still
                                // returned.
                                switch (int.Parse(folderType))
                                {
                                    case 1:
                                        folder.FolderType = FolderType.Forwards;
                                        break;
                                    case 2:
                                        folder.FolderType = FolderType.Incoming;
                                        break;
                                    case 3:
                                        folder.FolderType = FolderType.Outgoing;
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex.Message, ex);
                            }
                        }
                    }
                }
            }

            folder.Comment = comment;
            return folder;
        }

        /// <summary>
        /// Parses the same header as the UFOLDER overload but reads NOTE. When NOTE is null or
        /// lacks "{", no formatting applies and NOTE becomes the Comment unchanged. RubricId is
        /// copied from chief.Rubric.Id, so both chief and its Rubric must be non-null.
        /// </summary>
        public static UserFolder ToUserFolder(this RUBRIC_CL_Entity entity, Chief chief)
        {
            var folder = new UserFolder
            {
                Name = entity.CLASSIF_NAME,
                Id = entity.ISN_LCLASSIF
            };

            var comment = entity.NOTE;
            if (comment != null && comment.StartsWith("{"))
            {
                folder.FormattedComment = true;
                var end = comment.IndexOf('}');
                if (end >= 0)
                {
                    var formatedText = comment.Substring(1, end - 1);
                    comment = comment.Substring(end + 1);
                    var parts = formatedText.Split(',');
                    if (parts.Length > 0)
                    {
                        folder.Color = parts[0].Trim();
                        if (parts.Length > 1)
                            folder.Order = parts[1].Trim();
                        if (parts.Length > 2)
                        {
                            var initial = parts[2].Trim();
                            folder.Initial = !string.IsNullOrEmpty(initial) && (initial.ToLowerInvariant() == "true" || initial == "1");
                        }

                        if (parts.Length > 3)
                            folder.Style = parts[3].Trim();

                        if (parts.Length > 4)
                        {
                            var folderType = parts[4].Trim();
                            try
                            {
                                switch (int.Parse(folderType))
                                {
                                    case 1:
                                        folder.FolderType = FolderType.Forwards;
                                        break;
                                    case 2:
                                        folder.FolderType = FolderType.Incoming;
                                        break;
                                    case 3:
                                        folder.FolderType = FolderType.Outgoing;
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex.Message, ex);
                            }
                        }
                    }
                }
            }

            folder.Comment = comment;
            folder.RubricId = chief.Rubric.Id;
            return folder;
        }

        /// <summary>
        /// Collects resolutions whose DUE is the department's DUE. With appendControl set, it adds
        /// those whose DUE_CONTROLLER matches too. Distinct with EntityComparer removes resolutions
        /// found by both queries and keeps the first occurrence. Example: the DUE query returns ISN
        /// 5 and 7, and the controller query returns 7 and 9, giving 5, 7, 9.
        /// </summary>
        public static IList<RESOLUTION_Entity> GetResolutions(this IDeloApi deloApi, DEPARTMENT_Entity department, bool appendControl)
        {
            var args = new SearchArguments("RESOLUTION")
            {
                Result = "RESOLUTION"
            };

            args.AppendCriterion("RESOLUTION.RESOLUTION.DUE", department.DUE);
            var result = deloApi.Search(ref args).Cast<RESOLUTION_Entity>().ToList();
            if (appendControl)
            {
                args = new SearchArguments("RESOLUTION")
                {
                    Result = "RESOLUTION"
                };
                args.AppendCriterion("RESOLUTION.RESOLUTION.DUE_CONTROLLER", department.DUE);
                result.AddRange(deloApi.Search(ref args).Cast<RESOLUTION_Entity>().ToList());
            }

            return result.Distinct(new EntityComparer<RESOLUTION_Entity>()).ToList();
        }

        /// <summary>
        /// Returns the forwards whose DUE_ADRESAT is the department's DUE. The field name here is
        /// two-part, unlike the three-part names in most other queries.
        /// </summary>
        public static IList<FORWARD_Entity> GetForwards(this IDeloApi deloApi, DEPARTMENT_Entity department)
        {
            var args = new SearchArguments("FORWARD")
            {
                Result = "FORWARD"
            };

            args.AppendCriterion("FORWARD.DUE_ADRESAT", department.DUE);

            return deloApi.Search(ref args).Cast<FORWARD_Entity>().ToList();
        }
        
        /// <summary>
        /// Returns PRJ_VISA_SIGN rows whose DUE_PERSON is the department's DUE. department must be
        /// non-null.
        /// </summary>
        public static IList<PRJ_VISA_SIGN_Entity> GetVisas(this IDeloApi deloApi, DEPARTMENT_Entity department)
        {
            var args = new SearchArguments("PRJ_VISA_SIGN")
            {
                Result = "PRJ_VISA_SIGN"
            };

            args.AppendCriterion("PRJ_VISA_SIGN.DUE_PERSON", department.DUE);

            return deloApi.Search(ref args).Cast<PRJ_VISA_SIGN_Entity>().ToList();
        }

        /// <summary>
        /// Takes the ISN from ISN_DOC for a document or ISN_PRJ for a project; any other entity
        /// type leaves it at 0. One OLE DB connection is opened, and for each folder the
        /// REF_UFOLDER row joining that folder to the ISN is deleted. Every exception, including
        /// one from Open, is logged and swallowed. A failure partway keeps the deletes already
        /// executed, and the caller is not told.
        /// </summary>
        public static void DeleteUfoldersRef(this IDeloApi iDeloApi, EntityBase entity, List<UFOLDER_Entity> folders, Common.BaseSettings settings)
        {
            int isn = 0;
            if (entity is DOC_RC_Entity)
            {
                isn = (entity as DOC_RC_Entity).ISN_DOC;
            }
            else if (entity is PRJ_RC_Entity)
            {
                isn = (entity as PRJ_RC_Entity).ISN_PRJ;
            }
            
            Logger.Debug("ISN: " + isn + "; API: " + iDeloApi);
            // WorkContext.Current must be non-null here, even though the value is only used for
            // logging.
            Logger.Debug("ISN: " + isn + "; head: " + WorkContext.Current.Head);

            string connetionString = settings.DBConnectionString;
            // OleDbConnection needs a Provider entry, so a plain connection string is given the
            // SQLOLEDB provider. Example: "Data Source=srv;..." becomes "Provider=SQLOLEDB;Data
            // Source=srv;...".
            if (!connetionString.StartsWith("Provider="))
            {
                connetionString = "Provider=SQLOLEDB;" + connetionString;
            }

            // The early return comes after the logging and connection-string preparation, but
            // before any connection is opened.
            if (folders == null || folders.Count == 0)
                return;
            try
            {
                using (var conn = new OleDbConnection(connetionString))
                {
                    conn.Open();

                    foreach (var folder in folders)
                    {
                        using (var comm = conn.CreateCommand())
                        {
                            // OLE DB binds "?" placeholders by position, so the parameters must be
                            // added in SQL order: the folder ISN first, then the document ISN.
                            comm.CommandText = "DELETE FROM REF_UFOLDER WHERE ISN_REF_UFOLDER=? AND ISN_REF_DOC=?";
                            comm.Parameters.AddWithValue("?", folder.ISN_REF_UFOLDER);
                            comm.Parameters.AddWithValue("?", isn);
                            Logger.Debug("ISN: " + isn + "; SQL COMMAND: " + comm.CommandText);
                            comm.ExecuteNonQuery();
                        }
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns true whenever the chief's department DUE, the Delo department or its cabinet
        /// cannot be resolved. Otherwise it searches each cabinet folder for an item of the
        /// parcel's entity and returns true on the first folder with a hit. It returns false only
        /// when no folder matches. Project-side events query PRJ_FOLDER_ITEM, and all others query
        /// DOC_FOLDER_ITEM, with one search per folder until a hit.
        /// </summary>
        public static bool ParcelIsRead(this IDeloApi deloApi, Parcel parcel, Chief chief)
        {
            if (chief.Department == null || string.IsNullOrEmpty(chief.Department.Due))
                return true;

            var department = DeloApiHelper.GetDepartmentByDue(deloApi, chief.Department.Due);
            if (department == null)
                return true;

            var cabinet = deloApi.Load(department.CABINET_Ref) as CABINET_Entity;
            if (cabinet == null)
                return true;

            var folders = cabinet.FOLDER_List;

            // Sign and visa events, and forwards whose ForwardType is Project, count as
            // project-side. Every other event is checked against document folder items.
            var isPrj = parcel.NotifyItem.EventType == Common.AdditionalTypes.EventType.Sign
                          || parcel.NotifyItem.EventType == Common.AdditionalTypes.EventType.Visa
                          || parcel.NotifyItem.Event.ForwardType == Types.Events.ForwardType.Project;

            foreach (var f in folders)
            {
                System.Collections.IList folderItems = null;

                if (isPrj)
                {
                    var args = new SearchArguments("PRJ_FOLDER_ITEM")
                    {
                        Result = "PRJ_FOLDER_ITEM"
                    };

                    args.AppendCriterion("PRJ_FOLDER_ITEM.PRJ_FOLDER_ITEM.ISN_FOLDER", f.ISN_FOLDER.ToString());
                    args.AppendCriterion("PRJ_FOLDER_ITEM.PRJ_FOLDER_ITEM.ISN_PRJ", parcel.NotifyItem.Event.EntityIsn.ToString());
                    args.AppendCriterion("PRJ_FOLDER_ITEM.PRJ_FOLDER_ITEM.GREEN_FLAG", "");
                    if (parcel.NotifyItem.EventType == Common.AdditionalTypes.EventType.Sign || parcel.NotifyItem.EventType == Common.AdditionalTypes.EventType.Visa)
                    {
                        // For sign and visa events, the match is narrowed to the specific
                        // PRJ_VISA_SIGN record given by SubEntityIsn. Project forwards match on
                        // folder, project and flag alone.
                        args.AppendCriterion("PRJ_FOLDER_ITEM.PRJ_FOLDER_ITEM.ISN_PRJ_VISA_SIGN", parcel.NotifyItem.Event.SubEntityIsn.ToString());
                    }

                    folderItems = deloApi.Search(ref args);
                    if (folderItems.Count > 0) { return true; }
                }
                else
                {
                    var argsDoc = new SearchArguments("DOC_FOLDER_ITEM")
                    {
                        Result = "DOC_FOLDER_ITEM"
                    };

                    argsDoc.AppendCriterion("DOC_FOLDER_ITEM.DOC_FOLDER_ITEM.ISN_FOLDER", f.ISN_FOLDER.ToString());
                    argsDoc.AppendCriterion("DOC_FOLDER_ITEM.DOC_FOLDER_ITEM.ISN_DOC", parcel.NotifyItem.Event.EntityIsn.ToString());
                    argsDoc.AppendCriterion("DOC_FOLDER_ITEM.DOC_FOLDER_ITEM.GREEN_FLAG", 0.ToString());
                    // The resolution ISN is added as a filter only for resolution projects and for
                    // resolutions sent as a forward; other document events match on
                    // folder, document and flag alone.
                    if (parcel.NotifyItem.EventType == Common.AdditionalTypes.EventType.ResProject || (parcel.NotifyItem.EventType == Common.AdditionalTypes.EventType.Forward && parcel.NotifyItem.Event.ForwardType == Types.Events.ForwardType.Resolution))
                    {
                        argsDoc.AppendCriterion("DOC_FOLDER_ITEM.DOC_FOLDER_ITEM.ISN_RESOLUTION", parcel.NotifyItem.Event.SubEntityIsn.ToString());
                    }

                    folderItems = deloApi.Search(ref argsDoc);
                    if (folderItems.Count > 0) { return true; }
                }
            }

            return false;
        }

        /// <summary>
        /// Does nothing when the department or its ISN_CABINET is null, or when the cabinet does
        /// not load. Only folders of kind InsideIn or Outside are considered. Every DOC_FOLDER_ITEM
        /// in them for the forward's ISN_DOC is matched by folder and document alone. Each item is
        /// deleted in its own transaction, through its own impersonated script run as chief.UserId.
        /// </summary>
        public static void DeleteForwardFromCabinet(this IDeloApi deloApi, FORWARD_Entity forward, DEPARTMENT_Entity department, Chief chief)
        {
            if (department == null || department.ISN_CABINET == null)
                return;

            Logger.Debug("Deleting from cabinet: " + department.ISN_CABINET);

            var cabinet = deloApi.Load(department.CABINET_Ref) as CABINET_Entity;
            if (cabinet == null)
                return;

            var folders = cabinet
                .FOLDER_List
                .Where(f => f.FOLDER_KIND == (int)FOLDER_KIND.InsideIn || f.FOLDER_KIND == (int)FOLDER_KIND.Outside);

            foreach (var folder in folders)
            {
                Logger.Debug("Cabinet folder: " + folder.ISN_FOLDER);
                Logger.Debug("DOC: " + forward.ISN_DOC);
                var args = new SearchArguments("DOC_FOLDER_ITEM")
                {
                    Result = "DOC_FOLDER_ITEM"
                };

                args.AppendCriterion("DOC_FOLDER_ITEM.DOC_FOLDER_ITEM.ISN_FOLDER", folder.ISN_FOLDER.ToString());
                args.AppendCriterion("DOC_FOLDER_ITEM.DOC_FOLDER_ITEM.ISN_DOC", forward.ISN_DOC.ToString());

                var items = deloApi.Search(ref args)
                    .Cast<DOC_FOLDER_ITEM_Entity>();

                foreach (var item in items)
                {
                    Logger.Debug("FolderItem: " + item.ISN_FOLDER_ITEM);
                    // The script closure captures this per-iteration local, so each script deletes
                    // the item from its own iteration.
                    var folderItem = item;

                    Action script = () =>
                    {
                        // The transaction on the shared head is rolled back on any exception and
                        // the exception rethrown. Commit runs only after delete_fi succeeds. A
                        // SqlException is logged in DeleteFolderItem, while other exceptions are
                        // logged here before rollback.
                        WorkContext.Current.Head.BeginDbTran();

                        try
                        {
                            DeleteFolderItem(folderItem);
                        }
                        catch (System.Data.SqlClient.SqlException)
                        {
                            WorkContext.Current.Head.Rollback();
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex.Message, ex);                            
                            WorkContext.Current.Head.Rollback();
                            throw;
                        }

                        WorkContext.Current.Head.Commit();
                    };

                    ExecuteScript(deloApi, script, chief.UserId);
                }
            }
        }

        /// <summary>
        /// Passes the action as the "$script" argument to the "ExecuteScript" command, run
        /// impersonated as userId. A SqlException triggers another attempt, up to ten attempts in
        /// all. Only the tenth failure is logged, and it is then swallowed. Other exceptions
        /// propagate to the caller. Example: two failures followed by a success make three calls.
        /// </summary>
        private static void ExecuteScript(IDeloApi deloApi, Action script, int userId)
        {
            var args = new CmdArguments
            {
                {"$script", script}
            };

            // The counter increases only on SqlException. The break after a successful call ends
            // the loop.
            int i = 0;
            while (i < 10)
            {
                try
                {
                    deloApi.ExecuteImpersonated("ExecuteScript", ref args, userId);
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    i++;
                    if (i == 10)
                    {
                        Logger.Error(ex.Message, ex);
                    }
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Executes delete_fi, passing the item's ISN_FOLDER_ITEM as an_isn_folder_item, on
        /// WorkContext.Current.Head. It is meant to run inside the transaction opened by the
        /// script. A SqlException is logged and rethrown, so the caller can roll back.
        /// </summary>
        private static void DeleteFolderItem(DOC_FOLDER_ITEM_Entity folderItem)
        {
            var args = new CmdArguments
            {
                { "an_isn_folder_item", folderItem.ISN_FOLDER_ITEM }
            };

            try
            {
                WorkContext.Current.Head.Execute("delete_fi", args);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Logger.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Equality for Distinct in GetResolutions, where T is RESOLUTION_Entity: two resolutions
        /// are equal when their ISN_RESOLUTION values match, and the hash uses that same value. For
        /// a first argument of another type, Equals returns false, and GetHashCode falls back to
        /// the object's own hash.
        /// </summary>
        private class EntityComparer<T> : IEqualityComparer<T>
        {
            public bool Equals(T x, T y)
            {
                return x is RESOLUTION_Entity && (x as RESOLUTION_Entity).ISN_RESOLUTION == (y as RESOLUTION_Entity).ISN_RESOLUTION;
            }

            public int GetHashCode(T obj)
            {
                if (obj is RESOLUTION_Entity)
                    return (obj as RESOLUTION_Entity).ISN_RESOLUTION.GetHashCode();

                return obj.GetHashCode();
            }
        }
    }
}
