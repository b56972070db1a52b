/*
 * Contact with an optional sign date. Unlike the surrounding types, its properties are not
 * virtual.
 */
using System;

namespace SOLDEVO.Briefcase.Common.DAL
{
    public class ResolutionAuthor
    {
        public Contact Contact { get; set; }
        public DateTime? SignDate { get; set; }
    }
}
