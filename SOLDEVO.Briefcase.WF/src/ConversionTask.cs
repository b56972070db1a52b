/*
 * Plain persistent record implementing IPersistent, holding an identifier, a change time and a
 * path as virtual properties without logic.
 */
using System;
using System.Workflow.Runtime;
using SOLDEVO.Briefcase.Common;
using Briraria.Delo.Common;
using Briraria.Delo96.WF.Services;


namespace SOLDEVO.Briefcase.WF
{
    public class ConversionTask : IPersistent
    {
        public virtual Guid Id { get; set; }
        public virtual DateTime Changed { get; set; }
        public virtual string Path { get; set; }

    }
}
