/*
 * Passport series, number and issuer, exposed as the representing string Series_Number_GivenBy,
 * which PrivatePerson embeds. Null parts become empty, so a null Series gives "_N_G".
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public class Passport : ICompositeComponent
    {
        public virtual string Series
        {
            get;
            set;
        }

        public virtual string Number
        {
            get;
            set;
        }

        public virtual string GivenBy
        {
            get;
            set;
        }


        public virtual string GetRepresentingString()
        {
            return Series + "_" + Number + "_" + GivenBy;
        }

    }
}
