// Stand-in for the host document system's API (Briraria.Delo96.Api.*), which can't be had here:
// the entities, refs and enums that the briefcase workflows (004) read, with the members they use
// (stored by the generic mechanism in Common/Entities.cs).
using System;
using System.Collections.Generic;
using Briraria.Delo.Common;

namespace Briraria.Delo96.Api.Entities
{
    /// <summary>
    /// Kind of a document card. Several names for one kind are the names the callers use
    /// (1 incoming, 2 citizens' letters, 3 outgoing, 4 resolution, 5 internal, 7 project).
    /// </summary>
    public enum KIND_DOC
    {
        INCOMING_DOCUMENT = 1, Incoming = 1, KIND_DOC_NORMAL_IN = 1, KDT_INCOME = 1,
        APPEAL = 2, Reqv = 2, KIND_DOC_CONTRACT_IN = 2, OBJ_INCOME = 2,
        OUTGOING_DOCUMENT = 3, KIND_DOC_NORMAL_OUT = 3, KDT_OUTCOME = 3, OutgoCorespond = 3,
        RESOLUTION = 4,
        INTERNAL_DOCUMENT = 5, Internal = 5, KIND_DOC_NORMAL_INT = 5, OBJ_OUTCOME = 5, SigningDoc = 5,
        PROJECT_CARD = 7, Project = 7, KIND_DOC_SPEC = 7, KDT_PROJECT = 7
    }

    /// <summary>Control state of a card or resolution.</summary>
    public enum RKK { CsNot = 0, CsReg = 1 }

    /// <summary>Kinds of the folders of a cabinet.</summary>
    public enum FOLDER_KIND { InsideIn = 1, Outside = 2, OnControl = 3, Consider = 5 }

    /// <summary>Absolute rights: the 1-based position of the right's flag in USER_CL.DELO_RIGHTS, and USERDEP.FUNC_NUM.</summary>
    public enum AbsoluteRight { AddResolution = 5, VisaProject = 11, SignProject = 12 }

    public partial class DEPARTMENT_Entity
    {
        public string SURNAME { get; set; }
        public string DUTY { get; set; }
        public string E_MAIL { get; set; }
        public string DEPARTMENT_DUE { get; set; }
        public string DEPARTMENT_INDEX { get; set; }
        public int? ISN_CABINET { get; set; }
        public int? ISN_CONTACT { get; set; }
        public int POST_H { get; set; }
        public CABINET_Ref CABINET_Ref { get { return ISN_CABINET == null ? null : new CABINET_Ref(ISN_CABINET.Value); } }
        public CONTACT_Ref CONTACT_Ref { get { return ISN_CONTACT == null ? null : new CONTACT_Ref(ISN_CONTACT.Value); } }
        /// <summary>The parent node: DUE without its last part ("0.1.2." gives "0.1.").</summary>
        public DEPARTMENT_Ref ParentRef
        {
            get
            {
                var cut = DUE == null ? -1 : DUE.TrimEnd('.').LastIndexOf('.');
                return cut < 0 ? null : new DEPARTMENT_Ref(DUE.Substring(0, cut + 1));
            }
        }
    }

    public partial class DEPARTMENT_Ref
    {
        public string DUE { get { return Key<string>(0); } }
    }

    public partial class DOCGROUP_CL_Entity
    {
        [Link("DUE=DUE")]
        public List<AR_DOCGROUP_Entity> AR_DOCGROUP_List { get; set; }
    }

    public partial class USER_CL_Entity
    {
        public string SURNAME_PATRON { get; set; }
        public string DELO_RIGHTS { get; set; }
        [Link("ISN_USER=ISN_LCLASSIF")]
        public List<UFOLDER_Entity> UFOLDER_List { get; set; }
        public List<USERDEP_Entity> USERDEP_List { get; set; }
        public List<USERSECUR_Entity> USERSECUR_List { get; set; }
    }

    [Serializable, Keys("ISN_LCLASSIF", "DUE", "FUNC_NUM")]
    public class USERDEP_Entity : EntityBase
    {
        public int ISN_LCLASSIF { get; set; }
        public string DUE { get; set; }
        public int FUNC_NUM { get; set; }
    }

    [Serializable, Keys("ISN_LCLASSIF", "SECURLEVEL")]
    public class USERSECUR_Entity : EntityBase
    {
        public int ISN_LCLASSIF { get; set; }
        public int SECURLEVEL { get; set; }
    }

