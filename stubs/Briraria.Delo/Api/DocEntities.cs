// Stand-in for the host document system's API (Briraria.Delo96.Api.*), which can't be had here:
// the classifiers, documents and projects that the engine and the activities read (more members of
// these partial classes, for the briefcase workflows, are in Api/Entities004.cs).
using System;
using System.Collections.Generic;
using Briraria.Delo.Common;

namespace Briraria.Delo.Common
{
    /// <summary>A classifier row (list classifiers are keyed by ISN_LCLASSIF; tree nodes carry it too).</summary>
    [Serializable]
    public abstract class ClassifEntity : EntityBase
    {
        public int ISN_LCLASSIF { get; set; }
        public string CLASSIF_NAME { get; set; }
        public int DELETED { get; set; }
        public int? WEIGHT { get; set; }
    }

    /// <summary>A tree classifier row: DUE is the path of the node, ISN_NODE its number.</summary>
    [Serializable]
    public abstract class ClassifTree : ClassifEntity
    {
        public string DUE { get; set; }
        public int ISN_NODE { get; set; }
        public int? ISN_HIGH_NODE { get; set; }
        public int IS_NODE { get; set; }
    }
}

namespace Briraria.Delo96.Api.Entities
{
    [Serializable, Keys("DUE")]
    public partial class DEPARTMENT_Entity : ClassifTree { }

    [Serializable]
    public partial class DEPARTMENT_Ref : EntityBaseRef { public DEPARTMENT_Ref(string due) : base(due) { } }

    [Serializable, Keys("DUE")]
    public partial class DOCGROUP_CL_Entity : ClassifTree
    {
        public string PARENT_DUE { get; set; }
    }

    [Serializable]
    public partial class DOCGROUP_CL_Ref : EntityBaseRef { public DOCGROUP_CL_Ref(string due) : base(due) { } }

    [Serializable, Keys("ISN_LCLASSIF")]
    public partial class USER_CL_Entity : ClassifEntity
    {
        public string ORACLE_ID { get; set; }
        public string DUE_DEP { get; set; }
    }

    [Serializable]
    public partial class USER_CL_Ref : EntityBaseRef { public USER_CL_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_PRJ")]
    public partial class PRJ_RC_Entity : EntityBase
    {
        public int ISN_PRJ { get; set; }
        public int ISN_PRJ_BATCH { get; set; }
        public string DUE_DOCGROUP { get; set; }
        public int CURRENT_FLAG { get; set; }
        public int? PRJ_STAGE { get; set; }
        public List<PRJ_VISA_SIGN_Entity> PRJ_VISA_SIGN_List { get; set; }
    }

    [Serializable]
    public partial class PRJ_RC_Ref : EntityBaseRef
    {
        public PRJ_RC_Ref(int isn) : base(isn) { }
        public int ISN_PRJ { get { return (int)this["ISN_PRJ"]; } }
    }

    [Serializable, Keys("ISN_PRJ_VISA_SIGN")]
    public partial class PRJ_VISA_SIGN_Entity : EntityBase
    {
        public int ISN_PRJ_VISA_SIGN { get; set; }
        public int ISN_PRJ { get; set; }
        public int KIND { get; set; }
        public string DUE_PERSON { get; set; }
        public DateTime? RECEIVE_DATE { get; set; }
        public DateTime? REP_DATE { get; set; }
    }

    [Serializable]
    public partial class PRJ_VISA_SIGN_Ref : EntityBaseRef { public PRJ_VISA_SIGN_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_DOC")]
    public partial class DOC_RC_Entity : EntityBase
    {
        public int ISN_DOC { get; set; }
        public string DUE_DOCGROUP { get; set; }
    }

    [Serializable]
    public partial class DOC_RC_Ref : EntityBaseRef
    {
        public DOC_RC_Ref(int isn) : base(isn) { }
        public int ISN_DOC { get { return (int)this["ISN_DOC"]; } }
    }

    [Serializable, Keys("ISN_RESOLUTION")]
    public partial class RESOLUTION_Entity : EntityBase
    {
        public int ISN_RESOLUTION { get; set; }
        public int ISN_REF_DOC { get; set; }
        public DOC_RC_Ref DOC_Ref { get { return new DOC_RC_Ref(ISN_REF_DOC); } }
    }

    [Serializable]
    public partial class RESOLUTION_Ref : EntityBaseRef { public RESOLUTION_Ref(int isn) : base(isn) { } }
}
