/*
 * Pairs an author Contact with its own RegistrationInfo number and date. It defines no identity or
 * equality of its own.
 */
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.Common.DAL
{
    public class DocumentAuthor
    {
        public virtual Contact Contact
        {
            get;
            set;
        }

        public virtual RegistrationInfo RegistrationInfo
        {
            get;
            set;
        }
    }
}