    [Serializable, Keys("ISN_REF_UFOLDER")]
    public class UFOLDER_Entity : EntityBase
    {
        public int ISN_REF_UFOLDER { get; set; }
        public int ISN_USER { get; set; }
        public string FOLDER_NAME { get; set; }
        public string COMMENTR { get; set; }
    }

    [Serializable, Keys("ISN_REF_UFOLDER", "ISN_REF_DOC")]
    public class REF_UFOLDER_Entity : EntityBase
    {
        public int ISN_REF_UFOLDER { get; set; }
        public int ISN_REF_DOC { get; set; }
        public int? KIND_DOC { get; set; }
    }

    [Serializable, Keys("ISN_CABINET")]
    public class CABINET_Entity : EntityBase
    {
        public int ISN_CABINET { get; set; }
        public List<FOLDER_Entity> FOLDER_List { get; set; }
    }

    [Serializable]
    public class CABINET_Ref : EntityBaseRef { public CABINET_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_FOLDER")]
    public class FOLDER_Entity : EntityBase
    {
        public int ISN_FOLDER { get; set; }
        public int ISN_CABINET { get; set; }
        public int FOLDER_KIND { get; set; }
    }

    [Serializable, Keys("ISN_FOLDER_ITEM")]
    public class DOC_FOLDER_ITEM_Entity : EntityBase
    {
        public int ISN_FOLDER_ITEM { get; set; }
        public int ISN_DOC_FOLDER_ITEM { get { return ISN_FOLDER_ITEM; } }
        public int ISN_FOLDER { get; set; }
        public int ISN_DOC { get; set; }
        public int? ISN_RESOLUTION { get; set; }
        public int? GREEN_FLAG { get; set; }
    }

    [Serializable]
    public class DOC_FOLDER_ITEM_Ref : EntityBaseRef { public DOC_FOLDER_ITEM_Ref(int isn) : base(isn) { } }

    [Serializable]
    public class PRJ_FOLDER_ITEM_Ref : EntityBaseRef { public PRJ_FOLDER_ITEM_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_PRJ_FOLDER_ITEM")]
    public class PRJ_FOLDER_ITEM_Entity : EntityBase
    {
        public int ISN_PRJ_FOLDER_ITEM { get; set; }
        public int ISN_FOLDER { get; set; }
        public int ISN_PRJ { get; set; }
        public int? ISN_PRJ_VISA_SIGN { get; set; }
        public int? GREEN_FLAG { get; set; }
    }

    [Serializable, Keys("DUE")]
    public class ORGANIZ_CL_Entity : ClassifTree
    {
        public string FULLNAME { get; set; }
        public string INN { get; set; }
        public string OKPO { get; set; }
        public string ZIPCODE { get; set; }
        public string CITY { get; set; }
        public string ADDRESS { get; set; }
        public string DUE_REGION { get; set; }
        public List<CONTACT_Entity> CONTACT_List { get; set; }
    }

    [Serializable]
    public class ORGANIZ_CL_Ref : EntityBaseRef { public ORGANIZ_CL_Ref(string due) : base(due) { } }

    [Serializable, Keys("ISN_CONTACT")]
    public class CONTACT_Entity : EntityBase
    {
        public int ISN_CONTACT { get; set; }
        public string DUE { get; set; }
        public string SURNAME { get; set; }
        public string DUTY { get; set; }
        public string DEPARTMENT { get; set; }
        public string E_MAIL { get; set; }
        public int? ORDERNUM { get; set; }
    }

    [Serializable]
    public class CONTACT_Ref : EntityBaseRef { public CONTACT_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_CITIZEN")]
    public class CITIZEN_Entity : ClassifEntity
    {
        public int ISN_CITIZEN { get; set; }
        public string GIVEN { get; set; }
        public int? SEX { get; set; }
        public string INN { get; set; }
        public string SERIES { get; set; }
        public string N_PASPORT { get; set; }
        public string E_MAIL { get; set; }
        public string ZIPCODE { get; set; }
        public string CITIZEN_CITY { get; set; }
        public string CITIZEN_ADDR { get; set; }
        public string DUE_REGION { get; set; }
    }

    [Serializable]
    public class CITIZEN_Ref : EntityBaseRef { public CITIZEN_Ref(int isn) : base(isn) { } }

