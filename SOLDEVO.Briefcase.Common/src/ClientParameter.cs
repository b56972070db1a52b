/*
 * Holds one named client setting as a string value, linked to the owning Chief and to the
 * ParameterType that describes it, with a change timestamp.
 */
using NHibernate.Util;

namespace SOLDEVO.Briefcase.Common
{
    using System;

    public class ClientParameter : IPersistent
    {
        public virtual Guid Id { get; set; }

        public virtual ParameterType Type { get; set; }

        public virtual string Name { get; set; }

        public virtual string Value { get; set; }

        public virtual Chief Client { get; set; }

        public virtual DateTime Changed { get; set; }
    }
}
