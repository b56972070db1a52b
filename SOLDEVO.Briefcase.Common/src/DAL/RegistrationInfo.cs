/*
 * Number and date pair. Date is not nullable, so an unset one is DateTime.MinValue.
 */
using System;

namespace SOLDEVO.Briefcase.Common.DAL
{
    public class RegistrationInfo
    {
        public virtual string Number { get; set; }
        public virtual DateTime Date { get; set; }
    }
}