    /// <summary>The owner of the database (one row).</summary>
    [Serializable, Keys]
    public class DELO_OWNER_Entity : EntityBase
    {
        public string NAME { get; set; }
        public string DUE_ORGANIZ { get; set; }
        public string SYS_VERSION { get; set; }
        public ORGANIZ_CL_Ref ORGANIZ_Ref { get { return DUE_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_ORGANIZ); } }
    }

    [Serializable]
    public class DELO_OWNER_Ref : EntityBaseRef { public DELO_OWNER_Ref() { } }

    [Serializable, Keys("DUE")]
    public class RUBRIC_CL_Entity : ClassifTree
    {
        public string NOTE { get; set; }
    }

    [Serializable]
    public class RUBRIC_CL_Ref : EntityBaseRef { public RUBRIC_CL_Ref(string due) : base(due) { } }

    [Serializable, Keys("ISN_LCLASSIF")]
    public class LINK_CL_Entity : ClassifEntity
    {
        public string LINK_INDEX { get; set; }
    }

    [Serializable]
    public class LINK_CL_Ref : EntityBaseRef { public LINK_CL_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_LCLASSIF")]
    public class VISA_TYPE_CL_Entity : ClassifEntity { }

    [Serializable]
    public class VISA_TYPE_CL_Ref : EntityBaseRef { public VISA_TYPE_CL_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_LCLASSIF")]
    public class STATUS_REPLY_CL_Entity : ClassifEntity { }

    [Serializable]
    public class STATUS_REPLY_CL_Ref : EntityBaseRef { public STATUS_REPLY_CL_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_LCLASSIF")]
    public class RESOLUTION_CATEGORY_CL_Entity : ClassifEntity { }

    [Serializable]
    public class RESOLUTION_CATEGORY_CL_Ref : EntityBaseRef
    {
        public RESOLUTION_CATEGORY_CL_Ref(int isn) : base(isn) { }
        public int ISN_LCLASSIF { get { return Key<int>(0); } }
    }

    [Serializable, Keys("SECURLEVEL")]
    public class SECURITY_CL_Entity : ClassifEntity { public int SECURLEVEL { get; set; } }

    [Serializable]
    public class SECURITY_CL_Ref : EntityBaseRef
    {
        public SECURITY_CL_Ref(int securlevel) : base(securlevel) { }
        public int SECURLEVEL { get { return Key<int>(0); } }
    }

    [Serializable, Keys("ISN_LIST")]
    public class USER_LISTS_Entity : EntityBase
    {
        public int ISN_LIST { get; set; }
        public int ISN_LCLASSIF { get; set; }
        public string NAME { get; set; }
        public int CLASSIF_ID { get; set; }
        public int? ALL_FLAG { get; set; }
        /// <summary>The list whose items this list shows (itself, or another user's list).</summary>
        public int REF_ISN_LIST { get; set; }
        public List<LIST_ITEMS_Entity> LIST_ITEMS_List { get; set; }
    }

    [Serializable]
    public class USER_LISTS_Ref : EntityBaseRef { public USER_LISTS_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_LIST", "REF_ISN")]
    public class LIST_ITEMS_Entity : EntityBase
    {
        public int ISN_LIST { get; set; }
        public int REF_ISN { get; set; }
        public int? WEIGHT { get; set; }
    }

    /// <summary>A list of standard texts; REF_ISN_STTEXT_LIST names the list whose texts it shows.</summary>
    [Serializable, Keys("ISN_STTEXT_LIST")]
    public class STTEXT_LIST_Entity : EntityBase
    {
        public int ISN_STTEXT_LIST { get; set; }
        public int REF_ISN_STTEXT_LIST { get; set; }
        public int ISN_USER { get; set; }
        public string LIST_NAME { get; set; }
        public List<STTEXT_Entity> STTEXT_List { get; set; }
    }

    [Serializable, Keys("ISN_STTEXT")]
    public class STTEXT_Entity : EntityBase
    {
        public int ISN_STTEXT { get; set; }
        public int ISN_STTEXT_LIST { get; set; }
        public string STTEXT { get; set; }
        public int? WEIGHT { get; set; }
    }

    [Serializable]
    public class STTEXT_LIST_Ref : EntityBaseRef { public STTEXT_LIST_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_AR_DESCRIPT")]
    public class AR_DESCRIPT_Entity : EntityBase
    {
        public int ISN_AR_DESCRIPT { get; set; }
        public string API_NAME { get; set; }
        public string UI_NAME { get; set; }
        public string AR_TYPE { get; set; }
    }

