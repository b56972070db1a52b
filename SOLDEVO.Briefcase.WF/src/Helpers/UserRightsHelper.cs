/*
 * Answers right checks for one user from two sources. A right is first read as a flag character in
 * the user's DELO_RIGHTS string. For department-scoped checks, the department code is then matched
 * by prefix against the user's USERDEP_List entries for that right.
 */
using System;
using System.Linq;
using Briraria.Delo96.Api.Entities;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    public class UserRightsHelper
    {
        private readonly USER_CL_Entity _user;

        public UserRightsHelper(USER_CL_Entity user)
        {
            _user = user;
        }

        public bool HasForwardFor(string dueDep)
        {
            return true;
        }

        public bool HasAddResolutionFor(string dueDep)
        {
            return HasDeloRightFor(AbsoluteRight.AddResolution, dueDep);
        }

        public bool HasVisaProjectFor(string dueDep)
        {
            return HasDeloRightFor(AbsoluteRight.VisaProject, dueDep);
        }

        public bool HasSignProjectFor(string dueDep)
        {
            return HasDeloRightFor(AbsoluteRight.SignProject, dueDep);
        }

        public bool HasDeloRight(AbsoluteRight right)
        {
            return GetDeloRightFlag(right) != '0';
        }

        /// <summary>
        /// Example: if the flag is set, dueDep "0.1.2." passes when an entry for this right has DUE
        /// "0.1." or "0.1.2.". A dueDep that does not start with "0." throws, but only after the
        /// flag check, so a user without the flag gets false instead.
        /// </summary>
        public bool HasDeloRightFor(AbsoluteRight right, string dueDep)
        {
            if (!HasDeloRight(right)) return false;

            if (!dueDep.StartsWith("0."))
            {
                throw new Exception("Ошибка! Недопустимая ассоциация пользователя с представителем внешней организации. DueDep=" + dueDep);
            }

            USERDEP_Entity dep = _user.USERDEP_List.Where(ud => ud.FUNC_NUM == (int)right && dueDep.StartsWith(ud.DUE)).FirstOrDefault();
            return dep != null;
        }

        /// <summary>
        /// The enum value is a 1-based position in DELO_RIGHTS. For a right valued 3 and rights
        /// "101", the result is rights[2] = '1'. A null, empty or shorter string yields '0', which
        /// callers treat as not granted.
        /// </summary>
        public char GetDeloRightFlag(AbsoluteRight right)
        {
            var rights = _user.DELO_RIGHTS;
            if (string.IsNullOrEmpty(rights) || rights.Length < (int)right)
            {
                return '0';
            }
            return rights[(int)right - 1];
        }
    }
}
