/*
 * Aggregates an organization, a department, an official person and a private person, plus
 * addresses, electronic contacts, registration data and dates. Its identity is derived from
 * content: LID is computed lazily from GetRepresentingString, which concatenates the representing
 * strings of the four parts. As a result, two Contacts built separately from identical parts get
 * the same LID and compare equal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace SOLDEVO.Briefcase.Common.DAL
{
    public class Contact : ICompositeComponent, IPersistent
    {
        /// <summary>
        /// Both lists start empty, so callers can add to them or iterate them without null checks.
        /// </summary>
        public Contact()
        {
            Address = new List<Address>();
            Econtact = new List<Econtact>();
        }

        /// <summary>
        /// Null or empty means the content-derived id has not been computed yet.
        /// </summary>
        private string _id;

        public virtual string LID
        {
            get
            {
                // Computed on the first read and then cached. Later changes to Organization,
                // Department, OfficialPerson or Person do not change an id that has already been
                // computed.
                if (string.IsNullOrEmpty(_id))
                {
                    string s = GetRepresentingString();
                    string md5 = "";
                    using (MD5 md = MD5.Create())
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // By default StreamWriter writes UTF-8 without a byte order mark, so
                            // the digest covers the UTF-8 bytes of s. The Flush and the rewind to
                            // position 0 are needed, or ComputeHash would read no bytes.
                            using (StreamWriter sw = new StreamWriter(ms))
                            {
                                sw.Write(s);
                                sw.Flush();
                                ms.Position = 0;
                                md5 = Convert.ToBase64String(md.ComputeHash(ms));
                            }
                        }
                    }
                    // Example: with all four parts null, s is "___", so LID is "3_" followed by
                    // the 24-character base64 form of the 16-byte MD5 digest.
                    _id = s.Length + "_" + md5;
                }
                return _id;
            }
            // Assigning null or an empty string makes the next read recompute the id from the
            // current parts.
            set { _id = value; }
        }

        public virtual Organization Organization { get; set; }
        public virtual ContactDepartment Department { get; set; }
        public virtual OfficialPerson OfficialPerson { get; set; }
        public virtual PrivatePerson Person { get; set; }
        public virtual IList<Address> Address { get; set; }
        public virtual IList<Econtact> Econtact { get; set; }
        public virtual RegistrationInfo RegistrationInfo { get; set; }
        public virtual DateTime? SignDate { get; set; }
        public virtual DateTime Changed { get; set; }

        public virtual string GetRepresentingString()
        {
            // A missing part adds an empty string, but the three separators are always present, so
            // each part keeps its position in the string.
            return (Organization == null? "" : Organization.GetRepresentingString()) +
                "_" +
                (Department == null ? "" : Department.GetRepresentingString()) +
                "_" +
                (OfficialPerson == null ? "" : OfficialPerson.GetRepresentingString()) +
                "_" +
                (Person == null? "" : Person.GetRepresentingString());
        }

        protected bool Equals(Contact other)
        {
            return string.Equals(LID, other.LID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != this.GetType())
                return false;
            return Equals((Contact) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(Contact left, Contact right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Contact left, Contact right)
        {
            return !Equals(left, right);
        }
    }
}
