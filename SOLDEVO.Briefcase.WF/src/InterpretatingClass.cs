/*
 * Two helpers for the Delo export. UpdateExportInfo tags each exported document with one text
 * additional field whose name is chosen from its flags, type, status and kind. CheckProject tests
 * each visa or sign entry of a project against a list of chiefs. It uses GetUserDepartment to go
 * from a person's department record to a node record. All lookups go through the supplied
 * IDeloApi.
 */
using System.Collections.Generic;
using SOLDEVO.Briefcase.WF.DeloExport;
using Briraria.Delo.Common;
using Briraria.Delo.WF;
using Briraria.Delo96.Api.Entities;
using SOLDEVO.Briefcase.Common;
using Status = SOLDEVO.Briefcase.Common.DAL.Status;
using DocumentType = SOLDEVO.Briefcase.Common.DAL.DocumentType;
using AdditionalFieldType = SOLDEVO.Briefcase.Common.DAL.AdditionalFieldType;

namespace SOLDEVO.Briefcase.WF
{
    class InterpretatingClass
    {
        /// <summary>
        /// qfield starts out named "FOLDER", but every branch that adds it sets a new name first.
        /// So a document gets one field named "Срочно", "На визирование", "На подпись", "Исполнение
        /// поручений" or "Обращения граждан", or no field at all.
        /// </summary>
        public static void UpdateExportInfo(ref ExportBuilder builder, ref ExportInfo info, ref List<ResourceInfo> resources, IDeloApi iDeloApi)
        {
            foreach (Document docInfo in info.DocumentList.Document)
            {
                AdditionalField efield = null,
                                qfield = new AdditionalField
                                             {
                                                 Type = AdditionalFieldType.Text,
                                                 Name = "FOLDER"
                                             };
                
                // Only the first field named "Срочно" whose type is Flag is taken. Fields with
                // that name but another type are ignored.
                foreach (AdditionalField field in docInfo.AdditionalField)
                {
                    if (field.Name.Equals("Срочно") && field.Type == AdditionalFieldType.Flag)
                    {
                        efield = field;
                        break;
                    }
                }
                // The flag's Value must be a boxed bool for this cast. The urgent flag takes
                // priority: an urgent project gets "Срочно" and no status-based field.
                if (efield != null && (bool) efield.Value)
                {
                    qfield.Name = "Срочно";
                    docInfo.AdditionalField.Add(qfield);
                }
                else if (docInfo.Type == DocumentType.Project)
                {
                    // A project whose status is neither AtSight nor AtSignature gets no field. It
                    // is never checked against the kind branches below.
                    if (docInfo.Status == Status.AtSight)
                    {
                        qfield.Name = "На визирование";
                        docInfo.AdditionalField.Add(qfield);
                    }
                    else if (docInfo.Status == Status.AtSignature)
                    {
                        qfield.Name = "На подпись";
                        docInfo.AdditionalField.Add(qfield);
                    }
                }
                else if (docInfo.docKind == KIND_DOC.OutgoCorespond || docInfo.docKind == KIND_DOC.SigningDoc)
                {
                    qfield.Name = "Исполнение поручений";
                    docInfo.AdditionalField.Add(qfield);
                }
                else if (docInfo.docKind == KIND_DOC.Reqv)
                {
                    qfield.Name = "Обращения граждан";
                    docInfo.AdditionalField.Add(qfield);
                }
            }
        }

        /// <summary>
        /// Returns false as soon as one entry's person resolves to a department node whose
        /// classifier id equals a chief's Id while the entry's owner department is not among that
        /// chief's Workers. Otherwise it returns true, including when the project has no entries.
        /// </summary>
        public static bool CheckProject(PRJ_RC_Entity project, RequestCreateSettings settings, IList<Chief> chiefs, IDeloApi iDeloApi)
        {
            var breakRequested = false;
            foreach (PRJ_VISA_SIGN_Entity sign in project.PRJ_VISA_SIGN_List)
            {
                var userFound = false;
                foreach (Chief chief in chiefs)
                {
                    // GetUserDepartment is called again for every chief. It must return a record,
                    // because a null result would make the ISN_LCLASSIF access throw.
                    if (chief.Id == ((ClassifEntity)GetUserDepartment(sign.PERSON_Ref, iDeloApi)).ISN_LCLASSIF)
                    {
                        var signDepartment = (DEPARTMENT_Entity)iDeloApi.Load(sign.OwnerRef);
                        // chiefFound stays true only when no worker Id of this chief matches the
                        // classifier id of the entry's owner department.
                        var chiefFound = true;
                        foreach (Worker worker in chief.Workers)
                        {
                            if (worker.Id == ((ClassifEntity)signDepartment).ISN_LCLASSIF)
                            {
                                chiefFound = false;
                                break;
                            }
                        }
                        if (chiefFound)
                        {
                            userFound = true;
                            break;
                        }
                    }
                }
                // One matching entry is enough to stop checking the rest of the project.
                if (userFound)
                {
                    breakRequested = true;
                    break;
                }
            }
            return !breakRequested;
        }

        /// <summary>
        /// Returns the loaded record itself when IS_NODE is 1. Otherwise it searches DEPARTMENT
        /// records whose ISN_HIGH_NODE equals this record's ISN_NODE and whose POST_H is "1", and
        /// returns the first hit, or null if there is none.
        /// </summary>
        private static DEPARTMENT_Entity GetUserDepartment(DEPARTMENT_Ref depRef, IDeloApi iDeloApi)
        {
            DEPARTMENT_Entity departmentUser = (DEPARTMENT_Entity)iDeloApi.Load(depRef);
            if (departmentUser.IS_NODE == 1)
                return departmentUser;
            var args = new SearchArguments(new object[0])
                           {
                               Result = "DEPARTMENT"
                           };
            args.AppendCriterion("DEPARTMENT.DEPARTMENT.ISN_HIGH_NODE", departmentUser.ISN_NODE.ToString());
            args.AppendCriterion("DEPARTMENT.DEPARTMENT.POST_H", "1");
            // The loop returns on its first item, so the result depends on the order in which
            // Search yields matches.
            foreach (DEPARTMENT_Entity department in iDeloApi.Search(ref args))
            {
                return department;
            }
            return null;
        }        
    }
}