    [Serializable]
    public class AR_DESCRIPT_Ref : EntityBaseRef { public AR_DESCRIPT_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("DUE", "ISN_AR_DESCRIPT")]
    public class AR_DOCGROUP_Entity : EntityBase
    {
        public string DUE { get; set; }
        public int ISN_AR_DESCRIPT { get; set; }
        public AR_DESCRIPT_Ref AR_DESCRIPT_Ref { get { return new AR_DESCRIPT_Ref(ISN_AR_DESCRIPT); } }
    }

    /// <summary>Values of a document's additional fields: a column per field, named by AR_DESCRIPT.API_NAME.</summary>
    [Serializable, Keys("ISN_DOC")]
    public class AR_RC_VALUE_Entity : EntityBase
    {
        public int ISN_DOC { get; set; }
        public string this[string apiName] { get { return Extra(apiName); } }
    }

    /// <summary>Values of a project's additional fields, as AR_RC_VALUE.</summary>
    [Serializable, Keys("ISN_PRJ")]
    public class AR_PRJ_VALUE_Entity : EntityBase
    {
        public int ISN_PRJ { get; set; }
        public string this[string apiName] { get { return Extra(apiName); } }
    }

    public partial class DOC_RC_Entity
    {
        public KIND_DOC KIND_DOC { get; set; }
        public string FREE_NUM { get; set; }
        public DateTime DOC_DATE { get; set; }
        public string ANNOTAT { get; set; }
        public string NOTE { get; set; }
        public string CONSISTS { get; set; }
        public int? CONTROL_STATE { get; set; }
        public DateTime? PLAN_DATE { get; set; }
        public DateTime? FACT_DATE { get; set; }
        public string DUE_PERSON_EXE { get; set; }
        public int? ISCOLLECTIVE { get; set; }
        public int SECURLEVEL { get; set; }
        public DOCGROUP_CL_Ref DOCGROUP_Ref { get { return DUE_DOCGROUP == null ? null : new DOCGROUP_CL_Ref(DUE_DOCGROUP); } }
        public DEPARTMENT_Ref PERSON_EXE_Ref { get { return DUE_PERSON_EXE == null ? null : new DEPARTMENT_Ref(DUE_PERSON_EXE); } }
        public SECURITY_CL_Ref SECURITY_CL_Ref { get { return new SECURITY_CL_Ref(SECURLEVEL); } }
        public List<AR_RC_VALUE_Entity> AR_RC_VALUE_List { get; set; }
        public List<DOC_EXE_Entity> DOC_EXE_List { get; set; }
        public List<DOC_SIGN_Entity> DOC_SIGN_List { get; set; }
        public List<FORWARD_Entity> FORWARD_List { get; set; }
        public List<REF_CORRESP_Entity> REF_CORRESP_List { get; set; }
        [Link("ISN_REF_DOC=ISN_DOC", "KIND_DOC='1'")]
        public List<REF_FILE_Entity> REF_FILE_List { get; set; }
        public List<REF_LETTER_Entity> REF_LETTER_List { get; set; }
        public List<REF_LINK_Entity> REF_LINK_List { get; set; }
        public List<REF_RUBRIC_Entity> REF_RUBRIC_List { get; set; }
        public List<REF_SEND_Entity> REF_SEND_List { get; set; }
        public List<REF_SOISP_Entity> REF_SOISP_List { get; set; }
        public List<REF_VISA_Entity> REF_VISA_List { get; set; }
    }

    [Serializable, Keys("ISN_DOC", "DUE_PERSON")]
    public class DOC_EXE_Entity : EntityBase
    {
        public int ISN_DOC { get; set; }
        public string DUE_PERSON { get; set; }
        public DEPARTMENT_Ref PERSON_Ref { get { return DUE_PERSON == null ? null : new DEPARTMENT_Ref(DUE_PERSON); } }
    }

    [Serializable, Keys("ISN_DOC", "DUE_PERSON")]
    public class DOC_SIGN_Entity : EntityBase
    {
        public int ISN_DOC { get; set; }
        public string DUE_PERSON { get; set; }
        public DEPARTMENT_Ref PERSON_Ref { get { return DUE_PERSON == null ? null : new DEPARTMENT_Ref(DUE_PERSON); } }
    }

