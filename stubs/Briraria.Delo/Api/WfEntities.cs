// Stand-in for the host document system's API (Briraria.Delo96.Api.*), which can't be had here:
// the workflow subsystem's tables (WF_*), the event queue and the object map, as entities and refs
// (stored by the generic mechanism in Common/Entities.cs).
using System;
using System.Collections.Generic;
using System.Workflow.Runtime;
using Briraria.Delo.Common;

namespace Briraria.Delo96.Api.Entities
{
    public enum WF_SERVICE_STATE { Idle, Starting, Running, Stopping }

    public enum WF_INSTANCE_STATE { Created = 1, Running = 2, Idle = 3, Suspended = 4, Completed = 5, Terminated = 6, Resumed = 7, ProccessingFailed = 8, Failed = 9 }

    public enum WF_INSTANCE_ACTION { None, Delete, Terminate, Resume }

    /// <summary>Pending is Subscribed (nothing to send) and SentChange is Unsent (events wait to be sent).</summary>
    public enum WF_SUBSCRIPTION_STATE { Pending = 0, SentChange = 1, Subscribed = 0, Unsent = 1, Sent = 2 }

    public enum EVNT_QUEUE_KIND { Create = 1, Update = 2, Delete = 3 }

    [Serializable, Keys("ISN_SERVICE")]
    public class WF_SERVICE_Entity : EntityBase
    {
        public int ISN_SERVICE { get; set; }
        public string DISPLAY_NAME { get; set; }
        public string SERVICE_HOST { get; set; }
        public int? SERVICE_PORT { get; set; }
        public int ENABLED { get; set; }
        public WF_SERVICE_STATE STATE { get; set; }
    }

    [Serializable]
    public class WF_SERVICE_Ref : EntityBaseRef { public WF_SERVICE_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_LIBRARY")]
    public class WF_LIBRARY_Entity : EntityBase
    {
        public int ISN_LIBRARY { get; set; }
        public string STRONG_NAME { get; set; }
        public List<WF_PROCESS_TYPE_Entity> WF_PROCESS_TYPE_List { get; set; }
    }

    [Serializable]
    public class WF_LIBRARY_Ref : EntityBaseRef { public WF_LIBRARY_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_PROCESS_TYPE")]
    public class WF_PROCESS_TYPE_Entity : EntityBase
    {
        public int ISN_PROCESS_TYPE { get; set; }
        public int ISN_LIBRARY { get; set; }
        public string PROCESS_TYPE_NAME { get; set; }
        public string PROCESS_TYPE_DESCRIPTION { get; set; }
        public int? INSTANCE_LIMIT_TYPE { get; set; }
        public int? DELETE_COMPLETED { get; set; }
        public int DELETED { get; set; }
        public WF_LIBRARY_Ref WF_LIBRARY_Ref { get { return new WF_LIBRARY_Ref(ISN_LIBRARY); } }
    }

    [Serializable]
    public class WF_PROCESS_TYPE_Ref : EntityBaseRef { public WF_PROCESS_TYPE_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_PROCESS_CONFIG")]
    public class WF_PROCESS_CONFIG_Entity : EntityBase
    {
        public int ISN_PROCESS_CONFIG { get; set; }
        public int ISN_SERVICE { get; set; }
        public int ISN_PROCESS_TYPE { get; set; }
        public int? KIND_OBJECT { get; set; }
        public string CONTENTS { get; set; }
        public WF_PROCESS_TYPE_Ref WF_PROCESS_TYPE_Ref { get { return new WF_PROCESS_TYPE_Ref(ISN_PROCESS_TYPE); } }
    }

