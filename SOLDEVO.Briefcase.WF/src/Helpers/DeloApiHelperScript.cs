using System;
using System.Globalization;
using System.Linq;
using SOLDEVO.Briefcase.Common;
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;
using log4net;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    /// <summary>
    /// Helper class for accessing Delo API and executing commonly used queries against it.
    /// </summary>
    public class DeloApiHelperScript
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DeloApiHelperScript));

        #region Version control

        /// <summary>
        /// Проверяет поддерживает ли ПО форматы документов 8.11
        /// </summary>
        /// <returns>True - поддержка полная, False - поддержки нет</returns>
        public static bool CheckSupport811()
        {
            // Each check loads the owner record anew; the result is not cached between calls.
            var owner = EntityHelper.Load<DELO_OWNER_Entity>(new DELO_OWNER_Ref());
            return DeloVersionHelper.CheckSupport811(owner.SYS_VERSION);
        }

        /// <summary>
        /// Проверяет поддерживает ли ПО форматы документов 12.0
        /// </summary>
        /// <returns>True - поддержка полная, False - поддержки нет</returns>
        public static bool CheckSupport120()
        {
            var owner = EntityHelper.Load<DELO_OWNER_Entity>(new DELO_OWNER_Ref());
            return DeloVersionHelper.CheckSupport120(owner.SYS_VERSION);
        }

        /// <summary>
        /// Проверяет поддерживает ли ПО форматы документов 13.0
        /// </summary>
        /// <returns>True - поддержка полная, False - поддержки нет</returns>
        public static bool CheckSupport130()
        {
            var owner = EntityHelper.Load<DELO_OWNER_Entity>(new DELO_OWNER_Ref());
            return DeloVersionHelper.CheckSupport130(owner.SYS_VERSION);
        }

        /// <summary>
        /// Проверяет поддерживает ли ПО форматы документов 14.0
        /// </summary>
        /// <returns>True - поддержка полная, False - поддержки нет</returns>
        public static bool CheckSupport140()
        {
            var owner = EntityHelper.Load<DELO_OWNER_Entity>(new DELO_OWNER_Ref());
            return DeloVersionHelper.CheckSupport140(owner.SYS_VERSION);
        }
        #endregion

        /// <summary>
        /// Проверяет существует ли подразделение с таким ISN
        /// </summary>
        /// <param name="departmentIsn">ISN подразделения, существование которого проверяем</param>
        /// <returns>Существует ли подразделение. Если подразделение помечено как удаленное, то возвращается false</returns>
        public static bool IsDepartmentExistInBd(int departmentIsn)
        {
            var arguments = new SearchArguments { Result = "DEPARTMENT" };
            // The ID is formatted with the invariant culture so the criterion text does not depend
            // on the thread's regional settings.
            arguments.AppendCriterion("DEPARTMENT.DEPARTMENT.ISN_NODE", departmentIsn.ToString(CultureInfo.InvariantCulture));
            var department = EntityHelper.Search<DEPARTMENT_Entity>(arguments).FirstOrDefault();

            // A record that exists but has DELETED set to any non-zero value counts as absent.
            return department != null && department.DELETED == 0;

        }
        public static DEPARTMENT_Entity GetDepartment(User user)
        {
            return GetDepartmentById(user.Id);
        }

        /// <summary>
        /// Not a plain lookup: when the ID matches a non-node record, the result is the record
        /// below that ID whose POST_H is 1, not the record itself.
        /// </summary>
        public static DEPARTMENT_Entity GetDepartmentById(int id)
        {
            Logger.Debug("Getting department by ID");
            var arguments = new SearchArguments { Result = "DEPARTMENT" };
            arguments.AppendCriterion("DEPARTMENT.DEPARTMENT.ISN_NODE", id.ToString(CultureInfo.InvariantCulture));
            Logger.Debug("Getting department by ID - searching");
            var result = EntityHelper.Search<DEPARTMENT_Entity>(arguments).FirstOrDefault();
            // A null result or a record with IS_NODE equal to 1 is returned as is; the deletion
            // flag is not checked here, unlike in IsDepartmentExistInBd.
            if (result == null || result.IS_NODE == 1)
            {
                Logger.Debug("Department: " + result);
                return result;
            }
            // Reached only for a record with IS_NODE other than 1. The second search filters
            // ISN_HIGH_NODE by the found record's own ISN_NODE, so a missing match returns null
            // rather than the first record.
            arguments = new SearchArguments { Result = "DEPARTMENT" };
            arguments.AppendCriterion("DEPARTMENT.DEPARTMENT.ISN_HIGH_NODE", result.ISN_NODE.ToString(CultureInfo.InvariantCulture));
            arguments.AppendCriterion("DEPARTMENT.DEPARTMENT.POST_H", "1");
            result = EntityHelper.Search<DEPARTMENT_Entity>(arguments).FirstOrDefault();
            return result;
        }

        public static ClassifEntity GetClassifItemById(string classifName, string classifId)
        {
            var arguments = new SearchArguments { Result = classifName };
            // The classifier name is used both as the result type and twice in the criterion path,
            // so it must name a searchable classifier.
            arguments.AppendCriterion(string.Format("{0}.{0}.ISN_LCLASSIF", classifName), classifId);
            // Entries with a non-zero DELETED flag are excluded, so a deleted ID gives null.
            arguments.AppendCriterion(string.Format("{0}.{0}.DELETED", classifName), "0");
            return EntityHelper.Search<ClassifEntity>(arguments).FirstOrDefault();
        }
    }
}