    [Serializable, Keys("ISN_REF_SOISP")]
    public class REF_SOISP_Entity : EntityBase
    {
        public int ISN_REF_SOISP { get; set; }
        public int ISN_DOC { get; set; }
        public string SOISP_PERSON { get; set; }
        public string SOISP_NUM { get; set; }
        public DateTime? SOISP_DATE { get; set; }
        public string DUE_ORGANIZ { get; set; }
        public int? ISN_CONTACT { get; set; }
        public int? ISN_CITIZEN { get; set; }
        public ORGANIZ_CL_Ref ORGANIZ_Ref { get { return DUE_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_ORGANIZ); } }
        public CONTACT_Ref CONTACT_Ref { get { return ISN_CONTACT == null ? null : new CONTACT_Ref(ISN_CONTACT.Value); } }
        public CITIZEN_Ref CITIZEN_Ref { get { return ISN_CITIZEN == null ? null : new CITIZEN_Ref(ISN_CITIZEN.Value); } }
    }

    [Serializable, Keys("ISN_REF_VISA")]
    public class REF_VISA_Entity : EntityBase
    {
        public int ISN_REF_VISA { get; set; }
        public int ISN_DOC { get; set; }
        public string DUE_PERSON { get; set; }
        public DateTime? VISA_DATE { get; set; }
        public string NOTE { get; set; }
        public DEPARTMENT_Ref PERSON_Ref { get { return DUE_PERSON == null ? null : new DEPARTMENT_Ref(DUE_PERSON); } }
    }

    [Serializable, Keys("ISN_REF_CORRESP")]
    public class REF_CORRESP_Entity : EntityBase
    {
        public int ISN_REF_CORRESP { get; set; }
        public int ISN_DOC { get; set; }
        public int? CORRESP_KIND { get; set; }
        public string CORRESP_SIGN { get; set; }
        public string CORRESP_NUM { get; set; }
        public DateTime? CORRESP_DATE { get; set; }
        public string DUE_ORGANIZ { get; set; }
        public int? ISN_CONTACT { get; set; }
        public int? ISN_CITIZEN { get; set; }
        public ORGANIZ_CL_Ref ORGANIZ_Ref { get { return DUE_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_ORGANIZ); } }
        public CONTACT_Ref CONTACT_Ref { get { return ISN_CONTACT == null ? null : new CONTACT_Ref(ISN_CONTACT.Value); } }
        public CITIZEN_Ref CITIZEN_Ref { get { return ISN_CITIZEN == null ? null : new CITIZEN_Ref(ISN_CITIZEN.Value); } }
    }

    [Serializable, Keys("ISN_DOC", "ISN_CITIZEN")]
    public class REF_LETTER_Entity : EntityBase
    {
        public int ISN_DOC { get; set; }
        public int ISN_CITIZEN { get; set; }
        public CITIZEN_Ref CITIZEN_Ref { get { return new CITIZEN_Ref(ISN_CITIZEN); } }
    }

    [Serializable, Keys("ISN_DOC", "DUE_RUBRIC")]
    public class REF_RUBRIC_Entity : EntityBase
    {
        public int ISN_DOC { get; set; }
        public string DUE_RUBRIC { get; set; }
        public RUBRIC_CL_Ref RUBRIC_Ref { get { return DUE_RUBRIC == null ? null : new RUBRIC_CL_Ref(DUE_RUBRIC); } }
    }

    [Serializable, Keys("ISN_PRJ", "DUE_RUBRIC")]
    public class PRJ_REF_RUBRIC_Entity : EntityBase
    {
        public int ISN_PRJ { get; set; }
        public string DUE_RUBRIC { get; set; }
        public RUBRIC_CL_Ref RUBRIC_Ref { get { return DUE_RUBRIC == null ? null : new RUBRIC_CL_Ref(DUE_RUBRIC); } }
    }

    [Serializable, Keys("ISN_REF_SEND")]
    public class REF_SEND_Entity : EntityBase
    {
        public int ISN_REF_SEND { get; set; }
        public int ISN_DOC { get; set; }
        public string DUE_DEP { get; set; }
        public int? INS_WHO { get; set; }
        public DateTime? SEND_DATE { get; set; }
        public string SEND_PERSON { get; set; }
        public string DUE_ORGANIZ { get; set; }
        public int? ISN_CONTACT { get; set; }
        public int? ISN_CITIZEN { get; set; }
        public ORGANIZ_CL_Ref ORGANIZ_Ref { get { return DUE_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_ORGANIZ); } }
        public CONTACT_Ref CONTACT_Ref { get { return ISN_CONTACT == null ? null : new CONTACT_Ref(ISN_CONTACT.Value); } }
        public CITIZEN_Ref CITIZEN_Ref { get { return ISN_CITIZEN == null ? null : new CITIZEN_Ref(ISN_CITIZEN.Value); } }
        public DEPARTMENT_Ref DEP_Ref { get { return DUE_DEP == null ? null : new DEPARTMENT_Ref(DUE_DEP); } }
    }