    [Serializable]
    public class WF_PROCESS_CONFIG_Ref : EntityBaseRef { public WF_PROCESS_CONFIG_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("ISN_INSTANCE")]
    public class WF_INSTANCE_Entity : EntityBase
    {
        public int ISN_INSTANCE { get; set; }
        public int ISN_SERVICE { get; set; }
        public int ISN_PROCESS_TYPE { get; set; }
        public byte[] INSTANCE_ID { get; set; }
        public WF_INSTANCE_STATE STATE { get; set; }
        public WF_INSTANCE_ACTION REQUESTED_ACTION { get; set; }
        public string MESSAGE { get; set; }
        public int? KIND_OBJECT { get; set; }
        public string OBJECT_ID { get; set; }
        public string PARAMS { get; set; }
        public int? INS_WHO { get; set; }
        public DateTime? INS_DATE { get; set; }
        public int? DELETE_COMPLETED { get; set; }
        public WF_PROCESS_TYPE_Ref WF_PROCESS_TYPE_Ref { get { return new WF_PROCESS_TYPE_Ref(ISN_PROCESS_TYPE); } }
    }

    [Serializable]
    public class WF_INSTANCE_Ref : EntityBaseRef { public WF_INSTANCE_Ref(int isn) : base(isn) { } }

    [Serializable, Keys("STATE_ID")]
    public class WF_INSTANCE_STATE_Entity : EntityBase
    {
        public byte[] STATE_ID { get; set; }
        public int ISN_INSTANCE { get; set; }
        public int IS_SCOPE_STATE { get; set; }
        public WorkflowStatus STATUS { get; set; }
        public string ERR_MESSAGE { get; set; }
        public int IS_BLOCKED { get; set; }
        public DateTime? NEXT_TIMER { get; set; }
        public byte[] STATE_DATA { get; set; }
    }

    [Serializable]
    public class WF_INSTANCE_STATE_Ref : EntityBaseRef { public WF_INSTANCE_STATE_Ref(byte[] stateId) : base(stateId) { } }

    [Serializable, Keys("ISN_INSTANCE", "SUBSCRIPTION_ID")]
    public class WF_SUBSCRIPTION_Entity : EntityBase
    {
        public int ISN_INSTANCE { get; set; }
        public string SUBSCRIPTION_ID { get; set; }
        public int? KIND_EVENT { get; set; }
        public int KIND_OBJECT { get; set; }
        public string OBJECT_ID { get; set; }
        public string DUE_DOCGROUP { get; set; }
        public string FLAG { get; set; }
        public WF_SUBSCRIPTION_STATE STATE { get; set; }
        public int? ISN_LAST_SENT_EVENT { get; set; }
        public List<WF_SUBSCRIPTION_EVENT_Entity> WF_SUBSCRIPTION_EVENT_List { get; set; }
    }

    [Serializable]
    public class WF_SUBSCRIPTION_Ref : EntityBaseRef
    {
        public WF_SUBSCRIPTION_Ref(int isnInstance, string subscriptionId) : base(isnInstance, subscriptionId) { }
    }

    [Serializable, Keys("ISN_INSTANCE", "SUBSCRIPTION_ID", "ISN_EVENT")]
    public class WF_SUBSCRIPTION_EVENT_Entity : EntityBase
    {
        public int ISN_INSTANCE { get; set; }
        public string SUBSCRIPTION_ID { get; set; }
        public int ISN_EVENT { get; set; }
        public int KIND_EVENT { get; set; }
        public int KIND_OBJECT { get; set; }
        public string OBJECT_ID { get; set; }
        public string DUE_DOCGROUP { get; set; }
        public string FLAGS { get; set; }
    }

    [Serializable, Keys("ISN_SUBSCRIPTION", "ISN_EVENT")]
    public class EVNT_QUEUE_ITEM_Entity : EntityBase
    {
        public int ISN_SUBSCRIPTION { get; set; }
        public int ISN_EVENT { get; set; }
        public EVNT_QUEUE_KIND KIND_EVENT { get; set; }
        public int KIND_OBJECT { get; set; }
        public string OBJECT_ID { get; set; }
        public string DUE_DOCGROUP { get; set; }
        public string FLAGS { get; set; }
    }
}
