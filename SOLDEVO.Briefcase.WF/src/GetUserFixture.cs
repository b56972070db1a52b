/*
 * Runs user lookup and related repository reads against a live database through sessions opened by
 * NHibernateHelper. GetUser walks every chief the repository returns. For each one it tests the
 * chief's primary, mirror and copy addresses, then each worker's. It returns the first matching
 * account whose stored password equals the encrypted form of the given one. The other tests fetch
 * a chief or a parcel by fixed identifiers and print one field to the console.
 */
using System;
using System.Linq;
using SOLDEVO.Briefcase.Common;
using NUnit.Framework;

namespace SOLDEVO.Briefcase.WF
{
    [TestFixture]
    public class GetUserFixture
    {
        /// <summary>
        /// The first address match decides the result. A match with a null or different password
        /// returns null at once, so chiefs or workers later in the order with the same address are
        /// never tried. Address comparison is exact and case-sensitive.
        /// </summary>
        private User GetUser(string userName, string password)
        {
            var rep = new UserRepository();
            User user;
            using (var session = NHibernateHelper.OpenSession())
            {
                // The whole chief list is loaded with the four leading arguments null and the flag
                // false; null entries in it are skipped.
                foreach (var chief in rep.GetChiefs(null, null, null, null, false, session))
                {
                    if (chief != null)
                    {
                        if (chief.Email == userName)
                        {
                            // The primary address, like mirror and copy addresses, only accepts
                            // the stored encrypted password.
                            user = chief.Password != null && chief.Password == UserUtils.EncryptString(password)
                                       ? chief
                                       : null;
                            return user;
                        }
                        if (chief.MirrorEmails != null)
                        {
                            // Address lists are comma-separated and each entry is trimmed, so
                            // "a@x, b@y" yields " b@y", which still matches "b@y".
                            var mirrorEmails = chief.MirrorEmails.Split(',');
                            if (mirrorEmails.Any(email => email.Trim() == userName))
                            {
                                user = chief.Password != null && chief.Password == UserUtils.EncryptString(password)
                                           ? chief
                                           : null;
                                return user;
                            }
                        }
                        if (chief.EmailCopies != null)
                        {
                            var mirrorEmails = chief.EmailCopies.Split(',');
                            if (mirrorEmails.Any(email => email.Trim() == userName))
                            {
                                user = chief.Password != null && chief.Password == UserUtils.EncryptString(password)
                                           ? chief
                                           : null;
                                return user;
                            }
                        }
                        // Workers are searched only after all three address sets of their chief
                        // fail, and only one level deep; each worker follows the same primary,
                        // mirror, copy order.
                        foreach (var worker in chief.Workers)
                        {
                            if (worker.Email == userName)
                            {
                                user = worker.Password != null &&
                                       worker.Password == UserUtils.EncryptString(password)
                                           ? worker
                                           : null;
                                return user;
                            }
                            if (worker.MirrorEmails != null)
                            {
                                var mirrorEmails = worker.MirrorEmails.Split(',');
                                if (mirrorEmails.Any(email => email.Trim() == userName))
                                {
                                    user = worker.Password != null &&
                                           worker.Password == UserUtils.EncryptString(password)
                                               ? worker
                                               : null;
                                    return user;
                                }
                            }
                            if (worker.EmailCopies != null)
                            {
                                var mirrorEmails = worker.EmailCopies.Split(',');
                                if (mirrorEmails.Any(email => email.Trim() == userName))
                                {
                                    user = worker.Password != null &&
                                           worker.Password == UserUtils.EncryptString(password)
                                               ? worker
                                               : null;
                                    return user;
                                }
                            }
                        }
                    }
                }
            }
            // Reached when no chief or worker carries the address, including when the chief list
            // is empty.
            return null;
        }

        [Test]
        public void CheckUser()
        {
            // The returned user is discarded and nothing is asserted, so the test passes unless
            // the lookup throws.
            GetUser("chief@company.example", "<PASSWORD>");
        }

        [Test]
        public void GetDepDue()
        {
            using (var session = NHibernateHelper.OpenSession())
            {
                // Department is read before the using block ends, while the session that loaded
                // the chief is still open.
                var user = new UserRepository().GetChiefByEmail("chief@company.example", session);
                Console.WriteLine(user.Department.Due);
            }
        }

        [Test]
        public void CheckDate()
        {
            using (var session = NHibernateHelper.OpenSession())
            {
                var parcel = new ParcelRepository().GetParcel("fbf0b655-ff5e-4376-bb4a-2479dcba1c9e", "clerk@company.example", session);
                // SpecifyKind only relabels the stored event date as local without shifting it, so
                // the "O" format appends this machine's UTC offset, for example +03:00, to the
                // unchanged clock time.
                Console.Write(DateTime.SpecifyKind(parcel.NotifyItem.Event.EventDate, DateTimeKind.Local).ToString("O"));
            }
        }
    }
}