    [Serializable]
    public class REF_SEND_Ref : EntityBaseRef { public REF_SEND_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_PRJ_REF_SEND")]
    public class PRJ_REF_SEND_Entity : EntityBase
    {
        public int ISN_PRJ_REF_SEND { get; set; }
        public int ISN_PRJ { get; set; }
        public string DUE_DEP { get; set; }
        public string SEND_PERSON { get; set; }
        public string DUE_ORGANIZ { get; set; }
        public int? ISN_CONTACT { get; set; }
        public int? ISN_CITIZEN { get; set; }
        public ORGANIZ_CL_Ref ORGANIZ_Ref { get { return DUE_ORGANIZ == null ? null : new ORGANIZ_CL_Ref(DUE_ORGANIZ); } }
        public CONTACT_Ref CONTACT_Ref { get { return ISN_CONTACT == null ? null : new CONTACT_Ref(ISN_CONTACT.Value); } }
        public CITIZEN_Ref CITIZEN_Ref { get { return ISN_CITIZEN == null ? null : new CITIZEN_Ref(ISN_CITIZEN.Value); } }
        public DEPARTMENT_Ref DEP_Ref { get { return DUE_DEP == null ? null : new DEPARTMENT_Ref(DUE_DEP); } }
    }

    [Serializable, Keys("ISN_PRJ", "DUE_PERSON")]
    public class PRJ_EXEC_Entity : EntityBase
    {
        public int ISN_PRJ { get; set; }
        public string DUE_PERSON { get; set; }
        public DEPARTMENT_Ref PERSON_Ref { get { return DUE_PERSON == null ? null : new DEPARTMENT_Ref(DUE_PERSON); } }
    }

    [Serializable, Keys("ISN_REF_LINK")]
    public class REF_LINK_Entity : EntityBase
    {
        public int ISN_REF_LINK { get; set; }
        public int? ISN_DOC { get; set; }
        public int? ISN_PRJ { get; set; }
        public int ISN_CLLINK { get; set; }
        public string URL_STR { get; set; }
        public KIND_DOC? KIND_LINKED_DOC { get; set; }
        public int? ISN_LINKED_DOC { get; set; }
        public LINK_CL_Ref CLLINK_Ref { get { return new LINK_CL_Ref(ISN_CLLINK); } }
        public DOC_RC_Ref LINKED_DOC_Ref { get { return ISN_LINKED_DOC == null || KIND_LINKED_DOC == KIND_DOC.Project ? null : new DOC_RC_Ref(ISN_LINKED_DOC.Value); } }
        public PRJ_RC_Ref LINKED_PRJ_Ref { get { return ISN_LINKED_DOC == null || KIND_LINKED_DOC != KIND_DOC.Project ? null : new PRJ_RC_Ref(ISN_LINKED_DOC.Value); } }
    }

    [Serializable, Keys("ISN_REF_FILE")]
    public class REF_FILE_Entity : EntityBase
    {
        public int ISN_REF_FILE { get; set; }
        public int ISN_REF_DOC { get; set; }
        public KIND_DOC KIND_DOC { get; set; }
        public string NAME { get; set; }
        public string DESCRIPTION { get; set; }
        public string CATEGORY { get; set; }
        public int FILESIZE { get; set; }
        public int? ORDERNUM { get; set; }
        public int? SECURLEVEL { get; set; }
        public int? ISN_USER_LOCK { get; set; }
        public List<REF_FILE_ACCESS_Entity> REF_FILE_ACCESS_List { get; set; }
        public List<REF_FILE_EDS_Entity> REF_FILE_EDS_List { get; set; }
        /// <summary>The card, resolution or project the file belongs to.</summary>
        public EntityBaseRef OwnerRef
        {
            get
            {
                if (KIND_DOC == KIND_DOC.RESOLUTION) return new RESOLUTION_Ref(ISN_REF_DOC);
                if (KIND_DOC == KIND_DOC.Project) return new PRJ_RC_Ref(ISN_REF_DOC);
                return new DOC_RC_Ref(ISN_REF_DOC);
            }
        }
    }

