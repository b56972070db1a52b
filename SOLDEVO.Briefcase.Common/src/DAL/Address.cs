/*
 * Postal address value with a zip code, a Region reference, a settlement and free text. It is
 * listed by Contact.Address and defines no identity or equality of its own.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public class Address
    {
        public virtual string ZipCode
        {
            get;
            set;
        }

        public virtual Region Region
        {
            get;
            set;
        }

        public virtual string Settlement
        {
            get;
            set;
        }

        public virtual string Text
        {
            get;
            set;
        }
    }
}
