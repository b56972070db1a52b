/*
 * Marks objects that carry a settable last-changed timestamp.
 */
using System;

namespace SOLDEVO.Briefcase.Common
{
    public interface IPersistent
    {
        DateTime Changed { get; set; }
    }
}