    [Serializable, Keys("ISN_REF_FILE", "DUE_DEP")]
    public class REF_FILE_ACCESS_Entity : EntityBase
    {
        public int ISN_REF_FILE { get; set; }
        public string DUE_DEP { get; set; }
    }

    [Serializable, Keys("ISN_REF_FILE_EDS")]
    public class REF_FILE_EDS_Entity : EntityBase
    {
        public int ISN_REF_FILE_EDS { get; set; }
        public int ISN_REF_FILE { get; set; }
        public DateTime? SIGNING_DATE { get; set; }
        public int? ISN_SIGN_KIND { get; set; }
        public string ID_CERTIFICATE { get; set; }
        public string SIGN_TEXT { get; set; }
    }

    [Serializable, Keys("ISN_DOC_WHO")]
    public class DOC_WHO_Entity : EntityBase
    {
        public int ISN_DOC_WHO { get; set; }
        public int ISN_DOC { get; set; }
        public string DUE_PERSON { get; set; }
        public int? INS_WHO { get; set; }
        public DEPARTMENT_Ref PERSON_Ref { get { return DUE_PERSON == null ? null : new DEPARTMENT_Ref(DUE_PERSON); } }
    }

    [Serializable]
    public class DOC_WHO_Ref : EntityBaseRef { public DOC_WHO_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_FORWARD")]
    public class FORWARD_Entity : EntityBase
    {
        public int ISN_FORWARD { get; set; }
        public int ISN_DOC { get; set; }
        public string DUE_ADRESAT { get; set; }
        public int? ISN_USER { get; set; }
        public DateTime? SEND_DATE { get; set; }
        public DEPARTMENT_Ref ADRESAT_Ref { get { return DUE_ADRESAT == null ? null : new DEPARTMENT_Ref(DUE_ADRESAT); } }
        public DOC_RC_Ref DOC_Ref { get { return new DOC_RC_Ref(ISN_DOC); } }
    }

    [Serializable]
    public class FORWARD_Ref : EntityBaseRef { public FORWARD_Ref(int isn) : base(isn) { } }

    public partial class RESOLUTION_Entity
    {
        public int? ISN_PARENT_RESOLUTION { get; set; }
        public int? KIND_RESOLUTION { get; set; }
        public string DUE { get; set; }
        public string DUE_CONTROLLER { get; set; }
        public int? ISN_CATEGORY { get; set; }
        public string RESOLUTION_TEXT { get; set; }
        public DateTime? RESOLUTION_DATE { get; set; }
        public DateTime? PLAN_DATE { get; set; }
        public DateTime? INTERIM_DATE { get; set; }
        public DateTime? FACT_DATE { get; set; }
        public DateTime? SEND_DATE { get; set; }
        public DateTime? INS_DATE { get; set; }
        public int? INS_WHO { get; set; }
        public int? CONTROL_STATE { get; set; }
        public int? CONTROL_DUTY_FLAG { get; set; }
        public int? CONFIDENTIONAL { get; set; }
        public int? ISN_STATUS_EXEC { get; set; }
        public string ITEM_NUMBER { get; set; }
        public string NOTE { get; set; }
        public string SUMMARY { get; set; }
        public string RESUME { get; set; }
        public int? WEIGHT { get; set; }
        /// <summary>IS_PROJECT 1: a project of a resolution (the export sends KIND_RESOLUTION as the task's type and the project flag apart).</summary>
        public int? IS_PROJECT { get; set; }
        /// <summary>KIND_RESOLUTION: 1 resolution, 2 item of a document.</summary>
        public bool IsResolution { get { return KIND_RESOLUTION == 1 && !IsResProject; } }
        public bool IsItem { get { return KIND_RESOLUTION == 2; } }
        public bool IsResProject { get { return IS_PROJECT == 1; } }
        public DEPARTMENT_Ref AUTHOR_Ref { get { return DUE == null ? null : new DEPARTMENT_Ref(DUE); } }
        public DEPARTMENT_Ref CONTROLLER_Ref { get { return DUE_CONTROLLER == null ? null : new DEPARTMENT_Ref(DUE_CONTROLLER); } }
        public RESOLUTION_CATEGORY_CL_Ref CATEGORY_Ref { get { return ISN_CATEGORY == null ? null : new RESOLUTION_CATEGORY_CL_Ref(ISN_CATEGORY.Value); } }
        public RESOLUTION_Ref PARENT_RESOLUTION_Ref { get { return ISN_PARENT_RESOLUTION == null ? null : new RESOLUTION_Ref(ISN_PARENT_RESOLUTION.Value); } }
        [Link("ISN_REF_DOC=ISN_RESOLUTION", "KIND_DOC='4'")]
        public List<REF_FILE_Entity> REF_FILE_List { get; set; }
        public List<REPLY_Entity> REPLY_List { get; set; }
    }

