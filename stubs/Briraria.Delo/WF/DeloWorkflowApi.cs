// Stand-in for the host document system's API (Briraria.Delo.WF, Briraria.Delo96.Api.WF), which can't be
// had here: the services a workflow calls through WF3's external data exchange, which the engine's
// DeloService implements, and the event it raises to a workflow.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Workflow.Activities;
using System.Xml;
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.WF
{
    [ExternalDataExchange]
    public interface IDeloApi
    {
        /// <summary>The entity a reference points at; null means the object the instance was started for.</summary>
        EntityBase Load(EntityBaseRef entityRef);
        System.Collections.IList Search(ref SearchArguments args);
        void Execute(string procName, ref CmdArguments args);
        void ExecuteImpersonated(string procName, ref CmdArguments args, int isnUser);
        List<string> LoadCustomStorage(string id);
        List<string> SaveCustomStorage(string id, IEnumerable<string> values, EntityBaseRef ownerRef);
        int SetDeleteCompleted(int deleteCompleted);
        int? GetCreatorIsn();
    }

    [ExternalDataExchange]
    public interface IDeloService
    {
        XmlDocument GetConfig();
        string GetConfigString();
        XmlDocument GetParams();
        string GetParamsString();
        int GetUserIsn();
    }

    [ExternalDataExchange, CorrelationParameter("subscriptionId")]
    public interface IDeloEvents
    {
        [CorrelationInitializer]
        void Subscribe(EntityBaseRef entityRef, EntityBase entity, string subscriptionId);

        [CorrelationInitializer]
        void SubscribeForEvent(IDictionary<string, string> eventFilter, string subscriptionId);

        void Unsubscribe(string subscriptionId);

        void Confirm(string subscriptionId);

        [CorrelationAlias("subscriptionId", "e.SubscriptionId")]
        event EventHandler<ObjectEventArgs> ObjectChanged;
    }

    /// <summary>An object a workflow subscribed to has changed.</summary>
    [Serializable]
    public class ObjectEventArgs : ExternalDataEventArgs
    {
        public ObjectEventArgs(Guid instanceId, string subscriptionId) : base(instanceId)
        {
            SubscriptionId = subscriptionId;
        }

        public string SubscriptionId { get; private set; }
    }
}

namespace Briraria.Delo96.Api.WF
{
    /// <summary>ObjectChanged's arguments with the subscription's queued events.</summary>
    [Serializable]
    public class DeloObjectEventArgs : Briraria.Delo.WF.ObjectEventArgs
    {
        public DeloObjectEventArgs(Guid instanceId, string subscriptionId, List<WF_SUBSCRIPTION_EVENT_Entity> events)
            : base(instanceId, subscriptionId)
        {
            Events = events;
        }

        public List<WF_SUBSCRIPTION_EVENT_Entity> Events { get; private set; }
    }

    /// <summary>A filter of queued events: KIND_OBJECT (object name), OBJECT_ID, DUE_DOCGROUP, KIND_EVENT (EVNT_QUEUE_KIND name), FLAG.</summary>
    [Serializable]
    public class DeloEventFilter : Dictionary<string, string>
    {
        public DeloEventFilter() { }

        public DeloEventFilter(IDictionary<string, string> filter) : base(filter) { }

        protected DeloEventFilter(SerializationInfo info, StreamingContext context) : base(info, context) { }

        private string Value(string key) { string v; return TryGetValue(key, out v) ? v : null; }

        public string KindObject { get { return Value("KIND_OBJECT"); } set { this["KIND_OBJECT"] = value; } }
        public string ObjectId { get { return Value("OBJECT_ID"); } set { this["OBJECT_ID"] = value; } }
        public string DueDocgroup { get { return Value("DUE_DOCGROUP"); } set { this["DUE_DOCGROUP"] = value; } }
        public string KindEvent { get { return Value("KIND_EVENT"); } set { this["KIND_EVENT"] = value; } }
        public string Flag { get { return Value("FLAG"); } set { this["FLAG"] = value; } }

        public bool IsKindObjectNull { get { return string.IsNullOrEmpty(KindObject); } }
        public bool IsObjectIdNull { get { return string.IsNullOrEmpty(ObjectId); } }
        public bool IsDueDocgroupNull { get { return string.IsNullOrEmpty(DueDocgroup); } }
        public bool IsKindEventNull { get { return string.IsNullOrEmpty(KindEvent); } }
    }
}
