/*
 * Describes one kind of client setting: a ParameterTypes category, a name, minimum and maximum
 * values and a format, all stored as strings, plus a Guid id and a change time.
 * ClientParameter.Type refers to it.
 */
using System;

namespace SOLDEVO.Briefcase.Common
{
    public class ParameterType:IPersistent
    {
        public virtual Guid Id { get; set; }

        public virtual ParameterTypes Type { get; set; }

        public virtual string Name { get; set; }

        public virtual string MinValue { get; set; }

        public virtual string MaxValue { get; set; }

        public virtual string Format { get; set; }

        public virtual DateTime Changed { get; set; }
    }
}
