/*
 * Address-and-type string pair listed by Contact.Econtact. It has no identity or equality of its
 * own.
 */
using System;

namespace SOLDEVO.Briefcase.Common.DAL
{
    public class Econtact
    {
        public virtual string Address
        {
            get;
            set;
        }

        public virtual string Type
        {
            get;
            set;
        }
    }
}
