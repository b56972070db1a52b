/*
 * Workflow settings keyed by a composite of service id, service subject and process type name. The
 * three settings properties read and write the constructor-created Id, which XML serialization
 * skips, so XML carries flat values whose setters fill the Id on load.
 */
using System;
using System.Xml.Serialization;
using SOLDEVO.Briefcase.Common.DAL;

namespace SOLDEVO.Briefcase.Common
{
	[Serializable]
	public class WorkflowSettings
	{
		public WorkflowSettings()
		{
			Id = new WorkflowSettingsId();
		}

		#region Properties

		[XmlIgnore]
		public virtual WorkflowSettingsId Id
		{
			get;
			set;
		}

		/// <summary>
		/// Id must be non-null, or these delegating accessors throw.
		/// </summary>
		public virtual string ServiceId
		{
			get { return Id.ServiceId; }
			set { Id.ServiceId = value; }
		}

        public virtual string ServiceSubject
        {
            get { return Id.ServiceSubject; }
            set { Id.ServiceSubject = value; }
        }
        
        public virtual string ProcessTypeName
		{
            get { return Id.ProcessTypeName; }
            set { Id.ProcessTypeName = value; }
		}
		    
		#endregion
	}

	[Serializable]
	public class WorkflowSettingsId
	{
		/// <summary>
		/// Compares all three parts with ordinal string equality; null equals null.
		/// </summary>
		protected bool Equals(WorkflowSettingsId other)
		{
            return string.Equals(ServiceId, other.ServiceId) && string.Equals(ServiceSubject, other.ServiceSubject) && string.Equals(ProcessTypeName, other.ProcessTypeName);
		}

		/// <summary>
		/// Null parts add 0, so an all-null id hashes to 0; don't mutate an id used as a hash key.
		/// </summary>
		public override int GetHashCode()
		{
            var hashCode = (ServiceId != null ? ServiceId.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (ServiceSubject != null ? ServiceSubject.GetHashCode() : 0);
			hashCode = (hashCode * 397) ^ (ProcessTypeName != null ? ProcessTypeName.GetHashCode() : 0);
			return hashCode;
		}

        public virtual string ServiceId
	    {
            get;
            set;            
	    }

        public virtual string ServiceSubject
        {
            get;
            set;
        }

	    public virtual string ProcessTypeName
		{
			get; set;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// An exact runtime type match is required, so a subclass instance never equals a base
			// instance.
			if (obj.GetType() != GetType()) return false;
			return Equals((WorkflowSettingsId)obj);
		}
	}
}