    public partial class RESOLUTION_Ref
    {
        public int ISN_RESOLUTION { get { return Key<int>(0); } }
    }

    [Serializable, Keys("ISN_REPLY")]
    public class REPLY_Entity : EntityBase
    {
        public int ISN_REPLY { get; set; }
        public int ISN_RESOLUTION { get; set; }
        public string DUE { get; set; }
        public int? ORDER_EXEC { get; set; }
        public DateTime? REPLY_DATE { get; set; }
        public DateTime? EXE_DATE { get; set; }
        public int? STATUS_REPLY { get; set; }
        public string RESULT_TEXT { get; set; }
        public string NOTE { get; set; }
        public DEPARTMENT_Ref PERSON_Ref { get { return DUE == null ? null : new DEPARTMENT_Ref(DUE); } }
    }

    public partial class PRJ_RC_Entity
    {
        public string FREE_NUM { get; set; }
        public DateTime PRJ_DATE { get; set; }
        public string ANNOTAT { get; set; }
        public string NOTE { get; set; }
        public string CONSISTS { get; set; }
        public int PRJ_VERSION { get; set; }
        public int SECURLEVEL { get; set; }
        public DOCGROUP_CL_Ref DOCGROUP_Ref { get { return DUE_DOCGROUP == null ? null : new DOCGROUP_CL_Ref(DUE_DOCGROUP); } }
        public SECURITY_CL_Ref SECURITY_CL_Ref { get { return new SECURITY_CL_Ref(SECURLEVEL); } }
        public new PRJ_RC_Ref Ref { get { return (PRJ_RC_Ref)base.Ref; } }
        public List<AR_PRJ_VALUE_Entity> AR_PRJ_VALUE_List { get; set; }
        public List<PRJ_EXEC_Entity> PRJ_EXEC_List { get; set; }
        public List<PRJ_REF_RUBRIC_Entity> PRJ_REF_RUBRIC_List { get; set; }
        public List<PRJ_REF_SEND_Entity> PRJ_REF_SEND_List { get; set; }
        [Link("ISN_PRJ_BATCH=ISN_PRJ_BATCH")]
        public List<PRJ_VERSION_Entity> PRJ_VERSION_List { get; set; }
        [Link("ISN_REF_DOC=ISN_PRJ", "KIND_DOC='7'")]
        public List<REF_FILE_Entity> REF_FILE_List { get; set; }
        public List<REF_LINK_Entity> REF_LINK_List { get; set; }
    }

    /// <summary>A version of a project: the projects of one batch.</summary>
    [Serializable, Keys("ISN_PRJ")]
    public class PRJ_VERSION_Entity : EntityBase
    {
        public int ISN_PRJ { get; set; }
        public int ISN_PRJ_BATCH { get; set; }
        public int PRJ_VERSION { get; set; }
        public PRJ_RC_Ref PRJ_RC_Ref { get { return new PRJ_RC_Ref(ISN_PRJ); } }
    }

    public partial class PRJ_VISA_SIGN_Entity
    {
        public int? ISN_VISA_TYPE { get; set; }
        public int? SIGN_TYPE { get; set; }
        public string NOTE { get; set; }
        public string REP_TEXT { get; set; }
        public DateTime? TERM_DATE { get; set; }
        public VISA_TYPE_CL_Ref VISA_TYPE_Ref { get { return ISN_VISA_TYPE == null ? null : new VISA_TYPE_CL_Ref(ISN_VISA_TYPE.Value); } }
        public PRJ_RC_Ref PRJ_Ref { get { return new PRJ_RC_Ref(ISN_PRJ); } }
        public int? INS_WHO { get; set; }
        public DEPARTMENT_Ref PERSON_Ref { get { return DUE_PERSON == null ? null : new DEPARTMENT_Ref(DUE_PERSON); } }
        public PRJ_RC_Ref OwnerRef { get { return new PRJ_RC_Ref(ISN_PRJ); } }
    }
}
